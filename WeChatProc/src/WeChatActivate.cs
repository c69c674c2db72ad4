/*
 * Wraps WeChat member-card and mini-program login calls and defines their request and reply
 * shapes. Each static method in WeChatActivate serializes a request object to JSON, trims
 * ",\"x\":null" pairs and unquotes embedded JSON, posts it with SendToWeChat.WXRequestString and
 * deserializes the reply. Success is reported as an empty respMsg: the reply's errmsg is copied in
 * when it is not "ok", or errmsg when errcode is non-empty in GetuserInfo, and an exception
 * message is copied in on failure. Every method except ActivateCode logs the request and the reply
 * through WriteDataLog, which rereads its file path from configuration on every call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using static WeChatProc.CommonFunction;
using Newtonsoft.Json;

namespace WeChatProc
{

    /// <summary>
    /// Request body for GetCode; its single field is what the decrypt call receives.
    /// </summary>
    public class Wechatencryptcode
    {
        public string encrypt_code = string.Empty;
    }
    /// <summary>
    /// Common reply shape; a member missing from the reply keeps its initial empty string.
    /// </summary>
    public class WechatBack
    {
        public string errcode = string.Empty;
        public string errmsg = string.Empty;
    }

    /// <summary>
    /// Reply of the decrypt call; code holds the returned card code.
    /// </summary>
    public class Wechatcode
    {
        public string code = string.Empty;
        public string errcode = string.Empty;
        public string errmsg = string.Empty;
    }

    /// <summary>
    /// Caller-side activation input. ActivateCode sends only code, card_id and membership_number;
    /// hyid, hyktype, cdnr and hykno are not sent.
    /// </summary>
    public class WechatActivateCode
    {
        public string code = string.Empty;
        public string card_id = string.Empty;
        public string membership_number = string.Empty;
        public int hyid = 0;
        public int hyktype = 0;
        public string cdnr = string.Empty;
        public string hykno = string.Empty;
    }
    /// <summary>
    /// Exact body ActivateCode posts, so that no extra members reach the request.
    /// </summary>
    public class WechatActivateCode2
    {
        /// <summary>
        /// 卡券 Code 码
        /// </summary>
        public string code = string.Empty;
        /// <summary>
        /// 卡券 ID
        /// </summary>
        public string card_id = string.Empty;
        /// <summary>
        /// 会员卡编号，由开发者填入，作为会员信息同步的 key，仅显示
        /// </summary>
        public string membership_number = string.Empty;
    }

    /// <summary>
    /// Body for unActivateCode, identifying the card by card_id and code.
    /// </summary>
    public class WechatUnActivateCode
    {
        public string code = string.Empty;
        public string card_id = string.Empty;
    }

    /// <summary>
    /// Data shape with a list of BasicDemoWord entries; words_result_num is a separate value and is
    /// not computed from the list here.
    /// </summary>
    public class BasicDemo
    {
        public string log_id = string.Empty;
        public int direction = 0;
        public int words_result_num = 0;
        public List<BasicDemoWord> words_result = new List<BasicDemoWord>();
        public int language = 0;
    }

    /// <summary>
    /// probability is null unless set, unlike the other members, which start non-null.
    /// </summary>
    public class BasicDemoWord
    {
        public BasicDemoWordProbability probability;
        public string words = string.Empty;
    }

    public class BasicDemoWordProbability
    {
        public double variance = 0d;
        public double average = 0d;
        public double min = 0d;
    }

    public class WeChatActivate
    {

        /// <summary>
        /// On an exception thrown before the reply is parsed, code keeps the empty object created
        /// on the next lines.
        /// </summary>
        public static bool GetCode(out string respMsg, out Wechatcode code, Wechatencryptcode msgData)
        {
            respMsg = string.Empty;
            code = new Wechatcode();

            try
            {
                string sStatus = "";

                string msg_to_wechat_json = JsonConvert.SerializeObject(msgData);
                // Removes every null-valued pair that follows a comma. Example: {"a":"x","b":null}
                // becomes {"a":"x"}; a null first pair has no leading comma and stays.
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");                
                // Turns a string member that holds JSON into a nested object. Example:
                // {"x":"{\"y\":1}"} becomes {"x":{"y":1}}.
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                WriteDataLog("\r\n send" + msg_to_wechat_json + "----------" + DateTime.Now.ToString() + "---------\r\n");

                string murl = "https://api.weixin.qq.com/card/code/decrypt?access_token=ACCESSTOKEN";
                string sResponse = "";
                // sStatus is not examined; success is decided only from the parsed reply.
                SendToWeChat.WXRequestString(out sStatus, out sResponse, murl, true, msg_to_wechat_json);

                WriteDataLog("\r\n end" + sResponse + "----------" + DateTime.Now.ToString() + "---------\r\n");

                // Unparseable text throws, and a null result throws when errmsg is read; both land
                // in the catch.
                code = JsonConvert.DeserializeObject<Wechatcode>(sResponse);
                // Only an exact "ok" counts as success. A reply with no errmsg keeps the empty
                // string, so respMsg stays empty and the call returns true.
                if (code.errmsg != "ok")
                {
                    respMsg = code.errmsg;
                }

            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            return respMsg.Length == 0;

        }

        public static bool ActivateCode(out string respMsg, WechatActivateCode msgData)
        {
            respMsg = string.Empty;
            // Copying into WechatActivateCode2 limits the body to three members.
            WechatActivateCode2 wxData = new WechatActivateCode2();
            try
            {

                string sStatus = "";

                wxData.card_id = msgData.card_id;
                wxData.code = msgData.code;
                wxData.membership_number = msgData.membership_number;


                string msg_to_wechat_json = JsonConvert.SerializeObject(wxData);
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");


                string murl = "https://api.weixin.qq.com/card/membercard/activate?access_token=ACCESSTOKEN";
                string sResponse = "";
                // This method writes no data log, unlike the others.
                SendToWeChat.WXRequestString(out sStatus, out sResponse, murl, true, msg_to_wechat_json);

                WechatBack back = JsonConvert.DeserializeObject<WechatBack>(sResponse);
                if (back.errmsg != "ok")
                {
                    respMsg = back.errmsg;
                }

            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            // Same rule as GetCode: true when errmsg is "ok" or absent from the reply.
            return respMsg.Length == 0;

        }

        public static bool unActivateCode(out string respMsg, WechatUnActivateCode msgData)
        {
            respMsg = string.Empty;
            try
            {

                string sStatus = "";

                string msg_to_wechat_json = JsonConvert.SerializeObject(msgData);
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                WriteDataLog("\r\n send" + msg_to_wechat_json + "----------" + DateTime.Now.ToString() + "---------\r\n");

                string murl = "https://api.weixin.qq.com/card/membercard/unactivate?access_token=ACCESSTOKEN";
                string sResponse = "";
                SendToWeChat.WXRequestString(out sStatus, out sResponse, murl, true, msg_to_wechat_json);

                WriteDataLog("\r\n end" + sResponse + "----------" + DateTime.Now.ToString() + "---------\r\n");

                // Only the status members are read; any other data in the reply is discarded.
                WechatBack code = JsonConvert.DeserializeObject<WechatBack>(sResponse);
                if (code.errmsg != "ok")
                {
                    respMsg = code.errmsg;
                }

            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            return respMsg.Length == 0;

        }

        /// <summary>
        /// Opens a writer for every call and closes it after one entry, keyed by today's date.
        /// </summary>
        public static void WriteDataLog(string sb)
        {
            DateTime dtNow = DateTime.Now;

            BravaLia.Pub.DailyLogFileWriter wr = null;


            string str_logFile = System.Configuration.ConfigurationManager.AppSettings["log.messagejson"];
            // A configured path without ':' is taken as relative and prefixed with the application
            // base directory. Example: "logs\\" becomes BaseDirectory + "logs\\".
            if (!str_logFile.Contains(":"))
            {
                str_logFile = AppDomain.CurrentDomain.BaseDirectory + str_logFile;
            }
            wr = new BravaLia.Pub.DailyLogFileWriter(str_logFile, "datalog");


            wr.Write(dtNow.ToString("yyyy-MM-dd"), sb ?? "");
            wr.Close();
        }

        /// <summary>
        /// Read once, when the class is first used; Convert.ToBoolean turns a missing setting into
        /// false.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// 获取微信端跳转url
        /// </summary>
        /// <param name="respMsg"></param>
        /// <param name="url"></param>
        /// <param name="msgData"></param>
        /// <returns></returns>
        public static bool GetUrl(out string respMsg, out Wechaturl url, Wechatgeturl msgData)
        {
            respMsg = string.Empty;
            url = new Wechaturl();

            try
            {
                string sStatus = "";

                string msg_to_wechat_json = JsonConvert.SerializeObject(msgData);
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                WriteDataLog("\r\n send" + msg_to_wechat_json + "----------" + DateTime.Now.ToString() + "---------\r\n");

                // The returned url is handed back through the out parameter only when the reply
                // parses.
                string murl = "https://api.weixin.qq.com/card/membercard/activate/geturl?access_token=ACCESSTOKEN";
                string sResponse = "";
                SendToWeChat.WXRequestString(out sStatus, out sResponse, murl, true, msg_to_wechat_json);

                WriteDataLog("\r\n end" + sResponse + "----------" + DateTime.Now.ToString() + "---------\r\n");

                // On success url holds the whole reply; on an exception it keeps the empty object
                // from the start of the method.
                url = JsonConvert.DeserializeObject<Wechaturl>(sResponse);
                if (url.errmsg != "ok")
                {
                    respMsg = url.errmsg;
                }



            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            return respMsg.Length == 0;
        }

        public static bool GetInfo(out string respMsg, out string msg, Wechatinfo msgData)
        {
            respMsg = string.Empty;
            msg = string.Empty;

            try
            {
                string sStatus = "";

                string msg_to_wechat_json = JsonConvert.SerializeObject(msgData);
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                WriteDataLog("\r\n send" + msg_to_wechat_json + "----------" + DateTime.Now.ToString() + "---------\r\n");

                string murl = "https://api.weixin.qq.com/card/membercard/activatetempinfo/get?access_token=ACCESSTOKEN";
                // The raw reply text goes into msg, so the caller gets the full JSON even when
                // errmsg reports an error.
                SendToWeChat.WXRequestString(out sStatus, out msg, murl, true, msg_to_wechat_json);

                WriteDataLog("\r\n end" + msg + "----------" + DateTime.Now.ToString() + "---------\r\n");

                // The reply is parsed only to check the status.
                WechatBack code = JsonConvert.DeserializeObject<WechatBack>(msg);
                if (code.errmsg != "ok")
                {
                    respMsg = code.errmsg;
                }

            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            return respMsg.Length == 0;
        }


        public static bool GetuserInfo(out string respMsg,out Wechatappgetuserinfo userinfo, Wechatgetuserinfo msgData)
        {
            respMsg = string.Empty;
            userinfo = new Wechatappgetuserinfo();
            try
            {
                string sStatus = "";

                string msg_to_wechat_json = JsonConvert.SerializeObject(msgData);
                msg_to_wechat_json = Regex.Replace(msg_to_wechat_json, ",\"[^\"]+\":null", "");
                msg_to_wechat_json = msg_to_wechat_json.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                WriteDataLog("\r\n send" + msg_to_wechat_json + "----------" + DateTime.Now.ToString() + "---------\r\n");
                
                // The app id and secret come from configuration and the login code from
                // msgData.code; the same JSON body is posted as well.
                string murl = "https://api.weixin.qq.com/sns/jscode2session?appid=" + ConfigurationManager.AppSettings["hykappId"] + "&secret=" + ConfigurationManager.AppSettings["hykappsecret"] + "&js_code=" + msgData.code + "&grant_type=authorization_code";
                string sResponse = string.Empty;
                SendToWeChat.WXRequestString(out sStatus, out sResponse, murl, true, msg_to_wechat_json);

                // The session_key value is masked before the reply is logged.
                WriteDataLog("\r\n end" + Regex.Replace(sResponse ?? "", "\"session_key\"\\s*:\\s*\"[^\"]*\"", "\"session_key\":\"***\"") + "----------" + DateTime.Now.ToString() + "---------\r\n");
                userinfo  = JsonConvert.DeserializeObject<Wechatappgetuserinfo>(sResponse);
                // Unlike the other methods, success is judged by errcode. Example: a reply holding
                // only openid and session_key leaves errcode empty, so the method returns true.
                if (userinfo.errcode != "")
                {
                    respMsg = userinfo.errmsg;
                }

            }
            catch (Exception ex)
            {
                respMsg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }

            return respMsg.Length == 0;
        }

   
    }

    /// <summary>
    /// Carries the login code; GetuserInfo places it in the query string and posts the serialized
    /// object as well.
    /// </summary>
    public class Wechatgetuserinfo
    {
        public string code = string.Empty;
    }

      /// <summary>
      /// Reply of the code-to-session call; members missing from the reply stay empty strings.
      /// </summary>
      public class Wechatappgetuserinfo
    {
        public string errcode = string.Empty;
        public string errmsg = string.Empty;
        public string openid = string.Empty;
        public string session_key = string.Empty;
        public string unionid = string.Empty;
    }

    /// <summary>
    /// Body for GetUrl.
    /// </summary>
    public class Wechatgeturl
    {
        public string card_id = string.Empty;
        public string outer_str = string.Empty;
    }

    /// <summary>
    /// Reply for GetUrl; url is read by the caller after a successful call.
    /// </summary>
    public class Wechaturl
    {
        public string url = string.Empty;
        public string errcode = string.Empty;
        public string errmsg = string.Empty;

    }

    /// <summary>
    /// Body for GetInfo; the ticket is the only member sent.
    /// </summary>
    public class Wechatinfo
    {
        public string activate_ticket = string.Empty;
    }

   
}
