/*
 * Accepts signed JSON requests from the mini app, checks them, and forwards accepted POSTs to
 * WXHandler.ashx under the lanInterfaceUrl setting, passing the same query string and body.
 * ProcessRequest verifies an MD5 signature over the normalized data, the timestamp and the
 * unionid, then screens the top-level data values through ValidateQuery. Coupon order services go
 * through SendHttpPostRequestCounter, which caps concurrent forwarded calls with the shared
 * clientCouponCounter; other services are forwarded directly. On success the backend reply is
 * written unchanged, and every failure becomes a CrmAppInterface envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WeChatProc;

namespace WeChatWeb
{
    /// <summary>
    /// WeChatMiniAppInterface 的摘要说明
    /// </summary>
    public class WeChatMiniAppInterface : IHttpHandler
    {
        /// <summary>
        /// A case-insensitive alternation matched anywhere in a value, so a keyword inside a longer
        /// word, such as "and" in "band", also counts as a hit.
        /// </summary>
        private const String StrKeyWord = @"(?i)select|insert|delete|from|drop table|update|truncate|exec master|netlocalgroup administrators|net user|and";


        /// <summary>
        /// Failure envelope built by ProcessRequest: apiStatus 1 for a general failure and 3 when
        /// the coupon cap is hit. waittotalsec and reqintervalsec default to 30 and 5 and are
        /// replaced from configuration only in the capped case.
        /// </summary>
        [Serializable]
        public class CrmAppInterface
        {
            public int sysStatus = 0;
            public int apiStatus = 0;
            public object data = null;
            public string info = string.Empty;
            public int timestamp = 0;
            public int isVip = 0;
            public int waittotalsec = 30;
            public int reqintervalsec = 5;
        }
        /// <summary>
        /// Shape of the request body. sign, timestamp and unionid feed the signature, and data
        /// holds the payload whose top-level values are screened; the other fields only receive
        /// defaults here.
        /// </summary>
        public class AppHtml5Interface
        {
            public AppHtml5Interface()
            {
                this.ver = string.Empty;
                this.sign = string.Empty;
                this.data = null;
                this.timestamp = 0;
                this.openid = string.Empty;
                this.unionid = string.Empty;
                this.publicid = 0;
                this.checklogin = true;
            }

            public string ver { get; set; }
            public string sign { get; set; }
            public object data { get; set; }
            public int timestamp { get; set; }
            public string unionid { get; set; }
            public string openid { get; set; }
            public int publicid { get; set; }
            public bool checklogin { get; set; }
        }

        public void ProcessRequest(HttpContext context)
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";



            string basePath = string.Empty;
            string sReqData = string.Empty;
            string sResponseData = string.Empty;
            bool retval = false;
            string retmsg = string.Empty;
            string msg = string.Empty;
            int retcode = 0;
            try
            {
                string m_authId = context.Request.QueryString["m_authId"];
                WeChatProc.CommonFunction.setMAuthId(m_authId);
                // qryStr includes its leading '?', so basePath becomes the configured URL plus
                // WXHandler.ashx plus "?service=..."; hasPageCounter depends on that '?' standing
                // right before service.
                string qryStr = context.Request.Url.Query;
                basePath = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx" + qryStr;
                sReqData = WeChatProc.CommonFunction.Get_POST_Str(context);
                sReqData = WeChatProc.CommonFunction.JsonStringToObject(sReqData);

                // An empty body deserializes to null, so reading data throws and the catch turns
                // it into the busy reply.
                AppHtml5Interface appHtmlParam = JsonConvert.DeserializeObject<AppHtml5Interface>(sReqData);
                string innerParam = Convert.ToString(appHtmlParam.data);
                // Normalizes the data before signing. Convert.ToString renders a JObject indented,
                // and removing line breaks, backslashes and every space (even inside values), then
                // unquoting embedded objects, gives the compact text the client must sign. For
                // data {"a": "b c"} the signed text is {"a":"bc"}.
                innerParam = innerParam.Replace("\n","").Replace("\r","").Replace("\\","").Replace(" ","").Replace("\"{", "{").Replace("}\"", "}");

                // The signed text is the key, the normalized data, the decimal timestamp, the
                // unionid and the key again; a null unionid adds nothing. sign is compared
                // case-sensitively with the uppercase hex digest.
                string verifystr = "YOUR_SIGN_KEY" + innerParam + appHtmlParam.timestamp.ToString() + appHtmlParam.unionid + "YOUR_SIGN_KEY";
                string safeVerifyMD5 = WeChatProc.CommonFunction.MD5(verifystr).ToUpper();
                if (appHtmlParam.sign != safeVerifyMD5)
                {
                    msg = ":签名错误";
                }
                // Screening runs only when the signature matched. Only a JObject is scanned: array
                // or scalar data becomes an empty JObject and passes, and a nested object is
                // scanned as the full text of its top-level property.
                if (msg.Length <= 0)
                {
                    Hashtable queryConditions = new Hashtable();
                    foreach (KeyValuePair<string, JToken> pair in (appHtmlParam.data as JObject ?? new JObject()))
                    {
                        queryConditions.Add(pair.Key, pair.Value);
                    }
                    if (ValidateQuery(queryConditions))
                    {
                        msg = ":非法参数";
                    }
                }
                // Any failed check ends the request here with apiStatus 1; requests that pass the
                // checks but are not POST are refused as well.
                if (msg.Length > 0)
                {
                    msg = "非法请求" + msg;
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    string countertype = string.Empty;
                    // Only the two coupon order services take the counted path, where retcode 0
                    // means success, 3 means the cap was hit and 1 means any other failure.
                    bool hasCounter = hasPageCounter(qryStr, out countertype);
                    if (hasCounter)
                    {
                        retcode = SendHttpPostRequestCounter(countertype, basePath, sReqData, out sResponseData, out msg);
                        retval = retcode == 0;
                    }
                    else
                    {
                        retval = MiniAppManagerInterface.RequestToServer(basePath, sReqData, out sResponseData, out msg);
                    }                    
                    // Code 3 keeps its own message for the apiStatus 3 reply; other failures are
                    // logged with the backend message, and the client sees only the generic busy
                    // text.
                    if (!retval && retcode != 3)
                    {
                        WeChatProc.CommonFunction.InterfaceLog.Error("WeChatMiniAppInterface-Request.ERROR", basePath, sReqData, "ERROR", msg);
                        msg = "服务调用繁忙，请稍后重试";
                    }
                }
                else
                {
                    msg = "非法请求";
                }
            }
            catch (Exception err)
            {
                retval = false;
                msg = "服务调用繁忙，请稍后重试";
                WeChatProc.CommonFunction.InterfaceLog.Error("WeChatMiniAppInterface-Request.Exception", basePath, sReqData, "Exception", err.Message);
            }
            if (!retval)
            {
                CrmAppInterface resultInfo = new CrmAppInterface();
                // retcode is nonzero only after the counted path, so direct forwarding failures
                // and validation failures all report apiStatus 1.
                resultInfo.apiStatus = (retcode == 3 ? 3 : 1);
                resultInfo.info = msg;
                if (resultInfo.apiStatus == 3)
                {
                    //活动人数过多，请稍后重试
                    BaseConfigurationInfo cfg = new BaseConfigurationInfo();
                    resultInfo.waittotalsec = Convert.ToInt32(cfg.WaitTotalSec);
                    resultInfo.reqintervalsec = Convert.ToInt32(cfg.ReqIntervalSec);
                    resultInfo.info = "活动人数过多，请等待稍后重试。";
                }

                sResponseData = JsonConvert.SerializeObject(resultInfo);
            }
            // On success sResponseData is the backend reply, passed through unchanged.
            context.Response.Write(sResponseData);
            sw.Stop();
            sw = null;
        }

        /// <summary>
        /// Returns 0 when the forwarded call succeeds, 3 when the cap rejects the request before
        /// forwarding, and 1 otherwise, with msg taken from RequestToServer or the exception. The
        /// counter tracks requests in flight: with a cap of 100 and 100 in flight, the next Inc
        /// yields 101, that request is rejected, and the finally block brings the count back to
        /// 100.
        /// </summary>
        public int SendHttpPostRequestCounter(string counterType,string url, string sReqData, out string sResponseData, out string msg)
        {
            int retcode = 1;
            sResponseData = string.Empty;
            msg = string.Empty;
            int counterMax = 0;
            int currInc = 0;
            try
            {
                bool retval = false;
                bool isrun = true;
                counterMax = GetPageCounterMax(counterType);
                if (counterMax > 0)
                {
                    currInc = GetPageCounterInc(counterType,1);
                    if (currInc > counterMax)
                    {
                        retcode = 3;
                        msg = "活动人数过多，请稍后重试";
                        isrun = false;
                    }
                }
                if (isrun){
                    retval = MiniAppManagerInterface.RequestToServer(url, sReqData, out sResponseData, out msg);
                    if (retval)
                    {
                        retcode = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                retcode = 1; msg = ex.Message;
            }
            finally
            {
                // Undoes the increment under the same counterMax > 0 condition, rejected requests
                // included, so the shared count stays balanced; when no cap is set nothing was
                // added and nothing is removed.
                if (counterMax > 0)
                {
                    GetPageCounterDec(counterType,1);
                }
            }
            return retcode;
        }
        /// <summary>
        /// Matches service=WeChat.submitBuyCouponUnifiedorder or
        /// service=WeChat.submitBuyCodeCouponUnifiedorder right after the '?', ignoring case, and
        /// gives both the counter type coupon. The unescaped dot in each pattern matches any
        /// character.
        /// </summary>
        public bool hasPageCounter(string interfaceParam, out string counterType)
        {
            bool hascounter = false;
            counterType = string.Empty;
            if (string.IsNullOrEmpty(interfaceParam)){
                return hascounter;
            }
            Regex rgxCoupon = new Regex(@"\?service=WeChat.submitBuyCouponUnifiedorder", RegexOptions.IgnoreCase);
            Regex rgxCodeCoupon = new Regex(@"\?service=WeChat.submitBuyCodeCouponUnifiedorder", RegexOptions.IgnoreCase);
            if (rgxCoupon.IsMatch(interfaceParam) || rgxCodeCoupon.IsMatch(interfaceParam)){
                hascounter = true;
                counterType = "coupon";
            }
            return hascounter;
        }
        /// <summary>
        /// counterType is not read: the cap always comes from CounterCoupon, and a value that fails
        /// to convert yields 0, which turns the cap off.
        /// </summary>
        public int GetPageCounterMax(string counterType)
        {
            int countermax = 0;
            try
            {
                BaseConfigurationInfo baseCfg = new BaseConfigurationInfo();
                countermax = Convert.ToInt32(baseCfg.CounterCoupon);
            }
            catch { countermax = 0; }
            return countermax;
        }
        /// <summary>
        /// Inc and Dec both act on the single shared clientCouponCounter, whatever counterType is
        /// passed; the caller compares the value returned by Inc with the cap.
        /// </summary>
        public int GetPageCounterInc(string counterType,int step = 1)
        {
            int currInc = 0;
            currInc = WeChatProc.CommonFunction.clientCouponCounter.Inc(step);
            return currInc;
        }
        public int GetPageCounterDec(string counterType, int step = 1)
        {
            int currInc = 0;
            currInc = WeChatProc.CommonFunction.clientCouponCounter.Dec(step);
            return currInc;
        }

        /// <summary>
        /// Probes without reserving a slot: it increments, compares the result with the cap and
        /// decrements at once, returning false when one more request would exceed the cap.
        /// </summary>
        public bool GetPageStatus(string counterType)
        {
            bool status = true;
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

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

#region sql注入检测
        /// <summary>
        /// Returns true when any value contains a keyword, which ProcessRequest treats as an
        /// illegal request; the scan stops at the first hit.
        /// </summary>
        private bool ValidateQuery(Hashtable queryConditions)
        {
            string regexString = StrKeyWord;
            foreach(string key in queryConditions.Keys){
                // JToken.ToString gives string values without quotes and nested objects as their
                // full JSON text, so both are scanned.
                string val = queryConditions[key].ToString();
                int sqlIn = Regex.Matches(val.ToString(), regexString).Count;
                if (sqlIn > 0){
                    return true;
                }

                sqlIn = Regex.Matches(val.ToString(), regexString.ToUpper()).Count;
                if (sqlIn > 0){
                    return true;
                }
            }
            return false;
        }
#endregion
    }
}
