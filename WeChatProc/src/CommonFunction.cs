/*
 * Shared static helpers for the WeChat service: named log writers, an atomic counter, HTTP
 * GET/POST, JSON and hashing helpers, 3DES, and WeChat secure-mode message decryption and
 * encryption. Requests from Access_token, SendToWeChat, the TELVOTIX manager and the payment
 * HttpService all go through HttpRequest, which reports failure as a message instead of throwing.
 * The message crypto reads token, EncodingAESKey and appId from app settings on each call. The
 * current request's authorising user is held per async flow.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using BFLogFactory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// 公共函数：HTTP请求、加解密、微信消息加解密、日志
    /// </summary>
    public class CommonFunction
    {
        //日志
        public static LogWriter BfLog = new LogWriter("BfLog");
        /// <summary>
        /// Each writer's name becomes its file prefix, e.g. MsgLog_yyyyMMdd.log.
        /// </summary>
        public static LogWriter MsgLog = new LogWriter("MsgLog");
        public static LogWriter InterfaceLog = new LogWriter("InterfaceLog");

        //优惠券活动人数计数器
        public static Counter clientCouponCounter = new Counter();

        /// <summary>
        /// AsyncLocal keeps one value per logical call flow. The value follows awaits and is copied
        /// into tasks started afterwards, and a value set inside a child flow does not reach back
        /// to the caller.
        /// </summary>
        private static AsyncLocal<string> asyncLocalMAuthId = new AsyncLocal<string>();

        /// <summary>
        /// 线程安全计数器，Inc/Dec 返回新的计数
        /// </summary>
        public class Counter
        {
            private int count = 0;
            public int Inc(int step)
            {
                // Interlocked.Add returns the value after the change, so from 0, two Inc(1) calls
                // return 1 and then 2. Dec(step) is the same add with -step.
                return Interlocked.Add(ref count, step);
            }
            public int Dec(int step)
            {
                return Interlocked.Add(ref count, -step);
            }
        }

        #region HTTP请求
        /// <summary>
        /// GET请求(UTF-8)，成功时msg为空
        /// </summary>
        public static bool SendHttpGetRequest(out string msg, string url, out string result)
        {
            // The content type is applied only to POST, so here it has no effect.
            return HttpRequest("GET", url, null, "application/x-www-form-urlencoded", out msg, out result);
        }

        /// <summary>
        /// POST请求(UTF-8)，成功时msg为空
        /// </summary>
        public static bool SendHttpPostRequest(out string msg, string url, string data, out string result)
        {
            return HttpRequest("POST", url, data, "application/x-www-form-urlencoded", out msg, out result);
        }

        /// <summary>
        /// Returns true exactly when no exception occurred. msg is then empty and result holds the
        /// body. For a non-2xx status GetResponse throws a WebException, so the body of such a
        /// reply is not read.
        /// </summary>
        internal static bool HttpRequest(string method, string url, string data, string contentType, out string msg, out string result)
        {
            msg = string.Empty;
            result = string.Empty;
            try
            {
                //微信接口地址可由配置WeChatApiHost改指到其他服务
                string apiHost = ConfigurationManager.AppSettings["WeChatApiHost"];
                // Only the host prefix is swapped, and the setting's trailing slash is trimmed so
                // the path keeps exactly one slash. URLs for any other host pass unchanged.
                foreach (string wxHost in new string[] { "https://api.weixin.qq.com", "https://api.mch.weixin.qq.com" })
                {
                    if (!string.IsNullOrEmpty(apiHost) && url.StartsWith(wxHost))
                    {
                        url = apiHost.TrimEnd('/') + url.Substring(wxHost.Length);
                    }
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // The timeout is in milliseconds. Timeouts surface as exceptions from
                // GetRequestStream or GetResponse and end in the catch below.
                request.Timeout = 30000;
                if (method == "POST")
                {
                    // ContentLength must equal the UTF-8 byte count, not the character count,
                    // because Chinese characters take several bytes each. A null body sends zero
                    // bytes.
                    byte[] buf = Encoding.UTF8.GetBytes(data ?? string.Empty);
                    request.ContentType = contentType;
                    request.ContentLength = buf.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(buf, 0, buf.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Invalid URLs, timeouts and error statuses all arrive here as text only.
                msg = ex.Message;
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 获取POST提交的数据(UTF-8)
        /// </summary>
        public static string Get_POST_Str(HttpContext context)
        {
            // Disposing the reader also closes the request's input stream.
            using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        //读JSON时日期、小数保持原样
        private static readonly JsonSerializerSettings jsonKeepValues = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };

        /// <summary>
        /// 报文中以字符串传入的JSON对象(如 "data":"{...}")还原为对象，其他值不变；不是JSON时原样返回
        /// </summary>
        public static string JsonStringToObject(string json)
        {
            JToken token;
            try
            {
                token = JsonConvert.DeserializeObject<JToken>(json, jsonKeepValues);
            }
            catch (JsonException)
            {
                return json;
            }
            // When parsing yields null, json is returned as it came. Otherwise the output is
            // re-serialised compactly, so original whitespace is lost even when nothing was
            // expanded.
            return token == null ? json : JsonStringToObject(token).ToString(Newtonsoft.Json.Formatting.None);
        }

        private static JToken JsonStringToObject(JToken token)
        {
            // Only string tokens are candidates. Other types get an empty text, which fails the
            // brace test.
            string text = token.Type == JTokenType.String ? ((string)token).Trim() : string.Empty;
            // Example: {"data":"{\"a\":1}"} becomes {"data":{"a":1}}. A string that looks like an
            // object but fails to parse stays a string, and array strings such as "[1]" are never
            // expanded.
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                try
                {
                    token = JsonConvert.DeserializeObject<JToken>(text, jsonKeepValues);
                }
                catch (JsonException)
                {
                    return token;
                }
            }
            // The freshly parsed object is walked again, so objects stored as strings inside
            // strings are expanded at any depth.
            if (token is JObject)
            {
                foreach (JProperty property in ((JObject)token).Properties())
                {
                    // Only the value is replaced; property names and their order stay.
                    property.Value = JsonStringToObject(property.Value);
                }
            }
            else if (token is JArray)
            {
                JArray array = (JArray)token;
                for (int i = 0; i < array.Count; i++)
                {
                    array[i] = JsonStringToObject(array[i]);
                }
            }
            return token;
        }
        #endregion

        #region 加密
        /// <summary>
        /// SHA1，小写十六进制
        /// </summary>
        public static string Get_SHA_Method1(string strSource)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // BitConverter yields pairs like "A1-0F". Removing the dashes and lowering gives
                // the 40-character digest.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(strSource))).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// MD5，小写十六进制
        /// </summary>
        public static string MD5(string str)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // Yields 32 hex characters of the UTF-8 bytes of str.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// MD5，大写十六进制
        /// </summary>
        public static string MD5Encrypt(string str)
        {
            return MD5(str).ToUpper();
        }

        /// <summary>
        /// 3DES加密(CBC)，返回Base64
        /// </summary>
        public static string DES3Encrypt(string text, string key, string iv, string encoding)
        {
            // The same encoding turns key, IV and text into bytes. An unknown name makes
            // GetEncoding throw.
            Encoding enc = Encoding.GetEncoding(encoding);
            using (TripleDES des = DES3Create(key, iv, enc))
            {
                byte[] buf = enc.GetBytes(text);
                // The ciphertext is PKCS7-padded CBC, a multiple of 8 bytes before Base64.
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(buf, 0, buf.Length));
            }
        }

        /// <summary>
        /// 3DES解密(CBC)，text为Base64
        /// </summary>
        public static string DES3Decrypt(string text, string key, string iv, string encoding)
        {
            Encoding enc = Encoding.GetEncoding(encoding);
            using (TripleDES des = DES3Create(key, iv, enc))
            {
                byte[] buf = Convert.FromBase64String(text);
                // Bad Base64, a key or IV that differs from the encrypting side, or invalid
                // padding all throw, and nothing is caught here.
                return enc.GetString(des.CreateDecryptor().TransformFinalBlock(buf, 0, buf.Length));
            }
        }

        //密钥不是16或24字节时补0或截取到24字节，向量取8字节
        private static TripleDES DES3Create(string key, string iv, Encoding enc)
        {
            byte[] keyBytes = enc.GetBytes(key);
            // Example: a 10-byte key gets 14 zero bytes to reach 24, and a 30-byte key is cut to
            // 24. The Key setter throws for a known weak 3DES key, such as equal halves of a
            // 16-byte key.
            if (keyBytes.Length != 16 && keyBytes.Length != 24)
            {
                Array.Resize(ref keyBytes, 24);
            }
            byte[] ivBytes = enc.GetBytes(iv);
            Array.Resize(ref ivBytes, 8);
            TripleDES des = TripleDES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.PKCS7;
            des.Key = keyBytes;
            des.IV = ivBytes;
            return des;
        }
        #endregion

        #region 微信消息加解密(安全模式)
        /// <summary>
        /// 解密微信推送的消息，返回0成功，其他为微信定义的错误码
        /// </summary>
        public static int DecryptMsg(string msgSignature, string timestamp, string nonce, string postData, ref string sMsg)
        {
            string encrypt;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(postData);
                // Malformed XML, or a missing Encrypt element (a null reference), ends in the
                // catch as a parse error.
                encrypt = doc.DocumentElement.SelectSingleNode("Encrypt").InnerText;
            }
            catch (Exception)
            {
                return -40002;//ParseXml_Error
            }
            // The signature covers the Base64 ciphertext and is checked before any decryption.
            if (MsgSignature(timestamp, nonce, encrypt) != msgSignature)
            {
                return -40001;//ValidateSignature_Error
            }
            byte[] aesKey;
            if (!GetAesKey(out aesKey))
            {
                return -40004;//IllegalAesKey
            }
            byte[] plain;
            try
            {
                byte[] cipher = Convert.FromBase64String(encrypt);
                using (Aes aes = AesCreate(aesKey))
                {
                    plain = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                }
                // The cipher uses PaddingMode.None, so the 32-byte-block padding is removed by
                // hand. A last byte outside 1..32 counts as no padding.
                int pad = plain[plain.Length - 1];
                if (pad < 1 || pad > 32) pad = 0;
                // Plain layout: 16 random bytes, a 4-byte big-endian message length, the message,
                // the appId, then padding. Example: length bytes 00 00 01 2C give len 300, so the
                // message spans offsets 20..319 and the appId starts at 320.
                int len = (plain[16] << 24) | (plain[17] << 16) | (plain[18] << 8) | plain[19];
                // A corrupt len makes GetString throw, and the catch reports it as a decryption
                // error.
                string appId = Encoding.UTF8.GetString(plain, 20 + len, plain.Length - pad - 20 - len);
                if (appId != ConfigurationManager.AppSettings["appId"])
                {
                    return -40005;//ValidateAppid_Error
                }
                // sMsg is set only on success, so every error return leaves the caller's value
                // unchanged.
                sMsg = Encoding.UTF8.GetString(plain, 20, len);
            }
            catch (Exception)
            {
                return -40007;//DecryptAES_Error
            }
            return 0;
        }

        /// <summary>
        /// 加密回复微信的消息，返回0成功，其他为微信定义的错误码
        /// </summary>
        public static int EncryptMsg(string replyMsg, string timestamp, string nonce, ref string sEncryptMsg)
        {
            byte[] aesKey;
            if (!GetAesKey(out aesKey))
            {
                return -40004;//IllegalAesKey
            }
            string encrypt;
            try
            {
                byte[] random = new byte[16];
                // The random prefix only varies the ciphertext; DecryptMsg skips it without
                // checking.
                new Random().NextBytes(random);
                byte[] msg = Encoding.UTF8.GetBytes(replyMsg);
                byte[] appId = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["appId"] ?? string.Empty);
                // Pads to a multiple of 32, and an exact multiple still gets a full block of 32,
                // which stays within the 1..32 that DecryptMsg accepts. Example: 20 + 100 + 18 =
                // 138, 138 % 32 = 10, so pad is 22 and the total is 160.
                int pad = 32 - (20 + msg.Length + appId.Length) % 32;
                byte[] plain = new byte[20 + msg.Length + appId.Length + pad];
                Buffer.BlockCopy(random, 0, plain, 0, 16);
                // Writes the length big-endian at offsets 16..19, where DecryptMsg reads it back.
                plain[16] = (byte)(msg.Length >> 24); plain[17] = (byte)(msg.Length >> 16);
                plain[18] = (byte)(msg.Length >> 8); plain[19] = (byte)msg.Length;
                Buffer.BlockCopy(msg, 0, plain, 20, msg.Length);
                Buffer.BlockCopy(appId, 0, plain, 20 + msg.Length, appId.Length);
                for (int i = plain.Length - pad; i < plain.Length; i++) plain[i] = (byte)pad;
                using (Aes aes = AesCreate(aesKey))
                {
                    encrypt = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                }
            }
            catch (Exception)
            {
                return -40006;//EncryptAES_Error
            }
            // The signature is computed over the Base64 ciphertext with the caller's timestamp and
            // nonce, which are echoed into the reply.
            sEncryptMsg = "<xml><Encrypt><![CDATA[" + encrypt + "]]></Encrypt><MsgSignature><![CDATA[" + MsgSignature(timestamp, nonce, encrypt)
                + "]]></MsgSignature><TimeStamp>" + timestamp + "</TimeStamp><Nonce><![CDATA[" + nonce + "]]></Nonce></xml>";
            return 0;
        }

        //msg_signature：token、timestamp、nonce、密文字典序排序后拼接做SHA1
        private static string MsgSignature(string timestamp, string nonce, string encrypt)
        {
            string[] arr = { ConfigurationManager.AppSettings["token"] ?? string.Empty, timestamp ?? string.Empty, nonce ?? string.Empty, encrypt };
            // An ordinal sort compares character codes, so the order does not depend on the
            // culture.
            Array.Sort(arr, string.CompareOrdinal);
            return Get_SHA_Method1(string.Concat(arr));
        }

        private static bool GetAesKey(out byte[] aesKey)
        {
            aesKey = null;
            string encodingAESKey = ConfigurationManager.AppSettings["EncodingAESKey"];
            // 43 Base64 characters plus one "=" make 44, which decode to a 32-byte AES-256 key.
            // Invalid characters make FromBase64String throw outside the callers' try blocks, so
            // the exception reaches whoever called DecryptMsg or EncryptMsg.
            if (encodingAESKey == null || encodingAESKey.Length != 43)
            {
                return false;
            }
            aesKey = Convert.FromBase64String(encodingAESKey + "=");
            return true;
        }

        private static Aes AesCreate(byte[] aesKey)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.Key = aesKey;
            byte[] iv = new byte[16];
            // The IV is the first 16 bytes of the key, so both sides derive it without sending it.
            Array.Copy(aesKey, iv, 16);
            aes.IV = iv;
            return aes;
        }
        #endregion

        /// <summary>
        /// Unix时间戳(秒)
        /// </summary>
        public static int ConvertDateTimeInt(DateTime time)
        {
            // ToLocalTime treats the unspecified 1970-01-01 as UTC and shifts it to local time,
            // e.g. to 08:00 in UTC+8. time must therefore be local for the difference to be Unix
            // seconds.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// 取JObject属性值，不存在时返回空串
        /// </summary>
        public static string GetJObjectValue(JObject jsonObj, string name)
        {
            JToken token = jsonObj == null ? null : jsonObj[name];
            // Non-string values come back in JSON text form, e.g. the number 7200 gives "7200" and
            // an object gives indented JSON.
            return token == null ? string.Empty : token.ToString();
        }

        #region 当前请求的授权方与公众号
        public static void setMAuthId(string m_authId)
        {
            // The value is visible only to code running later in the same async flow.
            asyncLocalMAuthId.Value = m_authId;
        }

        public static string getMAuthid()
        {
            // An unset flow gives an empty string, not null.
            return asyncLocalMAuthId.Value ?? string.Empty;
        }

        public static int getasyncLocalPublicId()
        {
            // Reads the setting on every call. A missing setting gives 0 through
            // Convert.ToInt32(null), and a non-numeric one throws.
            return Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]);
        }
        #endregion
    }
}
