/*
 * Request and hash helpers for the TELVOTIX platform. Both request methods reuse
 * CommonFunction.HttpRequest, return only the response body and pass the error text out through
 * msg.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using WeChatProc;

namespace WeChatBfplateManager
{
    /// <summary>
    /// TELVOTIX平台接口请求
    /// </summary>
    public class TELVOTIXManager
    {
        public static string RequestPostData(string url, string data, out string msg, string contentType)
        {
            string result;
            // The success flag is dropped: on failure the result is the empty string and only msg
            // shows the error.
            CommonFunction.HttpRequest("POST", url, data, contentType, out msg, out result);
            return result;
        }

        public static string RequestGetData(string url, string data, out string msg)
        {
            string result;
            // data is URL-encoded and appended after "&", so url must already carry a query
            // string. No content type is given because GET sends no body.
            CommonFunction.HttpRequest("GET", url + "&data=" + HttpUtility.UrlEncode(data), null, null, out msg, out result);
            return result;
        }

        /// <summary>
        /// MD5，小写十六进制
        /// </summary>
        public static string GetMD5(string str, string charset)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                // charset picks the bytes that are hashed, so the same text can hash differently
                // under GBK and UTF-8. "x2" gives 32 lowercase hex characters.
                foreach (byte b in md5.ComputeHash(Encoding.GetEncoding(charset).GetBytes(str)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
