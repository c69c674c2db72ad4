/*
 * Receives calls from the WeChat server. A GET proves ownership of the endpoint: the token
 * setting, timestamp and nonce are sorted, joined and hashed, and echostr is echoed back only if
 * the result equals signature. A POST carries a user message, which is decrypted first unless
 * encrypt_type is absent or raw. WeChatInterface.ReplyMsg turns the message into a reply, which is
 * encrypted again with the same timestamp and nonce in encrypted mode. Every failure path writes
 * an empty body, and some also log to MsgLog.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Configuration;
using WeChatProc;
using WeChatProc.WeChatMsg;
using System.Collections.Generic;
using System.Linq;

namespace WeChatWeb
{
    public class CYWXIF : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            try
            {

                if (context.Request.HttpMethod == "GET")
                {
                    #region "验证微信Token提交的参数"

                    string signature = string.Empty;
                    string timestamp = string.Empty;
                    string nonce = string.Empty;
                    string echostr = string.Empty;
                    try
                    {
                        // A missing parameter makes the indexer return null and ToString throw.
                        // That lands in the catch below and ends the request with an empty body.
                        signature = context.Request["signature"].ToString().Trim();
                        timestamp = context.Request["timestamp"].ToString().Trim();
                        nonce = context.Request["nonce"].ToString().Trim();
                        echostr = context.Request["echostr"].ToString().Trim();
                    }
                    catch (Exception ex)
                    {
                        context.Response.Write("");
                        CommonFunction.MsgLog.Info("微信消息-CYWXIF-GET", ex.ToString());
                        return;
                    }
                    //验证消息来自微信服务器
                    string token = ConfigurationManager.AppSettings["token"];
                    // Each value is its own key so the sort below can order it. If two of the
                    // values are equal, Add throws and the outer catch returns an empty body.
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add(timestamp, timestamp);
                    dict.Add(nonce, nonce);
                    dict.Add(token, token);

                    // Sorting by key gives the order the signature is built from. For example,
                    // timestamp 1700, nonce 42 and token abc join as 170042abc.
                    Dictionary<string, string> sortDict = (from o in dict orderby o.Key select o).ToDictionary(o => o.Key, p => p.Value);

                    string tempStr = "";
                    var values = sortDict.Values.ToArray();
                    for (int i = 0; i <= values.Length - 1; i++)
                    {
                        tempStr += values.GetValue(i).ToString().Trim();
                    }

                    // Only an exact match with the hash echoes echostr; otherwise the caller gets
                    // an empty body.
                    if (signature == CommonFunction.Get_SHA_Method1(tempStr))
                    {
                        context.Response.Write(echostr);
                    }
                    else
                    {
                        //验证微信开发者失败
                        context.Response.Write("");
                    }
                    #endregion
                }
                #region  "POST-------------------"
                else if (context.Request.HttpMethod == "POST")
                {
                    string msgSignature = context.Request["msg_signature"];
                    string timestamp = context.Request["timestamp"];
                    string nonce = context.Request["nonce"];
                    string encryptType = context.Request["encrypt_type"];
                    string postData = CommonFunction.Get_POST_Str(context);

                    int ret = 0;
                    string sMsg = "";
                    // A missing encrypt_type is treated like raw, so the body is used as is.
                    if (encryptType != null && encryptType != "raw")
                    {
                        // A non-zero return code ends the request with an empty body and nothing
                        // is logged.
                        ret = CommonFunction.DecryptMsg(msgSignature, timestamp, nonce, postData, ref sMsg);
                        if (ret != 0)
                        {
                            context.Response.Write("");
                            return;
                        }
                    }
                    else
                    {
                        sMsg = postData;
                    }

                    //文本消息回复
                    string errMsg = "";
                    string result1 = WeChatInterface.ReplyMsg(out errMsg, sMsg);
                    // ReplyMsg reports failure through errMsg rather than an exception, so the
                    // text is checked before the result is used.
                    if (errMsg.Length > 0)
                    {
                        context.Response.Write("");
                        CommonFunction.MsgLog.Error("微信消息-CYWXIF-POST-WeChatProc.WeChatMsg-MSG", sMsg, errMsg);
                        return;
                    }

                    string sEncryptMsg = "";
                    // An empty reply from ReplyMsg means there is nothing to send back.
                    if (!(result1.Length > 0))
                    {
                        context.Response.Write("");
                        return;
                    }
                    if (encryptType != null && encryptType != "raw")
                    {
                        // The reply is encrypted with the incoming timestamp and nonce, matching
                        // the mode of the request.
                        ret = CommonFunction.EncryptMsg(result1, timestamp, nonce, ref sEncryptMsg);
                        if (ret != 0)
                        {
                            CommonFunction.MsgLog.Info("微信消息-CYWXIF-POST-ERR-Decrypt fail", result1, ret);
                            context.Response.Write("");
                            return;
                        }
                        context.Response.Write(sEncryptMsg);
                    }
                    else
                    {
                        context.Response.Write(result1);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                CommonFunction.MsgLog.Info("微信消息-CYWXIF-Exception", ex.ToString());
                context.Response.Write("");
            }
        }

        /// <summary>
        /// false makes ASP.NET create a new handler for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
