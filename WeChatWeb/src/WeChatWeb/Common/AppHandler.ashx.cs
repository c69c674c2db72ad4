/*
 * Forwards client requests to a backend interface and relays its answer. ProcessRequest takes the
 * request JSON from the form field json or, when that is empty, from the raw body, and logs it.
 * For POST requests it sends the JSON to the configured appInterfaceUrl with the original query
 * string appended. The backend reply, or the failure text from the send, is written back unchanged
 * with no-cache and any-origin CORS headers. AppBaseClass describes the fields of a request
 * envelope.
 */
using System;
using System.Web;
using System.Web.SessionState;
using WeChatProc;
using System.Configuration;
using Newtonsoft.Json;
namespace WeChatWeb
{
    /// <summary>
    /// AppHandler 接口入口
    /// </summary>
    public class AppHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Allows any origin to call this endpoint from a browser.
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.ContentType = "text/json; charset=utf-8";
            context.Response.Buffer = true;
            // An expiry in the past, together with Expires 0 and no-cache, keeps clients and
            // proxies from reusing a response.
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            try
            {
                string rtdata = string.Empty;
                string receiveData = context.Request.Form["json"];
                string urlQuery = context.Request.Url.Query;
                // Query keeps its leading question mark, so a request with ?m=1 is forwarded to
                // the configured base followed by AppHandler.ashx?m=1. The setting must therefore
                // end with a path separator.
                string interfaceUrl = ConfigurationManager.AppSettings["appInterfaceUrl"]+ "AppHandler.ashx" + urlQuery;   //根据具体情况读取配置文件

                string strReqJson = string.Empty;
                string strRspJson = string.Empty;

                if (string.IsNullOrEmpty(receiveData))
                {
                    strReqJson = CommonFunction.Get_POST_Str(context);
                    strReqJson = CommonFunction.JsonStringToObject(strReqJson);
                }
                else
                {
                    strReqJson = receiveData;
                }

                bool retFlag = false;
                CommonFunction.InterfaceLog.Info("APPHandle.ashx-Request", urlQuery, strReqJson);
                // Only POST is forwarded. For any other method retFlag stays false and rtdata is
                // still empty, so the response body is empty.
                if (context.Request.HttpMethod == "POST")
                {
                    retFlag = CommonFunction.SendHttpPostRequest(out rtdata, interfaceUrl, strReqJson, out strRspJson);
                }
                if (!retFlag)
                {
                    context.Response.Write(rtdata);
                }
                else
                {
                    context.Response.Write(strRspJson);
                }
                CommonFunction.InterfaceLog.Info("APPHandle.ashx-Response", interfaceUrl, retFlag, strRspJson);
            }
            catch (Exception e)
            {
                // The exception message is appended to the status line itself, and nothing is
                // logged here.
                context.Response.Status = "500 INTERNAL SERVER ERROR" + e.Message;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 请求主体
    /// </summary>
    public class AppBaseClass
    {
        /// <summary>
        /// 包络版本
        /// </summary>
        public string ver = string.Empty;

        /// <summary>
        /// 接口方法名
        /// </summary>
        public string method = string.Empty;

        /// <summary>
        /// 签名
        /// </summary>
        public string sign = string.Empty;

        /// <summary>
        /// 令牌
        /// </summary>
        public string token = string.Empty;

        /// <summary>
        /// 时间
        /// </summary>
        public string timestamp = string.Empty;

        /// <summary>
        /// 请求参数
        /// </summary>
        public string data = string.Empty;
    }
}
