/*
 * Runs the official-account message endpoint, the data-saving handler and the signed Telvotix
 * handler end to end through Site's HTTP helpers. It checks both the replies and the requests the
 * site passes on to its CRM and WeChat stubs. Static helpers build inbound XML messages and the
 * sorted-SHA1 signature, and the encrypted-mode region rebuilds the AES message layout so a test
 * can encrypt a request and decrypt the reply. Tests that inspect forwarded requests first record
 * Site.Received().Count and then read only later requests through ReceivedSince, so traffic from
 * other tests is ignored.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WeChatProc.WeChatMsg;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// 公众号消息接口 CYWXIF.ashx、SaveWeChatData.ashx、SaveWeChatDataTELVOTIX.ashx(工作4-10)
    /// </summary>
    public class OfficialAccountTests
    {
        const string Token = "bravaliawechattoken";
        const string AesKey = "Bn8QxVKGO6jkIM1QLeg9n1Wn3wEIhiOI7oGG6Z92IoU";
        const string AppId = "wx6a3b9c2d1e0f4a57";
        const string Cywxif = "/WeChatWeb/Common/CYWXIF.ashx";
        const string Fan = "oFAN1_member_0001";

        /// <summary>
        /// xUnit builds a new instance for every test, so both caches are rebuilt before each one;
        /// SetMenu_WriteTheCaches shows SetMenu writes the menu cache and SetUserAttention the
        /// keyword-answer cache.
        /// </summary>
        public OfficialAccountTests()
        {
            //回复读取的缓存
            Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetUserAttention", "");
            Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetMenu", "");
        }

        /// <summary>
        /// Builds an inbound text message from the given sender to the account; the content goes
        /// into CDATA unescaped.
        /// </summary>
        static string Text(string content, string from = Fan)
        {
            return "<xml><ToUserName><![CDATA[gh_official]]></ToUserName><FromUserName><![CDATA[" + from + "]]></FromUserName><CreateTime>1796900000</CreateTime>"
                + "<MsgType><![CDATA[text]]></MsgType><Content><![CDATA[" + content + "]]></Content><MsgId>1</MsgId></xml>";
        }

        /// <summary>
        /// Builds an inbound event message from the fan; EventKey is present but empty unless a key
        /// is given, as in CLICK and VIEW events.
        /// </summary>
        static string Event(string ev, string key = "")
        {
            return "<xml><ToUserName><![CDATA[gh_official]]></ToUserName><FromUserName><![CDATA[" + Fan + "]]></FromUserName><CreateTime>1796900000</CreateTime>"
                + "<MsgType><![CDATA[event]]></MsgType><Event><![CDATA[" + ev + "]]></Event><EventKey><![CDATA[" + key + "]]></EventKey></xml>";
        }

        /// <summary>
        /// Sorts the parts ordinally and hashes their concatenation, so argument order does not
        /// matter. For example, the digits of the timestamp sort ahead of the lowercase token and
        /// nonce.
        /// </summary>
        static string Signature(params string[] values)
        {
            Array.Sort(values, string.CompareOrdinal);
            return Site.Sha1(string.Concat(values));
        }

        [Fact]
        public void ServerCheck_EchoesOnlyForTheRightSignature()
        {
            string sig = Signature(Token, "1796900000", "n0nce");
            // A timestamp one higher than the signed one breaks the signature and yields an empty
            // body.
            Assert.Equal("echo-4711", Site.Get(Cywxif + "?signature=" + sig + "&timestamp=1796900000&nonce=n0nce&echostr=echo-4711").Body);
            Assert.Equal("", Site.Get(Cywxif + "?signature=" + sig + "&timestamp=1796900001&nonce=n0nce&echostr=echo-4711").Body);
            // Without echostr there is nothing to echo even when the signature matches.
            Assert.Equal("", Site.Get(Cywxif + "?signature=" + sig + "&timestamp=1796900000&nonce=n0nce").Body);
        }

        [Fact]
        public void TextWithKeyword_RepliesItsAnswerAndRecordsTheHit()
        {
            // Requests already received before this point are excluded from the ReceivedSince
            // check below.
            int mark = Site.Received().Count;
            string reply = Site.Post(Cywxif, Text("请问营业时间是几点"), "text/xml").Body;

            // The reply swaps the addresses, so it goes back to the fan and comes from the
            // account.
            Assert.Contains("<ToUserName><![CDATA[" + Fan + "]]></ToUserName>", reply);
            Assert.Contains("<FromUserName><![CDATA[gh_official]]></FromUserName>", reply);
            Assert.Matches("<CreateTime>\\d{10}</CreateTime>", reply);
            Assert.Contains("营业时间：每天10:00-22:00", reply);
            // The keyword hit must be reported exactly once, with the matched question id and the
            // sender's openid.
            JObject hit = JObject.Parse((string)Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.submitKeyWord").Single()["body"]);
            Assert.Equal(101, (int)hit["iAskid"]);
            Assert.Equal(Fan, (string)hit["openid"]);
        }

        [Fact]
        public void Text_CustomerServiceNewsAndDefaultAnswer()
        {
            // This keyword hands the conversation to customer service instead of returning text.
            Assert.Contains("<MsgType><![CDATA[transfer_customer_service]]></MsgType>", Site.Post(Cywxif, Text("转客服"), "text/xml").Body);
            string news = Site.Post(Cywxif, Text("附近门店"), "text/xml").Body;
            Assert.Contains("<ArticleCount>2</ArticleCount>", news);
            Assert.Contains("<Url><![CDATA[http://127.0.0.1:8090/store/2]]></Url>", news);
            // Text that matches no keyword falls back to the default answer.
            Assert.Contains("您好，您的留言已收到", Site.Post(Cywxif, Text("随便说说"), "text/xml").Body);
        }

        [Fact]
        public void Events_SubscribeUnsubscribeClickAndView()
        {
            int mark = Site.Received().Count;
            Assert.Contains("欢迎关注会员中心", Site.Post(Cywxif, Event("subscribe"), "text/xml").Body);
            // Unsubscribe and VIEW produce no reply, only an empty body.
            Assert.Equal("", Site.Post(Cywxif, Event("unsubscribe"), "text/xml").Body);
            // The CLICK answer has the fan's openid appended as a pid query value.
            Assert.Contains("本月会员日：全场积分双倍?pid=" + Fan, Site.Post(Cywxif, Event("CLICK", "201"), "text/xml").Body);
            Assert.Equal("", Site.Post(Cywxif, Event("VIEW", "http://127.0.0.1:8090/WeChatWeb2/Default.aspx"), "text/xml").Body);

            Assert.Single(Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.submitFollow"));
            Assert.Single(Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.submitCancelFollow"));
            // Both the CLICK and the VIEW event are recorded as menu clicks, and the codes must
            // appear in this order.
            string[] clicks = Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.submitMenuClickRecord")
                .Select(r => (string)JObject.Parse((string)r["body"])["sInerCode"]).ToArray();
            Assert.Equal(new[] { "MENU_NEWS", "MENU_VIP" }, clicks);
        }

        [Fact]
        public void LoadBalance_ClickRepliesTheCrmsMenuTextAndRecordsTheClick()
        {
            Site.UseTestConfig();
            int mark = Site.Received().Count;
            string msg = null, reply = null;
            // ReplyMsg is called in-process rather than over HTTP, and LoadBalanceFlag and
            // publicid are passed as name/value pairs; in this mode the menu definition is fetched
            // from the CRM exactly once.
            Site.WithSettings(() => reply = WeChatInterface.ReplyMsg(out msg, Event("CLICK", "201")), "LoadBalanceFlag", "1", "publicid", "1");

            Assert.Contains("本月会员日：全场积分双倍?pid=" + Fan, reply);
            Assert.Single(Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.getMenuDefine"));
            JObject click = JObject.Parse((string)Site.ReceivedSince(mark, "/WeChatInteractiveHandler.ashx", "WeChat.submitMenuClickRecord").Single()["body"]);
            Assert.Equal("MENU_NEWS", (string)click["sInerCode"]);
        }

        #region 安全模式(encrypt_type=aes)
        /// <summary>
        /// The 43-character setting gets its missing "=" so it decodes to a 32-byte AES key.
        /// </summary>
        static byte[] Key { get { return Convert.FromBase64String(AesKey + "="); } }

        /// <summary>
        /// No padding is set because Encrypt pads to 32-byte multiples itself; the IV is the key's
        /// first 16 bytes, and Aes.Create defaults to CBC mode.
        /// </summary>
        static Aes Cipher()
        {
            Aes aes = Aes.Create();
            aes.Padding = PaddingMode.None;
            aes.Key = Key;
            aes.IV = Key.Take(16).ToArray();
            return aes;
        }

        /// <summary>
        /// Layout: 16 zero bytes, the body length as 4 bytes reversed from BitConverter (big-endian
        /// on a little-endian machine), the body, the AppId, then padding.
        /// </summary>
        static string Encrypt(string msg)
        {
            byte[] body = Encoding.UTF8.GetBytes(msg), app = Encoding.UTF8.GetBytes(AppId);
            byte[] len = BitConverter.GetBytes(body.Length).Reverse().ToArray();
            byte[] plain = new byte[16].Concat(len).Concat(body).Concat(app).ToArray();
            // Pads to a multiple of 32 with bytes equal to the pad count. For example, a 70-byte
            // plain gives 32 - 6 = 26 bytes of value 26 (96 total); an exact multiple still gets a
            // full 32-byte block.
            int pad = 32 - plain.Length % 32;
            plain = plain.Concat(Enumerable.Repeat((byte)pad, pad)).ToArray();
            using (Aes aes = Cipher()) return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        static string Decrypt(string encrypt)
        {
            byte[] cipher = Convert.FromBase64String(encrypt);
            byte[] plain;
            using (Aes aes = Cipher()) plain = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
            // Reads the big-endian body length from bytes 16 to 19.
            int len = (plain[16] << 24) | (plain[17] << 16) | (plain[18] << 8) | plain[19];
            // The AppId sits between the body and the padding, whose length is the value of the
            // last byte; a mismatch fails the test.
            Assert.Equal(AppId, Encoding.UTF8.GetString(plain, 20 + len, plain.Length - plain[plain.Length - 1] - 20 - len));
            return Encoding.UTF8.GetString(plain, 20, len);
        }

        [Fact]
        public void Encrypted_RequestIsDecryptedAndReplyEncryptedWithValidSignature()
        {
            string encrypt = Encrypt(Text("营业时间"));
            // In encrypted mode the Encrypt value itself is the fourth signed part next to token,
            // timestamp and nonce.
            string sig = Signature(Token, "1796900000", "aesnonce", encrypt);
            string post = "<xml><ToUserName><![CDATA[gh_official]]></ToUserName><Encrypt><![CDATA[" + encrypt + "]]></Encrypt></xml>";

            string reply = Site.Post(Cywxif + "?encrypt_type=aes&timestamp=1796900000&nonce=aesnonce&msg_signature=" + sig, post, "text/xml").Body;

            string replyEncrypt = Regex.Match(reply, "<Encrypt><!\\[CDATA\\[(.*?)\\]\\]></Encrypt>").Groups[1].Value;
            string replySig = Regex.Match(reply, "<MsgSignature><!\\[CDATA\\[(.*?)\\]\\]></MsgSignature>").Groups[1].Value;
            // The reply is expected to reuse the request's timestamp and nonce in its own
            // signature.
            Assert.Equal(Signature(Token, "1796900000", "aesnonce", replyEncrypt), replySig);
            Assert.Contains("营业时间：每天10:00-22:00", Decrypt(replyEncrypt));

            // A signature over unrelated data is refused with an empty body.
            Assert.Equal("", Site.Post(Cywxif + "?encrypt_type=aes&timestamp=1796900000&nonce=aesnonce&msg_signature=" + Signature("x"), post, "text/xml").Body);
        }
        #endregion

        [Fact]
        public void AccessToken_IsTheIssuedOneAndIsReused()
        {
            JObject first = Site.Get("/WeChatWeb/SaveWeChatData.ashx").Json;
            int mark = Site.Received().Count;
            // The second call must be served from the cached token, so it may not reach
            // /cgi-bin/token.
            JObject second = Site.Get("/WeChatWeb/SaveWeChatData.ashx").Json;

            Assert.Equal((string)first["result"], (string)second["result"]);
            Assert.Empty(Site.ReceivedSince(mark, "/cgi-bin/token"));
            // This searches every received request, because the ticket may have been fetched when
            // the first token was issued.
            Assert.Contains(Site.Received(), r => (string)r["path"] == "/cgi-bin/ticket/getticket" && (string)r["query"]["access_token"] == (string)first["result"]);
            Assert.StartsWith("JSAPI_TICKET_", (string)first["ticket"]);
            Assert.StartsWith("WX_CARD_TICKET_", (string)first["ticket_wxcard"]);
        }

        [Fact]
        public void SetMenuToWechat_CreatesTheMenuOrReturnsWeChatsError()
        {
            string menu = "{\"button\":[{\"type\":\"click\",\"name\":\"今日活动\",\"key\":\"201\"},{\"type\":\"view\",\"name\":\"会员\",\"url\":\"http://127.0.0.1:8090/WeChatWeb2/Default.aspx\"}]}";
            Assert.Equal("ok", (string)Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetMenuToWechat", menu).Json["result"]);
            Assert.Equal("今日活动", (string)Site.State()["menu"]["button"][0]["name"]);

            // A body without "button" is refused, and the stub's error code and message come back
            // as errCode and errMessage.
            JObject refused = Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetMenuToWechat", "{\"menu\":[]}").Json;
            Assert.Equal(1000, (int)refused["errCode"]);
            Assert.Equal("invalid button size", (string)refused["errMessage"]);
        }

        [Fact]
        public void SetMenuAndSetUserAttention_WriteTheCaches()
        {
            Assert.Equal("ok", (string)Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetMenu", "").Json["result"]);
            JObject menu = JObject.Parse(File.ReadAllText(Site.SiteFile("WeChatData/ListOfMenuListCache.TXT")));
            Assert.Equal("MENU_NEWS", (string)menu["EventKey"][1]["sInerCode"]);

            Assert.Equal("ok", (string)Site.Post("/WeChatWeb/SaveWeChatData.ashx?func=SetUserAttention", "").Json["result"]);
            JObject answers = JObject.Parse(File.ReadAllText(Site.SiteFile("WeChatData/ListOfAnswerListCache.TXT")));
            // Pulls each cached answer's MsgType out of its prepared reply XML, so the order of
            // keyWord entries matters.
            string[] kinds = answers["keyWord"].Select(a => Regex.Match((string)a["sAnswer"], "<MsgType><!\\[CDATA\\[(\\w+)\\]\\]>").Groups[1].Value).ToArray();
            Assert.Equal(new[] { "text", "news", "image", "voice", "video", "music", "text", "text" }, kinds);
            // Index 4 is the video answer and must carry its media id.
            Assert.Contains("<MediaId><![CDATA[MEDIA_VIDEO_105]]></MediaId>", (string)answers["keyWord"][4]["sAnswer"]);
        }

        /// <summary>
        /// The verifycode is the uppercase MD5 of the body wrapped on both sides by the secret;
        /// source defaults to the account's AppId.
        /// </summary>
        static Reply Telvotix(string op, string body, string source = AppId, string secret = "8e638e45073a2c2abed682fdde3bd7d4")
        {
            string verifycode = Site.Md5(secret + body + secret).ToUpper();
            return Site.Post("/mywechat/app/SaveWeChatDataTELVOTIX.ashx?op=" + op + "&source=" + source + "&dest=TELVOTIX&verifycode=" + verifycode, body);
        }

        [Fact]
        public void Telvotix_SignedOperationsRun()
        {
            JObject token = Telvotix("GetAccessToken", "{\"ver\":\"1.0\",\"timestamp\":1796900000}").Json;
            Assert.Equal(0, (int)token["RetCode"]);
            // The token returned here must match the one the data-saving handler issues.
            Assert.Equal((string)Site.Get("/WeChatWeb/SaveWeChatData.ashx").Json["result"], (string)token["data"]["result"]);
            Assert.Equal(0, (int)Telvotix("SetMenu", "{}").Json["RetCode"]);
            Assert.Equal(0, (int)Telvotix("SetUserAttention", "{}").Json["RetCode"]);
        }

        [Fact]
        public void Telvotix_WrongVerifycodeOrSourceIsRefused()
        {
            // A verifycode from another secret is refused with 1004, and an unknown source with
            // 1003.
            Assert.Equal(1004, (int)Telvotix("GetAccessToken", "{}", secret: "wrong-secret").Json["RetCode"]);
            Assert.Equal(1003, (int)Telvotix("GetAccessToken", "{}", source: "wx0000000000000000").Json["RetCode"]);
        }
    }
}
