/*
 * Serves a JSON endpoint that hands out the WeChat access token and tickets, or triggers the
 * SetMenu and SetUserAttention refreshes, for a caller that shares the configured app secret.
 * ProcessRequest reads op, source and verifycode from the query string. On POST it checks in order
 * that WXAPPID and WXAPPSECRET are set, that source equals WXAPPID, and that verifycode equals
 * GetVerifyCode over the raw body, then dispatches on op. Every outcome goes back as a serialized
 * ErrMsg, which carries the token data only on a GetAccessToken success.
 */
using System;
using System.Linq;
using System.Web;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using WeChatProc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatWeb
{
    /// <summary>
    /// SaveWeChatDataTELVOTIX 的摘要说明
    /// </summary>
    public class SaveWeChatDataTELVOTIX : IHttpHandler
    {
        /// <summary>
        /// Reply envelope: RetCode 1001–1004 marks a failed check and 1000 an exception, while 0 is
        /// the default and also comes back for some failed ops. sign is never assigned here and
        /// serializes as null.
        /// </summary>
        public class ErrMsg
        {
            public string sign;
            public int RetCode = 0;
            public string RetMsg = string.Empty;
            public string timeSamp = string.Empty;
            public object data = null;
        }
        public class bfplatoutParam
        {
            public string result { get; set; } //正常为微信access_token; 报错为具体错误信息
            public string ticket { get; set; } //jsapi_ticket 一起获取的
            public string ticket_wxcard { get; set; } //api_ticket 一起获取的
        }
        public class BFPLATPARAM
        {
            /// <summary>
            /// Sets ver to an empty string rather than null; data and timestamp keep their default
            /// values.
            /// </summary>
            public BFPLATPARAM()
            {
                this.ver = string.Empty;
                this.data = null;
                this.timestamp = 0;
            }
            public string ver { get; set; }
            public object data { get; set; }
            public int timestamp { get; set; }
        }
        public void ProcessRequest(HttpContext context)
        {
            // Marks the reply as JSON, already expired and no-cache, so clients and proxies fetch
            // fresh token data on every call.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            // The body is kept exactly as read because the signature is computed over these
            // characters; any change the caller makes to the text after signing makes the 1004
            // check fail.
            string sReqData = WeChatProc.CommonFunction.Get_POST_Str(context);
            ErrMsg errMsg = new ErrMsg();
            string basePath = context.Request.Url.ToString();
            string op = context.Request.QueryString["op"];
            string verifycode = context.Request.QueryString["verifycode"];
            string source = context.Request.QueryString["source"];
            string dest = context.Request.QueryString["dest"];
            string requestid = context.Request.QueryString["requestid"];

            bool retval = true;
            string appId = System.Configuration.ConfigurationManager.AppSettings["WXAPPID"];
            string appSecret = System.Configuration.ConfigurationManager.AppSettings["WXAPPSECRET"];
            string strErrMsg = string.Empty;
            int iRetCode = 0;
            string strErrLog = string.Empty;
            bool procResult = false;
            try
            {
                // A GET only calls GetAccess_token and discards the result; the reply is the
                // default ErrMsg with RetCode 0 and no data.
                if (context.Request.HttpMethod == "GET")
                {
                    WeChatProc.Access_token accesstoken = WeChatProc.Access_token.GetAccess_token();
                }
                if (context.Request.HttpMethod == "POST")
                {
                    // Each check here clears retval, so only the first of 1001–1003 that fails
                    // sets the code and message.
                    if (retval && (appId == null || appId.Length == 0))
                    {
                        iRetCode = 1001;
                        strErrMsg = "WX系统未设置appId";
                        retval = false;
                        procResult = false;
                    }
                    if (retval && (appSecret == null || appSecret.Length == 0))
                    {
                        iRetCode = 1002;
                        strErrMsg = "WX系统未设置appSecret";
                        procResult = false;
                        retval = false;
                    }
                    if (retval && appId != source)
                    {
                        iRetCode = 1003;
                        strErrMsg = "传入的appId与WX系统不匹配";
                        procResult = false;
                        retval = false;
                    }
                    // This check is not gated by retval, so it runs on every POST and a 1004
                    // replaces any earlier code. GetVerifyCode returns uppercase hex and Equals is
                    // case-sensitive, so a lowercase verifycode is rejected.
                    string sVerifyCode = GetVerifyCode(sReqData, appSecret);
                    if (sVerifyCode == null || verifycode == null || !verifycode.Equals(sVerifyCode))
                    {
                        iRetCode = 1004;
                        strErrMsg = "传入参数签名验证失败";
                        retval = false;
                    }

                    //业务处理
                    bfplatoutParam outParam = new bfplatoutParam();
                    // outParam keeps null fields for every op except GetAccessToken, so a
                    // successful SetMenu or SetUserAttention returns an empty data object.
                    if (true == retval)
                    {
                        switch (op)
                        {
                            case "GetAccessToken"://请求后台accesss_token;
                                WeChatProc.Access_token accesstoken = WeChatProc.Access_token.GetAccess_token();
                                outParam.result = accesstoken.access_token;
                                outParam.ticket = accesstoken.ticket;
                                outParam.ticket_wxcard = accesstoken.ticket_wxcard;
                                procResult = true;
                                break;
                            case "SetMenu":
                                // These report success as the return value and pass back the
                                // user-facing and log text through out parameters. On failure
                                // iRetCode stays 0, so the reply carries RetCode 0 with the
                                // returned message.
                                procResult = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetMenu(out strErrMsg, out strErrLog);
                                break;
                            case "SetUserAttention":
                                procResult = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetUserAttention(out strErrMsg, out strErrLog);
                                break;
                            // An unknown or missing op leaves procResult false with iRetCode 0 and
                            // an empty message, so the reply shows RetCode 0 without data and an
                            // error entry is logged.
                            default:

                                break;
                        }
                    }
                    if (procResult)
                    {
                        errMsg.RetCode = 0;
                        errMsg.RetMsg = "";
                        errMsg.timeSamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        errMsg.data = outParam;
                    }
                    else
                    {
                        errMsg.RetCode = iRetCode;
                        errMsg.RetMsg = strErrMsg;
                        errMsg.timeSamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        WeChatProc.CommonFunction.MsgLog.Error("SaveWeChatDatabfplat-Post", context.Request["op"], strErrMsg, strErrLog);
                    }
                }
                context.Response.Write(JsonConvert.SerializeObject(errMsg));
            }
            catch (Exception err)
            {
                // Any exception from the token service or the cache calls becomes RetCode 1000
                // with the exception text; timeSamp stays empty on this path.
                errMsg.RetCode = 1000;
                errMsg.RetMsg = "服务器异常:" + err.Message;
                context.Response.Write(JsonConvert.SerializeObject(errMsg));
                WeChatProc.CommonFunction.MsgLog.Error("SaveWeChatData;TELVOTIX", context.Request["op"], err.ToString());
            }
        }

        /// <summary>
        /// Signs by wrapping the body in the secret on both sides before hashing. With secret "k"
        /// and body "{}", the hashed string is "k{}k". A null appSecret appends nothing.
        /// MD5Encrypt2 already emits uppercase, so ToUpper leaves the text unchanged.
        /// </summary>
        public static string GetVerifyCode(String jsonStr, String appSecret)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(appSecret);
            sb.Append(jsonStr);
            sb.Append(appSecret);
            string vcode = sb.ToString();
            string sMd5 = MD5Encrypt2(vcode);
            return sMd5.ToUpper();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of code and writes each of the 16 digest bytes as two uppercase
        /// hex digits, giving 32 characters, so non-ASCII body text is signed by its UTF-8
        /// encoding.
        /// </summary>
        public static string MD5Encrypt2(string code)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(code);
            byte[] endBytes;

            MD5CryptoServiceProvider mCSP = new MD5CryptoServiceProvider();
            endBytes = mCSP.ComputeHash(bytes);

            mCSP.Clear();
            StringBuilder sBuilder = new StringBuilder();
            foreach (byte endbyte in endBytes)
            {
                sBuilder.AppendFormat("{0:X2}", endbyte);
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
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
