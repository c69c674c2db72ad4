/*
 * Fetches the WeChat access_token, then uses it to fetch the JS-SDK ticket and the card ticket,
 * and keeps all three in one static instance until the shortest lifetime, less five minutes, has
 * passed. GetAccess_token holds one lock through the whole refresh, so concurrent callers wait and
 * then reuse the new cache. GetWeChatValue performs each GET and JSON read. Jsapi_ticket and
 * SendToWeChat only read through GetAccess_token.
 */
using System;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// 微信access_token、jsapi_ticket、卡券api_ticket，过期前缓存复用
    /// </summary>
    public class Access_token
    {
        public string access_token = string.Empty;
        public string ticket = string.Empty;
        public string ticket_wxcard = string.Empty;

        private static Access_token cache = null;
        private static DateTime expireTime = DateTime.MinValue;
        private static readonly object lockObj = new object();

        public static Access_token GetAccess_token()
        {
            lock (lockObj)
            {
                // While expireTime lies ahead, the cached instance is returned without any
                // request.
                if (cache != null && DateTime.Now < expireTime)
                {
                    return cache;
                }
                Access_token token = new Access_token();
                int expiresIn;
                token.access_token = GetWeChatValue("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid=" + ConfigurationManager.AppSettings["appId"]
                    + "&secret=" + ConfigurationManager.AppSettings["appsecret"], "access_token", out expiresIn);
                // A failed token fetch returns the empty instance without touching cache or
                // expireTime, so the failure is not cached and the next call tries again.
                if (token.access_token.Length == 0)
                {
                    return token;
                }
                int ticketExpiresIn, cardExpiresIn;
                token.ticket = GetWeChatValue("https://api.weixin.qq.com/cgi-bin/ticket/getticket?type=jsapi&access_token=" + token.access_token, "ticket", out ticketExpiresIn);
                token.ticket_wxcard = GetWeChatValue("https://api.weixin.qq.com/cgi-bin/ticket/getticket?type=wx_card&access_token=" + token.access_token, "ticket", out cardExpiresIn);
                //提前5分钟过期
                expireTime = DateTime.Now.AddSeconds(Math.Min(expiresIn, Math.Min(ticketExpiresIn, cardExpiresIn)) - 300);
                cache = token;
                return cache;
            }
        }

        //请求微信接口，取返回的字段值与有效期(秒)，失败返回空串
        private static string GetWeChatValue(string url, string name, out int expiresIn)
        {
            string msg, result;
            expiresIn = 0;
            if (!CommonFunction.SendHttpGetRequest(out msg, url, out result))
            {
                CommonFunction.BfLog.Error("Access_token-GetWeChatValue", name, msg);
                return string.Empty;
            }
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(result);
            // TryParse leaves expiresIn at 0 when expires_in is missing or not an integer.
            int.TryParse(CommonFunction.GetJObjectValue(jsonObj, "expires_in"), out expiresIn);
            string value = CommonFunction.GetJObjectValue(jsonObj, name);
            // An HTTP success can still carry a WeChat error body that lacks the field, so the
            // whole body is logged.
            if (value.Length == 0)
            {
                CommonFunction.BfLog.Error("Access_token-GetWeChatValue", name, result);
            }
            return value;
        }
    }

    /// <summary>
    /// 网页JS-SDK的jsapi_ticket
    /// </summary>
    public class Jsapi_ticket
    {
        public static string IsJsapi_ticket()
        {
            return Access_token.GetAccess_token().ticket;
        }
    }

    /// <summary>
    /// 调用微信接口，地址中的ACCESSTOKEN换成当前access_token
    /// </summary>
    public class SendToWeChat
    {
        public static bool WXRequestString(out string status, out string response, string url, bool isPost, string data)
        {
            string msg;
            if (url.Contains("ACCESSTOKEN"))
            {
                // The token is read through GetAccess_token, so an expired one is renewed before
                // substitution. Every occurrence of the placeholder is replaced.
                url = url.Replace("ACCESSTOKEN", Access_token.GetAccess_token().access_token);
            }
            bool success = isPost ? CommonFunction.SendHttpPostRequest(out msg, url, data, out response)
                : CommonFunction.SendHttpGetRequest(out msg, url, out response);
            status = success ? "请求成功" : msg;
            return success;
        }
    }
}
