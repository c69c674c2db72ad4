/*
 * Runs the WeChat web OAuth flow for ASP.NET WebForms pages. A request without a "code" value is
 * redirected to the authorize page with a callback; a request that has one exchanges it for an
 * access token and openid, then asks for user info to fill in the unionid. ZPageCallback keeps the
 * result as JSON in Session["user"], while ZPageCallbackNew returns it through an out parameter
 * and re-authorizes through WeiXinOAuthWebPage. WeiXinOAuthWebPage counts redirects in an
 * authorize_rdcount query parameter and stops after three. RemoveUrlParam strips code and state
 * before ZPageCallback redirects back to itself. appId and appsecret are read from configuration
 * on every call.
 */
using static WeChatProc.CommonFunction;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace WeChatProc
{
    public class WeChatOAuth2
    {
        /// <summary>
        /// Reply of the code-for-token exchange; unionid may be filled in later from the user-info
        /// reply.
        /// </summary>
        public class ZReturnOpenId
        {
            public string access_token = string.Empty;
            public string expires_in = string.Empty;
            public string refresh_token = string.Empty;
            public string openid = string.Empty;
            public string scope = string.Empty;
            public string unionid = string.Empty;
        }

        /// <summary>
        /// User-info reply; only unionid is read from it here.
        /// </summary>
        public class getUserInfo
        {
            /// <summary>
            /// 用户是否订阅该公众号标识，值为0时，代表此用户没有关注该公众号，拉取不到其余信息。
            /// </summary>
            public string subscribe { get; set; }

            /// <summary>
            /// 用户的标识，对当前公众号唯一
            /// </summary>
            public string openid { get; set; }

            /// <summary>
            /// 用户的昵称
            /// </summary>
            public string nickname { get; set; }

            /// <summary>
            /// 性别 用户的性别，值为1时是男性，值为2时是女性，值为0时是未知
            /// </summary>
            public string sex = "0";

            /// <summary>
            /// 用户的语言，简体中文为zh_CN
            /// </summary>
            public string language { get; set; }

            /// <summary>
            /// 用户所在城市
            /// </summary>
            public string city { get; set; }
            /// <summary>
            /// 用户所在省份
            /// </summary>
            public string province { get; set; }
            /// <summary>
            /// 用户所在国家
            /// </summary>
            public string country { get; set; }

            /// <summary>
            /// 用户头像，最后一个数值代表正方形头像大小（有0、46、64、96、132数值可选，0代表640*640正方形头像），用户没有头像时该项为空。
            /// </summary>
            public string headimgurl { get; set; }

            /// <summary>
            /// 用户关注时间，为时间戳。如果用户曾多次关注，则取最后关注时间
            /// </summary>
            public string subscribe_time { get; set; }
            public string unionid { get; set; }
            public string errmsg { get; set; }
        }

        /// <summary>
        /// 封装的微信身份验证函数，直接Get CallBack URL即可，如果已经验证过，程序将回填From（Get）中的openid值，如果没有验证过，则将先引导用户到微信，再引导回CallBackurl
        /// 针对GET类型(在当前页已经有OPENID情况下，直接返回OPENID给CLASSLIB)
        /// </summary>
        /// <param name="page">假定 Page 类，</param>
        /// <param name="callback">当前页面</param>
        /// <returns>操作结果信息（string）</returns>
        public string ZPageCallback(Page page, string callback)
        {

            string appid = System.Configuration.ConfigurationManager.AppSettings["appId"];
            string appsecret = System.Configuration.ConfigurationManager.AppSettings["appsecret"];
            string sResult = string.Empty;
            // HttpRequest's indexer looks through the query string, form, cookies and server
            // variables, so "code" from any of them counts.
            if (page.Request["code"] == null)
            {
                //引导用户到微信
                string cback = page.Server.UrlEncode(callback);
                string url = "https://open.weixin.qq.com/connect/oauth2/authorize?appid=" + appid + "&redirect_uri=" + cback + "&response_type=code&scope=snsapi_userinfo&state=1#wechat_redirect";
                // Redirect without the false flag ends the response, so nothing after it runs for
                // this request.
                page.Response.Redirect(url);
            }
            else
            {
                //刚才从微信授权页面回传过来的
                try
                {
                    string code = page.Request["code"].ToString();
                    string url = "https://api.weixin.qq.com/sns/oauth2/access_token?appid=" + appid + "&secret=" + appsecret + "&code=" + code + "&grant_type=authorization_code";
                    string result = string.Empty;
                    // sResult gets the helper's message and becomes the return value.
                    bool b = CommonFunction.SendHttpGetRequest(out sResult, url, out result);
                    if (b)
                    {
                        ZReturnOpenId jresult = JsonConvert.DeserializeObject<ZReturnOpenId>(result);
                        // An error reply carries no openid, so openid keeps its initial empty
                        // string and the else branch restarts authorization. A null parse throws
                        // and is caught.
                        if (jresult.openid.Length > 0)   //获取openid成功，说明认证有效,如果已经认证，就会有openid
                        {
                            string getuserjson = string.Empty;
                            url = "https://api.weixin.qq.com/sns/userinfo?access_token=" + jresult.access_token + "&openid=" + jresult.openid + "&lang=zh_CN";
                            // The user-info result flag is not checked; without a unionid the
                            // session keeps the token reply as it is.
                            b = CommonFunction.SendHttpGetRequest(out sResult, url, out getuserjson);
                            getUserInfo userjresult = JsonConvert.DeserializeObject<getUserInfo>(getuserjson);
                            if (userjresult != null && !string.IsNullOrEmpty(userjresult.unionid)) jresult.unionid = userjresult.unionid;
                            // The session holds the whole token reply as JSON, access_token
                            // included.
                            page.Session["user"] = JsonConvert.SerializeObject(jresult);
                        }
                        else//认证失败
                        {
                            // Redirecting to the same URL minus code and state makes the next
                            // request take the first branch and start authorization again.
                            string rurl = page.Request.Url.ToString();
                            string strNewUrl = RemoveUrlParam(rurl, "code");
                            strNewUrl = RemoveUrlParam(strNewUrl, "state");
                            page.Response.Redirect(strNewUrl);
                        }
                    }
                }
                catch (Exception ex)
                {
                    sResult = ex.Message;
                    // The Redirect above throws ThreadAbortException inside this try. Skipping it
                    // here prevents a second redirect, and the runtime rethrows it at the end of
                    // the catch.
                    if (!(ex is System.Threading.ThreadAbortException))
                    {
                        string rurl = page.Request.Url.ToString();
                        string strNewUrl = RemoveUrlParam(rurl, "code");
                        strNewUrl = RemoveUrlParam(strNewUrl, "state");
                        page.Response.Redirect(strNewUrl);
                    }
                }
            }
            return sResult;
        }

        /// <summary>
        /// The date is passed as the first argument and the text as the second.
        /// </summary>
        public void writedatalog(string sb)
        {
            DateTime dtNow = DateTime.Now;
            CommonFunction.BfLog.Info(dtNow.ToString("yyyy-MM-dd"), sb ?? "");
        }

        public string RemoveUrlParam(string url, string param)
        {
            // Lowercased copies make the match case-insensitive; ToLower maps character by
            // character, so their indexes also fit the original url.
            string lowerurl = url.ToLower();
            string lowerparam = param.ToLower() + "=";
            // Cuts from the '&' before the parameter up to the next '&'. Example:
            // "p?a=1&code=X&state=1" with "code" gives "p?a=1&state=1"; with "state" next it gives
            // "p?a=1". Only the first match is removed.
            if (lowerurl.IndexOf("&" + lowerparam) > 0)
            {
                string firststr = url.Substring(0, lowerurl.IndexOf("&" + lowerparam));
                string secondstr = url.Substring(lowerurl.IndexOf("&" + lowerparam) + 1, url.Length - lowerurl.IndexOf("&" + lowerparam) - 1);
                if (secondstr.IndexOf("&") > 0)
                    secondstr = secondstr.Substring(secondstr.IndexOf("&"), secondstr.Length - secondstr.IndexOf("&"));
                else
                    secondstr = "";

                return firststr + secondstr;
            }
            else if (lowerurl.IndexOf("?" + lowerparam) > 0)
            {
                string firststr = url.Substring(0, lowerurl.IndexOf("?" + lowerparam));
                string secondstr = url.Substring(lowerurl.IndexOf("?" + lowerparam) + 1, url.Length - lowerurl.IndexOf("?" + lowerparam) - 1);
                if (secondstr.IndexOf("&") > 0)
                    secondstr = "?" + secondstr.Substring(secondstr.IndexOf("&") + 1, secondstr.Length - secondstr.IndexOf("&") - 1);
                else
                    secondstr = "";

                return firststr + secondstr;
            }
            else
                return url;

        }

        /// <summary>
        /// 封装的微信身份验证函数，直接Get CallBack URL即可，如果已经验证过，程序将回填From（Get）中的openid值，如果没有验证过，则将先引导用户到微信，再引导回CallBackurl
        /// 针对GET类型(在当前页已经有OPENID情况下，直接返回OPENID给CLASSLIB)
        /// </summary>
        /// <param name="page">假定 Page 类，</param>
        /// <param name="callback">当前页面</param>
        /// <param name="resultInfo">openid 微信id；unionid  开发者平台，统一id</param>
        /// <param name="msg">操作结果</param>
        /// <returns>是否获取成功</returns>
        public bool ZPageCallbackNew(Page page, string callback, out ZReturnOpenId resultInfo, out string msg)
        {
            // Stays false on every redirect path; only the user-info branch sets it, and the
            // unionid-present branch returns true directly.
            bool result = false;

            string appid = System.Configuration.ConfigurationManager.AppSettings["appId"];
            string appsecret = System.Configuration.ConfigurationManager.AppSettings["appsecret"];
            resultInfo = new ZReturnOpenId();
            msg = string.Empty;
            try
            {
                if (page.Request["code"] == null)//引导用户到微信
                {
                    // This redirect does not end the response, so the method returns false and the
                    // caller must stop its own processing.
                    WeiXinOAuthWebPage(page, callback, appid);

                }
                else
                {
                    string code = page.Request["code"].ToString();
                    string url = "https://api.weixin.qq.com/sns/oauth2/access_token?appid=" + appid + "&secret=" + appsecret + "&code=" + code + "&grant_type=authorization_code";
                    string getUserAccessTokenJsonResult = string.Empty;
                    bool b = CommonFunction.SendHttpGetRequest(out msg, url, out getUserAccessTokenJsonResult);
                    if (b)
                    {
                        string rurl = page.Request.Url.ToString();
                        resultInfo = JsonConvert.DeserializeObject<ZReturnOpenId>(getUserAccessTokenJsonResult);
                        if (resultInfo == null || string.IsNullOrEmpty(resultInfo.openid))
                        {
                            // The secret is masked before the URL is logged.
                            string logUrl = string.IsNullOrEmpty(appsecret) ? url : url.Replace(appsecret, "***");
                            CommonFunction.BfLog.Error("微信授权-获取openid失败", logUrl, getUserAccessTokenJsonResult, msg);
                            // Re-authorizes with the current URL; WeiXinOAuthWebPage removes the
                            // old code and state from it.
                            WeiXinOAuthWebPage(page, rurl, appid);
                        }
                        else if (!string.IsNullOrEmpty(resultInfo.unionid))
                        {
                            // The token reply already carries a unionid, so no user-info call is
                            // needed.
                            return true;
                        }
                        else
                        {
                            string AccessTokenUserResult = string.Empty;
                            url = "https://api.weixin.qq.com/sns/userinfo?access_token=" + resultInfo.access_token + "&openid=" + resultInfo.openid + "&lang=zh_CN";
                            b = CommonFunction.SendHttpGetRequest(out msg, url, out AccessTokenUserResult);
                            getUserInfo userjresult = JsonConvert.DeserializeObject<getUserInfo>(AccessTokenUserResult);

                            result = true;
                            if (userjresult != null && !string.IsNullOrEmpty(userjresult.unionid))
                            {
                                resultInfo.unionid = userjresult.unionid;
                                userjresult = null;
                            }
                            else
                            {
                                // Without a unionid the openid is used, so a true result always
                                // comes with a non-empty unionid. Example: openid "o1" and no
                                // unionid give unionid "o1".
                                resultInfo.unionid = resultInfo.openid;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, from parsing included, gives false with the message in msg.
                result = false;
                CommonFunction.BfLog.Error("微信授权登录异常", callback ,ex);
                msg = "微信授权登录异常:" + ex.Message;
            }

            return result;

        }

        /// <summary>
        /// 将C#DateTime时间格式转换为Unix时间戳格式
        /// </summary>
        /// <param name="time">时间</param>
        /// <returns>long</returns>
        public static long ConvertDateTimeToInt(System.DateTime time)
        {
            // A DateTime of unspecified kind is treated as UTC, so startTime is the Unix epoch in
            // local time; the time passed in is assumed to be local too.
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1, 0, 0, 0, 0));
            // One tick is 100 ns, so dividing by 10000 gives milliseconds. Example: one second
            // after the epoch is 10,000,000 ticks, which gives 1000.
            long t = (time.Ticks - startTime.Ticks) / 10000;//除10000调整为13位
            return t;
        }
        /// <summary>
        /// 微信授权跳转
        /// </summary>
        /// <param name="page"></param>
        /// <param name="uri"></param>
        /// <param name="appid"></param>
        /// <param name="isbase"></param>
        public void WeiXinOAuthWebPage(Page page, string uri, string appid, bool isbase = false)
        {
            string decodeuri = string.Empty;
            try
            {
                // A missing counter is read as "0".
                string authorize_rdcount_string = page.Request.QueryString["authorize_rdcount"] == null ? "0" : page.Request.QueryString["authorize_rdcount"].ToString();
                int authorize_rdcount = 0;
                // Keeps only the part before a '#', in case a fragment is attached to the value.
                authorize_rdcount_string = authorize_rdcount_string.IndexOf('#') < 0 ? authorize_rdcount_string : authorize_rdcount_string.Split('#')[0];

                // An empty value counts as the first redirect. A non-numeric one throws
                // FormatException, which is logged below, and no redirect happens.
                authorize_rdcount = string.IsNullOrEmpty(authorize_rdcount_string) ? 1 : int.Parse(authorize_rdcount_string) + 1;
                // Counts run 1, 2, 3 over the redirects; on a fourth attempt the method only logs,
                // so the page is not redirected and ZPageCallbackNew returns false.
                if (authorize_rdcount > 3)
                {
                    CommonFunction.BfLog.Error("微信登陆授权-跳转多次", uri);
                    return;
                }
                decodeuri = HttpUtility.UrlDecode(uri);
                // Removes a code parameter that sits between '&' characters, and state either in
                // the middle or at the end of the URL.
                decodeuri = new Regex("&code=[^&]+&", RegexOptions.IgnoreCase).Replace(decodeuri, "&");
                decodeuri = new Regex("&state=[^&]+$", RegexOptions.IgnoreCase).Replace(decodeuri, "");
                decodeuri = new Regex("&state=[^&]+&", RegexOptions.IgnoreCase).Replace(decodeuri, "&");

                if (authorize_rdcount == 1)
                {
                    // The first redirect appends the counter with '?' or '&', depending on whether
                    // a query string exists.
                    decodeuri = decodeuri.IndexOf('?') < 0 ? decodeuri + "?authorize_rdcount=" + authorize_rdcount : decodeuri + "&authorize_rdcount=" + authorize_rdcount;

                }
                else
                {

                    // Later redirects overwrite the existing counter value of up to two digits.
                    Regex regRedcount = new Regex("authorize_rdcount=\\d{0,2}", RegexOptions.IgnoreCase);
                    decodeuri = regRedcount.Replace(decodeuri, "authorize_rdcount=" + authorize_rdcount);
                }

                // The whole callback URL is re-encoded so it travels as a single redirect_uri
                // value.
                string backUri = HttpUtility.UrlEncode(decodeuri, System.Text.Encoding.UTF8);
                // isbase selects the snsapi_base scope; otherwise snsapi_userinfo is requested.
                string redirect_uri = string.Format("https://open.weixin.qq.com/connect/oauth2/authorize?appid={0}&redirect_uri=" + backUri + "&response_type=code&scope={1}&state=1#wechat_redirect ", appid, isbase ? "snsapi_base" : "snsapi_userinfo");
                // The false flag lets the response continue, and control returns to the caller.
                page.Response.Redirect(redirect_uri, false);
            }
            catch (Exception ex)
            {
                // Failures are only logged; no redirect is made and nothing is thrown to the
                // caller.
                CommonFunction.BfLog.Error("微信登陆授权-异常", decodeuri, ex);
            }
        }

    }
}
