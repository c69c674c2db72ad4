/*
 * Exercises the H5 side of the site over HTTP: the user handler that turns an OAuth code into ids
 * and a profile, the JS-SDK handler that signs share and card-add requests, and the base page's
 * authorization redirect. The user flow needs two calls in order: getsecoundid turns the code into
 * the openid, the unionid and a temptoken, and getfirstid needs that temptoken to fetch the
 * profile. Signature tests fetch the live tickets from the site and recompute each signature for
 * comparison.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WeChat.Tests
{
    /// <summary>
    /// H5页面：WeChatUser.ashx(工作14-16)、WXJSSDK.ashx(17、18)、BasePage 授权登录(24)
    /// </summary>
    public class H5PageTests
    {
        const string User = "/WeChatWeb/WeChatUser.ashx";
        const string JsSdk = "/WeChatWeb/WXCRM/WX_WEB/WXJSSDK.ashx";

        [Fact]
        public void SecondIdThenFirstId_GiveOpenIdUnionIdAndUserInfo()
        {
            // A known code gives code "0", with the openid as secoundId and the unionid as
            // firstId.
            JObject second = Site.Post(User, "{\"optype\":\"getsecoundid\",\"code\":\"OAUTH_CODE_0001\"}").Json;
            Assert.Equal("0", (string)second["code"]);
            Assert.Equal("oFAN1_member_0001", (string)second["secoundId"]);
            Assert.Equal("oUNION_member_0001", (string)second["firstId"]);

            // The temptoken from the previous reply must be passed back, otherwise no profile is
            // returned.
            JObject first = Site.Post(User, "{\"optype\":\"getfirstid\",\"secoundId\":\"oFAN1_member_0001\",\"temptoken\":\"" + (string)second["temptoken"] + "\"}").Json;
            Assert.Equal("0", (string)first["code"]);
            Assert.Equal("oUNION_member_0001", (string)first["firstId"]);
            Assert.Equal("张三", (string)first["nickname"]);
            Assert.Equal(0, (int)first["sex"]);
        }

        [Fact]
        public void FirstId_WithoutUnionIdUsesOpenIdAndMapsSex()
        {
            // This fixture user has no unionid, so firstId is empty here, and getfirstid falls
            // back to the openid.
            JObject second = Site.Post(User, "{\"optype\":\"getsecoundid\",\"code\":\"OAUTH_CODE_0002\"}").Json;
            Assert.Equal("", (string)second["firstId"]);
            JObject first = Site.Post(User, "{\"optype\":\"getfirstid\",\"secoundId\":\"oFAN2_guest_0002\",\"temptoken\":\"" + (string)second["temptoken"] + "\"}").Json;
            Assert.Equal("oFAN2_guest_0002", (string)first["firstId"]);
            Assert.Equal(1, (int)first["sex"]);

            string other = (string)Site.Post(User, "{\"optype\":\"getsecoundid\",\"code\":\"OAUTH_CODE_0003\"}").Json["temptoken"];
            // The third fixture user maps to sex -1, so all three users give different sex values.
            Assert.Equal(-1, (int)Site.Post(User, "{\"optype\":\"getfirstid\",\"secoundId\":\"oFAN3_other_0003\",\"temptoken\":\"" + other + "\"}").Json["sex"]);
        }

        [Fact]
        public void WeChatUser_UnknownCodeOptypeAndMissingParameters()
        {
            // An unknown code is a failure with code "1" and the generic message.
            JObject unknownCode = Site.Post(User, "{\"optype\":\"getsecoundid\",\"code\":\"NO_SUCH_CODE\"}").Json;
            Assert.Equal("1", (string)unknownCode["code"]);
            Assert.Equal("微信会员信息获取失败", (string)unknownCode["msg"]);
            //没有temptoken时微信不给用户信息
            JObject noToken = Site.Post(User, "{\"optype\":\"getfirstid\",\"secoundId\":\"oFAN1_member_0001\",\"temptoken\":\"\"}").Json;
            Assert.Equal("1", (string)noToken["code"]);
            Assert.StartsWith("微信会员信息获取失败,", (string)noToken["msg"]);

            // An unknown optype is told apart from a request with no usable body: a GET and an
            // empty POST both count as missing parameters.
            Assert.Equal("请求类型无效", (string)Site.Post(User, "{\"optype\":\"getsomething\"}").Json["msg"]);
            Assert.Equal("参数无效", (string)Site.Get(User).Json["msg"]);
            Assert.Equal("参数无效", (string)Site.Post(User, "").Json["msg"]);
        }

        [Fact]
        public void PageStatus_HasRoomWhileTheCrowdIsSmall()
        {
            // Returns code "0" while the coupon counter still has room.
            Assert.Equal("0", (string)Site.Post(User, "{\"optype\":\"getpagestatus\",\"counterType\":\"coupon\"}").Json["code"]);
        }

        /// <summary>
        /// Reads the current ticket from the site's own ticket handler, so the expected signature
        /// uses the same ticket the site signed with.
        /// </summary>
        static string Ticket(string name)
        {
            return (string)Site.Get("/WeChatWeb/SaveWeChatData.ashx").Json[name];
        }

        [Fact]
        public void ShareConfig_SignsTheUrlWithTheJsapiTicket()
        {
            const string url = "http://127.0.0.1:8090/WeChatWeb2/Default.aspx?from=share#top";
            JObject reply = Site.Post(JsSdk + "?func=shareconfig", "{\"url\":\"" + url + "\"}").Json;

            Assert.Equal(0, (int)reply["errCode"]);
            JObject result = (JObject)reply["result"];
            Assert.Equal("wx6a3b9c2d1e0f4a57", (string)result["appId"]);
            // JS-SDK signature: SHA-1 over the four fields in fixed order. Only the '#' character
            // is removed from the URL, so "#top" ends as "top" and is not dropped.
            string expected = Site.Sha1("jsapi_ticket=" + Ticket("ticket") + "&noncestr=" + (string)result["nonceStr"]
                + "&timestamp=" + (int)result["timestamp"] + "&url=" + url.Replace("#", ""));
            Assert.Equal(expected, (string)result["signature"]);
        }

        [Fact]
        public void AddCard_SignsTheCardWithTheCardTicket()
        {
            JObject reply = Site.Post(JsSdk + "?func=addCard", "{}").Json;

            Assert.Equal(0, (int)reply["errCode"]);
            Assert.Equal("pFS7Fjg8kV1IdDz01r4SQwMkuCKc", (string)reply["result"]["cardid"]);
            JObject ext = (JObject)reply["result"]["cardExt"];
            // Card signature: ticket, timestamp, card id and nonce are sorted ordinally and
            // concatenated before SHA-1, so their order in the reply does not matter.
            string[] parts = { Ticket("ticket_wxcard"), ((int)ext["timestamp"]).ToString(), "pFS7Fjg8kV1IdDz01r4SQwMkuCKc", (string)ext["nonce_str"] };
            Array.Sort(parts, string.CompareOrdinal);
            Assert.Equal(Site.Sha1(string.Concat(parts)), (string)ext["signature"]);

            // An unknown func makes the handler fail with status 500 rather than an error code in
            // JSON.
            Assert.Equal(500, Site.Post(JsSdk + "?func=noSuchFunc", "{}").Status);
        }

        [Fact]
        public void BasePage_RedirectsToWeChatThenWritesTheUserScript()
        {
            // Without a code the page answers 302 to WeChat's OAuth endpoint, and its own URL plus
            // authorize_rdcount=1 is the redirect target.
            Reply redirect = Site.Get("/WeChatWeb2/Default.aspx?from=menu");
            Assert.Equal(302, redirect.Status);
            Assert.StartsWith("https://open.weixin.qq.com/connect/oauth2/authorize?appid=wx6a3b9c2d1e0f4a57&redirect_uri=", redirect.Location);
            // Takes the redirect_uri value up to the next & and unescapes it.
            string back = Uri.UnescapeDataString(redirect.Location.Split(new[] { "redirect_uri=" }, StringSplitOptions.None)[1].Split('&')[0]);
            Assert.Equal("http://127.0.0.1:8090/WeChatWeb2/Default.aspx?from=menu&authorize_rdcount=1", back);

            // Coming back with a code, the page writes the ids, public id, interface URL and token
            // into an inline script.
            Reply page = Site.Get("/WeChatWeb2/Default.aspx?from=menu&authorize_rdcount=1&code=OAUTH_CODE_0001&state=1");
            Assert.Equal(200, page.Status);
            Assert.Contains("var firstId='oUNION_member_0001',secoundId='oFAN1_member_0001',publicId=1,interfaceUrl='http://127.0.0.1:8090/mywechat/app/'", page.Body);
            Assert.Contains("token='lan-token';", page.Body);
        }
    }
}
