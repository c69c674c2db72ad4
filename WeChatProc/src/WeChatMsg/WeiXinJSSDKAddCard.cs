/*
 * Builds the values a page needs to add a WeChat card: the card id from app settings, the current
 * Unix time in seconds, a 32-character hex nonce and a signature over them. GetAddCard drives the
 * flow. GetSignature1 reads ticket_wxcard through Access_token, orders the four values with
 * DictionarySort, joins them and hashes the result with Get_SHA_Method1. Only the cardExt part of
 * the returned config gets the nonce, timestamp and signature.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace WeChatProc.WeChatMsg
{
    public class WeiXinJSSDKAddCardConfig
    {       
        /// <summary>
        /// 自定义版卡券（卡券投放页面）的signature是一次性的
        /// 如果自定义版卡券（卡券投放页面）用signature生成卡券链接之后，
        /// 当开发者再次使用该signature生成卡券链接的时候，返回的结果将会是invalid signature.
        /// precise版卡券（卡券投放页面）同理
        /// </summary>
        public int timestamp = 0;
        public string nonceStr = string.Empty;
        public string signature = string.Empty;
        public string cardid = string.Empty;
        public cardExt cardExt = new cardExt();
    }
    /// <summary>
    /// Extension values signed for one card; GetAddCard fills nonce_str, timestamp and signature,
    /// while code and openid keep their empty defaults.
    /// </summary>
    public class cardExt {
        public string code = string.Empty;
        public string openid = string.Empty;
        public int timestamp = 0;
        public string nonce_str = string.Empty;
        public string signature = string.Empty;
    }
    public class WeChatAddCard
    {        
        private static int ConvertDateTimeInt(DateTime time)
        {
            // new DateTime(1970, 1, 1) has unspecified kind, so ToLocalTime treats it as UTC and
            // returns the epoch in local time; subtracting it from a local time gives seconds
            // since the epoch, and the int cast drops the fraction.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }
        private static string GetSignature1(Int64 timestamp, string nonceStr, string cardid, out string msg)
        {
            msg = string.Empty;
            try
            {
                Access_token h = Access_token.GetAccess_token();
                string ticket = h.ticket_wxcard;

                ArrayList paramArray = new ArrayList();
                paramArray.Add(ticket);
                paramArray.Add(timestamp.ToString());
                paramArray.Add(cardid);
                paramArray.Add(nonceStr);

                // The values are ordered by DictionarySort, not by the order they were added, so
                // the joined string does not depend on the Add calls above.
                paramArray.Sort(new DictionarySort());
                string paramConnStr = "";
                for (int i = 0; i < paramArray.Count; i++) paramConnStr += paramArray[i]?.ToString();
                CommonFunction.BfLog.Error("微信自出穿的获取", timestamp.ToString() + cardid + nonceStr);
                string s = Get_SHA_Method1(paramConnStr); CommonFunction.BfLog.Error("微信签名0的获取", s);
                return s;
            }
            catch (Exception e)
            {
                msg = e.Message;
                return string.Empty;
            }
        }
        private static string Get_SHA_Method1(string strSource)
        {
            SHA1 sha = new SHA1CryptoServiceProvider();
            byte[] Result = sha.ComputeHash(Encoding.Default.GetBytes(strSource));
            // BitConverter gives dash-separated uppercase hex pairs; removing the dashes and
            // lowering the case turns "AB-CD" into "abcd", giving a 40-character digest.
            string pwd = BitConverter.ToString(Result);
            pwd = pwd.Replace("-", "");
            return pwd.ToLower();
        }
        public class DictionarySort : System.Collections.IComparer
        {
            /// <summary>
            /// Compares character codes one position at a time; when one string is a prefix of the
            /// other the shorter one sorts first, e.g. "ab" against "abc" returns 2 - 3 = -1.
            /// </summary>
            public int Compare(object oLeft, object oRight)
            {
                string sLeft = oLeft as string;
                string sRight = oRight as string;
                int iLeftLength = sLeft.Length;
                int iRightLength = sRight.Length;
                int index = 0;
                while (index < iLeftLength && index < iRightLength)
                {
                    if (sLeft[index] < sRight[index])
                        return -1;
                    else if (sLeft[index] > sRight[index])
                        return 1;
                    else
                        index++;
                }
                return iLeftLength - iRightLength;
            }
        }
        /// <summary>
        /// 获取微信卡券
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="card"></param>
        /// <returns></returns>
        public static bool GetAddCard(out string msg,out string ErrorMsg,out WeiXinJSSDKAddCardConfig card)
        {
            ErrorMsg = string.Empty;
            card = new WeiXinJSSDKAddCardConfig();            
            card.cardid = ConfigurationManager.AppSettings["card_id"].ToString();
            int timestamp = ConvertDateTimeInt(DateTime.Now);
            string nonceStr = Guid.NewGuid().ToString("N");
            // msg is set only when signing throws, and signstr is then empty; the method returns
            // true exactly when msg stayed empty.
            string signstr = GetSignature1(Convert.ToInt64(timestamp), nonceStr, card.cardid, out msg);
            
            card.cardExt.nonce_str = nonceStr;
            card.cardExt.timestamp = timestamp;
            card.cardExt.signature = signstr;
            return msg.Length == 0;
        }
    }
}
