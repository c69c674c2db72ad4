/*
 * Checks the site's startup work and its CRM-facing pages: the connection test page, the
 * background thread that sends queued template messages and writes each status back, and the
 * AppHandler endpoint that forwards app requests to the CRM. The tests read the stub's state and
 * received requests through Site and wait for the push thread to finish before asserting.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// 网站启动、后台推送线程、CRM连接测试与APP接口转发(工作1、2、3)
    /// </summary>
    public class SiteTests
    {
        [Fact]
        public void TestConnection_ShowsWhatTheCrmAnswered()
        {
            // The page shows the CRM's raw answer, so the handler name and success text come from
            // that answer.
            Reply reply = Site.Get("/WeChatWeb/TestConnection.aspx");

            Assert.Equal(200, reply.Status);
            Assert.Contains("\"handler\": \"WXHandler.ashx\"", reply.Body);
            Assert.Contains("CRM接口服务连接正常", reply.Body);
        }

        [Fact]
        public void BackgroundPush_SendsTheQueueAndWritesStatusBack()
        {
            // Polls until every queue entry with billId below 10 has a nonzero status, except
            // billId 5, which is expected to stay at 0; returning null means the queue is not
            // ready yet.
            JArray queue = Site.WaitFor(() =>
            {
                JArray q = (JArray)Site.State()["templateQueue"];
                return q.Where(m => (int)m["billId"] < 10).All(m => (int)m["billId"] == 5 || (int)m["status"] != 0) ? q : null;
            });
            // Local helper that reads the status of one bill from the settled queue.
            int Status(int billId) => (int)queue.First(m => (int)m["billId"] == billId)["status"];
            Assert.Equal(1, Status(1));
            Assert.Equal(1, Status(2));
            Assert.Equal(1, Status(3));
            Assert.Equal(2, Status(4));   // 43004 未关注
            Assert.Equal(0, Status(5));   // 无openId，跳过
            Assert.Equal(3, Status(6));   // 其他错误(无模板)

            JObject[] sent = Site.MessagesTo("oFAN1_member_0001").Select(m => (JObject)m["message"]).ToArray();
            JObject coupon = sent.First(m => (string)m["template_id"] == "TPL_COUPON_ACCOUNT");
            // Template data keys must appear in this exact order, not just be present.
            Assert.Equal(new[] { "first", "accountType", "account", "amount", "result", "remark" }, ((JObject)coupon["data"]).Properties().Select(p => p.Name));
            Assert.Equal("\n感谢惠顾", (string)coupon["data"]["remark"]["value"]);
            JObject status = sent.First(m => (string)m["template_id"] == "TPL_HYK_STATUS");
            Assert.Equal(new[] { "first", "keyword1", "keyword2" }, ((JObject)status["data"]).Properties().Select(p => p.Name));
            JObject grade = sent.First(m => (string)m["template_id"] == "TPL_CUSTOM_GRADE");
            Assert.Equal(new[] { "grade1", "grade2", "time" }, ((JObject)grade["data"]).Properties().Select(p => p.Name));

            // Offset 0 searches all traffic since startup, because the push thread runs on its own
            // schedule rather than on a request from this test.
            JObject refund = Site.ReceivedSince(0, "/WXHandler.ashx", "WeChat.getBuyCouponOrderRecords").First();
            JObject refundBody = JObject.Parse((string)refund["body"]);
            Assert.Equal("refund", (string)refundBody["data"]["code"]);
            // The request must carry a 32-character sign.
            Assert.Equal(32, ((string)refundBody["sign"]).Length);
            Assert.NotEmpty(Site.ReceivedSince(0, "/WXHandler.ashx", "WeChat.AutoTask"));
        }

        [Fact]
        public void AppHandler_PassesThePostToTheCrmAndReturnsItsAnswer()
        {
            int mark = Site.Received().Count;
            Reply reply = Site.Post("/WeChatWeb/Common/AppHandler.ashx?ver=1.0&from=app", "{\"ver\":\"1.0\",\"method\":\"App.getStoreList\",\"data\":{}}");

            Assert.Equal("App.getStoreList", (string)reply.Json["data"]["method"]);
            Assert.Equal("二号店", (string)reply.Json["data"]["result"][1]["storeName"]);
            // The query string is passed on to the CRM unchanged.
            JObject received = Site.ReceivedSince(mark, "/AppHandler.ashx").Single();
            Assert.Equal("app", (string)received["query"]["from"]);

            //字符串里的引号原样转发，以字符串传入的data还原为对象
            mark = Site.Received().Count;
            Reply quoted = Site.Post("/WeChatWeb/Common/AppHandler.ashx", "{\"method\":\"App.getStoreList\",\"data\":{\"keyword\":\"say \\\"hi\\\" {x}\"}}");
            Assert.Equal("App.getStoreList", (string)quoted.Json["data"]["method"]);
            // Escaped quotes and braces inside a string value must reach the CRM intact.
            Assert.Equal("say \"hi\" {x}", (string)JObject.Parse((string)Site.ReceivedSince(mark, "/AppHandler.ashx").Single()["body"])["data"]["keyword"]);
            mark = Site.Received().Count;
            Site.Post("/WeChatWeb/Common/AppHandler.ashx", "{\"method\":\"App.getStoreList\",\"data\":\"{\\\"storeId\\\":2}\"}");
            Assert.Equal(2, (int)JObject.Parse((string)Site.ReceivedSince(mark, "/AppHandler.ashx").Single()["body"])["data"]["storeId"]);
        }

        [Fact]
        public void AppHandler_FormFieldUnknownMethodAndGet()
        {
            // The JSON may also arrive as a urlencoded "json" form field; an unknown method gets
            // apiStatus 1 and an info text naming the method.
            Reply form = Site.Post("/WeChatWeb/Common/AppHandler.ashx", "json=" + System.Uri.EscapeDataString("{\"method\":\"App.noSuchMethod\"}"), "application/x-www-form-urlencoded");
            Assert.Equal(1, (int)form.Json["apiStatus"]);
            Assert.Contains("App.noSuchMethod", (string)form.Json["info"]);

            // A GET without a body returns an empty response.
            Assert.Equal("", Site.Get("/WeChatWeb/Common/AppHandler.ashx").Body);
        }
    }
}
