/*
 * Produces the configuration a web page needs to start the WeChat JS-SDK for sharing.
 * GetConfigShareProc looks up the appId and takes a Unix timestamp and a random nonce.
 * GetSignature SHA-1 hashes these together with the current jsapi ticket and the page URL. The
 * same nonce and timestamp are returned in WeiXinJSSDKConfig, because the page must present
 * exactly the values that were signed.
 */
using System;
using System.Text;

namespace WeChatProc.WeChatMsg
{
    #region ***微信关联常量----WeiXinJSSDKConfig***
    /// <summary>
    /// 微信关联----常量
    /// </summary>
    public class WeiXinJSSDKConfig
    {
        /// <summary>
        /// Filled by GetConfigShareProc, which leaves url at its default.
        /// </summary>
        public string appId = string.Empty;
        public int timestamp = 0;
        public string nonceStr = string.Empty;
        public string signature = string.Empty;
        public string url = string.Empty;
    }
    #endregion

    /// <summary>
    /// 页面分享过程
    /// </summary>
    public class WeChatPromShareProc
    {
        

        /// <summary>
        /// 客户端服务器Unix 时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private static int ConvertDateTimeInt(System.DateTime time)
        {
            // The epoch is converted to local time so that subtracting it from a local
            // DateTime.Now gives seconds since the epoch. The cast drops fractional seconds.
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// 获取页面签证
        /// </summary>
        /// <param name="noncestr"></param>
        /// <param name="timestamp"></param>
        /// <param name="url"></param>
        /// <param name="jsapi_ticket"></param>
        /// <returns></returns>
        private static string GetSignature(long timestamp, string nonceStr, string url,out string msg)
        {
         
            msg = string.Empty;
            try
            {
                string jsapi_ticket = Jsapi_ticket.IsJsapi_ticket();
                // Keys follow the fixed order jsapi_ticket, noncestr, timestamp, url, and values
                // are inserted without URL-encoding.
                string toSha = string.Format("jsapi_ticket={0}&noncestr={1}&timestamp={2}&url={3}", jsapi_ticket, nonceStr, timestamp, url);
                
                //加密成SHA1字符
                string shaStr = Get_SHA_Method1(toSha);
                return shaStr;
            }
            catch(Exception ex)
            {
                // Any failure, including fetching the ticket, yields an empty signature with the
                // reason in msg.
                msg = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// SHA1主要算法加密
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        private static string Get_SHA_Method1(string strSource)
        {
            System.Security.Cryptography.SHA1 sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            // Bytes come from Encoding.Default, so non-ASCII characters in the URL are hashed in
            // that encoding. The 20-byte digest becomes 40 lower-case hex characters once
            // BitConverter's dashes are removed.
            byte[] sha1Arr = sha.ComputeHash(System.Text.Encoding.Default.GetBytes(strSource));
            string enText = BitConverter.ToString(sha1Arr);
            enText = enText.Replace("-", "");

            return enText.ToLower();
        }

        /// <summary>
        /// 测试用户分享URL
        /// </summary>
        public static bool GetConfigShareProc(out string msg,out string ErrorMsg, out WeiXinJSSDKConfig share, string url)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            share = new WeiXinJSSDKConfig();

            //获取APPID
            Param_WeChatAPPID pwa;
            string locauthid = CommonFunction.getMAuthid();
            int localpublicid = CommonFunction.getasyncLocalPublicId();
            // Only this lookup sets ErrorMsg, and it does not affect the return value.
            pwa = MiniAppManagerUser.WeChatGetappIdParam(locauthid, localpublicid, out ErrorMsg);
            share.appId = pwa.appId;
       
            //获取Unix时间
            int now = ConvertDateTimeInt(System.DateTime.Now);

            // Every '#' character is removed but text after it is kept, e.g. "a/b#c" becomes
            // "a/bc".
            string UrlParam = url.Replace("#","");

            //获取随机数，签名与页面用同一个
            string noncestr = Guid.NewGuid().ToString("N");

            // Checked after the appId lookup, so an empty URL still triggers that lookup.
            if (UrlParam.Length == 0)
            {
                msg = "url传递错误" + UrlParam;
                return false;
            }

            //获取客户端签证
            string signature = GetSignature(Convert.ToInt64(now), noncestr, UrlParam,out msg);

            share.nonceStr = noncestr;
            share.signature = signature;
            share.timestamp = now;
            // The share fields are filled even when signing failed; only an empty msg marks
            // success.
            return msg.Length == 0 ? true : false;
        }
    }
}
