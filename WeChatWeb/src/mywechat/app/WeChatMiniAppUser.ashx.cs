/*
 * Handles mini-app user requests. The service query value selects one of four operations, each of
 * which needs a code in the request data, and the work is delegated to MiniAppManagerUser.
 * ProcessRequest logs and deserializes the body as MiniAppOuterInterfaceParam and, for POST only,
 * calls DoResponse, which dispatches, fills a CrmAppInterface and stamps its timestamp. Every
 * reply is a serialized CrmAppInterface, with sysStatus and apiStatus set to 1 on failure. The
 * GetPageStatus overloads provide a coupon-counter probe, and ConvertDateTimeInt supplies the
 * timestamp seconds.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using WeChatProc;

namespace WeChatWeb
{
    /// <summary>
    /// WeChatMiniAppUser 的摘要说明
    /// </summary>
    public class WeChatMiniAppUser : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            string sBasePath = string.Empty;
            string sReqData = string.Empty;
            string sResponseData = string.Empty;
            bool retval = false;
            string retmsg = string.Empty;
            string apiCode = string.Empty;
            WeChatProc.CrmAppInterface resultInfo = null;
            try
            {
                sBasePath = context.Request.Url.ToString();
                apiCode = context.Request.QueryString["service"];
                string m_authId = context.Request.QueryString["m_authId"];
                WeChatProc.CommonFunction.setMAuthId(m_authId);
                // The body is parsed before the method check, so a malformed body on any method
                // lands in the catch and gets the busy message, not the wrong-method message.
                sReqData = WeChatProc.CommonFunction.Get_POST_Str(context);
                sReqData = WeChatProc.CommonFunction.JsonStringToObject(sReqData);
                // The raw request is logged before parsing, so bodies that fail to parse still
                // appear in the log.
                WeChatProc.CommonFunction.InterfaceLog.Error("WeChatMiniAppUser-Request.sReqData=" + sReqData);
                WeChatProc.MiniAppOuterInterfaceParam outerInterface = JsonConvert.DeserializeObject<WeChatProc.MiniAppOuterInterfaceParam>(sReqData);
                if (context.Request.HttpMethod == "POST")
                {
                    // A normal return from DoResponse means resultInfo is non-null, because
                    // DoResponse sets its timestamp; a null result would throw into the catch
                    // instead.
                    DoResponse(apiCode, outerInterface, out resultInfo);
                    if (resultInfo != null)
                    {
                        retval = true;
                    }
                    else
                    {
                        retval = false;
                        retmsg = "非法的请求";
                    }
                }
                else
                {
                    retval = false;
                    retmsg = "非法的请求方式";
                }
            }
            catch (Exception err)
            {
                retval = false;
                retmsg = "服务调用繁忙，请稍后重试";
                WeChatProc.CommonFunction.InterfaceLog.Error("WeChatMiniAppUser-Request.Exception", sBasePath, sReqData, err.ToString());
            }
            // Any failure, exceptions included, replaces resultInfo with a fresh envelope, so a
            // partial result from DoResponse is never returned, and no timestamp is set on this
            // envelope.
            if (retval == false)
            {
                resultInfo = new WeChatProc.CrmAppInterface();
                resultInfo.sysStatus = 1;
                resultInfo.apiStatus = 1;
                resultInfo.info = retmsg;
                WeChatProc.CommonFunction.InterfaceLog.Error("WeChatMiniAppUser-Request.Error", sBasePath, sReqData, retmsg);
            }
            sResponseData = JsonConvert.SerializeObject(resultInfo);
            context.Response.Write(sResponseData);
            // Request and response are logged together on every call, whether it succeeded or
            // failed.
            WeChatProc.CommonFunction.InterfaceLog.Info("WeChatMiniAppUser", sBasePath, "Request", sReqData, "Response", sResponseData);
        }
        /// <summary>
        /// An unknown or missing service name gets a failure envelope directly; the known names go
        /// to handlers that may replace resultInfo through their own out parameter. The timestamp
        /// is written after the switch, so every result from here carries it.
        /// </summary>
        private void DoResponse(string apiCode, MiniAppOuterInterfaceParam outerParam, out CrmAppInterface resultInfo)
        {
            resultInfo = null;
            switch (apiCode)
            {
                case "WeChatMiniApp.getLoginToken":
                    {
                        MiniAppGetUserLoginToken(outerParam, out resultInfo);
                        break;
                    }
                case "WeChatMiniApp.getUserPhone":
                    {
                        MiniAppGetUserPhone(outerParam, out resultInfo);
                        break;
                    }
                case "WeChatMiniApp.getUserPhoneCheckVip":
                    {
                        MiniAppGetUserPhoneXJYH(outerParam, out resultInfo);
                        break;
                    }
                case "WeChatMiniApp.getUserRunData":
                    {
                        MiniAppGetUserRunData(outerParam, out resultInfo);
                        break;
                    }
                default:
                    {
                        resultInfo = new WeChatProc.CrmAppInterface();
                        resultInfo.sysStatus = 1;
                        resultInfo.apiStatus = 1;
                        resultInfo.info = "请求的接口服务无效";
                        break;
                    }
            }
            resultInfo.timestamp = ConvertDateTimeInt(DateTime.Now);
        }

        /// <summary>
        /// Starts from a failure with apiStatus 1, so an early return only needs a message. data is
        /// re-serialized with ToString and parsed into the operation's parameter type, and missing
        /// data or an empty code fails with the re-login message. MiniAppManagerUser then assigns
        /// resultInfo again, replacing the preset.
        /// </summary>
        public void MiniAppGetUserLoginToken(MiniAppOuterInterfaceParam outerInterface, out CrmAppInterface resultInfo)
        {
            resultInfo = new CrmAppInterface();
            resultInfo.apiStatus = 1;
            MiniAppGetUserLoginTokenParam bodyParam = null;
            if (outerInterface != null && outerInterface.data != null)
            {
                bodyParam = JsonConvert.DeserializeObject<MiniAppGetUserLoginTokenParam>(outerInterface.data.ToString());
            }
            if (bodyParam == null || string.IsNullOrEmpty(bodyParam.code))
            {
                resultInfo.info = "缺少登陆令牌，请刷新或重新登陆";
                return;
            }
            MiniAppManagerUser.MiniAppGetUserLoginToken(outerInterface, bodyParam, out resultInfo);
        }

        public void MiniAppGetUserPhone(MiniAppOuterInterfaceParam outerInterface, out CrmAppInterface resultInfo)
        {
            resultInfo = new CrmAppInterface();
            resultInfo.apiStatus = 1;
            WeChatProc.MiniAppGetUserPhoneParam bodyParam = null;
            if (outerInterface != null && outerInterface.data != null)
            {
                bodyParam = JsonConvert.DeserializeObject<WeChatProc.MiniAppGetUserPhoneParam>(outerInterface.data.ToString());
            }
            if (bodyParam == null || string.IsNullOrEmpty(bodyParam.code))
            {
                resultInfo.info = "缺少登陆令牌，请刷新或重新登陆";
                return;
            }
            MiniAppManagerUser.MiniAppGetUserPhone(outerInterface, bodyParam, out resultInfo);
        }

        /// <summary>
        /// Runs the same checks and uses the same parameter type as MiniAppGetUserPhone, but
        /// delegates to MiniAppGetUserPhone_torretro with 0 as its extra argument.
        /// </summary>
        public void MiniAppGetUserPhoneXJYH(MiniAppOuterInterfaceParam outerInterface, out CrmAppInterface resultInfo)
        {
            resultInfo = new CrmAppInterface();
            resultInfo.apiStatus = 1;
            WeChatProc.MiniAppGetUserPhoneParam bodyParam = null;
            if (outerInterface != null && outerInterface.data != null)
            {
                bodyParam = JsonConvert.DeserializeObject<WeChatProc.MiniAppGetUserPhoneParam>(outerInterface.data.ToString());
            }
            if (bodyParam == null || string.IsNullOrEmpty(bodyParam.code))
            {
                resultInfo.info = "缺少登陆令牌，请刷新或重新登陆";
                return;
            }
            MiniAppManagerUser.MiniAppGetUserPhone_torretro(outerInterface, bodyParam, out resultInfo, 0);
        }

        /// <summary>
        /// Reuses MiniAppGetUserPhoneParam, so only its code is required before
        /// MiniAppManagerUser.MiniAppGetUserRunData is called.
        /// </summary>
        public void MiniAppGetUserRunData(MiniAppOuterInterfaceParam outerInterface, out CrmAppInterface resultInfo)
        {
            resultInfo = new CrmAppInterface();
            resultInfo.apiStatus = 1;
            WeChatProc.MiniAppGetUserPhoneParam bodyParam = null;
            if (outerInterface != null && outerInterface.data != null)
            {
                bodyParam = JsonConvert.DeserializeObject<WeChatProc.MiniAppGetUserPhoneParam>(outerInterface.data.ToString());
            }
            if (bodyParam == null || string.IsNullOrEmpty(bodyParam.code))
            {
                resultInfo.info = "缺少登陆令牌，请刷新或重新登陆";
                return;
            }
            MiniAppManagerUser.MiniAppGetUserRunData(outerInterface,bodyParam,out resultInfo);
        }

        /// <summary>
        /// TimeZone.ToLocalTime treats the unspecified epoch date as UTC and shifts it into local
        /// time, so subtracting it from a local time gives seconds since the epoch in UTC terms. In
        /// UTC+8 the start becomes 08:00 local, and a local time of 08:00:10 on that day yields 10.
        /// The int cast drops fractional seconds.
        /// </summary>
        public static int ConvertDateTimeInt(System.DateTime time)
        {
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// Maps the probe to page codes: "0" when there is room, or "3" with the configured wait
        /// and retry intervals and a busy message when the cap would be exceeded. The initial "1"
        /// is overwritten in both branches.
        /// </summary>
        public WeChatPageInfo GetPageStatus(WeChatParamInfo paramInfo)
        {
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";
            bool countStatus = GetPageStatus(paramInfo.counterType);
            if (countStatus)
            {
                pageInfo.code = "0";
            }
            else
            {
                BaseConfigurationInfo baseCfg = new BaseConfigurationInfo();
                pageInfo.code = "3";
                pageInfo.waittotalsec = Convert.ToInt32(baseCfg.WaitTotalSec);
                pageInfo.reqintervalsec = Convert.ToInt32(baseCfg.ReqIntervalSec);
                pageInfo.msg = "活动人数过多，请稍后再试。";
            }
            return pageInfo;
        }

        /// <summary>
        /// Only the counter types coupon and codecoupon are limited; anything else, null included,
        /// reports available. The probe increments the shared counter, compares it with
        /// CounterCoupon and decrements right away, so it reserves nothing, and a cap of 0 or one
        /// that fails to convert turns the check off.
        /// </summary>
        public bool GetPageStatus(string counterType)
        {
            bool status = true;
            if (string.IsNullOrEmpty(counterType) || (counterType != "coupon" && counterType != "codecoupon"))
            {
                return status;
            }
            int countermax = 0;
            int currInc = 0;
            try
            {
                BaseConfigurationInfo baseCfg = new BaseConfigurationInfo();
                countermax = Convert.ToInt32(baseCfg.CounterCoupon);
            }
            catch { countermax = 0; }
            if (countermax > 0)
            {
                currInc = WeChatProc.CommonFunction.clientCouponCounter.Inc(1);
                if (currInc > countermax)
                {
                    status = false;
                }
                currInc = WeChatProc.CommonFunction.clientCouponCounter.Dec(1);
            }
            return status;
        }

        /// <summary>
        /// Treats the day as starting at 03:00: at 02:30 it returns the previous day's date as
        /// yyyyMMdd, and from 03:00 on it returns the current date.
        /// </summary>
        private string getNeedDateString()
        {
            string ckqDateStr;

            if (DateTime.Now.Hour < 3)
            {
                DateTime dateTime = DateTime.Now;
                DateTime dateTime1 = dateTime.AddDays(-1);
                ckqDateStr = dateTime1.ToString("yyyyMMdd");
            }
            else
            {
                DateTime dateTime = DateTime.Now;
                ckqDateStr = dateTime.ToString("yyyyMMdd");
            }
            return ckqDateStr;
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
