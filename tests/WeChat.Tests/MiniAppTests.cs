using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// 小程序：WeChatMiniAppUser.ashx(工作20-23)、WeChatMiniAppInterface.ashx(19)
    /// </summary>
    public class MiniAppTests
    {
        const string Member = "oMINI_member_0001", Guest = "oMINI_guest_0002";

        //微信给小程序的加密数据：AES-128-CBC，PKCS7，密钥为 session_key
        static JObject Encrypted(string code, object plain)
        {
            string sessionKey = (string)Site.Data["users"].First(u => (string)u["js_code"] == code)["session_key"];
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(sessionKey);
                // A fresh IV is made for each call and sent beside the ciphertext.
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(plain));
                return new JObject { ["code"] = code, ["iv"] = Convert.ToBase64String(aes.IV),
                    ["encryptedData"] = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)) };
            }
        }

        //小程序的签名：MD5(密钥 + 去掉空格的data + timestamp + unionid + 密钥)，大写
        static string Sign(JObject data)
        {
            // Call sends no unionid, so nothing sits between the timestamp and the closing key.
            // The timestamp must equal the one Call puts in the body. Every space is removed,
            // including spaces inside values.
            return Site.Md5("YOUR_SIGN_KEY" + data.ToString(Formatting.None).Replace(" ", "") + "1796900000" + "YOUR_SIGN_KEY").ToUpper();
        }

        /// <summary>
        /// The sign is computed unless one is given; a JSON-null token is not a C# null, so it is
        /// sent as a null sign. Defaults are checkLogin 1 and publicid 9001.
        /// </summary>
        static JObject Call(string handler, string service, JObject data, int checkLogin = 1, string token = "", string ver = "1.0", int publicid = 9001, JToken sign = null)
        {
            JObject body = new JObject { ["ver"] = ver, ["publicid"] = publicid, ["checkLogin"] = checkLogin, ["token"] = token, ["timestamp"] = 1796900000, ["data"] = data, ["sign"] = sign ?? Sign(data) };
            return Site.Post("/mywechat/app/" + handler + ".ashx?service=" + service, body.ToString(Formatting.None)).Json;
        }

        static JObject User(string service, JObject data)
        {
            return Call("WeChatMiniAppUser", service, data);
        }

        static readonly object Phone = new { phoneNumber = "13800000001", purePhoneNumber = "13800000001", countryCode = "86" };

        [Fact]
        public void LoginToken_ForAMemberGivesTheUserToken()
        {
            JObject reply = User("WeChatMiniApp.getLoginToken", Encrypted("JSCODE_0001", new { nickName = "张三" }));

            Assert.Equal(0, (int)reply["apiStatus"]);
            // A member gets token 3 and a userToken of the form publicid@@openid@@unionid@@
            // followed by 64 upper-case hex characters.
            Assert.Equal(3, (int)reply["data"]["token"]);
            Assert.Matches("^9001@@" + Member + "@@oUNION_member_0001@@[0-9A-F]{64}$", (string)reply["data"]["userToken"]);
            Assert.True((int)reply["timestamp"] > 0);
        }

        [Fact]
        public void LoginToken_GuestUnknownCodeAndMissingCode()
        {
            JObject guest = User("WeChatMiniApp.getLoginToken", Encrypted("JSCODE_0002", new { nickName = "李四", gender = "2", avatarUrl = "http://a/b.png", unionId = "oUNION_guest_0002" }));
            // A guest gets token 1 and no userToken, and the decrypted profile fields are echoed
            // back.
            Assert.Equal(1, (int)guest["data"]["token"]);
            Assert.Equal("", (string)guest["data"]["userToken"]);
            Assert.Equal("李四", (string)guest["data"]["nickName"]);
            Assert.Equal("2", (string)guest["data"]["gender"]);
            Assert.Equal("http://a/b.png", (string)guest["data"]["avatarUrl"]);
            Assert.Equal("oUNION_guest_0002", (string)guest["data"]["unionid"]);

            // An unknown code gives token 0, while a missing code is a failure with apiStatus 1.
            Assert.Equal(0, (int)User("WeChatMiniApp.getLoginToken", new JObject { ["code"] = "NO_SUCH_CODE" })["data"]["token"]);
            JObject noCode = User("WeChatMiniApp.getLoginToken", new JObject());
            Assert.Equal(1, (int)noCode["apiStatus"]);
            Assert.Equal("缺少登陆令牌，请刷新或重新登陆", (string)noCode["info"]);
        }

        [Fact]
        public void UserPhone_DecryptsThePhoneNumber()
        {
            JObject reply = User("WeChatMiniApp.getUserPhone", Encrypted("JSCODE_0002", Phone));

            Assert.Equal("13800000001", (string)reply["data"]["phoneNumber"]);
            Assert.Equal("13800000001", (string)reply["data"]["purePhoneNumber"]);
            Assert.Equal("86", (string)reply["data"]["countryCode"]);
            Assert.Equal(Guest, (string)reply["data"]["openid"]);
            Assert.Equal(Guest, (string)reply["data"]["unionid"]);

            JObject broken = Encrypted("JSCODE_0002", Phone);
            // Twenty zero bytes cannot be decrypted as the payload, so the phone lookup fails.
            broken["encryptedData"] = Convert.ToBase64String(new byte[20]);
            JObject failed = User("WeChatMiniApp.getUserPhone", broken);
            Assert.Equal(1, (int)failed["apiStatus"]);
            Assert.Equal("手机号码,小程序获取失败!", (string)failed["info"]);
        }

        [Fact]
        public void UserPhoneCheckVip_MemberPhoneGivesTheTokenOtherPhoneDoesNot()
        {
            JObject member = User("WeChatMiniApp.getUserPhoneCheckVip", Encrypted("JSCODE_0002", Phone));
            // A phone that belongs to a member gives isvip 3 and that member's token, even though
            // the caller signed in as the guest.
            Assert.Equal(3, (int)member["data"]["isvip"]);
            Assert.Matches("^9001@@oFAN1_member_0001@@oUNION_member_0001@@[0-9A-F]{64}$", (string)member["data"]["userToken"]);

            JObject other = User("WeChatMiniApp.getUserPhoneCheckVip", Encrypted("JSCODE_0002", new { phoneNumber = "13900000002", purePhoneNumber = "13900000002", countryCode = "86" }));
            Assert.Equal(1, (int)other["data"]["isvip"]);
            Assert.Equal("", (string)other["data"]["userToken"]);
        }

        [Fact]
        public void UserRunData_GivesDatesAndSteps()
        {
            // Local midnight of the day as Unix seconds; the reply turns it back into a yyyy-MM-dd
            // string.
            long day = (long)(new DateTime(2026, 12, 9) - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds;
            JObject reply = User("WeChatMiniApp.getUserRunData", Encrypted("JSCODE_0002", new { stepInfoList = new[] { new { timestamp = day, step = 8123 } } }));

            Assert.Equal("2026-12-09", (string)reply["data"]["stepInfoList"][0]["timestamp"]);
            Assert.Equal(8123, (int)reply["data"]["stepInfoList"][0]["step"]);
        }

        [Fact]
        public void MiniAppUser_UnknownServiceAndGet()
        {
            JObject unknown = User("WeChatMiniApp.noSuchService", new JObject { ["code"] = "JSCODE_0001" });
            Assert.Equal("请求的接口服务无效", (string)unknown["info"]);
            Assert.True((int)unknown["timestamp"] > 0);
            // The handler refuses GET requests.
            Assert.Equal("非法的请求方式", (string)Site.Get("/mywechat/app/WeChatMiniAppUser.ashx?service=WeChatMiniApp.getLoginToken").Json["info"]);
        }

        static string Token()
        {
            // Signs in with only the member's js code and no encrypted data, and takes the
            // userToken.
            return (string)User("WeChatMiniApp.getLoginToken", new JObject { ["code"] = "JSCODE_0001" })["data"]["userToken"];
        }

        [Fact]
        public void Interface_PassesTheCallWithTheTokensUser()
        {
            int mark = Site.Received().Count;
            // With checkLogin 0 the token alone identifies the user. The forwarded body carries
            // the token's openid, unionid and the publicid, with data as a JSON string.
            JObject reply = Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject { ["page"] = 1 }, 0, Token());

            Assert.Equal(0, (int)reply["apiStatus"]);
            Assert.Equal("8800001234", (string)reply["data"]["vipNo"]);
            JObject sent = JObject.Parse((string)Site.ReceivedSince(mark, "/WXHandler.ashx", "WeChat.getVipInfo").Single()["body"]);
            Assert.Equal(Member, (string)sent["openid"]);
            Assert.Equal("oUNION_member_0001", (string)sent["unionid"]);
            Assert.Equal(9001, (int)sent["publicid"]);
            Assert.Equal(1, (int)JObject.Parse((string)sent["data"])["page"]);
        }

        [Fact]
        public void Interface_ParameterChecks()
        {
            // An empty ver is reported by name.
            Assert.Equal("接口参数缺失:ver", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject(), 0, Token(), ver: "")["info"]);
            JObject noToken = Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject(), 0);
            Assert.Equal("接口参数缺失:token", (string)noToken["info"]);
            // A missing token is reported together with isVip 3.
            Assert.Equal(3, (int)noToken["isVip"]);
            Assert.Equal("接口参数无效:token", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject(), 0, "not-a-token")["info"]);
            //未签名的Token、其他公众号的Token
            Assert.Equal("接口参数无效:token", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject(), 0, "9001@@" + Member + "@@oUNION_member_0001")["info"]);
            Assert.Equal("接口参数无效:token", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject(), 0, Token(), publicid: 9002)["info"]);
        }

        [Fact]
        public void Interface_WrongOrMissingSignAndSqlWordsAreNotPassedOn()
        {
            string token = Token();
            int mark = Site.Received().Count;
            JObject page = new JObject { ["page"] = 1 };
            // A wrong sign, a null sign and a value containing SQL words are each refused.
            Assert.Equal("非法请求:签名错误", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", page, 0, token, sign: "0123456789ABCDEF0123456789ABCDEF")["info"]);
            Assert.Equal("非法请求:签名错误", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", page, 0, token, sign: JValue.CreateNull())["info"]);
            Assert.Equal("非法请求:非法参数", (string)Call("WeChatMiniAppInterface", "WeChat.getVipInfo", new JObject { ["name"] = "x;drop table vip" }, 0, token)["info"]);
            // None of the refused calls reaches the CRM handler.
            Assert.Empty(Site.ReceivedSince(mark, "/WXHandler.ashx"));
        }

        [Fact]
        public void Interface_CouponOrderGoesThroughTheCrowdCounter()
        {
            string token = Token();
            // Two concurrent coupon orders with the same token: exactly one passes, and the other
            // is told to wait 30 seconds and retry every 5.
            Task<JObject>[] calls = Enumerable.Range(0, 2)
                .Select(i => Task.Run(() => Call("WeChatMiniAppInterface", "WeChat.submitBuyCouponUnifiedorder", new JObject { ["couponId"] = 5 }, 0, token))).ToArray();
            JObject[] replies = calls.Select(t => t.Result).ToArray();

            JObject passed = replies.Single(r => (int)r["apiStatus"] == 0);
            Assert.StartsWith("CP", (string)passed["data"]["orderNo"]);
            JObject crowded = replies.Single(r => (int)r["apiStatus"] == 3);
            Assert.Equal(30, (int)crowded["waittotalsec"]);
            Assert.Equal(5, (int)crowded["reqintervalsec"]);
        }
    }
}
