/*
 * Handles WeChat mini-program sign-in for a member system. It trades a front-end login code for a
 * session (openid, unionid, session_key) at the public jscode2session endpoint. It can then
 * decrypt client-supplied encrypted data with that session key to get profile, phone number or
 * step data, and it asks an internal member service whether the WeChat identity or phone number is
 * bound to a member. Each public Mini* entry point first resolves the mini-program's appId and
 * appSecret per publicId, cached by WeChatGetappIdParam, then calls one of the GetWeiXin* workers
 * and wraps the outcome in a CrmAppInterface, setting apiStatus to 1 with a message on failure.
 * When a member is found, MakeUserToken issues a signed token, and GetUserTokeninfo accepts a
 * token only if recomputing it from its first three parts reproduces it exactly.
 */
using BFLogFactory;
using static WeChatProc.CrmBaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace WeChatProc
{
    /// <summary>
    /// All members except getNeedDateString are static and share no state between calls; every
    /// GetWeiXin* worker fetches a fresh session from WeChat using the code passed in with the
    /// request.
    /// </summary>
    public class MiniAppManagerUser
    {
        /// <summary>
        /// 获取微信小程序登录会话
        /// </summary>
        /// <param name="paramInfo">code授权码</param>
        /// <param name="resultInfo">返回值-自定义登录态</param>
        public static void MiniAppGetUserLoginToken(MiniAppOuterInterfaceParam OuterInterface, MiniAppGetUserLoginTokenParam paramInfo, out CrmAppInterface resultInfo)
        {
            string msg = string.Empty;
            resultInfo = new CrmAppInterface();
            try
            {
                // The auth id comes from CommonFunction.getMAuthid() here, whereas the phone and
                // step entry points read it from OuterInterface.m_authId.
                string authId = CommonFunction.getMAuthid();
                int publicId = OuterInterface.publicid;
                // The lookup's msg is overwritten by the next call; an empty appId or appSecret
                // makes GetWeiXinXcxSessionInfo fail its parameter check, so the flow ends with
                // result code 0.
                Param_WeChatAPPID Param_GetAPPID = WeChatGetappIdParam(authId, publicId, out msg);
                string appId = Param_GetAPPID.appId;
                string appSecret = Param_GetAPPID.appsecret;
                string token = string.Empty, openid = string.Empty, unionid = string.Empty, nickName = string.Empty, gender = string.Empty, avatarUrl = string.Empty;
                // tokenInt is the stage code from GetWeiXinLoginToken_2: 0 session failed, 1
                // session obtained but no bound member, 2 bound member but no token made, 3 token
                // issued. apiStatus is not set for any of these codes, so the client reads the
                // outcome from the token field.
                int tokenInt = GetWeiXinLoginToken_2(publicId, appId, appSecret, paramInfo, out token, out openid, out unionid, out nickName, out gender, out avatarUrl, out msg);
                // On the non-exception path every field is present: missing strings become empty,
                // and unionid falls back to openid so a client without a platform unionid still
                // gets an identifier.
                resultInfo.data = new
                {
                    token = tokenInt,
                    userToken = string.IsNullOrEmpty(token) ? string.Empty : token,
                    openid = string.IsNullOrEmpty(openid) ? string.Empty : openid,
                    unionid = string.IsNullOrEmpty(unionid) ? openid : unionid,
                    nickName = string.IsNullOrEmpty(nickName) ? string.Empty : nickName,
                    gender = string.IsNullOrEmpty(gender) ? string.Empty : gender,
                    avatarUrl = string.IsNullOrEmpty(avatarUrl) ? string.Empty : avatarUrl
                };
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the worker, including a JSON parse error, ends
                // here with a generic busy message; the details go only to the interface log.
                resultInfo.apiStatus = 1;
                resultInfo.info = "服务器繁忙，请稍后重试!";
                CommonFunction.InterfaceLog.Error("MiniAppGetUserLoginToken-异常", ex);
            }
        }

        /// <summary>
        /// 小程序获取手机号码 
        /// </summary>
        /// <param name="OuterInterface"></param>
        /// <param name="paramInfo"></param>
        /// <param name="resultInfo"></param>
        public static void MiniAppGetUserPhone(MiniAppOuterInterfaceParam OuterInterface, MiniAppGetUserPhoneParam paramInfo, out CrmAppInterface resultInfo)
        {
            string msg = string.Empty;
            resultInfo = new CrmAppInterface();
            try
            {
                int publicId = OuterInterface.publicid;
                // Uses the caller-supplied m_authId for the per-publicId appId lookup, which
                // WeChatGetappIdParam serves from cache when it can.
                Param_WeChatAPPID Param_GetAPPID = WeChatGetappIdParam(OuterInterface.m_authId, publicId, out msg);
                string appId = Param_GetAPPID.appId;
                string appSecret = Param_GetAPPID.appsecret;
                string openid = string.Empty, unionid = string.Empty, phoneNumber = string.Empty, purePhoneNumber = string.Empty, countryCode = string.Empty;
                // Calls the ten-parameter GetWeiXinUserPhone overload, which only decrypts the
                // phone and does not contact the member service.
                bool flag = GetWeiXinUserPhone(publicId, appId, appSecret, paramInfo, out openid, out unionid, out phoneNumber, out purePhoneNumber, out countryCode, out msg);
                // flag is also true when no encryptedData or iv was sent, in which case the phone
                // fields come back empty; it is false only when the session fetch or the
                // decryption failed.
                if (flag)
                {
                    resultInfo.data = new
                    {
                        openid = string.IsNullOrEmpty(openid) ? string.Empty : openid,
                        unionid = string.IsNullOrEmpty(unionid) ? openid : unionid,
                        phoneNumber = string.IsNullOrEmpty(phoneNumber) ? string.Empty : phoneNumber,
                        purePhoneNumber = string.IsNullOrEmpty(purePhoneNumber) ? string.Empty : purePhoneNumber,
                        countryCode = string.IsNullOrEmpty(countryCode) ? string.Empty : countryCode
                    };
                }
                else
                {
                    // msg here is the worker's user-facing message, not the busy message used for
                    // exceptions.
                    resultInfo.apiStatus = 1;
                    resultInfo.info = msg;
                }
            }
            catch (Exception ex)
            {
                resultInfo.apiStatus = 1;
                resultInfo.info = "服务器繁忙，请稍后重试!";
                CommonFunction.InterfaceLog.Error("MiniAppGetUserPhone-异常", ex);
            }
        }

        /// <summary>
        /// 小程序获取手机号码 
        /// </summary>
        /// <param name="OuterInterface"></param>
        /// <param name="paramInfo"></param>
        /// <param name="resultInfo"></param>
        public static void MiniAppGetUserPhone_torretro(MiniAppOuterInterfaceParam OuterInterface, MiniAppGetUserPhoneParam paramInfo, out CrmAppInterface resultInfo, int torretro = 0)
        {
            string msg = string.Empty;
            resultInfo = new CrmAppInterface();
            try
            {
                int publicId = OuterInterface.publicid;
                Param_WeChatAPPID Param_GetAPPID = WeChatGetappIdParam(OuterInterface.m_authId, publicId, out msg);
                string appId = Param_GetAPPID.appId;
                string appSecret = Param_GetAPPID.appsecret;
                string openid = string.Empty, unionid = string.Empty, phoneNumber = string.Empty, purePhoneNumber = string.Empty, countryCode = string.Empty, userToken = string.Empty;
                // The initial value is overwritten by the worker, which starts isvip at 1.
                int vipvalue = 0;
                // Calls the overload that also looks up a member by the decrypted phone number;
                // userToken is filled only when that member is found and MakeUserToken succeeds,
                // and vipvalue is 1 for unbound or no phone, 2 for bound without a token, 3 for
                // bound with a token.
                bool flag = GetWeiXinUserPhone(publicId, appId, appSecret, paramInfo, out openid, out unionid, out phoneNumber, out purePhoneNumber, out countryCode, out userToken, out vipvalue, out msg);
                if (flag)
                {
                    // openid and unionid here may be the member service's values rather than the
                    // session's, because the worker replaces them when the phone is bound to a
                    // member.
                    resultInfo.data = new
                    {
                        openid = string.IsNullOrEmpty(openid) ? string.Empty : openid,
                        unionid = string.IsNullOrEmpty(unionid) ? openid : unionid,
                        phoneNumber = string.IsNullOrEmpty(phoneNumber) ? string.Empty : phoneNumber,
                        purePhoneNumber = string.IsNullOrEmpty(purePhoneNumber) ? string.Empty : purePhoneNumber,
                        countryCode = string.IsNullOrEmpty(countryCode) ? string.Empty : countryCode,
                        userToken = string.IsNullOrEmpty(userToken) ? string.Empty : userToken,
                        isvip = vipvalue
                    };
                }
                else
                {
                    resultInfo.apiStatus = 1;
                    resultInfo.info = msg;
                }
            }
            catch (Exception ex)
            {
                resultInfo.apiStatus = 1;
                resultInfo.info = "服务器繁忙，请稍后重试!";
                CommonFunction.InterfaceLog.Error("MiniAppGetUserPhone-异常", ex);
            }
        }

        /// <summary>
        /// 小程序获取手机计步 
        /// </summary>
        /// <param name="OuterInterface"></param>
        /// <param name="paramInfo"></param>
        /// <param name="resultInfo"></param>
        public static void MiniAppGetUserRunData(MiniAppOuterInterfaceParam OuterInterface, MiniAppGetUserPhoneParam paramInfo, out CrmAppInterface resultInfo)
        {
            string msg = string.Empty;
            resultInfo = new CrmAppInterface();
            try
            {
                int publicId = OuterInterface.publicid;
                Param_WeChatAPPID Param_GetAPPID = WeChatGetappIdParam(OuterInterface.m_authId, publicId, out msg);
                string appId = Param_GetAPPID.appId;
                string appSecret = Param_GetAPPID.appsecret;
                string openid = string.Empty, unionid = string.Empty, toUserName = string.Empty, fromUserName = string.Empty,createTime=string.Empty;
                List<stepInfoList> step;
                // The step data is decrypted with the session key obtained from the same login
                // code, so the code and the encrypted data must belong to the same session for
                // decryption to succeed.
                bool flag = GetWeiXinUserRunData(publicId, appId, appSecret, paramInfo, out openid, out unionid,  out step, out msg);
                if (flag)
                {
                    // step is null when no encrypted data was sent, so stepInfoList serializes as
                    // null rather than as an empty list.
                    resultInfo.data = new
                    {
                        stepInfoList= step
                    };
                }
                else
                {
                    resultInfo.apiStatus = 1;
                    resultInfo.info = msg;
                }
            }
            catch (Exception ex)
            {
                resultInfo.apiStatus = 1;
                resultInfo.info = "服务器繁忙，请稍后重试!";
                CommonFunction.InterfaceLog.Error("MiniAppGetUserPhone-异常", ex);
            }
        }

        /// <summary>
        /// Returns a stage code for a bare login code without decrypting profile data: 0 session
        /// failed, 1 session obtained, 2 bound member found, 3 token issued, 101 no bound member
        /// and no unionid in the session; an unbound user that has a unionid stays at 1.
        /// </summary>
        public static int GetWeiXinLoginToken(int publicId, string appId, string appSecret, string code, out string token, out string openid, out string rMsg)
        {
            rMsg = string.Empty;
            token = string.Empty;
            openid = string.Empty;
            int returnResult = 0;//0表示参数错误或获取微信小程序登录凭证失败
            WeiXinXcxSessionInfo sessionInfo = null;
            // On failure sessionInfo is null, so returning before it is read avoids dereferencing
            // it.
            bool flag = GetWeiXinXcxSessionInfo(appId, appSecret, code, out sessionInfo, out rMsg);
            if (!flag)
            {
                CommonFunction.BfLog.Error("获取微信小程序登录会话信息_GetWeiXin_XCXSession", rMsg);
                rMsg = "小程序登录凭证校验失败1";
                return returnResult;
            }
            openid = sessionInfo.openid;
            returnResult = 1;//1表示获取会话成功
            string newUnionId = string.Empty;
            // The member service may report a unionid even when WeChat's session omitted one;
            // newUnionId carries it back.
            string userId = CheckOpenIdIsUser(publicId, sessionInfo.openid, sessionInfo.unionid, out newUnionId);
            if (!string.IsNullOrEmpty(userId))
            {
                returnResult = 2;//2表示微信已绑定用户
                // The unionid is filled from the member service only when WeChat gave none, so a
                // platform-supplied unionid takes precedence.
                if (string.IsNullOrEmpty(sessionInfo.unionid))
                {
                    sessionInfo.unionid = newUnionId;
                }

                // MakeUserToken substitutes openid for an empty unionid, so a token is produced
                // whenever publicId is positive and openid is non-empty; otherwise the code stays
                // 2.
                string newToken = MakeUserToken(publicId, sessionInfo.openid, sessionInfo.unionid);
                if (!string.IsNullOrEmpty(newToken))
                {
                    returnResult = 3;//3表示生成token成功
                    token = newToken;
                }
            }
            else
            {
                // 101 separates "unbound and no unionid" from "unbound with a unionid", which
                // stays 1.
                if (string.IsNullOrEmpty(sessionInfo.unionid))
                {
                    returnResult = 101;
                }
            }
            return returnResult;
        }

        /// <summary>
        /// Uses the same stage codes as GetWeiXinLoginToken but without 101. It adds a step that
        /// decrypts the client's encryptedData to recover the unionId and profile fields.
        /// </summary>
        public static int GetWeiXinLoginToken_2(int publicId, string appId, string appSecret, MiniAppGetUserLoginTokenParam paramInfo, out string token, out string openId, out string unionId, out string nickName, out string gender, out string avatarUrl, out string rMsg)
        {
            rMsg = string.Empty;
            token = string.Empty;
            openId = string.Empty;
            unionId = string.Empty;
            nickName = string.Empty;
            gender = string.Empty;
            avatarUrl = string.Empty;
            int returnResult = 0;//0表示参数错误或获取微信小程序登录凭证失败
            WeiXinXcxSessionInfo sessionInfo = null;
            bool flag = GetWeiXinXcxSessionInfo(appId, appSecret, paramInfo.code, out sessionInfo, out rMsg);
            // Besides the worker's flag, a null session or an empty openid also counts as failure
            // and returns code 0.
            if (!flag || sessionInfo == null || string.IsNullOrEmpty(sessionInfo.openid))
            {
                CommonFunction.BfLog.Error("GetWeiXinLoginToken_2-获取微信小程序登录会话信息_GetWeiXin_XCXSession", rMsg);
                rMsg = "小程序登录凭证校验失败2";
                return returnResult;
            }
            openId = sessionInfo.openid;
            // Decryption runs only when WeChat omitted the unionid and the client sent both
            // encryptedData and iv; when the session already has a unionid, nickName, gender and
            // avatarUrl stay empty.
            if (string.IsNullOrEmpty(sessionInfo.unionid) && !string.IsNullOrEmpty(sessionInfo.session_key) && !string.IsNullOrEmpty(paramInfo.encryptedData) && !string.IsNullOrEmpty(paramInfo.iv))
            {
                // session_key, encryptedData and iv are all Base64; an empty result stands for any
                // decode, key or padding error, and the flow then continues with no unionid.
                string aesInfo = AES_128_CBC_Decryp(paramInfo.encryptedData, sessionInfo.session_key, paramInfo.iv);
                if (!string.IsNullOrEmpty(aesInfo))
                {
                    // Malformed decrypted JSON throws here, and the exception reaches the entry
                    // point's catch.
                    WX_R_encryptedDataInfo myencryptedDataInfo = JsonConvert.DeserializeObject<WX_R_encryptedDataInfo>(aesInfo);
                    if (myencryptedDataInfo != null)
                    {
                        // The decrypted unionId replaces the missing one and may itself be empty.
                        sessionInfo.unionid = myencryptedDataInfo.unionId;
                        nickName = myencryptedDataInfo.nickName;
                        gender = myencryptedDataInfo.gender;
                        avatarUrl = myencryptedDataInfo.avatarUrl;
                    }
                }
            }
            // unionId is reported before the member lookup and is updated below if the service
            // supplies one.
            unionId = sessionInfo.unionid;
            returnResult = 1;//1表示获取会话成功
            string newUnionId = string.Empty;
            string userId = CheckOpenIdIsUser(publicId, sessionInfo.openid, sessionInfo.unionid, out newUnionId);
            if (!string.IsNullOrEmpty(userId))
            {
                returnResult = 2;//2表示微信已绑定用户
                if (string.IsNullOrEmpty(sessionInfo.unionid))
                {
                    sessionInfo.unionid = newUnionId;
                    unionId = newUnionId;
                }

                string newToken = MakeUserToken(publicId, sessionInfo.openid, sessionInfo.unionid);
                if (!string.IsNullOrEmpty(newToken))
                {
                    returnResult = 3;//3表示生成token成功
                    token = newToken;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(sessionInfo.unionid))
                {
                    // An unbound user stays at 1 whether or not a unionid is known.
                    returnResult = 1;
                }
            }
            return returnResult;
        }

        /// <summary>
        /// Returns true when the session is obtained and either no encrypted phone data was sent or
        /// it decrypted to non-empty text. It returns false on session failure or failed
        /// decryption, with rMsg set for the client.
        /// </summary>
        public static bool GetWeiXinUserPhone(int publicId, string appId, string appSecret, MiniAppGetUserPhoneParam paramInfo, out string openId, out string unionId, out string phoneNumber, out string purePhoneNumber, out string countryCode, out string rMsg)
        {
            rMsg = string.Empty;
            openId = string.Empty;
            unionId = string.Empty;
            phoneNumber = string.Empty;
            purePhoneNumber = string.Empty;
            countryCode = string.Empty;
            bool flag = true;
            WeiXinXcxSessionInfo sessionInfo = null;
            if (!GetWeiXinXcxSessionInfo(appId, appSecret, paramInfo.code, out sessionInfo, out rMsg))
            {
                CommonFunction.BfLog.Error("MiniAppGetUserPhone-获取微信小程序登录会话信息_GetWeiXin_XCXSession", rMsg);
                rMsg = "小程序登录凭证校验失败3";
                return false;
            }
            openId = sessionInfo.openid;
            // Only an empty-string unionid triggers the openid fallback; the same value is written
            // back into sessionInfo so later steps see it.
            if (sessionInfo.unionid == "")
            {
                unionId = openId;
                sessionInfo.unionid = sessionInfo.openid;
            }
            else
            {
                unionId = sessionInfo.unionid;
            }
            // Without encryptedData, iv or a session key the phone step is skipped, and flag stays
            // true with empty phone fields.
            if (!string.IsNullOrEmpty(paramInfo.encryptedData) && !string.IsNullOrEmpty(paramInfo.iv) && !string.IsNullOrEmpty(sessionInfo.session_key))
            {
                // flag is set to false before decrypting so that only a successful decryption sets
                // it back.
                flag = false;
                string aesInfo = AES_128_CBC_Decryp(paramInfo.encryptedData, sessionInfo.session_key, paramInfo.iv);
                if (!string.IsNullOrEmpty(aesInfo))
                {
                    // Success means decryption yielded text; phone fields missing from the JSON
                    // still count as success and leave the outputs empty.
                    flag = true;
                    MiniAppGetUserPhoneResult myencryptedDataInfo = JsonConvert.DeserializeObject<MiniAppGetUserPhoneResult>(aesInfo);
                    if (myencryptedDataInfo != null)
                    {
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.phoneNumber))
                        {
                            phoneNumber = myencryptedDataInfo.phoneNumber;
                        }
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.purePhoneNumber))
                        {
                            purePhoneNumber = myencryptedDataInfo.purePhoneNumber;
                        }
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.countryCode))
                        {
                            countryCode = myencryptedDataInfo.countryCode;
                        }
                    }
                }
                else
                {
                    // The whole paramInfo is logged when decryption fails.
                    CommonFunction.BfLog.Error("获取微信小程序wx.getPhoneNumber解密失败", paramInfo);
                }
            }
            if (!flag)
            {
                rMsg = "手机号码,小程序获取失败!";
            }
            return flag;
        }

        /// <summary>
        /// Runs the same steps as the other overload, then, if a phone number was decrypted, asks
        /// the member service whether it is bound. isvip reports 1 for not bound or no phone, 2 for
        /// bound, 3 for bound with a token returned in token.
        /// </summary>
        public static bool GetWeiXinUserPhone(int publicId, string appId, string appSecret, MiniAppGetUserPhoneParam paramInfo, out string openId, out string unionId, out string phoneNumber, out string purePhoneNumber, out string countryCode, out string token,out int isvip, out string rMsg)
        {
            rMsg = string.Empty;
            openId = string.Empty;
            unionId = string.Empty;
            phoneNumber = string.Empty;
            purePhoneNumber = string.Empty;
            countryCode = string.Empty;
            token = string.Empty;
            // 1 is the default, so a missing phone and an unbound number both report 1.
            isvip = 1;
            bool flag = true;
            WeiXinXcxSessionInfo sessionInfo = null;
            if (!GetWeiXinXcxSessionInfo(appId, appSecret, paramInfo.code, out sessionInfo, out rMsg))
            {
                CommonFunction.BfLog.Error("MiniAppGetUserPhone-示例客户获取微信小程序登录会话信息_GetWeiXin_XCXSession", rMsg);
                rMsg = "小程序登录凭证校验失败4";
                return false;
            }
            openId = sessionInfo.openid;
            if (sessionInfo.unionid == "")
            {
                unionId = openId;
                sessionInfo.unionid = sessionInfo.openid;
            }
            else
            {
                unionId = sessionInfo.unionid;
            }
            if (!string.IsNullOrEmpty(paramInfo.encryptedData) && !string.IsNullOrEmpty(paramInfo.iv) && !string.IsNullOrEmpty(sessionInfo.session_key))
            {
                flag = false;
                string aesInfo = AES_128_CBC_Decryp(paramInfo.encryptedData, sessionInfo.session_key, paramInfo.iv);
                if (!string.IsNullOrEmpty(aesInfo))
                {
                    flag = true;
                    MiniAppGetUserPhoneResult myencryptedDataInfo = JsonConvert.DeserializeObject<MiniAppGetUserPhoneResult>(aesInfo);
                    if (myencryptedDataInfo != null)
                    {
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.phoneNumber))
                        {
                            phoneNumber = myencryptedDataInfo.phoneNumber;
                        }
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.purePhoneNumber))
                        {
                            purePhoneNumber = myencryptedDataInfo.purePhoneNumber;
                        }
                        if (!string.IsNullOrEmpty(myencryptedDataInfo.countryCode))
                        {
                            countryCode = myencryptedDataInfo.countryCode;
                        }
                    }
                }
                else
                {
                    CommonFunction.BfLog.Error("示例客户获取微信小程序wx.getPhoneNumber解密失败", paramInfo);
                }
            }
            //判断手机号是否绑定到用户账户
            if (phoneNumber.Length>0)
            {
                string newUnionId = string.Empty, newOpenId = string.Empty;
                string userId = CheckMobileIsUser(publicId, sessionInfo.openid, sessionInfo.unionid, phoneNumber, out newUnionId, out newOpenId);
                if (!string.IsNullOrEmpty(userId))
                {
                    isvip = 2;//2表示微信已绑定用户
                    // The member's stored openid and unionid replace the session's, so the token
                    // and the returned ids belong to the bound member record; if the service
                    // returns an empty openid, MakeUserToken returns empty and isvip stays 2.
                    sessionInfo.openid = newOpenId;
                    sessionInfo.unionid = newUnionId;
                    unionId = newUnionId;
                    openId = newOpenId;

                    string newToken = MakeUserToken(publicId, sessionInfo.openid, sessionInfo.unionid);
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        isvip = 3;//3表示生成token成功
                        token = newToken;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(sessionInfo.unionid))
                    {
                        isvip = 1;
                    }
                }
            }
            // flag reflects only the session fetch and decryption; a failed or empty member lookup
            // does not make the method return false.
            if (!flag)
            {
                rMsg = "手机号码,小程序获取失败!";
            }
            return flag;
        }

        /// <summary>
        /// Returns true when the session is obtained and either no encrypted data was sent, in
        /// which case step stays null, or the data decrypted. Each decrypted entry becomes a
        /// stepInfoList whose Unix-seconds timestamp is turned into a local yyyy-MM-dd string.
        /// </summary>
        public static bool GetWeiXinUserRunData(int publicId, string appId, string appSecret, MiniAppGetUserPhoneParam paramInfo, out string openId, out string unionId, out List<stepInfoList> step, out string rMsg)
        {
            rMsg = string.Empty;
            openId = string.Empty;
            unionId = string.Empty;
            step = null;
            bool flag = true;
            WeiXinXcxSessionInfo sessionInfo = null;
            if (!GetWeiXinXcxSessionInfo(appId, appSecret, paramInfo.code, out sessionInfo, out rMsg))
            {
                CommonFunction.BfLog.Error("GetWeiXinUserRunData-获取微信小程序登录会话信息_GetWeiXin_XCXSession", rMsg);
                rMsg = "小程序登录凭证校验失败5";
                return false;
            }
            openId = sessionInfo.openid;
            // This is the same openid fallback as in the phone workers; unionId is returned to the
            // caller but not used further here.
            if (sessionInfo.unionid == "")
            {
                unionId = openId;
                sessionInfo.unionid = sessionInfo.openid;
            }
            else
            {
                unionId = sessionInfo.unionid;
            }
            if (!string.IsNullOrEmpty(paramInfo.encryptedData) && !string.IsNullOrEmpty(paramInfo.iv) && !string.IsNullOrEmpty(sessionInfo.session_key))
            {
                flag = false;
                string aesInfo = AES_128_CBC_Decryp(paramInfo.encryptedData, sessionInfo.session_key, paramInfo.iv);

                if (!string.IsNullOrEmpty(aesInfo))
                {
                    flag = true;
                    MiniAppGetUserRunDataResult myencryptedDataInfo;
                    // The list is created only after decryption succeeds, which is why callers
                    // otherwise see null rather than an empty list.
                    step = new List<stepInfoList>();
                    myencryptedDataInfo = JsonConvert.DeserializeObject<MiniAppGetUserRunDataResult>(aesInfo);

                    // The loop expects the decrypted JSON to hold a stepInfoList array; a null
                    // result or a missing array throws, and the exception reaches the entry
                    // point's catch.
                    for (int i=0;i<myencryptedDataInfo.stepInfoList.Count;i++)
                    {
                        stepInfoList runTime = new stepInfoList();
                        // The timestamp string must parse as Int64 seconds; a non-numeric value
                        // makes Convert.ToInt64 throw FormatException.
                        runTime.timestamp = ConvertTimestampToDatetime(myencryptedDataInfo.stepInfoList[i].timestamp);
                        runTime.step = myencryptedDataInfo.stepInfoList[i].step;
                        step.Add(runTime);
                    }
                }
                else
                {
                    CommonFunction.BfLog.Error("获取微信小程序wx.rundata解密失败", aesInfo);
                }
            }
            if (!flag)
            {
                rMsg = "微信运动,小程序获取失败!";
            }
            return flag;
        }

        /// <summary>
        /// Converts Unix seconds, given as a string, to a calendar date string in yyyy-MM-dd.
        /// </summary>
        public static string ConvertTimestampToDatetime(string timesamp)
        {         
            // The epoch is shifted into the server's local time zone before the offset is added,
            // so the resulting date is the local one, not UTC.
            DateTime dt= System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            // One second is 10,000,000 ticks; for "86400" this gives 864,000,000,000 ticks,
            // exactly one day after the local epoch.
            long lTime = Convert.ToInt64(timesamp) * 10000000;
            TimeSpan toNow = new TimeSpan(lTime);
            System.DateTime targetDt = dt.Add(toNow);
            // The time of day is dropped; only the date is returned.
            string str = targetDt.ToString("yyyy-MM-dd");
            return str;
        }

        /// <summary>
        /// 生成一个用户Token，末段为以配置miniAppTokenKey为密钥的HMAC-SHA256签名
        /// </summary>
        /// <param name="publicId">发布系统id</param>
        /// <param name="openId">微信openid</param>
        /// <param name="unionId">微信unionid</param>
        /// <returns></returns>
        public static string MakeUserToken(int publicId, string openId, string unionId)
        {
            // An empty string is returned when publicId is 0 or less or openId is empty, and
            // callers treat empty as "no token".
            string strRst = string.Empty;
            // An empty unionId is replaced by openId before validation, so only openId is actually
            // required.
            if (string.IsNullOrEmpty(unionId))
            {
                unionId = openId;
            }
            if (publicId <= 0 || string.IsNullOrEmpty(openId) || string.IsNullOrEmpty(unionId))
            {
                return strRst;
            }

            // Example: publicId 12, openId "oA" and an empty unionId give the payload
            // "12@@oA@@oA".
            strRst = publicId.ToString() + "@@" + openId + "@@" + unionId;
            // The HMAC key is the UTF-8 bytes of the miniAppTokenKey app setting; GetUserTokeninfo
            // recomputes with the same setting, so changing it makes every issued token fail
            // verification.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["miniAppTokenKey"])))
            {
                // BitConverter yields uppercase hex pairs joined by dashes; removing the dashes
                // leaves 64 hex characters for the 32-byte digest, which are appended after a
                // fourth "@@".
                strRst += "@@" + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(strRst))).Replace("-", "");
            }
            return strRst;
        }

        /// <summary>
        /// 解析获取访问串中的信息
        /// </summary>
        /// <param name="token"></param>
        /// <param name="publicId"></param>
        /// <param name="openId"></param>
        /// <param name="unionId"></param>
        /// <returns></returns>
        public static bool GetUserTokeninfo(string token, out int publicId, out string openId, out string unionId)
        {
            bool flag = false;
            publicId = 0;
            openId = string.Empty;
            unionId = string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                return flag;
            }
            // RemoveEmptyEntries drops empty segments, so a token with an empty part cannot line
            // up; MakeUserToken never produces one because it substitutes openId for an empty
            // unionId.
            string[] toks = { "@@" };
            string[] ss = token.Split(toks, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than four parts cannot hold publicId, openId, unionId and the signature.
            if (ss == null || ss.Length < 4)
            {
                return flag;
            }
            // An unparsable publicId becomes 0, which makes MakeUserToken return empty and the
            // comparison below fail.
            if (!int.TryParse(ss[0], out publicId))
            {
                publicId = 0;
            }
            //签名不符的Token无效
            if (MakeUserToken(publicId, ss[1], ss[2]) != token)
            {
                // Reached when the rebuilt token differs in any way: a fifth segment, lowercase
                // hex or a publicId written as "012" all fail. publicId is reset so callers cannot
                // use the parsed value.
                publicId = 0;
                return flag;
            }
            // openId and unionId are filled only after the signature check has passed.
            openId = ss[1];
            unionId = ss[2];
            flag = true;
            return flag;
        }

        /// <summary>
        /// Returns the local date as yyyyMMdd but counts 00:00 to 02:59 as the previous day; at
        /// 02:30 the result is the previous day's date, and at 03:00 it is the current day's.
        /// </summary>
        private string getNeedDateString()
        {
            string today;
            DateTime dtNow;
            if (DateTime.Now.Hour < 3)
            {
                dtNow = DateTime.Now;
                dtNow = dtNow.AddDays(-1);
                today = dtNow.ToString("yyyyMMdd");
            }
            else
            {
                dtNow = DateTime.Now;
                today = dtNow.ToString("yyyyMMdd");
            }
            return today;
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="encryptedText">Base64编码的密文</param>
        /// <param name="AesKey">AesKey</param>
        /// <returns></returns>
        public static string AES_128_CBC_Decryp(string encryptedText, string AesKey, string AesIv)
        {
            // Returns an empty string on any failure, which every caller here treats as a
            // decryption failure.
            string rMsg = string.Empty;
            try
            {
                using (RijndaelManaged rijndaelCipher = new RijndaelManaged())
                {
                    // A 128-bit block size with CBC and PKCS7 makes RijndaelManaged behave as AES;
                    // the key size follows the length of the decoded key.
                    rijndaelCipher.BlockSize = 128;
                    rijndaelCipher.Mode = CipherMode.CBC;
                    rijndaelCipher.Padding = PaddingMode.PKCS7;

                    // Key and IV arrive Base64-encoded; the IV must decode to 16 bytes to match
                    // the block size, otherwise the setter throws and the catch returns empty.
                    rijndaelCipher.Key = Convert.FromBase64String(AesKey);
                    rijndaelCipher.IV = Convert.FromBase64String(AesIv);

                    var encryptedBytes = Convert.FromBase64String(encryptedText);
                    using (ICryptoTransform transform = rijndaelCipher.CreateDecryptor())
                    {
                        // TransformFinalBlock decrypts the whole buffer and strips the PKCS7
                        // padding; a wrong key typically surfaces as a padding exception, which
                        // ends in the catch.
                        var plainText = transform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                        rMsg = System.Text.Encoding.UTF8.GetString(plainText);
                    }
                }
            }
            catch (Exception ex)
            {
                // The ciphertext and IV are logged, but the key is not.
                CommonFunction.BfLog.Error("微信小程序AES_128_CBC_Decryp解密", encryptedText, AesIv, ex);
                rMsg = string.Empty;
            }
            return rMsg;
        }

        /// <summary>
        /// 获取微信小程序登录会话信息
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appSecret"></param>
        /// <param name="code"></param>
        /// <param name="sessionInfo"></param>
        /// <param name="rMsg"></param>
        /// <returns></returns>
        public static bool GetWeiXinXcxSessionInfo(string appId, string appSecret, string code, out WeiXinXcxSessionInfo sessionInfo, out string rMsg)
        {
            // sessionInfo stays null on every false return, so callers must check the result
            // before reading it.
            rMsg = string.Empty;
            sessionInfo = null;
            bool flag = false;
            // All three values are required; an empty appId or appSecret left by a failed config
            // lookup is stopped here.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(appSecret))
            {
                rMsg = "参数appId、appSecret、code都不能为空";
                return flag;
            }
            try
            {
                string rData = string.Empty;
                // This is the standard jscode2session exchange: appId, secret and js_code are
                // traded for openid, session_key and possibly unionid.
                string url = string.Format("https://api.weixin.qq.com/sns/jscode2session?appid={0}&secret={1}&js_code={2}&grant_type=authorization_code",appId, appSecret, code);
                // The secret is replaced with *** before the URL is written to the log.
                CommonFunction.BfLog.Error("微信小程序_地址", url.Replace(appSecret, "***"));
                // A non-empty rMsg counts as failure even when the request itself reports success.
                if (!CommonFunction.SendHttpGetRequest(out rMsg, url, out rData) || !string.IsNullOrEmpty(rMsg))
                {
                    rMsg = "获取微信小程序登录会话信息:"+rMsg;
                    CommonFunction.BfLog.Error("微信小程序_获取手机号", rMsg);
                    return flag;
                }                
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(rData);
                string openid = CommonFunction.GetJObjectValue(jsonObj, "openid");
                string session_key = CommonFunction.GetJObjectValue(jsonObj, "session_key");
                string unionid = CommonFunction.GetJObjectValue(jsonObj, "unionid");

                // WeChat's error replies carry no openid or session_key, so their absence signals
                // an error, and errcode and errmsg are copied into rMsg.
                if (string.IsNullOrEmpty(openid)|| string.IsNullOrEmpty(session_key))
                {
                    string errcode = CommonFunction.GetJObjectValue(jsonObj, "errcode");
                    string errmsg = CommonFunction.GetJObjectValue(jsonObj, "errmsg");
                    rMsg = "获取微信小程序登录会话信息失败:errcode"+ errcode + ";"+errmsg;
                    CommonFunction.BfLog.Error("微信小程序_获取手机号", rMsg);
                    return flag;
                }
                // unionid may be empty here; the workers decide how to fill it.
                sessionInfo = new WeiXinXcxSessionInfo()
                {
                    openid = openid,
                    session_key = session_key,
                    unionid = unionid
                };
                flag = true;            
            }
            catch (Exception ex)
            {
                // Network and JSON exceptions become a false return with the exception message
                // rather than a thrown error.
                rMsg = "获取微信小程序登录会话信息异常:" + ex.Message;
                CommonFunction.BfLog.Error("微信小程序_获取手机号", rMsg);
            }            
            return flag;
        }

        /// <summary>
        /// 检查OpenId和UnionId是否关联有会员用户
        /// </summary>
        /// <param name="publicId">发布系统ID</param>
        /// <param name="openId">微信openId</param>
        /// <param name="unionId">微信unionId</param>
        /// <param name="newUnionId">从会员服务更新得到的UnionId</param>
        /// <returns>关联到的会员ID，为空表示未绑定有会员用户</returns>
        public static string CheckOpenIdIsUser(int publicId, string openId, string unionId, out string newUnionId)
        {
            newUnionId = string.Empty;
            string rMsg;
            string userId = string.Empty;
            // dataflag records whether the caller had no unionid; the next step also turns a null
            // unionId into an empty string.
            bool dataflag = string.IsNullOrEmpty(unionId);
            if (dataflag)
            {
                unionId = string.Empty;
            }
            try
            {               
                string url = string.Empty;
                // project is compared case-insensitively by upper-casing it; MC and GZTHC use a
                // service name without m_authId in the query string.
                string project = ConfigurationManager.AppSettings["project"] == null ? string.Empty : ConfigurationManager.AppSettings["project"].ToString().ToUpper();
                if (!string.IsNullOrEmpty(project) && (project.Equals("MC") || project.Equals("GZTHC")))
                {
                    url = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx?service=WeChat.CheckWeChatVipInfoMC";
                }
                else
                {
                    url = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx?service=WeChat.CheckWeChatVipInfo&m_authId=" + CommonFunction.getMAuthid();
                }
                MiniAppToServerParam myParam = new MiniAppToServerParam();
                myParam.ver = "1.0";
                myParam.publicid = publicId;
                myParam.checkLogin = false;
                myParam.timestamp = 0;
                myParam.openid = openId;
                // The top-level unionid falls back to openId when empty, while data.unionid keeps
                // the empty value, so the service receives both forms.
                myParam.unionid = dataflag ? openId : unionId;
                myParam.data = new { openid = string.IsNullOrEmpty(openId) ? string.Empty : openId, unionid = unionId };
                // The request goes out with an empty sign, timestamp 0 and checkLogin false.
                myParam.sign = string.Empty;
                string t_pVal = JsonConvert.SerializeObject(myParam);
                string rData = string.Empty;
                bool flag = CommonFunction.SendHttpPostRequest(out rMsg, url, t_pVal, out rData);
                // A transport failure returns an empty userId, the same result as "no member".
                if (!flag)
                {
                    return userId;
                }
                CrmAppInterface resultObj = JsonConvert.DeserializeObject<CrmAppInterface>(rData);
                // sysStatus and apiStatus must both be 0 and data must be non-null; otherwise the
                // result is "no member".
                if (resultObj != null && resultObj.sysStatus == 0 && resultObj.apiStatus == 0 && resultObj.data != null)
                {
                    // data is re-read as JSON text so that vipId and unionid can be picked out; a
                    // missing vipId leaves userId empty.
                    JObject jsonObj = JsonConvert.DeserializeObject<JObject>(resultObj.data.ToString());
                    userId = CommonFunction.GetJObjectValue(jsonObj, "vipId");
                    newUnionId = CommonFunction.GetJObjectValue(jsonObj, "unionid");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at Info level and reported as "no member".
                userId = string.Empty;
                newUnionId = string.Empty;
                CommonFunction.InterfaceLog.Info("CheckOpenIdIsUser", publicId, openId, unionId, ex);
            }           
            return userId;
        }

        /// <summary>
        /// 检查手机号是否绑定到会员用户
        /// </summary>
        /// <param name="publicId">发布系统ID</param>
        /// <param name="openId">微信openId</param>
        /// <param name="unionId">微信unionId</param>
        /// <param name="newunionId">从会员服务更新得到的UnionId</param>
        /// <returns>关联到的会员ID，为空表示未绑定有会员用户</returns>
        public static string CheckMobileIsUser(int publicId, string openId, string unionId, string phoneNumber, out string newunionId, out string newopenId)
        {
            string rMsg;
            string userId = string.Empty;
            // Builds the same request shape as CheckOpenIdIsUser with phonenumber added inside
            // data, and always posts to the CheckWeChatVipInfoByMobile service with m_authId.
            bool dataflag = string.IsNullOrEmpty(unionId);
            newunionId = string.Empty;
            newopenId = string.Empty;
            if (dataflag)
            {
                unionId = string.Empty;
            }
            try
            {                
                string url = string.Empty;                
                url = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx?service=WeChat.CheckWeChatVipInfoByMobile&m_authId=" + CommonFunction.getMAuthid();                
                MiniAppToServerParam myParam = new MiniAppToServerParam();
                myParam.ver = "1.0";
                myParam.publicid = publicId;                
                myParam.checkLogin = false;
                myParam.timestamp = 0;
                myParam.openid = openId;
                myParam.unionid = dataflag ? openId : unionId;
                myParam.data = new { openid = string.IsNullOrEmpty(openId) ? string.Empty : openId, unionid = unionId, phonenumber= phoneNumber };
                myParam.sign = string.Empty;
                string t_pVal = JsonConvert.SerializeObject(myParam);
                string rData = string.Empty;
                bool flag = CommonFunction.SendHttpPostRequest(out rMsg, url, t_pVal, out rData);
                if (!flag)
                {
                    return userId;
                }
                CrmAppInterface resultObj = JsonConvert.DeserializeObject<CrmAppInterface>(rData);
                if (resultObj != null && resultObj.sysStatus == 0 && resultObj.apiStatus == 0 && resultObj.data != null)
                {
                    JObject jsonObj = JsonConvert.DeserializeObject<JObject>(resultObj.data.ToString());
                    userId = CommonFunction.GetJObjectValue(jsonObj, "vipId");
                    newunionId = CommonFunction.GetJObjectValue(jsonObj, "unionid");
                    // Unlike the openid lookup, this also returns the member's openid, which the
                    // phone worker substitutes for the session's.
                    newopenId = CommonFunction.GetJObjectValue(jsonObj, "openid");
                }
            }
            catch (Exception ex)
            {
                // Only userId is reset on error; the phone worker uses newunionId and newopenId
                // only when userId is non-empty.
                userId = string.Empty;
                CommonFunction.InterfaceLog.Info("CheckMobileIsUser", publicId, openId, unionId, ex);
            }
            return userId;
        }

        public static Param_WeChatAPPID WeChatGetappIdParam(string m_authId, int publicId, out string msg)
        {
            // Returns a Param_WeChatAPPID object rather than null even when nothing is found, so
            // callers read appId and appsecret without a null check and fail later on empty
            // values.
            msg = string.Empty;
            Param_WeChatAPPID Param_GetAPPID = new Param_WeChatAPPID();
            try
            {
                // The cache key is "WeChatGetAPPIDS" followed by publicId, for example
                // "WeChatGetAPPIDS12"; the same string array is passed on read and on write.
                Param_WeChatAPPID cacheObj = ServerCacheProc.GetCache<Param_WeChatAPPID>("WeChatGetAPPIDS" + publicId.ToString(), new string[] { "10", "2" });
                if (cacheObj == null)
                {
                    // msg is set only on a cache miss; a cache hit leaves it empty.
                    WeChatGetappId(m_authId, publicId, out cacheObj, out msg);
                    if (cacheObj != null)
                    {
                        // Only a non-null result is cached, so a failed lookup is retried on the
                        // next call; 15 is the duration argument passed to the cache.
                        ServerCacheProc.AddCache("WeChatGetAPPIDS" + publicId.ToString(), 15, cacheObj, new string[] { "10", "2" });
                    }
                }
                Param_GetAPPID = cacheObj ?? Param_GetAPPID;
            }
            catch (Exception ex)
            {
                CommonFunction.BfLog.Error("WeChatWebCache-WeChatGetappId_Exception", ex);
            }
            return Param_GetAPPID;
        }

        public static void WeChatGetappId(string m_authId, int publicid, out Param_WeChatAPPID Param_GetAPPID, out string msg)
        {
            string rData = string.Empty;
            Param_GetAPPID = null;
            msg = string.Empty;
            string rMsg = string.Empty;
            try
            {

                Param_WeChatGetAPPID paramObj = new Param_WeChatGetAPPID();
                paramObj.m_authId = m_authId;
                paramObj.publicId = publicid;
                string url = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.WeChatGetappIdParam&m_authId=" + m_authId;
                string t_pVal = JsonConvert.SerializeObject(paramObj);
                // flag only decides whether the parameters are parsed below; the response body is
                // deserialized either way.
                bool flag = CommonFunction.SendHttpPostRequest(out rMsg, url, t_pVal, out rData);
                // If resultObj or its info is null, the access to it below throws, and the catch
                // logs the error and leaves Param_GetAPPID null.
                CrmAppInterface resultObj = JsonConvert.DeserializeObject<CrmAppInterface>(rData);
                // data is re-serialized to JSON so it can be deserialized as the concrete
                // Param_WeChatAPPID type.
                string jsonData = JsonConvert.SerializeObject(resultObj.data);
                // A non-empty info is taken as an error message, and no parameters are returned.
                if (resultObj.info.Length > 0)
                {
                    msg = resultObj.info;
                }
                else
                {
                    if (flag)
                    {
                        // The parameters are parsed only when the post succeeded and info was
                        // empty.
                        Param_GetAPPID = JsonConvert.DeserializeObject<Param_WeChatAPPID>(jsonData);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonFunction.BfLog.Error("WeChatWebCache-WeChatGetappId_Exception", ex);
            }
        }
    }
}
