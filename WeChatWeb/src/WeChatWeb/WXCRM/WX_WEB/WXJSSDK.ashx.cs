/*
 * Serves WeChat JS-SDK configuration to web pages. ProcessRequest reads user and id from the
 * request, then for POST dispatches on func. shareconfig deserializes the body into a share config
 * and has WeChatPromShareProc fill it, while addCard asks WeChatAddCard for a card config. The
 * outcome is wrapped in ErrMsg, serialized with Json_ToShortDateString and written as JSON. A log
 * entry goes either through CommonFunction.BfLog or through the daily file writers ProcException
 * and ProcException_Error. GET has no func cases, so it always ends in the default branch.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using System.Text;
using Newtonsoft.Json;
using BravaLia.Pub;
using System.IO;
using Newtonsoft.Json.Converters;
using WeChatProc.WeChatMsg;
using WeChatProc;

namespace WXCRM.WX_WEB
{
    public class WXJSSDK : IHttpHandler
    {
        public WXJSSDK() { }
        /// <summary>
        /// Appends a timestamped error block to logStr and writes the whole buffer to the
        /// WX_WebError daily log. The writer is opened and closed on each call.
        /// </summary>
        public static void ProcException_Error(StringBuilder logStr, string ex)
        {
            DateTime nowBefore = System.DateTime.Now;
            DateTime nowLater = System.DateTime.Now;
            logStr.Append("\r\n").Append(nowBefore.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" " + "Response error" + ", " + nowBefore.Subtract(nowLater).Milliseconds + " ms:");
            logStr.Append("\r\n    " + ex);

            DailyLogFileWriter dlfw = null;
            string logPath = ConfigurationManager.AppSettings["log.path"];
            // A path without a colon is taken as relative and prefixed with the application base
            // directory, so Logs\ becomes the base directory followed by Logs\. The log.path
            // setting must exist, or Contains throws.
            if (logPath.Contains(":") == false)
                logPath = AppDomain.CurrentDomain.BaseDirectory + logPath;
            dlfw = new DailyLogFileWriter(logPath, "WX_WebError");
            dlfw.Write(nowLater.ToString("yyyy-MM-dd"), logStr.ToString());
            dlfw.Close();
        }

        /// <summary>
        /// Works like ProcException_Error but brackets the text with Start and End markers and
        /// writes to the WX_WebLog daily log. It is used for GET responses that raised no error.
        /// </summary>
        public static void ProcException(StringBuilder logStr, string ex)
        {
            DateTime nowBefore = System.DateTime.Now;
            DateTime nowLater = System.DateTime.Now;
            logStr.Append("\r\n-->Start").Append(nowBefore.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" " + "Response error" + ", " + nowBefore.Subtract(nowLater).Milliseconds + " ms:");
            logStr.Append("\r\n-->" + ex);
            logStr.Append("\r\n-->End");
            DailyLogFileWriter dlfw = null;
            string logPath = ConfigurationManager.AppSettings["log.path"];
            if (logPath.Contains(":") == false)
                logPath = AppDomain.CurrentDomain.BaseDirectory + logPath;
            dlfw = new DailyLogFileWriter(logPath, "WX_WebLog");
            dlfw.Write(nowLater.ToString("yyyy-MM-dd"), logStr.ToString());
            dlfw.Close();
        }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // Starts as errCode 0 with an empty message and no result; the branches below
            // overwrite it.
            ErrMsg em = new ErrMsg();

            bool flag = false;
            try
            {

                #region 基本参数

                string openid = string.Empty;
                if (context.Request["user"] != null && context.Request["user"] != "")
                    openid = context.Request["user"];

                //限制请求次数
                int AccessMaxValue = 0;
                // A non-numeric id makes Convert.ToInt32 throw. The outer catch then answers 500
                // and logs to the error file.
                if (context.Request["id"] != null && context.Request["id"] != "")
                    AccessMaxValue = (Convert.ToInt32(context.Request["id"]));

                // str is still empty when the checks below run, so both dispatch blocks always
                // execute. The handlers later reuse str for their message.
                string str = string.Empty;
                //功能
                /**
                    *shareconfig 分享设置 
                    *addCard 卡券领取
                */
                #endregion
                if (context.Request.HttpMethod == "GET")
                {
                    string ErrorMsg = string.Empty;
                    if (str.Length == 0)
                    {

                        try
                        {
                            // Only the default case exists, so every GET sets status 500 and
                            // returns the untouched ErrMsg with errCode 0.
                            switch (context.Request["func"])
                            {
                                default:
                                    {
                                        //通知请求失败  
                                        context.Response.Status = "500 INTERNAL SERVER ERROR";
                                        break;
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            em.errCode = 1000;
                            ErrorMsg = ex.Message;

                            str = ("微信处理错误！");
                            em.errMessage = str;
                        }
                        finally
                        {

                        }
                    }
                    // Indented output is flattened by removing line breaks, but the indent spaces
                    // stay in the body.
                    string jForm = Json_ToShortDateString(em).Replace("\r\n", "");

                    // ErrorMsg is set only by the catch above, so GETs that raised no error are
                    // logged through ProcException.
                    if (ErrorMsg.Length > 0)
                    {
                        StringBuilder logStr = new StringBuilder();
                        logStr.Append("\r\n\r\n<--" + "function:" + context.Request["func"] + "<----" + "OPENID:" + openid);
                        ProcException_Error(logStr, ErrorMsg);
                    }
                    else
                    {
                        StringBuilder logStr = new StringBuilder();
                        logStr.Append("\r\n\r\n<--" + "function:" + context.Request["func"] + "<----" + "OPENID:" + openid);
                        ProcException(logStr, jForm);
                    }
                    context.Response.Write(jForm);
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    #region POST
                    // The body is read before dispatch because shareconfig needs it as JSON.
                    string rtdata = Get_POST_Str(context);

                    CommonFunction.BfLog.Error("微信地址的获取", rtdata);

                    string ErrorMsg = string.Empty;
                    if (str.Length == 0)
                    {
                        try
                        {
                            switch (context.Request["func"])
                            {
                                //分享设置
                                case "shareconfig":  
                                    WeiXinJSSDKConfig configs = new WeiXinJSSDKConfig();
                                    configs.url = rtdata;
                                    // The deserialized object replaces the new instance, so url
                                    // comes from the posted JSON.
                                    configs = JsonConvert.DeserializeObject<WeiXinJSSDKConfig>(rtdata);

                                    // configs.url is evaluated before the call, so the posted url
                                    // is passed in while configs itself is replaced by the filled
                                    // config through the out parameter. A body of null
                                    // deserializes to null, so reading url throws into the catch
                                    // below.
                                    flag = WeChatPromShareProc.GetConfigShareProc(out str, out ErrorMsg, out configs,configs.url);
                                    CommonFunction.BfLog.Error("\r\n\r\n<--" + "function:" + context.Request["func"] + "获取:" + openid + "ErrorMsg=" + ErrorMsg + ",msg=" + str);
                                    // On success the config is returned in result. On failure str
                                    // carries the message for the client, while ErrorMsg goes only
                                    // to the log.
                                    if (flag)
                                    {
                                        em.errCode = 0;
                                        em.errMessage = "";
                                        em.result = configs;
                                    }
                                    else
                                    {
                                        em.errCode = 1000;
                                        em.errMessage = str;
                                    }
                                    break;
                                // Share is accepted but leaves em unchanged, so it returns errCode
                                // 0 with no result.
                                case "Share":
                                    
                                    break;
                                //卡券领取
                                case "addCard":
                                    WeiXinJSSDKAddCardConfig addcardconf = new WeiXinJSSDKAddCardConfig();
                                    // Fills addcardconf through the out parameter, replacing the
                                    // instance created just above.
                                    flag = WeChatAddCard.GetAddCard(out str, out ErrorMsg, out addcardconf);
                                    if (flag)
                                    {
                                        em.errCode = 0;
                                        em.errMessage = "";
                                        em.result = addcardconf;
                                    }
                                    else
                                    {
                                        em.errCode = 1000;
                                        em.errMessage = str;
                                    }
                                    break;
                                default:
                                    {
                                        //通知请求失败  
                                        context.Response.Status = "500 INTERNAL SERVER ERROR";
                                        break;
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from a handler becomes errCode 1000 with a fixed user
                            // message. The exception text is kept in ErrorMsg for the log.
                            em.errCode = 1000;
                            ErrorMsg = ex.Message;

                            str = ("微信处理错误！");
                            em.errMessage = str;
                        }
                        finally
                        {

                        }
                    }
                    string jForm = string.Empty;

                    jForm = Json_ToShortDateString(em).Replace("\r\n", "");

                    // Both branches log the same line at error level through BfLog.
                    if (ErrorMsg.Length > 0)
                    {
                        CommonFunction.BfLog.Error("\r\n\r\n<--" + "function:" + context.Request["func"] + "ErrorMsg:" + ErrorMsg);
                    }
                    else
                    {
                        CommonFunction.BfLog.Error("\r\n\r\n<--" + "function:" + context.Request["func"] + "ErrorMsg:" + ErrorMsg);
                    }
                    context.Response.Write(jForm);

                    #endregion
                }
                else
                {
                    // Methods other than GET and POST, such as OPTIONS, get 200 with an empty
                    // body.
                    context.Response.Status = "200 OK";

                    CommonFunction.BfLog.Error("\r\n\r\n<--" + "function:" + context.Request["func"] + "id:" + AccessMaxValue + "<----" + "OPENID:" + context.Response.Status);

                }
            }
            catch (Exception ex)
            {
                // Errors outside the dispatch blocks, such as a bad id, answer 500 with no body
                // and are written to the WX_WebError log under the ljbb_web prefix.
                context.Response.Status = "500 INTERNAL SERVER ERROR";

                StringBuilder logStr = new StringBuilder();
                logStr.Append("ljbb_web");
                ProcException_Error(logStr, ex.ToString());

            }
        }

        /// <summary>
        /// Serializes any object as indented JSON, with DateTime values cut to year-month-day so
        /// only the date part remains.
        /// </summary>
        public string Json_ToShortDateString(object json)
        {
            IsoDateTimeConverter timeFormat = new IsoDateTimeConverter();
            timeFormat.DateTimeFormat = "yyyy'-'MM'-'dd";
            string jsonStr = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented, timeFormat);

            return jsonStr;
        }

        /// <summary>
        /// 获取POST提交回来的数据流
        /// </summary>
        /// <param name="context">HttpContext</param>
        /// <returns>提交的数据流</returns>
        private string Get_POST_Str(HttpContext context)
        {
            Stream stream = context.Request.InputStream;
            int streamLength = Convert.ToInt32(context.Request.ContentLength);
            // The buffer is sized from ContentLength. Read may return fewer bytes than asked, so
            // the loop keeps reading until the count is reached or Read returns 0 or less.
            byte[] streamArray = new byte[streamLength];
            int iStreamLen = 0;
            while (iStreamLen < streamLength)
            {
                //读出所有数据
                int iStreamLen_Read = stream.Read(streamArray, iStreamLen, streamLength - iStreamLen);
                if (iStreamLen_Read <= 0) break;
                iStreamLen += iStreamLen_Read;
            }
            // The bytes are decoded as UTF-8 regardless of the charset the request declares.
            return System.Text.Encoding.UTF8.GetString(streamArray);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Response envelope: in this handler errCode 0 means success and 1000 means failure, and
        /// result holds the config object on success.
        /// </summary>
        public class ErrMsg
        {
            public int errCode = 0;
            //报文文本
            public string errMessage = string.Empty;
            //报文数组返回
            public Object result = null;
        }
    }
}
