/*
 * Answers JSON posts from WeChat pages. By optype, it exchanges an OAuth code for an openid,
 * fetches the user's profile and unionid, or reports whether a coupon page has room. Replies are
 * WeChatPageInfo objects whose code is 0 for success, 1 for rejected or failed requests, 2 for
 * exceptions and 3 for a full page. getsecoundid also returns temptoken, the OAuth access token
 * 3DES-encrypted with des3_key and a day string, and getfirstid decrypts it for the user-info
 * call. A temptoken only yields the original token within the same day window.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WeChatProc;



namespace WeChatWeb
{
    /// <summary>
    /// WeChatUser 的摘要说明
    /// </summary>
    public class WeChatUser : IHttpHandler
    {
        /// <summary>
        /// Read from appSettings each time a handler is created. The same key encrypts temptoken in
        /// GetWeChatOpenIdInfo and decrypts it in GetWeChatUnionIdInfo.
        /// </summary>
        string des3_key = System.Configuration.ConfigurationManager.AppSettings["des3Key"];
        public void ProcessRequest(HttpContext context)
        {

            CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", context.Request.Url, "Exception", "111");

            // The expiry in the past and no-cache keep replies, which carry user identifiers, from
            // being cached.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";


            // The body is read and passed through JsonStringToObject before deserializing. Both
            // calls run outside the try block, so an exception there is not turned into code 2.
            string PostData = CommonFunction.Get_POST_Str(context);
            //替换
            PostData = CommonFunction.JsonStringToObject(PostData);



            CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", context.Request.Url, "Exception", "0000");


            // code starts at 1, so any path that does not set it reports failure, such as an
            // unknown optype.
            WeChatPageInfo retWebInfo = new WeChatPageInfo();
            retWebInfo.code = "1";
            try
            {

                CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", context.Request.Url, "Exception", "111");

                //反序列化参数
                WeChatParamInfo paramInfo = JsonConvert.DeserializeObject<WeChatParamInfo>(PostData);


                CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", paramInfo?.optype, "Exception", "2222");


                // The HTTP method is checked only after the body is parsed. A null object, an
                // empty optype or a non-POST request all get code 1 with 参数无效.
                if (paramInfo == null || string.IsNullOrEmpty(paramInfo.optype) || !context.Request.HttpMethod.ToUpper().Equals("POST"))
                {
                    retWebInfo.msg = "参数无效";
                    //输出
                    context.Response.Write(JsonConvert.SerializeObject(retWebInfo));
                    return;
                }

                //获取微信公共信息
                if (paramInfo.optype.Equals("getsecoundid"))
                {//获取openid
                    // getsecoundid is the first step and needs the OAuth code in paramInfo.code.
                    retWebInfo = GetWeChatOpenIdInfo(paramInfo);

                }
                else if (paramInfo.optype.Equals("getfirstid"))
                {//获取unionid
                    // getfirstid is the second step and needs secoundId and the temptoken returned
                    // by the first step.
                    retWebInfo = GetWeChatUnionIdInfo(paramInfo);

                }
                else if (paramInfo.optype.Equals("getpagestatus"))
                {//获取页面活动状态
                    retWebInfo = GetPageStatus(paramInfo);
                }
                else
                {
                    retWebInfo.msg = "请求类型无效";
                }

            }
            catch (Exception ex)
            {
                CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", context.Request.Url, "Exception", ex.Message);
                // Any exception from the branches ends up here as code 2, including ones from
                // GetWeChatUnionIdInfo and GetPageStatus, which have no handler of their own.
                retWebInfo.code = "2";
                retWebInfo.msg = "服务器繁忙，请稍后重试。";
            }

            //输出
            context.Response.Write(JsonConvert.SerializeObject(retWebInfo));
        }

        #region 微信授权  +++
        /// <summary>
        /// 微信授权singleid
        /// </summary>
        /// <param name="paramInfo"></param>
        /// <returns></returns>
        public WeChatPageInfo GetWeChatOpenIdInfo(WeChatParamInfo paramInfo)
        {
            // The result stays code 1 unless the exchange returns a non-empty openid. firstId
            // stays empty when the reply has no unionid, and temptoken stays empty when it has no
            // access_token.
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";

            // The app id and secret come from BaseConfigurationInfo. If either is empty,
            // GetWeChatOpenId returns false with an empty message, so the reply is code 1 with an
            // empty msg.
            BaseConfigurationInfo config = new BaseConfigurationInfo();

            try
            {
                //提取获取openid   
                WeChatOAuth2.ZReturnOpenId openidInfo = null;
                string secondmsg = string.Empty;
                bool issecond = GetWeChatOpenId(config.WeChatAppId, config.WeChatAppSecret, paramInfo.code, out openidInfo, out secondmsg);
                if (issecond && (!string.IsNullOrEmpty(openidInfo.openid)))
                {
                    pageInfo.code = "0";
                    pageInfo.secoundId = openidInfo.openid;
                    if (!string.IsNullOrEmpty(openidInfo.unionid))
                    {
                        pageInfo.firstId =  openidInfo.unionid;
                    }

                    //假如能获取到access_token，则添加到temptoken，后续获取unionid时要用到
                    if (!string.IsNullOrEmpty(openidInfo.access_token))
                    {
                        //temptoken采用3des加密，随日期(yyyyMMdd)变化
                        pageInfo.temptoken = CommonFunction.DES3Encrypt(openidInfo.access_token, des3_key, getNeedDateString(), "UTF-8");
                    }
                }
                else
                {
                    pageInfo.msg = secondmsg;
                }

            }
            catch (Exception ex)
            {

                // Exceptions here are logged and answered as code 2 without reaching
                // ProcessRequest's handler.
                pageInfo.code = "2";
                pageInfo.msg = "系统繁忙，请稍后再试。";
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatOpenIdInfo-Exception", ex);
            }
            finally
            {
            }
            return pageInfo;

        }
        /// <summary>
        /// 微信授权firstid
        /// </summary>
        /// <param name="paramInfo"></param>
        /// <returns></returns>
        public WeChatPageInfo GetWeChatUnionIdInfo(WeChatParamInfo paramInfo)
        {

            // Unlike the openid step, this method has no try block, so a decrypt or request
            // failure that throws is reported by ProcessRequest as code 2.
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";

            BaseConfigurationInfo config = new BaseConfigurationInfo();


            //微信授权
            WeChatOAuth2.getUserInfo userScopeInfo = null;
            string msg = string.Empty;
            string access_token = string.Empty;
            //假如有temptoken，解密得到token信息
            if (!string.IsNullOrEmpty(paramInfo.temptoken))
            {

                // The day string must match the one used at encryption. Without a temptoken, the
                // user-info request is sent with an empty access_token.
                access_token = CommonFunction.DES3Decrypt(paramInfo.temptoken, des3_key, getNeedDateString(), "UTF-8");
            }

            bool isFirst = GetWeChatUserInfo(access_token, paramInfo.secoundId, out userScopeInfo, out msg);
            // Both success branches fill the same fields. The only difference is firstId, which
            // takes the unionid when the reply has one and otherwise the openid.
            if (isFirst && (!string.IsNullOrEmpty(userScopeInfo.unionid)))
            {

                pageInfo.code = "0";
                pageInfo.secoundId = userScopeInfo.openid;
                pageInfo.firstId = userScopeInfo.unionid;
                pageInfo.nickname = userScopeInfo.nickname;
                pageInfo.headimgurl = userScopeInfo.headimgurl;
                // A sex value of "1" becomes 0, "2" becomes 1, and anything else, including null,
                // becomes -1.
                if (userScopeInfo.sex == "1")
                {
                    pageInfo.sex = 0;
                }
                else if (userScopeInfo.sex == "2")
                {
                    pageInfo.sex = 1;
                }
                else
                {
                    pageInfo.sex = -1;
                }

            }
            else if (isFirst)
            {
                //个人订阅号没有unionid，改为使用openid作为unionid
                pageInfo.code = "0";
                pageInfo.secoundId = userScopeInfo.openid;
                pageInfo.firstId = userScopeInfo.openid;
                pageInfo.nickname = userScopeInfo.nickname;
                pageInfo.headimgurl = userScopeInfo.headimgurl;
                if (userScopeInfo.sex == "1")
                {
                    pageInfo.sex = 0;
                }
                else if (userScopeInfo.sex == "2")
                {
                    pageInfo.sex = 1;
                }
                else
                {
                    pageInfo.sex = -1;
                }

            }
            else
            {
                // On failure, msg holds the request error or the text built in GetWeChatUserInfo,
                // and code stays 1.
                pageInfo.msg = msg;
            }
            return pageInfo;
        }
        /// <summary>
        /// 获取页面活动状态
        /// </summary>
        /// <returns></returns>
        public WeChatPageInfo GetPageStatus(WeChatParamInfo paramInfo)
        {
            // Code 0 means the page has room. Code 3 tells the page to retry, with the wait and
            // interval taken from configuration in place of the defaults 30 and 5.
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";

            //验证页面活动状态
            bool c = GetPageStatus(paramInfo.counterType);
            if (c)
            {
                pageInfo.code = "0";
            }
            else
            {
                BaseConfigurationInfo config = new BaseConfigurationInfo();
                pageInfo.code = "3";
                // A setting that cannot be converted throws here, and the exception reaches
                // ProcessRequest as code 2.
                pageInfo.waittotalsec = Convert.ToInt32(config.WaitTotalSec);
                pageInfo.reqintervalsec = Convert.ToInt32(config.ReqIntervalSec);
                pageInfo.msg = "活动人数过多，请稍后再试。";



            }
            return pageInfo;
        }
        public bool GetWeChatOpenId(string appid, string appsecret, string tpcode, out WeChatOAuth2.ZReturnOpenId openidInfo, out string msg)
        {
            // Returns false with an empty msg, without any HTTP call, when the app id, secret or
            // code is missing.
            bool success = false;
            openidInfo = null;
            msg = string.Empty;
            if ((string.IsNullOrEmpty(appid) || string.IsNullOrEmpty(appsecret)) || string.IsNullOrEmpty(tpcode))
            {
                return success;
            }

            //获取openid
            string url = @"https://api.weixin.qq.com/sns/oauth2/access_token?appid=" + appid + "&secret=" + appsecret +
                     "&code=" + tpcode + "&grant_type=authorization_code";
            // The authorization_code exchange returns JSON with openid, and may also carry the
            // access_token and unionid that GetWeChatOpenIdInfo reads.
            string recvData = string.Empty;

            // success at this point only means the HTTP request worked. It is cleared below when
            // the reply has no openid, as in an error reply.
            success = CommonFunction.SendHttpGetRequest(out msg, url, out recvData);
            CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatOpenId", msg);

            if (success)
            {
                //解析json
                openidInfo = JsonConvert.DeserializeObject<WeChatOAuth2.ZReturnOpenId>(recvData);
                // A null object or an empty openid turns success into false with a fixed message,
                // so a true result always comes with a non-empty openid.
                if (openidInfo == null || string.IsNullOrEmpty(openidInfo.openid))
                {
                    msg = "微信会员信息获取失败";
                    success = false;
                }
            }
            else
            {
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatOpenId", msg);
            }
            return success;
        }

        public bool GetWeChatUserInfo(string access_token, string openid, out WeChatOAuth2.getUserInfo userScopeInfo, out string msg)
        {
            // Fetches the profile for openid with lang=zh_CN using the page access token. On
            // success, userScopeInfo has a non-empty openid.
            bool success = false;
            string recvData = string.Empty;
            msg = string.Empty;
            userScopeInfo = null;

            string url = @"https://api.weixin.qq.com/sns/userinfo?access_token=" + access_token +
           "&openid=" + openid + "&lang=zh_CN";

            success = CommonFunction.SendHttpGetRequest(out msg, url, out recvData);

            CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatUnionId", recvData, msg);
            if (success)
            {
                //解析json数据

                userScopeInfo = JsonConvert.DeserializeObject<WeChatOAuth2.getUserInfo>(recvData);
                if (userScopeInfo != null)
                {
                    success = true;
                }

                // This check overrides the one above: a reply that parses but has no openid, such
                // as an error object, fails with its errmsg appended to the fixed text.
                if (userScopeInfo == null || string.IsNullOrEmpty(userScopeInfo.openid))
                {
                    msg = "微信会员信息获取失败," + userScopeInfo?.errmsg;
                    success = false;
                }

            }
            else
            {
                userScopeInfo = null;
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatUserInfo", msg);
            }
            recvData = null;
            return success;
        }
        #endregion

        #region 页面请求状态   +++
        /// <summary>
        /// DateTime时间格式转换为Timestamp时间戳格式
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static long ConvertDateTimeToInt(System.DateTime time)
        {
            // The epoch is converted to local time before subtracting. One tick is 100 ns, so
            // dividing by 10000 gives milliseconds: one second, 10,000,000 ticks, becomes 1000.
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1, 0, 0, 0, 0));
            long t = (time.Ticks - startTime.Ticks) / 10000; //除10000调整为13位     
            return t;
        }
        /// <summary>
        /// 获取页面请求状态
        /// </summary>
        public bool GetPageStatus(string counterType)
        {
            // Only the counterType values coupon and codecoupon are checked; any other value,
            // including null, reports room.
            bool hadRoom = true;
            //当counterType无效时返回true
            if (string.IsNullOrEmpty(counterType) || (counterType != "coupon" && counterType != "codecoupon"))
            {
                return hadRoom;
            }

            //说明html是需要检测优惠券的
            int MaxCounter = 0;
            int counter = 0;
            try
            {
                BaseConfigurationInfo config = new BaseConfigurationInfo();
                // A missing or non-numeric CounterCoupon setting falls back to 0, which turns the
                // check off.
                MaxCounter = Convert.ToInt32(config.CounterCoupon);
            }
            catch
            {
                MaxCounter = 0;
            }

            if (MaxCounter > 0)
            {
                // The shared counter is raised and lowered again within this call, so it counts
                // only callers inside this check at the same moment, not a running total. With
                // MaxCounter 100, a caller whose Inc result is 101 is told there is no room, and
                // the decrement runs either way.
                counter = CommonFunction.clientCouponCounter.Inc(1);
                if (counter > MaxCounter)
                {
                    hadRoom = false;
                }
                counter = CommonFunction.clientCouponCounter.Dec(1);
            }
            return hadRoom;
        }
        private string getNeedDateString()
        {
            string needTime;
            // Before 03:00 the previous day's date is used. So a temptoken made at 23:00 still
            // decrypts at 02:59 the next morning but not after 03:00, and one made at 02:00 is
            // keyed to the day before.
            if (DateTime.Now.Hour < 3)
            {
                DateTime datetimeNow = DateTime.Now;
                datetimeNow = datetimeNow.AddDays(-1);
                needTime = datetimeNow.ToString("yyyyMMdd");
            }
            else
            {
                DateTime datetimeNow = DateTime.Now;
                needTime = datetimeNow.ToString("yyyyMMdd");
            }
            return needTime;
        }
        #endregion 

        /// <summary>
        /// A new instance is built per request, so des3_key is read again for each one.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 初始化界面及处理函数的参数
    /// </summary>
    public class WeChatParamInfo
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public string optype;

        /// <summary>
        /// 第一次微信授权时带入的微信服务器返回的code
        /// </summary>
        public string code;
        /// <summary>
        /// The openid from the getsecoundid reply, sent back with getfirstid.
        /// </summary>
        public string secoundId;
        /// <summary>
        /// The encrypted token from the getsecoundid reply, passed back unchanged.
        /// </summary>
        public string temptoken;
        /// <summary>
        /// 活动类型，对搜狐页面有效,和coupon搭配,是优惠劵时赋值coupon
        /// </summary>
        public string counterType;
    }

    /// <summary>
    /// 微信基础信息
    /// </summary>
    [Serializable]
    public class WeChatPageInfo
    {


        /// <summary>
        /// Serialized under these field names in every reply. code starts empty here, and each
        /// method sets it to 1 before anything else.
        /// </summary>
        public string code = string.Empty;
        public string msg = string.Empty;

        /// <summary>
        /// firstId holds the unionid, or the openid when the profile step finds no unionid.
        /// secoundId holds the openid.
        /// </summary>
        public string firstId = string.Empty;
        public string secoundId = string.Empty;

        /// <summary>
        /// 3des加密后的access_token
        /// </summary>
        public string temptoken = string.Empty;
        public string nickname = string.Empty;
        public string headimgurl = string.Empty;

        /// <summary>
        /// 会员性别,-1为没有登入
        /// </summary>
        public int sex = -1;
        /// <summary>
        /// 等待总时间
        /// </summary>
        public int waittotalsec = 30;
        /// <summary>
        /// 请求活动资格的时间间隔
        /// </summary>
        public int reqintervalsec = 5;


    }
}
