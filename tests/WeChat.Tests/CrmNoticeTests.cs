using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using WeChatProc;
using WeChatProc.WeChatMsg;
using WeChatProc.WeChatPlat;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// CRM通知：SendMessage.ashx 报文(工作11-13)、一键下发(28)、请求签名(30)、小程序统一服务消息推送(1)
    /// </summary>
    public class CrmNoticeTests
    {
        const string Member = "oFAN1_member_0001";

        public CrmNoticeTests()
        {
            // Must run before any in-process WeChatProc call. Site.UseTestConfig is guarded, so
            // only the first call in the test run does the work.
            Site.UseTestConfig();
        }

        /// <summary>
        /// Frames a request as the handler expects: the tag, the four-character function code, the
        /// body's UTF-8 byte count as eight zero-padded digits, then the body bytes. The result is
        /// the raw response body, which has a 16-character header of tag plus length and no
        /// function code.
        /// </summary>
        static string Packet(string code, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // The length counts bytes, not characters, so each three-byte Chinese character in the
            // body adds 3 to the count.
            byte[] packet = Encoding.UTF8.GetBytes("BFCRMXML" + code + bytes.Length.ToString("d8")).Concat(bytes).ToArray();
            return Site.Send("POST", "/WeChatWeb/SendMessage.ashx", packet, "application/octet-stream").Body;
        }

        static JObject LastMessage(int mark)
        {
            // Skips the entries that existed at the mark and returns the newest one after it, or
            // null if nothing was sent. Each entry wraps the WeChat payload under "message".
            return Site.State()["messages"].Skip(mark).Select(m => (JObject)m["message"]).LastOrDefault();
        }

        static int MessageCount()
        {
            return ((JArray)Site.State()["messages"]).Count;
        }

        [Fact]
        public void Purchase0502_SendsTheTemplateMessage()
        {
            // The mark is taken before sending, so LastMessage can only see this test's message.
            int mark = MessageCount();
            string answer = Packet("0502", "<bfcrm_req><openid>" + Member + "</openid><member_id>1001</member_id><member_code>8800001234</member_code>"
                + "<time_shopping>2026-12-10 10:30:00</time_shopping><store_name>一号店</store_name><server_bill_id>SB0502</server_bill_id><sale>128.50</sale>"
                + "<balance>300.00</balance><cent>128</cent><valid_cent>1328</valid_cent><viptype>金卡</viptype></bfcrm_req>");

            Assert.StartsWith("BFCRMXML", answer);
            Assert.Contains("<bfcrm_resp success=\"Y\">", answer);
            JObject sent = LastMessage(mark);
            Assert.Equal(Member, (string)sent["touser"]);
            Assert.Equal("TPL_SALE_0502", (string)sent["template_id"]);
            Assert.Equal("http://127.0.0.1:8090/WeChatVip/MemberCloudTicket.aspx?billId=SB0502", (string)sent["url"]);
            // The first line takes the last four digits of member_code (8800001234 gives 1234)
            // plus the viptype.
            Assert.Equal("您尾号1234的金卡消费成功", (string)sent["data"]["first"]["value"]);
            // keyword1 to keyword5 carry the time, the store, sale and balance with a 元 suffix,
            // and a points line that joins cent and valid_cent with a newline.
            Assert.Equal(new[] { "2026-12-10 10:30:00", "一号店", "128.50元", "300.00元", "128分\n积分余额：1328分" },
                Enumerable.Range(1, 5).Select(i => (string)sent["data"]["keyword" + i]["value"]));
        }

        [Fact]
        public void Packets_MissingDataAndUnknownFunctionAreRefused()
        {
            // A missing openid is reported as a request-data fault whose text names the field.
            string noOpenid = Packet("0502", "<bfcrm_req><member_id>1001</member_id><member_code>8800001234</member_code></bfcrm_req>");
            Assert.Contains("success=\"N\"", noOpenid);
            Assert.Contains("<fail_type>reqdata</fail_type>", noOpenid);
            Assert.Contains("openid", noOpenid);

            // An unknown function code is a server-processing fault, and its text includes the
            // code.
            string unknown = Packet("0599", "<bfcrm_req><openid>" + Member + "</openid></bfcrm_req>");
            Assert.Contains("<fail_type>serverproc</fail_type>", unknown);
            Assert.Contains("0599功能代码不存在", unknown);
            //包头长度为包体的字节数
            Assert.Equal(Encoding.UTF8.GetByteCount(unknown) - 16, int.Parse(unknown.Substring(8, 8)));
        }

        [Fact]
        public void CentUsed0503_SendsIncreaseOrUse()
        {
            // The sign of cent picks the wording: -200 is reported as 使用 and 50 as 增加.
            foreach (var cent in new[] { new { value = "-200", type = "使用" }, new { value = "50", type = "增加" } })
            {
                // The mark is retaken on each pass because the loop sends twice.
                int mark = MessageCount();
                string answer = Packet("0503", "<bfcrm_req><openid>" + Member + "</openid><member_id>1001</member_id><member_code>8800001234</member_code>"
                    + "<time_shopping>2026-12-10 11:00:00</time_shopping><store_name>二号店</store_name><cent>" + cent.value + "</cent><valid_cent>1128</valid_cent><vip_name>张三</vip_name></bfcrm_req>");

                Assert.Contains("success=\"Y\"", answer);
                JObject sent = LastMessage(mark);
                Assert.Equal("TPL_CENT_0503", (string)sent["template_id"]);
                Assert.Equal("2026-12-10 11:00:00", (string)sent["data"]["time"]["value"]);
                Assert.Equal(cent.type, (string)sent["data"]["type"]["value"]);
                // Point keeps cent exactly as sent, sign included, so -200 becomes "-200分".
                Assert.Equal(cent.value + "分", (string)sent["data"]["Point"]["value"]);
                Assert.Equal("二号店", (string)sent["data"]["From"]["value"]);
                // The remark repeats the shopping time, the last four digits of the card and
                // valid_cent.
                Assert.Equal("截止2026-12-10 11:00:00，您的尾号1234的卡可用积分为1128积分", (string)sent["data"]["remark"]["value"]);
            }
        }

        [Fact]
        public void AuthCode0504_GivesTheOpenIdOrWeChatPaysError()
        {
            // One auth code resolves to the member's openid and is returned in an OpenId element.
            string answer = Packet("0504", "<bfcrm_req><mch_id>1900000109</mch_id><auth_code>134567890123456789</auth_code></bfcrm_req>");
            Assert.Contains("<OpenId>" + Member + "</OpenId>", answer);

            // The other code gets a WeChat Pay error back, which is returned as a logic fault that
            // carries the error's text.
            string expired = Packet("0504", "<bfcrm_req><mch_id>1900000109</mch_id><auth_code>130000000000000000</auth_code></bfcrm_req>");
            Assert.Contains("<fail_type>logic</fail_type>", expired);
            Assert.Contains("二维码已过期", expired);
        }

        [Fact]
        public void SendMessageFromCRM_SendsTheCrmsPostString()
        {
            int mark = MessageCount();
            string msg;
            // The template is chosen by activityid (7 gives TPL_ACTIVITY_7) and is sent to the
            // touser given.
            Assert.True(WeChatSendMassage.SendMessageFromCRM(out msg, new SendSellMessageFromCRM { touser = "oFAN3_other_0003", activityid = 7 }));

            JObject sent = LastMessage(mark);
            Assert.Equal("oFAN3_other_0003", (string)sent["touser"]);
            Assert.Equal("TPL_ACTIVITY_7", (string)sent["template_id"]);
            Assert.Equal("积分双倍", (string)sent["data"]["keyword1"]["value"]);

            // An activityid with no matching template (99) makes the call return false.
            Assert.False(WeChatSendMassage.SendMessageFromCRM(out msg, new SendSellMessageFromCRM { touser = Member, activityid = 99 }));

            int received = Site.Received().Count;
            Assert.True(WeChatSendMassage.SendMessageFromCRMtest(out msg));
            JObject test = JObject.Parse((string)Site.ReceivedSince(received, "/cgi-bin/message/wxopen/template/send").Single()["body"]);
            Assert.Equal("VIP尊享会员卡", (string)test["data"]["keyword1"]["value"]);
        }

        public class SignItem
        {
            public string code { get; set; }
            public int qty { get; set; }
        }

        /// <summary>
        /// This fixture covers each shape the sign flattening must handle: a string, an int, an
        /// empty string, a list of objects and a nested object.
        /// </summary>
        public class SignSample
        {
            public string name { get; set; }
            public int count { get; set; }
            public string empty { get; set; }
            public List<SignItem> items { get; set; }
            public SignItem detail { get; set; }
        }

        static SignSample Sample()
        {
            return new SignSample
            {
                name = "张三", count = 2, empty = "",
                items = new List<SignItem> { new SignItem { code = "A", qty = 1 }, new SignItem { code = "B", qty = 3 } },
                detail = new SignItem { code = "D", qty = 4 }
            };
        }

        [Fact]
        public void GetSign_IsMd5OfSortedPairsTimestampAndKey()
        {
            // Expected pre-image: name=value pairs sorted by key, nested members written as
            // parent.child, list items as name[index] with three-digit indexes, pairs joined by &,
            // then the timestamp and the key appended. "empty" is absent, so empty values are left
            // out.
            string raw = "count=2&detail.code=D&detail.qty=4&items[000].code=A&items[000].qty=1&items[001].code=B&items[001].qty=3&name=张三" + "1796900000" + "12345678";
            // The whole string is percent-escaped before MD5, and the hex is upper-cased.
            string expected = Site.Md5(Uri.EscapeDataString(raw)).ToUpper();

            // Both signing entry points must give the same result for the same object and
            // timestamp.
            Assert.Equal(expected, MiniAppManagerInterface.GetSign(Sample(), 1796900000));
            Assert.Equal(expected, WeChatPayProc.GetSign(Sample(), 1796900000));
            SignSample changed = Sample();
            // Changing one nested list value (qty 3 to 4) must change the signature.
            changed.items[1].qty = 4;
            Assert.NotEqual(expected, WeChatPayProc.GetSign(changed, 1796900000));

            AppHtml5Interface post;
            // GetPostMsg signs with the current Unix time, so the check recomputes the sign from
            // the timestamp it returned. The time window runs from 5 seconds before to 1 second
            // after now.
            WeChatPayProc.GetPostMsg(Sample(), "", Member, out post);
            Assert.Equal(WeChatPayProc.GetSign(Sample(), post.timestamp), post.sign);
            Assert.InRange(post.timestamp, (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - 5, (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 1);
            Assert.Equal(Member, post.openid);
            // publicid is not taken from any argument, while unionid echoes the empty string that
            // was passed.
            Assert.Equal(9001, post.publicid);
            Assert.Equal("", post.unionid);
            Assert.IsType<SignSample>(post.data);
        }

        [Fact]
        public void BackgroundPush_MiniAppPublicIdUsesUniformSendAndWindowIsChecked()
        {
            WeChatBackgroundProc proc = new WeChatBackgroundProc();
            Assert.False(proc.CanSendWxMsg());   // 测试配置的推送时段为空

            int mark = MessageCount();
            object[] args = { null };
            // The background loop would be stopped by the window check, so the non-public
            // SendTempLateMessage is invoked directly with a single null argument.
            typeof(WeChatBackgroundProc).GetMethod("SendTempLateMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(proc, args);

            JObject sent = LastMessage(mark);
            Assert.Equal("oMINI_member_0001", (string)sent["touser"]);
            // For a mini-program recipient the uniform send format is used, so the template id,
            // page path and data sit under mp_template_msg.
            Assert.Equal("TPL_HYK_CLASS", (string)sent["mp_template_msg"]["template_id"]);
            Assert.Equal("pages/vip/index", (string)sent["mp_template_msg"]["miniprogram"]["pagepath"]);
            Assert.Equal("银卡", (string)sent["mp_template_msg"]["data"]["grade1"]["value"]);
            // After sending, the queued bill 11 is marked with status 1.
            Assert.Equal(1, (int)Site.State()["templateQueue"].First(m => (int)m["billId"] == 11)["status"]);
        }
    }
}
