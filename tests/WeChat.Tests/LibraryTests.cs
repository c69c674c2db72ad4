using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using WeChatBfplateManager;
using WeChatProc;
using WeChatProc.TELVOTIXImgageProc;
using WeChatProc.WeChatMsg;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// 其他程序直接调用的 WeChatProc：会员卡激活(工作25)、短信(26)、图片上传(27)、导航缓存(29)
    /// </summary>
    public class LibraryTests
    {
        const string CardId = "pFS7Fjg8kV1IdDz01r4SQwMkuCKc";

        public LibraryTests()
        {
            Site.UseTestConfig();
        }

        static JObject Card(string code)
        {
            return (JObject)Site.State()["cards"][code];
        }

        [Fact]
        public void MemberCard_DecryptActivateAndUnactivate()
        {
            string msg;
            Wechatcode code;
            // Decrypting gives the plain card code, which activation and unactivation then use.
            Assert.True(WeChatActivate.GetCode(out msg, out code, new Wechatencryptcode { encrypt_code = "ENC_CODE_0002" }));
            Assert.Equal("223456789012", code.code);

            Assert.True(WeChatActivate.ActivateCode(out msg, new WechatActivateCode { code = code.code, card_id = CardId, membership_number = "8800005678" }));
            Assert.True((bool)Card(code.code)["active"]);
            Assert.Equal("8800005678", (string)Card(code.code)["membership_number"]);

            Assert.True(WeChatActivate.unActivateCode(out msg, new WechatUnActivateCode { code = code.code, card_id = CardId }));
            Assert.False((bool)Card(code.code)["active"]);

            //程序目录 + 配置 log.messagejson
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "log/", "datalog_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // The encrypted code appears in today's data log, showing that the request was logged.
            Assert.Contains("ENC_CODE_0002", File.ReadAllText(log));
        }

        [Fact]
        public void MemberCard_RefusedCodeGivesWeChatsMessage()
        {
            string msg;
            Assert.False(WeChatActivate.ActivateCode(out msg, new WechatActivateCode { code = "999999999999", card_id = CardId, membership_number = "1" }));
            // A refused activation returns false, and WeChat's error message is passed through
            // unchanged.
            Assert.Equal("invalid serial code", msg);
        }

        [Fact]
        public void MemberCard_UrlFormInfoAndMiniAppSession()
        {
            string msg, info;
            Wechaturl url;
            Assert.True(WeChatActivate.GetUrl(out msg, out url, new Wechatgeturl { card_id = CardId, outer_str = "crm-register" }));
            // outer_str is carried into the activation URL's query string.
            Assert.Contains("outer_str=crm-register", url.url);

            Assert.True(WeChatActivate.GetInfo(out msg, out info, new Wechatinfo { activate_ticket = "ACT_TICKET_0001" }));
            // info is returned as raw JSON text, so the test parses it to reach the first form
            // field.
            Assert.Equal("13800000001", (string)JObject.Parse(info)["info"]["common_field_list"][0]["value"]);

            Wechatappgetuserinfo session;
            // A js code is exchanged for the mini-program openid and session key.
            Assert.True(WeChatActivate.GetuserInfo(out msg, out session, new Wechatgetuserinfo { code = "JSCODE_0003" }));
            Assert.Equal("oMINI_other_0003", session.openid);
            Assert.Equal("T1YW7sDnXPUceC1cqnhc/Q==", session.session_key);
        }

        [Fact]
        public void PromSendMsg_SendsTheSmsThroughTheSoapService()
        {
            string msg, yzm;
            // The generated code is returned through yzm and must be exactly six digits, appended
            // to the fixed message text.
            Assert.True(WeChatSendIdentifyCode.PromSendMsg(out msg, "oFAN1_member_0001", "13812345678", out yzm));

            JObject sms = (JObject)Site.State()["sms_outbox"].Last();
            Assert.Equal("13812345678", (string)sms["mobiles"]);
            Assert.Matches("^\\d{6}$", yzm);
            Assert.Equal("您的验证码是" + yzm, (string)sms["content"]);
            Assert.Equal("YOUR_SMS_ACCOUNT", (string)sms["account"]);
        }

        [Fact]
        public void PromSendMsg_ChecksTheMobile()
        {
            string msg, yzm;
            // A number that breaks the mobile rule and an empty number get different messages.
            Assert.False(WeChatSendIdentifyCode.PromSendMsg(out msg, "oFAN1_member_0001", "2381234567", out yzm));
            Assert.Equal("手机号不符合规则", msg);
            Assert.False(WeChatSendIdentifyCode.PromSendMsg(out msg, "oFAN1_member_0001", "", out yzm));
            Assert.Equal("手机号不能为空", msg);
            //短信服务拒发
            Assert.False(WeChatSendIdentifyCode.PromSendMsg(out msg, "oFAN1_member_0001", "13900009999", out yzm));
            Assert.Equal("验证码发送失败", msg);
            // When the service refuses to send, the method still sets yzm, to an empty string.
            Assert.Equal("", yzm);
        }

        static List<UploadFileBase64Info> Images(params byte[][] contents)
        {
            // Each content becomes one entry with its own file name and a single-item base64 list.
            return contents.Select((c, i) => new UploadFileBase64Info { fileName = "photo" + i + ".png", files = new List<string> { Convert.ToBase64String(c) } }).ToList();
        }

        [Fact]
        public void UploadFileBase64_StoresEachImage()
        {
            byte[] first = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, second = { 0x89, 0x50, 0x4E, 0x47, 9, 8 };
            UploadFileBase64Result result;
            string msg;
            // The uploaded bytes are downloaded again from the returned URLs in order, so each URL
            // must serve exactly the bytes that were sent.
            Assert.True(TELVOTIXImageProc.uploadFileBase64(Images(first, second), out result, out msg));

            Assert.Equal(2, result.fileUrls.Count);
            using (var web = new System.Net.WebClient())
            {
                Assert.Equal(first, web.DownloadData(result.fileUrls[0]));
                Assert.Equal(second, web.DownloadData(result.fileUrls[1]));
            }
        }

        [Fact]
        public void UploadFileBase64_EmptyListAndWrongSecret()
        {
            UploadFileBase64Result result;
            string msg;
            // An empty list is refused with its own message.
            Assert.False(TELVOTIXImageProc.uploadFileBase64(new List<UploadFileBase64Info>(), out result, out msg));
            Assert.Equal("文件数据缺失！", msg);

            //配置的密钥读入后存在 api_appSecret 中
            FieldInfo secret = typeof(TELVOTIXImageProc).GetField("api_appSecret", BindingFlags.Static | BindingFlags.NonPublic);
            // ApiAppSecret gives the configured value, which is kept so the finally block can put
            // it back.
            string configured = TELVOTIXImageProc.ApiAppSecret;
            secret.SetValue(null, "not-the-platform-secret");
            try
            {
                // With the wrong secret in place, the platform rejects the signature.
                Assert.False(TELVOTIXImageProc.uploadFileBase64(Images(new byte[] { 1 }), out result, out msg));
                Assert.Equal("签名验证失败", msg);
            }
            finally
            {
                secret.SetValue(null, configured);
            }
        }

        /// <summary>
        /// The subclass reaches AddCache, so the test can seed navigation entries under the cache
        /// name and keys that WeChatGetNavigation reads.
        /// </summary>
        class NavigationCache : WeChatWebCache
        {
            public void Store(string json, int publicId, int homeType)
            {
                // Arguments are the cache name, a timeout of 10, the value, then publicId and
                // homeType as keys.
                AddCache("WeChatGetNavigation", 10, json, publicId.ToString(), homeType.ToString());
            }
        }

        [Fact]
        public void Navigation_IsTheOneCachedForPublicIdAndHomeType()
        {
            NavigationCache cache = new NavigationCache();
            cache.Store("[{\"name\":\"首页\"}]", 1, 2);
            cache.Store("[{\"name\":\"扫码\"}]", 1, 0);

            string result, msg;
            // homeType is taken from data.homeType.
            Assert.True(cache.WeChatGetNavigation("{\"publicid\":1,\"data\":{\"homeType\":2}}", out result, out msg));
            Assert.Equal("[{\"name\":\"首页\"}]", result);
            // With no data, homeType 0 is used, so the second seeded entry comes back.
            Assert.True(cache.WeChatGetNavigation("{\"publicid\":1}", out result, out msg));
            Assert.Equal("[{\"name\":\"扫码\"}]", result);

            // A public id with nothing cached fails, and an empty request fails with result set to
            // "".
            Assert.False(cache.WeChatGetNavigation("{\"publicid\":3}", out result, out msg));
            Assert.False(cache.WeChatGetNavigation("", out result, out msg));
            Assert.Equal("", result);
        }

        [Fact]
        public void ServerCache_TimeoutZeroNeverExpires()
        {
            // A timeout of 0 stores the entry with no expiry, so it can be read back at once.
            ServerCacheProc.AddCache("WeChatGetAPPIDS1", 0, "cached", "10", "2");
            Assert.Equal("cached", ServerCacheProc.GetCache<string>("WeChatGetAPPIDS1", "10", "2"));
        }
    }
}
