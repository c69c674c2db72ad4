/*
 * Serves a JSON endpoint for WeChat setup tasks: a GET returns the current access token and both
 * tickets from Access_token.GetAccess_token, while a POST runs the menu or user-attention
 * operation named by the "func" request value. Each path fills one ErrMsg object, which is
 * serialized as the response body. A POST that succeeds gets result "ok"; a failed operation or an
 * exception gets errCode 1000 with a message and is logged.
 */
using System;
using System.Web;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WeChatProc;


namespace WeChatWeb
{
    /// <summary>
    /// SaveWeChatData 的摘要说明
    /// </summary>
    public class SaveWeChatData : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            // The expiry one day in the past, Expires 0 and no-cache together keep clients and
            // proxies from reusing an earlier token or result.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // The body is read before the try block, so an exception thrown while reading it is
            // not turned into an errCode 1000 reply.
            string PostData = CommonFunction.Get_POST_Str(context);

            ErrMsg msg = new ErrMsg();

            try
            {


                #region  ++
                //GET方式
                if (context.Request.HttpMethod == "GET")
                {
                    // Only the GET branch copies the token and both tickets into the reply. A
                    // request that is neither GET nor POST gets an ErrMsg with errCode 0 and empty
                    // fields.
                    WeChatProc.Access_token access_token = WeChatProc.Access_token.GetAccess_token();

                    msg.result = access_token.access_token;
                    msg.ticket = access_token.ticket;
                    msg.ticket_wxcard = access_token.ticket_wxcard;


                }
                #endregion  --


                //POST方式
                if (context.Request.HttpMethod == "POST")
                {
                    string errmsg = string.Empty;
                    string filename = string.Empty;
                    bool success = false;
                    // "func" is read through the HttpRequest indexer, so it may come from the
                    // query string or the form. An unknown or missing value leaves success false
                    // and errmsg empty, which gives errCode 1000 with an empty message and a log
                    // entry.
                    switch (context.Request["func"])
                    {
                        case "SetMenuToWechat":

                            WeChatProc.Access_token access_token = WeChatProc.Access_token.GetAccess_token();
                            string strAccess_token = access_token.access_token;

                            // Only this operation fetches a fresh access token and passes the raw
                            // request body; the other two take neither.
                            success = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetMenuToWeChat(out errmsg, out filename, strAccess_token, PostData);
                            break;
                        case "SetMenu":
                            success = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetMenu(out errmsg, out filename);
                            break;
                        case "SetUserAttention":
                            success = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetUserAttention(out errmsg, out filename);
                            break;
                        default:
                            break;

                    }
                    if (success) msg.result = "ok";
                    else
                    {
                        msg.errCode = 1000;
                        msg.errMessage = errmsg;
                        // The log entry records the func value, the error text and the filename
                        // reported by the failed operation.
                        CommonFunction.MsgLog.Error("SaveWeChatData-Post", context.Request["func"], errmsg, filename);
                    }




                }
                context.Response.Write(JsonConvert.SerializeObject(msg));
               

            }
            catch (Exception ex)
            {
                msg.errCode = 1000;
                // Exception text is prefixed so the caller can tell a server exception from an
                // operation failure, which carries the operation's own errmsg.
                msg.errMessage = "服务器异常:" + ex.Message;
                context.Response.Write(JsonConvert.SerializeObject(msg));
                CommonFunction.MsgLog.Error("SaveWeChatData", context.Request["func"], ex.ToString());
            }

        }

        public bool IsReusable
        {

            get
            {
                return false;
            }
        }
        /// <summary>
        /// Serialized with these field names as the JSON reply. errCode stays 0 unless a failure
        /// path sets 1000.
        /// </summary>
        public class ErrMsg
        {
            public int errCode = 0;

            public string errMessage = string.Empty;

            public string result = string.Empty;

            public string ticket = string.Empty;
            /// <summary>
            /// 获取微信 卡券  code/openid 签名用的ticked
            /// </summary>
            public string ticket_wxcard = string.Empty;
        }
    }
}
