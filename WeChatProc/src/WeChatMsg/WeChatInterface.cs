/*
 * Turns one WeChat official-account push, given as raw XML text, into the XML reply string to send
 * back, and declares the JSON data classes used by payment and page-interface calls. ReplyMsg
 * reads the sender, recipient and message type with GetString and GetStringTime. When test mode is
 * on, it lets only senders in a whitelist file through. It then branches on text messages and on
 * subscribe, unsubscribe, CLICK and VIEW events. Answers, welcome text and menu replies come
 * either from JSON cache files under the WeChatData folder, read through readFilestr, or, when
 * LoadBalanceFlag is "1", from posts to the LAN interface URL, which also receives keyword, follow
 * and menu-click records. Exceptions inside ReplyMsg are caught and their text is written to the
 * out parameter sMsg, so the caller always gets a string, often an empty one.
 */
using BravaLia.Pub;
using static WeChatProc.CrmBaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Web;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// Has only static members and no fields, so each call works from its arguments, the
    /// appSettings values and the files under WeChatData.
    /// </summary>
    public class WeChatInterface
    {

        /// <summary>
        /// Returns the reply XML for one push, or an empty string when there is nothing to answer.
        /// sMsg holds the text of the last recorded error and is empty otherwise. sPostData must
        /// contain the ToUserName, FromUserName, CreateTime and MsgType elements, because GetString
        /// and GetStringTime find them by tag text before any branching happens.
        /// </summary>
        public static string ReplyMsg(out string sMsg, string sPostData)
        {
            try
            {
                LogFileReader m_logFileReader = new LogFileReader();
                string m_fileServer = string.Empty;
                // The base-directory path is used whenever BaseDirectory is non-empty. MapPath
                // needs a live HttpContext, so it serves only as the fallback. Reads use
                // m_fileServer, but WriteWXDataToServer resolves its own folder through MapPath.
                if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
                {
                    //本地调试
                    m_fileServer = AppDomain.CurrentDomain.BaseDirectory + "/WeChatData/";
                }
                else
                {
                    m_fileServer = System.Web.HttpContext.Current.Server.MapPath("/WeChatData/");
                }
                string sKfSendXml = string.Empty;
                sMsg = "";
                // In a push, FromUserName is the follower and ToUserName is the account. Every
                // reply built below therefore puts FromUserName into its ToUserName element and
                // ToUserName into its FromUserName element.
                string ToUserName = GetString(sPostData, "ToUserName");
                string FromUserName = GetString(sPostData, "FromUserName");
                // CreateTime is read with GetStringTime because that element holds bare digits
                // with no CDATA wrapper.
                string CreateTime = GetStringTime(sPostData, "CreateTime");
                string MsgType = GetString(sPostData, "MsgType");
                // This one timestamp serves as CreateTime for the replies built here and as the
                // value of the tp_time placeholder in stored templates.
                int tp_time = CommonFunction.ConvertDateTimeInt(System.DateTime.Now);
                string sRetuenMsg = string.Empty;

                // A missing Test setting converts to false, so the whitelist gate is skipped. Any
                // value other than true or false throws a FormatException, which lands in the
                // outer catch and gives an empty reply.
                bool bTestFlag = Convert.ToBoolean(ConfigurationManager.AppSettings["Test"]);
                //白名单测试
                if (bTestFlag)
                {
                    // readFilestr returns an empty string when the file is missing or cannot be
                    // read, so in that case no sender counts as listed.
                    string sWhileList = WeChatInterface.readFilestr(m_fileServer + "ListOfWhiteListPersonnel.TXT");
                    bool bInListFlag = false;

                    WeChatWhileList cWeChatWhileList = new WeChatWhileList();
                    if (sWhileList != "")
                    {
                        cWeChatWhileList = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatWhileList>(sWhileList);
                        // Linear scan by openid. The first match ends the loop.
                        for (int i = 0; i <= cWeChatWhileList.White.Count - 1; i++)
                        {
                            if (cWeChatWhileList.White[i].openid == FromUserName)
                            {
                                bInListFlag = true;
                                break;
                            }
                        }
                    }

                    // While test mode is on, unlisted senders never reach normal handling. They
                    // either register by sending the password or receive the TestNote text.
                    if (bInListFlag == false)
                    {
                        if (MsgType == "text")
                        {
                            string Content = GetString(sPostData, "Content");
                            // Only text exactly equal to the TestPassWord setting registers the
                            // sender. The comparison is ordinal and case-sensitive, and the text
                            // is not trimmed.
                            if (Content == ConfigurationManager.AppSettings["TestPassWord"])
                            {
                                List<WeChatWhileItem> lst = new List<WeChatWhileItem>();
                                WeChatWhileItem cItem = new WeChatWhileItem();
                                // Starting from the loaded list keeps earlier entries. The whole
                                // list is then serialized again and the file is overwritten with
                                // it.
                                if (cWeChatWhileList.White != null)
                                    lst = cWeChatWhileList.White;
                                cItem.openid = FromUserName;
                                lst.Add(cItem);
                                cWeChatWhileList.White = lst;
                                WriteWXDataToServer("/WeChatData/", "ListOfWhiteListPersonnel.TXT", Newtonsoft.Json.JsonConvert.SerializeObject(cWeChatWhileList));
                                sRetuenMsg = "";
                                // The confirmation is a ready-made text reply. It returns at once,
                                // so the registering message itself gets no keyword answer.
                                sRetuenMsg = sRetuenMsg + " <xml>";
                                sRetuenMsg = sRetuenMsg + " <ToUserName><![CDATA[" + FromUserName + "]]></ToUserName>";
                                sRetuenMsg = sRetuenMsg + " <FromUserName><![CDATA[" + ToUserName + "]]></FromUserName>";
                                sRetuenMsg = sRetuenMsg + " <CreateTime>" + tp_time.ToString() + "</CreateTime>";
                                sRetuenMsg = sRetuenMsg + " <MsgType><![CDATA[text]]></MsgType>";
                                sRetuenMsg = sRetuenMsg + " <Content><![CDATA[白名单注册成功！]]></Content>";
                                sRetuenMsg = sRetuenMsg + " </xml>";
                                return sRetuenMsg;
                            }
                        }

                        // Any other push from an unlisted sender, events included, gets the
                        // configured TestNote text as a text reply.
                        sRetuenMsg = "";
                        sRetuenMsg = sRetuenMsg + " <xml>";
                        sRetuenMsg = sRetuenMsg + " <ToUserName><![CDATA[" + FromUserName + "]]></ToUserName>";
                        sRetuenMsg = sRetuenMsg + " <FromUserName><![CDATA[" + ToUserName + "]]></FromUserName>";
                        sRetuenMsg = sRetuenMsg + " <CreateTime>" + tp_time.ToString() + "</CreateTime>";
                        sRetuenMsg = sRetuenMsg + " <MsgType><![CDATA[text]]></MsgType>";
                        sRetuenMsg = sRetuenMsg + " <Content><![CDATA[" + ConfigurationManager.AppSettings["TestNote"] + "]]></Content>";
                        sRetuenMsg = sRetuenMsg + " </xml>";
                        return sRetuenMsg;
                    }
                }
                // Only the exact string "1" turns on load balancing, which asks the LAN interface
                // for answers instead of reading the cache files. A missing setting means the
                // cache files are used.
                bool bLoadBalance = ConfigurationManager.AppSettings["LoadBalanceFlag"] == "1";//true进行负载均衡判断

                //文本消息
                if (MsgType == "text")
                {
                    string Content = GetString(sPostData, "Content");
                    // Text containing 客服 anywhere is handed over with a transfer_customer_service
                    // reply. This skips keyword matching and keyword logging.
                    // ReplyMsgToWeChatCustomer builds the same XML.
                    if (Content.IndexOf("客服") >= 0)
                    {
                        string xmlKf = "";
                        xmlKf = xmlKf + " <xml>";
                        xmlKf = xmlKf + " <ToUserName><![CDATA[" + FromUserName + "]]></ToUserName>";
                        xmlKf = xmlKf + " <FromUserName><![CDATA[" + ToUserName + "]]></FromUserName>";
                        int tp_time2 = CommonFunction.ConvertDateTimeInt(System.DateTime.Now);
                        xmlKf = xmlKf + " <CreateTime>" + tp_time2.ToString() + "</CreateTime>";
                        xmlKf = xmlKf + " <MsgType><![CDATA[transfer_customer_service]]></MsgType>";
                        xmlKf = xmlKf + " </xml>";
                        return xmlKf;
                    }
                    else
                    {
                        string sAnswer = string.Empty;
                        if (!bLoadBalance)
                        {
                            WeChatAnwser AnserCache = new WeChatAnwser();
                            // The cache file is re-read and deserialized on every text message.
                            // Nothing is kept in memory between calls.
                            string sAnaswerCache = WeChatInterface.readFilestr(m_fileServer + "ListOfAnswerListCache.TXT");
                            // An empty or whitespace-only cache file gives no reply at all, not
                            // even the iType 3 fallback.
                            if (!(sAnaswerCache.Trim().Length > 0))
                            {
                                return sAnswer;
                            }
                            else
                            {
                                AnserCache = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatAnwser>(sAnaswerCache);
                            }
                            if (AnserCache == null)
                            {
                                return sAnswer;
                            }
                            else
                            {
                                // Every entry is checked and the loop never breaks. When several
                                // sAsk keywords occur in the text, the last matching entry
                                // supplies the answer, and each match posts its own submitKeyWord
                                // record. An empty sAsk matches every message, because IndexOf of
                                // an empty string returns 0. Example: with entries "price" then
                                // "parking price" and the text "parking price?", both match and
                                // the second answer is returned.
                                for (int j = 0; j <= AnserCache.keyWord.Count - 1; j++)
                                {
                                    if (Content.IndexOf(AnserCache.keyWord[j].sAsk) >= 0)
                                    {
                                        sAnswer = AnserCache.keyWord[j].sAnswer;
                                        //关键字存储

                                        var c = new { sAsk = AnserCache.keyWord[j].sAsk, iAskid = AnserCache.keyWord[j].iAskid, sQust = Content, openid = FromUserName, publicid = ConfigurationManager.AppSettings["publicid"].ToString() };
                                        // The record sent for a match carries the matched keyword,
                                        // its iAskid, the full question text, the sender openid
                                        // and the configured publicid.
                                        string sJson = Newtonsoft.Json.JsonConvert.SerializeObject(c);
                                        // A failed keyword record is only noted in sMsg. The
                                        // answer is still returned.
                                        try
                                        {
                                            string sMessag = string.Empty;
                                            string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitKeyWord";
                                            string sRetnJson = string.Empty;
                                            bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJson, out sRetnJson);
                                            CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);

                                            // Failure means either a false return from the post or
                                            // a positive apiStatus. When result is false, the ||
                                            // short-circuits and apiStatus is never read.
                                            if (result == false || cApi.apiStatus > 0)
                                            {
                                                sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                            }
                                        }
                                        catch (Exception tx)
                                        {
                                            sMsg = "ReplyMsg-Exception:" + tx.ToString();
                                        }
                                    }

                                    //保存默认内容
                                    if (AnserCache.keyWord[j].iType == 3)
                                    {
                                        sKfSendXml = AnserCache.keyWord[j].sAnswer;
                                    }
                                }
                                // When no keyword matched, the iType 3 fallback is used. It is
                                // itself empty if the cache has no such entry.
                                if (sAnswer.Length == 0)
                                {
                                    sAnswer = sKfSendXml;
                                }
                            }
                        }
                        else
                        {
                            // No keyword is matched locally here. The full text goes out with an
                            // empty sAsk and iAskid -1, and the answer is read from the data of
                            // the reply.
                            var c = new { sAsk = string.Empty, iAskid = -1, sQust = Content, openid = FromUserName, publicid = ConfigurationManager.AppSettings["publicid"].ToString() };
                            string sJson = Newtonsoft.Json.JsonConvert.SerializeObject(c);
                            try
                            {
                                string sMessag = string.Empty;
                                string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitKeyWordLoadBalance";
                                string sRetnJson = string.Empty;
                                bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJson, out sRetnJson);
                                CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                                if (result == false || cApi.apiStatus > 0)
                                {
                                    sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                }
                                else
                                {
                                    // cApi.data is loosely typed. It is serialized back to JSON
                                    // and then deserialized as WeChatAnwserList so that sAnswer
                                    // can be read. If the post fails, sAnswer stays empty.
                                    WeChatAnwserList sJsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatAnwserList>(Newtonsoft.Json.JsonConvert.SerializeObject(cApi.data));
                                    if (sJsonData != null)
                                    {
                                        sAnswer = sJsonData.sAnswer;
                                    }
                                }
                            }
                            catch (Exception tx)
                            {
                                sMsg = "ReplyMsg-Exception:" + tx.ToString();
                            }
                        }
                        // Stored answers are XML templates with placeholders. Example: with
                        // FromUserName oX1 and ToUserName gh_a,
                        // <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName> becomes
                        // <ToUserName><![CDATA[oX1]]></ToUserName>. An empty answer passes through
                        // unchanged and is returned empty.
                        sAnswer = sAnswer.Replace("<zy>fromusername</zy>", FromUserName).Replace("<zy>tousername</zy>", ToUserName).Replace("<zy>tp_time</zy>", tp_time.ToString());

                        return sAnswer;
                    }
                }
                else if (MsgType == "event")//事件消息
                {
                    string MsgEvent = GetString(sPostData, "Event");
                    if (MsgEvent == "subscribe")
                    {
                        string sSubscribeAnswer = string.Empty;
                        if (!bLoadBalance)
                        {
                            string sJsonData = "";
                            // The cache is read before the follow record is posted but searched
                            // only afterwards. The file's contents are therefore those at the
                            // start of this event.
                            sJsonData = WeChatInterface.readFilestr(m_fileServer + "ListOfAnswerListCache.TXT");
                            var cSub = new { openId = FromUserName, publicId = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]) };
                            string sJsonSub = Newtonsoft.Json.JsonConvert.SerializeObject(cSub);
                            try
                            {
                                string sMessag = string.Empty;
                                string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitFollow";
                                string sRetnJson = string.Empty;
                                // The follow is recorded first. If it fails, only sMsg is filled,
                                // and the welcome text is still looked up.
                                bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJsonSub, out sRetnJson);
                                CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                                if (result == false || cApi.apiStatus > 0)
                                {
                                    sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                }
                            }
                            catch (Exception te) { sMsg = te.ToString(); }
                            WeChatAnwser Anser = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatAnwser>(sJsonData);
                            // The last entry with iType 2 supplies the welcome text. The loop
                            // condition tests Anser for null, so a null deserialization result
                            // skips the search and leaves the reply empty.
                            for (int i = 0; Anser != null && i < Anser.keyWord.Count; i++)
                            {
                                if (Anser.keyWord[i].iType == 2)
                                {
                                    sSubscribeAnswer = Anser.keyWord[i].sAnswer;
                                }
                            }
                        }
                        else
                        {
                            var cSub = new { openId = FromUserName, publicId = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]) };
                            string sJsonSub = Newtonsoft.Json.JsonConvert.SerializeObject(cSub);
                            try
                            {
                                string sMessag = string.Empty;
                                // A single post to submitSubscribeLoadBalance replaces both the
                                // cache read and the submitFollow call. The welcome answer comes
                                // back in the data of the reply.
                                string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitSubscribeLoadBalance";
                                string sRetnJson = string.Empty;
                                bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJsonSub, out sRetnJson);
                                CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                                if (result == false || cApi.apiStatus > 0)
                                {
                                    sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                }
                                else
                                {
                                    WeChatAnwserList sJsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatAnwserList>(Newtonsoft.Json.JsonConvert.SerializeObject(cApi.data));
                                    if (sJsonData != null)
                                    {
                                        sSubscribeAnswer = sJsonData.sAnswer;
                                    }
                                }
                            }
                            catch (Exception te) { sMsg = te.ToString(); }
                        }
                        // Applies the same three placeholder substitutions as text replies. If no
                        // welcome text was found, an empty string is returned.
                        return sSubscribeAnswer.Replace("<zy>fromusername</zy>", FromUserName).Replace("<zy>tousername</zy>", ToUserName).Replace("<zy>tp_time</zy>", tp_time.ToString());

                    }
                    else if (MsgEvent == "unsubscribe")
                    {
                        //取消关注
                        var cSub = new { openId = FromUserName, publicId = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]) };
                        // An unfollow only posts submitCancelFollow. No reply is built, so control
                        // falls through to the final empty return. Exceptions here store only
                        // their Message, not the full stack text.
                        string sJsonSub = Newtonsoft.Json.JsonConvert.SerializeObject(cSub);
                        try
                        {
                            string sMessag = string.Empty;
                            string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitCancelFollow";
                            string sRetnJson = string.Empty;
                            bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJsonSub, out sRetnJson);
                            CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                            if (result == false || cApi.apiStatus > 0)
                            {
                                sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                            }
                        }
                        catch (Exception te) { sMsg = te.Message; }
                    }
                    // 点击菜单事件成功回复对应的文本信息
                    else if (MsgEvent == "CLICK")
                    {
                        // postData collects the name and code of the matched menu entry. The cache
                        // and load-balance lookups below fill it, and sRetuenMsg, in the same way.
                        PostDataMenuLog postData = new PostDataMenuLog();
                        if (!bLoadBalance)
                        {
                            // A click push carries the key of the pressed menu item in EventKey.
                            string sEventKey = GetString(sPostData, "EventKey");//菜单对应的EventKey
                            WeChatMenuListCache cMenu = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatMenuListCache>(WeChatInterface.readFilestr(m_fileServer + "ListOfMenuListCache.TXT"));
                            if (cMenu != null)
                            {
                                //遍历每个菜单项寻找到点击的菜单项，组织数据。返回菜单对应的文本信息
                                for (int i = 0; i < cMenu.EventKey.Count; i++)
                                {
                                    // The menu entry is found by comparing the string form of
                                    // sAskId with EventKey. The first matching entry wins.
                                    if (cMenu.EventKey[i].sAskId.ToString() == sEventKey)
                                    {
                                        // 组织数据用于菜单点击记录
                                        postData.sName = cMenu.EventKey[i].sName; // 菜单名称
                                        postData.sInerCode = cMenu.EventKey[i].sInerCode;
                                        sRetuenMsg = cMenu.EventKey[i].sXmlString;// 菜单点击发送消息
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getMenuDefine";
                            string sRetnJson = string.Empty;
                            // Here sMsg is passed directly as the out message, and the request
                            // body is the bare publicid setting.
                            bool result = CommonFunction.SendHttpPostRequest(out sMsg, sUrl, ConfigurationManager.AppSettings["publicid"], out sRetnJson);
                            CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                            if (result == false || cApi.apiStatus > 0)
                            {
                                sMsg = "接口错误：" + sMsg + "-----返回数据错误：" + sRetnJson;
                            }
                            else
                            {
                                //CRM返回的菜单定义中找到点击的菜单项
                                string sEventKey = GetString(sPostData, "EventKey");
                                // The menu definition in cApi.data goes through the same
                                // serialize-then-deserialize round trip to become a
                                // WeChatMenuListCache.
                                WeChatMenuListCache cMenu = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatMenuListCache>(Newtonsoft.Json.JsonConvert.SerializeObject(cApi.data));
                                // The loop condition also checks for a null menu and a null
                                // EventKey list, so a missing definition just leaves the reply
                                // empty.
                                for (int i = 0; cMenu != null && cMenu.EventKey != null && i < cMenu.EventKey.Count; i++)
                                {
                                    if (cMenu.EventKey[i].sAskId.ToString() == sEventKey)
                                    {
                                        postData.sName = cMenu.EventKey[i].sName;
                                        postData.sInerCode = cMenu.EventKey[i].sInerCode;
                                        sRetuenMsg = cMenu.EventKey[i].sXmlString;
                                        break;
                                    }
                                }
                            }
                        }
                        // The click is recorded only when sInerCode differs from the empty string.
                        // The loops above set it only from a matched entry.
                        if (postData.sInerCode != "")
                        {
                            // The public id and sender openid are added only at this point, after
                            // a match, just before the record is serialized.
                            postData.iPublicId = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]);
                            postData.sOpenId = FromUserName;
                            // 0 菜单记录
                            string sJsonSub = Newtonsoft.Json.JsonConvert.SerializeObject(postData);
                            try
                            {
                                string sMessag = string.Empty;
                                string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitMenuClickRecord";
                                string sRetnJson = string.Empty;
                                bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJsonSub, out sRetnJson);
                                CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                                if (result == false || cApi.apiStatus > 0)
                                {
                                    sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                }
                            }
                            catch (Exception tx)
                            {
                                sMsg = tx.ToString();
                            }
                        }
                        // Besides the three shared placeholders, menu replies replace <zy>pid</zy>
                        // with ?pid= followed by the sender openid. For example, a template link
                        // page.aspx<zy>pid</zy> becomes page.aspx?pid=oX1. An unmatched click
                        // returns sRetuenMsg unchanged, which is still its initial empty value.
                        return sRetuenMsg.Replace("<zy>fromusername</zy>", FromUserName).Replace("<zy>tousername</zy>", ToUserName).Replace("<zy>tp_time</zy>", tp_time.ToString()).Replace("<zy>pid</zy>", "?pid=" + FromUserName.ToString()); ;
                    }
                    // 点击菜单事件。菜单为跳转网页则不返回xml
                    else if (MsgEvent == "VIEW")
                    {
                        // This branch matches EventKey against the sUrl of each entry. It reads
                        // the cache file whether or not load balancing is on, and it only records
                        // the click.
                        string sEventKey = GetString(sPostData, "EventKey");
                        PostDataMenuLog postData = new PostDataMenuLog();
                        WeChatMenuListCache cMenu = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatMenuListCache>(WeChatInterface.readFilestr(m_fileServer + "ListOfMenuListCache.TXT"));
                        if (cMenu != null)
                        {
                            //遍历菜单项，对应跳转到指定链接
                            for (int i = 0; i < cMenu.EventKey.Count; i++)
                            {
                                // The first entry whose sUrl equals EventKey supplies the name and
                                // code for the record.
                                if (cMenu.EventKey[i].sUrl.ToString() == sEventKey)
                                {
                                    //组织数据用于菜单点击记录
                                    postData.sName = cMenu.EventKey[i].sName; //菜单名称
                                    postData.sInerCode = cMenu.EventKey[i].sInerCode;
                                    break;
                                }
                            }
                            // No reply is built for this event. After any record is posted,
                            // control reaches the final empty return.
                            if (postData.sInerCode != "")
                            {
                                postData.iPublicId = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]);
                                postData.sOpenId = FromUserName;
                                //0 菜单记录
                                string sJsonSub = Newtonsoft.Json.JsonConvert.SerializeObject(postData);
                                try
                                {
                                    string sMessag = string.Empty;
                                    string sUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitMenuClickRecord";
                                    string sRetnJson = string.Empty;
                                    bool result = CommonFunction.SendHttpPostRequest(out sMessag, sUrl, sJsonSub, out sRetnJson);
                                    CrmAppInterface cApi = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(sRetnJson);
                                    if (result == false || cApi.apiStatus > 0)
                                    {
                                        sMsg = "接口错误：" + sMessag + "-----返回数据错误：" + sRetnJson;
                                    }
                                }
                                catch (Exception tx)
                                {
                                    sMsg = tx.ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled inside a branch ends up here. Its full text goes to
                // sMsg and the method returns an empty reply.
                sMsg = ex.ToString();
            }
            return "";

        }
        /// <summary>
        /// Reads a UTF-8 text file line by line and joins the lines with no separator, so a file
        /// holding a, a line break, then b gives "ab". JSON survives this join because line breaks
        /// between tokens carry no meaning. Returns null when the file cannot be opened or a read
        /// fails.
        /// </summary>
        public static StringBuilder readFile(string filename)
        {
            StringBuilder sb = new StringBuilder();
            Encoding encode = Encoding.GetEncoding("UTF-8");
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(filename, encode);
            }
            catch
            {
                return null;
            }
            try
            {
                string line;
                // ReadLine strips the line terminator, and none is appended back, so the result
                // has no line breaks at all.
                while ((line = sr.ReadLine()) != null)
                {
                    sb.Append(line);
                }
                sr.Close();
                return sb;
            }
            catch
            {
                return null;
            }


        }
        /// <summary>
        /// Wraps readFile so callers get an empty string instead of null for a missing or
        /// unreadable file. ReplyMsg relies on this in its != "" and Trim checks.
        /// </summary>
        public static string readFilestr(string filename)
        {
            //读取文件
            string txt = string.Empty;
            StringBuilder sbf = readFile(filename);
            if (sbf != null)
            {
                txt = sbf.ToString();
            }
            return txt;
        }
        /// <summary>
        /// Builds a transfer_customer_service reply addressed to the sender, swapping the two user
        /// names as ReplyMsg does. sMsg is set to empty and stays empty.
        /// </summary>
        public static string ReplyMsgToWeChatCustomer(out string sMsg, string sPostData)
        {
            sMsg = string.Empty;
            string ToUserName = GetString(sPostData, "ToUserName");
            string FromUserName = GetString(sPostData, "FromUserName");
            string CreateTime = GetStringTime(sPostData, "CreateTime");
            string MsgType = GetString(sPostData, "MsgType");


            string sSendXml = "";
            sSendXml = sSendXml + " <xml>";
            sSendXml = sSendXml + " <ToUserName><![CDATA[" + FromUserName + "]]></ToUserName>";
            sSendXml = sSendXml + " <FromUserName><![CDATA[" + ToUserName + "]]></FromUserName>";
            int tp_time = CommonFunction.ConvertDateTimeInt(System.DateTime.Now);
            sSendXml = sSendXml + " <CreateTime>" + tp_time.ToString() + "</CreateTime>";
            sSendXml = sSendXml + " <MsgType><![CDATA[transfer_customer_service]]></MsgType>";
            sSendXml = sSendXml + " </xml>";
            return sSendXml;
        }
        /// <summary>
        /// Resolves path through MapPath, so it needs HttpContext.Current. It creates the folder
        /// when missing, then writes value as the entire file content, replacing whatever was
        /// there, encoded as GB2312.
        /// </summary>
        private static void WriteWXDataToServer(string path, string txtname, string value)
        {
            StreamWriter sw;
            string m_fileServer = System.Web.HttpContext.Current.Server.MapPath(path);
            if (!Directory.Exists(m_fileServer))//判断是否存在
            {
                Directory.CreateDirectory(m_fileServer);//创建新路径
            }

            sw = new StreamWriter(m_fileServer + txtname, false, Encoding.GetEncoding("GB2312"));
            sw.Write(value);
            sw.Close();
        }
        /// <summary>
        /// Returns the text between &lt;name&gt;&lt;![CDATA[ and ]]&gt;&lt;/name&gt;, using the
        /// first occurrence of each tag. Example: for values
        /// &lt;MsgType&gt;&lt;![CDATA[text]]&gt;&lt;/MsgType&gt; and name MsgType, the front tag is
        /// 18 characters long at index 0, so the start is 18. The back tag is at index 22, so the
        /// length is 22 - 0 - 18 = 4, giving "text".
        /// </summary>
        private static string GetString(string values, string name)
        {
            string sFrontTag = "<" + name + "><![CDATA[";
            string sBackTag = "]]></" + name + ">";
            return values.Substring(values.IndexOf(sFrontTag) + sFrontTag.Length, values.IndexOf(sBackTag) - values.IndexOf(sFrontTag) - sFrontTag.Length);
        }
        /// <summary>
        /// Same arithmetic without the CDATA markers, for plain elements. Example:
        /// &lt;CreateTime&gt;123&lt;/CreateTime&gt; has a front tag of 12 characters at index 0 and
        /// a back tag at index 15, so it returns the 3 characters "123".
        /// </summary>
        private static string GetStringTime(string values, string name)
        {
            string sFrontTag = "<" + name + ">";
            string sBackTag = "</" + name + ">";
            return values.Substring(values.IndexOf(sFrontTag) + sFrontTag.Length, values.IndexOf(sBackTag) - values.IndexOf(sFrontTag) - sFrontTag.Length);
        }
        /// <summary>
        /// Passes the text to CommonFunction.BfLog.Info with today's date, formatted yyyy-MM-dd, as
        /// the first argument. A null text is logged as an empty string.
        /// </summary>
        public static void WriteErrorLog(string sb)
        {

            System.DateTime newTime = System.DateTime.Now;
            CommonFunction.BfLog.Info(newTime.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
        }

    }
    /// <summary>
    /// Plain field bag. Strings start empty, numbers start at 0 and item starts null, so fields
    /// missing from incoming JSON keep these values.
    /// </summary>
    public class Unifiedorder
    {
        public string json = string.Empty;
        public string ts = string.Empty;
        public string code = string.Empty;
        public int yhqid = 0;
        public string orderNo = string.Empty;
        public int jlbh = 0;
        public int mdid = 0;
        public int yhqsl = 0;
        public int flag = 0;
        public int bagId = 0;
        public PayItem item = null;
        public int billId = 0;
        public int cardMoney = 0;
        public int cardNumber = 0;
        public int faceMoney = 0;
        public int cardImgId = 0;
    }
    /// <summary>
    /// Its six fields carry the same names as the parameters of a WeChat Pay JSAPI payment request,
    /// and each starts as an empty string.
    /// </summary>
    public class PayItem
    {
        public string appId = string.Empty;
        public string timeStamp = string.Empty;
        public string nonceStr = string.Empty;
        public string package = string.Empty;
        public string signType = string.Empty;
        public string paySign = string.Empty;
    }
    /// <summary>
    /// The constructor sets every string member to an empty string instead of null and every number
    /// to 0. Json.NET then overwrites only the members present in the input.
    /// </summary>
    public class PayCondition
    {
        public int billId { set; get; }
        public int payAmount { set; get; }
        public int quantity { set; get; }
        public int faceAmount { set; get; }
        public int cardImgId { set; get; }
        public string code { set; get; }
        public string reFound { set; get; }
        public int rePay { set; get; }
        public int storeId { set; get; }
        public string timeEnd { set; get; }
        public string timeStart { set; get; }
        public string orderNo { set; get; }
        public string vipNo { set; get; }
        public int Money { set; get; }
        public int totalMoney { set; get; }
        public int couponId { set; get; }
        public double couponMoney { set; get; }
        public string validDate { set; get; }
        public PayCondition()
        {
            this.billId = 0;
            this.payAmount = 0;
            this.quantity = 0;
            this.faceAmount = 0;
            this.cardImgId = 0;
            this.code = string.Empty;
            this.reFound = string.Empty;
            this.rePay = 0;
            this.storeId = 0;
            this.timeEnd = string.Empty;
            this.timeStart = string.Empty;
            this.totalMoney = 0;
            this.Money = 0;
            this.orderNo = string.Empty;
            this.vipNo = string.Empty;
            this.couponId = 0;
            this.couponMoney = 0;
            this.validDate = string.Empty;
        }
    }
    /// <summary>
    /// Uses the same defaulting scheme as PayCondition for its smaller set of members: strings
    /// empty, numbers 0.
    /// </summary>
    public class PayConditionBuyCoupon
    {
        public int billId { set; get; }
        public int storeId { set; get; }
        public string code { set; get; }
        public int totalMoney { set; get; }
        public string timeStart { set; get; }
        public string timeEnd { set; get; }
        public string reFound { set; get; }
        public int rePay { set; get; }
        public int couponId { set; get; }
        public double couponMoney { set; get; }
        public string validDate { set; get; }
        public string orderNo { set; get; }
        public string vipNo { set; get; }
        public int Money { set; get; }
        public PayConditionBuyCoupon()
        {
            this.billId = 0;
            this.code = string.Empty;
            this.reFound = string.Empty;
            this.rePay = 0;
            this.storeId = 0;
            this.timeEnd = string.Empty;
            this.timeStart = string.Empty;
            this.totalMoney = 0;
            this.Money = 0;
            this.orderNo = string.Empty;
            this.vipNo = string.Empty;
            this.couponId = 0;
            this.couponMoney = 0;
            this.validDate = string.Empty;
        }
    }
    /// <summary>
    /// Same defaulting scheme, reduced to order, time-range and money members.
    /// </summary>
    public class PayConditionPark
    {
        public string code { set; get; }
        public string reFound { set; get; }
        public int rePay { set; get; }
        public string timeEnd { set; get; }
        public string timeStart { set; get; }
        public string orderNo { set; get; }
        public int Money { set; get; }
        public PayConditionPark()
        {
            this.code = string.Empty;
            this.reFound = string.Empty;
            this.rePay = 0;
            this.timeEnd = string.Empty;
            this.timeStart = string.Empty;
            this.Money = 0;
            this.orderNo = string.Empty;
        }
    }
    /// <summary>
    /// Same defaulting scheme as PayCondition, plus cardType, which also starts at 0.
    /// </summary>
    public class PayConditionGiftCard
    {
        public int billId { set; get; }
        public string code { set; get; }
        public int totalMoney { set; get; }
        public string timeStart { set; get; }
        public string timeEnd { set; get; }
        public string reFound { set; get; }
        public int rePay { set; get; }
        public int faceAmount { set; get; }
        public int quantity { set; get; }
        public int payAmount { set; get; }
        public int cardImgId { set; get; }
        public int cardType { set; get; }
        public PayConditionGiftCard()
        {
            this.billId = 0;
            this.payAmount = 0;
            this.quantity = 0;
            this.faceAmount = 0;
            this.cardImgId = 0;
            this.cardType = 0;
            this.code = string.Empty;
            this.reFound = string.Empty;
            this.rePay = 0;
            this.timeEnd = string.Empty;
            this.timeStart = string.Empty;
            this.totalMoney = 0;
        }
    }
    /// <summary>
    /// Same defaulting scheme, with flag and bagId added and both starting at 0.
    /// </summary>
    public class PayConditionBag
    {
        public int billId { set; get; }
        public string code { set; get; }
        public string reFound { set; get; }
        public int rePay { set; get; }
        public int storeId { set; get; }
        public string timeEnd { set; get; }
        public string timeStart { set; get; }
        public int totalMoney { set; get; }
        public int couponId { set; get; }
        public double couponMoney { set; get; }
        public string validDate { set; get; }
        public int flag { set; get; }
        public int bagId { set; get; }
        public PayConditionBag()
        {
            this.billId = 0;
            this.code = string.Empty;
            this.reFound = string.Empty;
            this.rePay = 0;
            this.storeId = 0;
            this.timeEnd = string.Empty;
            this.timeStart = string.Empty;
            this.totalMoney = 0;
            this.couponId = 0;
            this.couponMoney = 0;
            this.validDate = string.Empty;
            this.flag = 0;
            this.bagId = 0;
        }
    }
    /// <summary>
    /// Public fields with initializers. validDate starts at DateTime.MinValue, so an unassigned
    /// date can be recognized only by comparing against that value.
    /// </summary>
    public class PayUnifiedorder
    {
        public int billId = 0;
        public int storeId = 0;
        public int flag = 0;
        public int couponId = 0;
        public int couponNumber = 0;//已用张数
        public int totalMoney = 0;
        public int couponMoney = 0;
        public DateTime validDate = DateTime.MinValue;
        public int bagId = 0;
    }
    /// <summary>
    /// Order number and total only, starting empty and 0.
    /// </summary>
    public class PayUnifiedorder2
    {
        public string orderNo = "";
        public int totalMoney = 0;
    }
    /// <summary>
    /// Integer-only field bag, with every field starting at 0.
    /// </summary>
    public class PayUnifiedorderGiftCard
    {
        public int billId = 0;
        public int totalMoney = 0;
        public int payAmount = 0;
        public int quantity = 0;
        public int faceAmount = 0;
        public int cardImgId = 0;
        public int cardType = 0;
    }
    /// <summary>
    /// A single key/value string pair, with both parts starting empty.
    /// </summary>
    public class DataParam
    {
        public string key = string.Empty;
        public string value = string.Empty;
    }
    /// <summary>
    /// The constructor sets both ids to 0, so an unset id serializes as 0, not as a missing value.
    /// </summary>
    public class WeChatGetChildComponyCon
    {
        public int storeId { set; get; }
        public int publicId { set; get; }
        public WeChatGetChildComponyCon()
        {
            this.storeId = 0;
            this.publicId = 0;

        }
    }
    /// <summary>
    /// childCode starts empty so it is never null after construction.
    /// </summary>
    public class WeChatChildCompony
    {
        public string childCode { set; get; }
        public WeChatChildCompony()
        {
            this.childCode = string.Empty;
        }
    }
    /// <summary>
    /// Field names match those in a WeChat Pay order query response. The two fee fields are
    /// integers and default to 0.
    /// </summary>
    public class ChackOrder
    {
        public string return_code = string.Empty;
        public string result_code = string.Empty;
        public string trade_state = string.Empty;
        public int cash_fee = 0;
        public int cash_refund_fee = 0;
        public string err_code_des = string.Empty;
    }
    /// <summary>
    /// Request envelope. data is typed object, so any business body can be placed in it and
    /// serialized as nested JSON.
    /// </summary>
    public class AppHtml5Interface
    {
        //  #接口版本
        public string ver { set; get; }
        //#MD5摘要 (未签名)
        public string sign { set; get; }
        //#业务BODY
        public object data { set; get; }
        //  #当前时间戳 	yyyy-MM-dd HH:mm:ss
        public int timestamp { set; get; }
        public string unionid { set; get; }
        public string openid { set; get; }
        //# 公众号标识
        public int publicid { set; get; }
        /// <summary>
        /// Sets every string to empty, data to null and both integers to 0.
        /// </summary>
        public AppHtml5Interface()
        {
            this.ver = string.Empty;
            this.sign = string.Empty;
            this.data = null;
            this.timestamp = 0;
            this.openid = string.Empty;
            this.unionid = string.Empty;
            this.publicid = 0;
        }
    }
    /// <summary>
    /// freeMoney is a double, while the other fields are strings that start empty.
    /// </summary>
    public class WeChatPaySuccessCode
    {
        public string code = string.Empty;
        public string plateNo = string.Empty;
        public double freeMoney = 0;
        public string freeTime = string.Empty;
        public string entryTime = string.Empty;
        public string parking_hour = string.Empty;
        public string orderNo = string.Empty;
        public string freeDetail = string.Empty;
    }
    /// <summary>
    /// The existing field comments give amounts as integers in 分. A new instance already carries 4
    /// in both payType and payMethod.
    /// </summary>
    public class WeChatPaySubmitPark
    {
        public string orderNo = string.Empty; //应付编号
        public int amount = 0;    // 96 单位/分
        public int discount = 0; //折扣金额 单位/分
        public int payType = 4; //4，微信
        public int payMethod = 4;// 支付方式
        public int freeMoney = 0;   //优惠金额 单位/分
        public string freeTime = string.Empty;//优惠时长
        public string freeDetail = string.Empty;//优惠详情
    }
    /// <summary>
    /// Holds three separate integer money amounts plus bookTime, which starts at DateTime.MinValue
    /// until assigned.
    /// </summary>
    public class BackMoney
    {
        public string code = string.Empty;
        public string openId = string.Empty;
        public int couponMoney = 0;
        public int parkMoney = 0;
        public int giftCardMoney = 0;
        public DateTime bookTime = DateTime.MinValue;
    }
}
