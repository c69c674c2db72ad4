/*
 * Refreshes the WeChat menu and local cache files from a backend service. SetMenuToWeChat posts a
 * menu JSON straight to the WeChat menu-create API and turns its errcode/errmsg reply into sMsg.
 * SetMenu and SetUserAttention post the configured publicid to the internal handler named by the
 * lanInterfaceUrl setting and deserialize a CrmAppInterface envelope. When its apiStatus is 0,
 * they write the data as JSON text into the WeChatData folder through WriteWXDataToServer. Before
 * caching, SetUserAttention turns each keyword's answer item into a ready reply XML template. Each
 * public method reports success as an empty sMsg, and exceptions inside their bodies are caught
 * into sMsg.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// Shape of the WeChat API JSON reply. SetMenuToWeChat reads errcode 0 as success, and these
    /// defaults stand for fields absent from the reply.
    /// </summary>
    public class WeChatReturn
    {
        public int errcode = 0;
        public string errmsg = string.Empty;
    }
    public class WeChatSetLocationCache
    {
        /// <summary>
        /// Returns true only when sMsg ends empty. A transport failure sets a fixed failure text, a
        /// non-zero errcode copies errmsg, and an exception copies its message. show stays empty,
        /// and token is appended to the URL as access_token.
        /// </summary>
        public static bool SetMenuToWeChat(out string sMsg,out string show, string token, string postIn)
        {
            sMsg = string.Empty;
            show = string.Empty;

            try
            {
                //调试需要
                CommonFunction.MsgLog.Info("微信消息-SetMenuToWeChat,菜单postIn = ", new object[] { postIn });

                WeChatReturn wr = new WeChatReturn();
                string postOut = string.Empty;
                string url = "https://api.weixin.qq.com/cgi-bin/menu/create?access_token=" + token;

                //调试需要
                bool ret = CommonFunction.SendHttpPostRequest(out sMsg, url, postIn, out postOut);
                CommonFunction.MsgLog.Info("微信消息-SetMenuToWeChat,sMsg = ", new object[] { sMsg });
                CommonFunction.MsgLog.Info("微信消息-SetMenuToWeChat,postOut = ", new object[] { postOut });
                // ret only says the HTTP round trip worked; the business result still comes from
                // errcode in the body. For example, a reply {"errcode":40001,"errmsg":"..."} makes
                // sMsg that errmsg and the method false.
                if (ret)
                {
                    wr = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatReturn>(postOut);
                    if (wr.errcode == 0)
                    {
                        sMsg = "";
                    }
                    else
                    {
                        sMsg = wr.errmsg;
                    }
                }
                else
                {
                    sMsg = "访问微信服务器失败";
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }


            return sMsg.Length == 0 ? true:false;
        }

        
        /// <summary>
        /// Fetches the menu definition for the configured publicid from the internal handler and
        /// caches CAI.data as ListOfMenuListCache.TXT. On the success path the sMsg left by
        /// SendHttpPostRequest decides the result, so a message from the HTTP helper still makes it
        /// false. show always gets the raw response, even when nothing is cached.
        /// </summary>
        public static bool SetMenu(out string sMsg, out string show)
        {
            sMsg = string.Empty;
            show = string.Empty;

            try
            {
                string LanInterface = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getMenuDefine";
                string postOut = string.Empty;

                bool RetOut = CommonFunction.SendHttpPostRequest(out sMsg, LanInterface, System.Configuration.ConfigurationManager.AppSettings["publicid"], out postOut);
                // Deserialized before RetOut is checked, so a failed request still reaches this
                // line with whatever postOut the helper returned.
                CrmBaseClass.CrmAppInterface CAI = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(postOut);
                CommonFunction.MsgLog.Info("WeChatSetLocationCache-SetMenu-start", new object[] { postOut });
                // Both conditions are needed: RetOut covers transport, and apiStatus 0 covers the
                // backend's own result. Otherwise the backend's info text becomes the error and
                // the existing cache file is left untouched.
                if (RetOut && CAI.apiStatus == 0)
                    WriteWXDataToServer("/WeChatData/", "ListOfMenuListCache.TXT", Newtonsoft.Json.JsonConvert.SerializeObject(CAI.data));
                else
                    sMsg = CAI.info;

                show = postOut;
            }
            catch (Exception ex)
            {
                // Logs sMsg as it stood before the exception message overwrites it, so the HTTP
                // helper's message is kept in the log.
                CommonFunction.MsgLog.Info("WeChatSetLocationCache-SetMenu-Exception", new object[] { sMsg,ex.ToString() });
                sMsg = ex.Message;
            }

            return sMsg.Length == 0 ? true:false;
        }

        /// <summary>
        /// Loads keyword auto-replies for the publicid, which defaults to "1" when the setting is
        /// missing. It caches them as ListOfAnswerListCache.TXT with each keyword's sAnswer
        /// pre-rendered as reply XML.
        /// </summary>
        public static bool SetUserAttention(out string sMsg, out string show)
        {
            sMsg = string.Empty;
            show = string.Empty;
            try
            {
                // Only the exact value "1" sets the flag, which calls makeAnswerInfoData; a
                // missing or other value calls getAnswerList. With the flag set nothing is cached
                // here, and the result depends on CAI.info being empty.
                bool LoadBalanceFlag = System.Configuration.ConfigurationManager.AppSettings["LoadBalanceFlag"] == "1" ? true : false;
                string publicId = "1";
                if (System.Configuration.ConfigurationManager.AppSettings["publicid"] != null)
                {
                    publicId = System.Configuration.ConfigurationManager.AppSettings["publicid"].ToString();
                }

                string postIn = string.Empty;
                string postOut = string.Empty;
                string LanInterface = string.Empty;
                if (LoadBalanceFlag)
                {
                    LanInterface = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.makeAnswerInfoData";
                }
                else
                {
                    LanInterface = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getAnswerList";
                }

                bool RetOut = CommonFunction.SendHttpPostRequest(out sMsg, LanInterface, publicId, out postOut);
                CommonFunction.MsgLog.Info("WeChatSetLocationCache-SetUserAttention-SendHttpPostRequest", new object[] { RetOut, LanInterface, publicId, postOut, sMsg });
                CrmBaseClass.CrmAppInterface CAI = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(postOut);


                show = postOut;

                if (RetOut && CAI.apiStatus == 0 && !LoadBalanceFlag)
                {
                    CrmBaseClass.WeChatAnwser wAnswer = new CrmBaseClass.WeChatAnwser();

                    // Converts CAI.data into the typed WeChatAnwser by serializing it to JSON and
                    // reading it back.
                    wAnswer = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmBaseClass.WeChatAnwser>(Newtonsoft.Json.JsonConvert.SerializeObject(CAI.data));

                    string sResultSet = "";
                    // An empty keyword list returns false at once, without setting sMsg and
                    // without overwriting the existing cache file.
                    if (wAnswer.keyWord.Count > 0)
                    {
                        for (int i = 0; i < wAnswer.keyWord.Count; i++)
                        {
                            // Reset for each keyword so every sAnswer holds only its own reply.
                            sResultSet = "";
                            sResultSet += " <xml>";
                            // The <zy>…</zy> markers stay in the cached text as placeholders for
                            // per-message values. ToUserName carries the fromusername marker and
                            // FromUserName the tousername marker, so the reply goes back to the
                            // sender.
                            sResultSet += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                            sResultSet += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                            sResultSet += " <CreateTime><zy>tp_time</zy></CreateTime>";
                            switch (wAnswer.keyWord[i].item.sWeChat_MsgType)
                            {
                                case WeChatVariables.sMsgType_text:
                                    sResultSet += " <MsgType><![CDATA[text]]></MsgType>";
                                    sResultSet += " <Content><![CDATA[" + wAnswer.keyWord[i].item.sText + "]]></Content>";
                                    sResultSet += " </xml>";
                                    break;
                                case WeChatVariables.sMsgType_image:
                                    sResultSet += " <MsgType><![CDATA[image]]></MsgType>";
                                    // MediaId comes from sMusic_url when it is non-empty,
                                    // otherwise from sWeChat_Musicid.
                                    if (string.IsNullOrEmpty(wAnswer.keyWord[i].item.sMusic_url))
                                    {
                                        sResultSet += "<Image><MediaId><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Musicid + "]]></MediaId></Image>";
                                    }
                                    else
                                    {
                                        sResultSet += "<Image><MediaId><![CDATA[" + wAnswer.keyWord[i].item.sMusic_url + "]]></MediaId></Image>";
                                    }
                                    sResultSet += " </xml>";
                                    // For non-text types sText is replaced by a fixed label, so
                                    // the cached item's sText names the reply kind instead of
                                    // holding content.
                                    wAnswer.keyWord[i].item.sText = "图片";
                                    break;
                                case WeChatVariables.sMsgType_voice:
                                    sResultSet += " <MsgType><![CDATA[voice]]></MsgType>";
                                    sResultSet += "<Voice><MediaId><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Musicid + "]]></MediaId></Voice>";
                                    sResultSet += " </xml>";
                                    wAnswer.keyWord[i].item.sText = "语音";
                                    break;
                                case WeChatVariables.sMsgType_video:
                                    sResultSet += " <MsgType><![CDATA[video]]></MsgType>";
                                    sResultSet += "<Video><MediaId><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Musicid + "]]></MediaId>";
                                    sResultSet += "<Title><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Title + "]]></Title>";
                                    sResultSet += "<Description><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Description + "]]></Description>";
                                    sResultSet += "</Video>";
                                    sResultSet += " </xml>";
                                    wAnswer.keyWord[i].item.sText = "视频";
                                    break;
                                case "music":
                                    sResultSet += " <MsgType><![CDATA[music]]></MsgType>";
                                    sResultSet += "<Music>";
                                    sResultSet += "<Title><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Title + "]]></Title>";
                                    sResultSet += "<Description><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Description + "]]></Description>";
                                    sResultSet += "<MusicUrl><![CDATA[" + wAnswer.keyWord[i].item.sMusic_url + "]]></MusicUrl>"; // 替换为语音链接
                                    sResultSet += "<HQMusicUrl><![CDATA[]]></HQMusicUrl>";
                                    sResultSet += "<ThumbMediaId><![CDATA[" + wAnswer.keyWord[i].item.sWeChat_Musicid + "]]></ThumbMediaId>";
                                    sResultSet += "</Music>";
                                    sResultSet += " </xml>";
                                    wAnswer.keyWord[i].item.sText = "音乐";
                                    break;
                                case "news":
                                    sResultSet += " <MsgType><![CDATA[news]]></MsgType>";
                                    // Both the article count and the loop are capped at 10. With
                                    // 13 articles ArticleCount is 10 and j runs 0 to 9; with 4
                                    // articles both are 4.
                                    sResultSet += "<ArticleCount>" + Math.Min(wAnswer.keyWord[i].item.Articles.Count, 10).ToString() + "</ArticleCount>";
                                    int MaxCount = 10;
                                    if (wAnswer.keyWord[i].item.Articles.Count < MaxCount)
                                    {
                                        MaxCount = wAnswer.keyWord[i].item.Articles.Count;
                                    }
                                    sResultSet += "<Articles>";
                                    for (int j = 0; j <= MaxCount - 1; j++)
                                    {
                                        sResultSet += "<item>";
                                        sResultSet += "<Title><![CDATA[" + wAnswer.keyWord[i].item.Articles[j].sTitle + "]]></Title> ";
                                        sResultSet += "<Description><![CDATA[" + wAnswer.keyWord[i].item.Articles[j].sDescription + "]]></Description>";
                                        sResultSet += "<PicUrl><![CDATA[" + wAnswer.keyWord[i].item.Articles[j].sPicUrl + "]]></PicUrl>";
                                        sResultSet += "<Url><![CDATA[" + wAnswer.keyWord[i].item.Articles[j].sUrl + "]]></Url>";
                                        sResultSet += "</item>";
                                    }
                                    sResultSet += "</Articles>";
                                    sResultSet += " </xml>";
                                    wAnswer.keyWord[i].item.sText = "多图文";

                                    break;
                                default:
                                    // Any type not matched above, including constants such as
                                    // shortvideo or location, gets an empty sAnswer, discarding
                                    // the header already appended.
                                    sResultSet = "";
                                    break;
                            }

                            wAnswer.keyWord[i].sAnswer = sResultSet;

                        }
                    }
                    else
                    {
                        return false;
                    }

                    CommonFunction.MsgLog.Info("WeChatSetLocationCache-SetUserAttention-WriteWXDataToServer TXT", new object[] { wAnswer });
                    // The whole WeChatAnwser, keywords with their rendered sAnswer, replaces the
                    // cache file content.
                    WriteWXDataToServer("/WeChatData/", "ListOfAnswerListCache.TXT", Newtonsoft.Json.JsonConvert.SerializeObject (wAnswer));
                }
                else
                {
                    // Reached on transport failure, on a non-zero apiStatus, or whenever
                    // LoadBalanceFlag is set.
                    sMsg = CAI.info;
                }
            }
            catch (Exception ex)
            {
                CommonFunction.MsgLog.Error("WeChatSetLocationCache-SetUserAttention-Exception", new object[] { sMsg, ex.ToString() });

                sMsg = ex.Message;
            }
            return sMsg.Length == 0 ? true : false;
        }
        /// <summary>
        /// 写共享
        /// </summary>
        /// <param name="txtName"></param>
        /// <param name="value"></param>
        private static void WriteWXDataToServer(string path, string txtname, string value)
        {
            // Writes value to txtname inside path, replacing any existing file and creating the
            // folder first if it is missing.
            System.IO.StreamWriter sw;
            string spath = string.Empty;
            // When the AppDomain base directory is empty, the folder is resolved through the
            // current request, which needs HttpContext.Current. Otherwise path is appended to the
            // base directory with '/' turned into the platform separator, e.g. "/WeChatData/"
            // becomes "\WeChatData\" on Windows.
            if (string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
            {
                spath = HttpContext.Current.Server.MapPath(path);
            }
            else
            {
                spath = AppDomain.CurrentDomain.BaseDirectory + path.Replace('/', System.IO.Path.DirectorySeparatorChar);
            }
            if (!System.IO.Directory.Exists(spath))
            {
                System.IO.Directory.CreateDirectory(spath);
            }
            // append is false, so each call replaces the whole file rather than adding to it.
            sw = new System.IO.StreamWriter(spath + txtname, false, Encoding.GetEncoding("UTF-8"));
            sw.Write(value);
            sw.Close();
        }
    }

    /// <summary>
    /// Message-type strings compared against WeChat message types. They are const so they can serve
    /// as switch case labels, as in SetUserAttention.
    /// </summary>
    public class WeChatVariables
    {
        public const string sMsgType_event = "event";
        public const string sMsgType_event_click = "CLICK";
        public const string sMsgType_event_view = "VIEW";

        public const string sMsgType_subscribe = "subscribe";
        public const string sMsgType_unsubscribe = "unsubscribe";
        public const string sMsgType_text = "text";
        public const string sMsgType_image = "image";
        public const string sMsgType_voice = "voice";
        public const string sMsgType_video = "video";
        public const string sMsgType_shortvideo = "shortvideo";

        public const string sMsgType_location = "location";

        public const string sMsgType_link = "link";
    }
}
