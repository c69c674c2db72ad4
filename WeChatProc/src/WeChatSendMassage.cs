/*
 * Pushes WeChat template messages for member purchases, point changes and CRM-prepared bodies, and
 * exchanges a payment authorization code for an openid. Three of the send methods run in two
 * phases: first an HTTP POST to the internal interface at the lanInterfaceUrl setting, whose
 * CrmAppInterface reply carries a record in data, then a JSON body sent to the WeChat template API
 * through SendToWeChat.WXRequestString. A failure in the first phase sets a message marked （后台）
 * and skips the second, and the second marks its own failures (前台). Each method returns true
 * exactly when respMsg is still empty, and the steps are logged through WriteDataLog.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using WeChatProc.WeChatPlat;
using WxPayAPI;

namespace WeChatProc
{
    // 增加积分发送信息
    public class SendWeChatSendMassageData
    {
        /// <summary>
        /// Newtonsoft serializes these public fields by name when the object is posted to the
        /// internal interface, and the reply's data is read back into this same type, so the names
        /// form the contract of that exchange.
        /// </summary>
        public string OpenId = string.Empty;                    // 微信OPENID
        public string MemberId = string.Empty;                  // 客户ID
        public string CardCode = string.Empty;                  // 会员号
        public string TimeShopping = string.Empty;              // 时间
        public string StoreId = string.Empty;                   // 门店ID
        public string StoreName = string.Empty;                 // 门店名称
        public string ServerBillId = string.Empty;              // 订单ID
        /// <summary>
        /// The push text appends 元 to Sale and Balance and 分 to Cent and ValidCent, so these hold
        /// bare numbers as text.
        /// </summary>
        public string Sale = string.Empty;                      // 消费金额
        public string Balance = string.Empty;                   // 卡余额
        public string Cent = string.Empty;                      // 重发积分数
        public string ValidCent = string.Empty;                 // 可用积分数
        public string vipType = string.Empty;                   //卡类型名称
        /// <summary>
        /// When true, SendMessage_WX skips the internal call and builds the message from these
        /// values as passed.
        /// </summary>
        public bool isSearch = false;                           // 是否纯查询
        public string publicId = string.Empty;                  // 公众号注册ID
        public string unionId = string.Empty;
        public string IsSaveMsg = string.Empty;                 // 是否发送信息并且保存在公众号

        /// <summary>
        /// Writes every field except vipType as "( OpenId=...,MemberId=... )" in declaration order
        /// for the request log.
        /// </summary>
        public void Log(StringBuilder sb)
        {
            sb.Append("( OpenId=").Append(OpenId);
            sb.Append(",MemberId=").Append(MemberId);
            sb.Append(",CardCode=").Append(CardCode);
            sb.Append(",TimeShopping=").Append(TimeShopping);
            sb.Append(",StoreId=").Append(StoreId);
            sb.Append(",StoreName=").Append(StoreName);
            sb.Append(",ServerBillId=").Append(ServerBillId);
            sb.Append(",Sale=").Append(Sale);
            sb.Append(",Balance=").Append(Balance);
            sb.Append(",Cent=").Append(Cent);
            sb.Append(",ValidCent=").Append(ValidCent);
            sb.Append(",isSearch=").Append(isSearch);
            sb.Append(",publicId=").Append(publicId);
            sb.Append(",unionId=").Append(unionId);
            sb.Append(",IsSaveMsg=").Append(IsSaveMsg);
            sb.Append(" )");
        }
    }
    // 积分使用发送信息
    public class SendWeChatSendMassageData_CentUsed
    {
        /// <summary>
        /// Goes through the internal interface the same way as SendWeChatSendMassageData; the reply
        /// replaces the whole object.
        /// </summary>
        public string OpenId = string.Empty;                    // 微信OPENID
        public string MemberId = string.Empty;                  // 客户ID
        public string CardCode = string.Empty;                  // 会员号
        public string TimeShopping = string.Empty;              // 时间
        public string StoreId = string.Empty;                   // 门店ID
        public string StoreName = string.Empty;                 // 门店名称
        public string BillId = string.Empty;                    // 业务主键
        public string Cent = string.Empty;                      // 重发积分数
        public string ValidCent = string.Empty;                 // 可用积分数
        public string vipName = string.Empty;                   // 卡名称
        public bool isSearch = false;                           // 是否纯查询
        public string publicId = string.Empty;                  // 公众号注册ID
        public string unionId = string.Empty;
        public string IsSaveMsg = string.Empty;                 // 是否发送信息并且保存在公众号
        public int type = 0;                                    //0 商家使用；1会员使用

        /// <summary>
        /// Same format as the other Log, here also listing vipName and type.
        /// </summary>
        public void Log(StringBuilder sb)
        {
            sb.Append("( OpenId=").Append(OpenId);
            sb.Append(",MemberId=").Append(MemberId);
            sb.Append(",CardCode=").Append(CardCode);
            sb.Append(",TimeShopping=").Append(TimeShopping);
            sb.Append(",StoreId=").Append(StoreId);
            sb.Append(",StoreName=").Append(StoreName);
            sb.Append(",BillId=").Append(BillId);
            sb.Append(",Cent=").Append(Cent);
            sb.Append(",ValidCent=").Append(ValidCent);
            sb.Append(",vipName=").Append(vipName);
            sb.Append(",isSearch=").Append(isSearch);
            sb.Append(",publicId=").Append(publicId);
            sb.Append(",unionId=").Append(unionId);
            sb.Append(",IsSaveMsg=").Append(IsSaveMsg);
            sb.Append(",type=").Append(type);
            sb.Append(" )");
        }
    }

    public class GetOpenidData
    {
        /// <summary>
        /// Input for GetOpenid: appid, mch_id and auth_code go into the request, key only into the
        /// signature.
        /// </summary>
        public string appid = string.Empty;
        public string mch_id = string.Empty;
        public string auth_code = string.Empty;
        public string key = string.Empty;
        public string mdid = string.Empty;

        public void Log(StringBuilder sb)
        {
            sb.Append("( appid=").Append(appid);
            sb.Append(",mch_id=").Append(mch_id);
            sb.Append(",auth_code=").Append(auth_code);
            // A non-empty key is written as asterisks; an empty or null key is written as it is.
            sb.Append(",key=").Append(string.IsNullOrEmpty(key) ? key : "******");
            sb.Append(",mdid=").Append(mdid);
            sb.Append(" )");
        }

    }
    public class GetOpenidByCode
    {
        public string appid = string.Empty;
        public string mch_id = string.Empty;
        public string auth_code = string.Empty;
        public string nonce_str = string.Empty;
        public string sign = string.Empty;
    }
    /// <summary>
    /// Reply envelope from the internal interface; data arrives as a plain object, so callers
    /// serialize it again and deserialize it into the concrete type they need.
    /// </summary>
    public class CrmAppInterface
    {
        public int apiStatus = 0;
        public int sysStatus = 0;
        public Object data = null;
        public string info = string.Empty;
        public int timestamp = 0;
        public int isVip = 0;
    }

    /// <summary>
    /// Matches a JSON object whose data member holds one WeChatBaiDuOcrITEM.
    /// </summary>
    public class WeChatBaiDuOcr
    {
        public WeChatBaiDuOcrITEM data;
    }
    public class WeChatBaiDuOcrITEM
    {
        public string APPURL = string.Empty;
        public string APP_ID = string.Empty;
        public string API_KEY = string.Empty;
        public string SECRET_KEY = string.Empty;
    }
    /// <summary>
    /// 微信消息
    /// </summary>
    public class WeChatSendMassage
    {
        /// <summary>
        /// Read once when the class is first used; a missing setting converts to false, while a
        /// value that is not a boolean string makes the class fail to initialize.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
        /// Every log entry written by this class goes through here.
        /// </summary>
        public static void WriteDataLog(string sb)
        {
            // Passes today's date as yyyy-MM-dd as the first argument of BfLog.Info, and a null
            // text as an empty string.
            DateTime d = System.DateTime.Now;
            CommonFunction.BfLog.Info(d.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
        }

        /// <summary>
        /// 发送微信买单消息
        /// </summary>
        /// <param name="respMsg">返回信息</param>
        /// <param name="serverMsgID">消息ID</param>
        /// <param name="msgData">传入数据</param>
        /// <param name="saveMsg">是否保存纯查询不用保存默认是false</param>
        /// <returns></returns>
        public static bool SendMessage_WX(out string respMsg, out string serverMsgID, SendWeChatSendMassageData msgData, bool saveMsg)
        {
            StringBuilder sbLog = new StringBuilder();
            msgData.Log(sbLog);
            // Logged before the backend call, so the log keeps the caller's values even when the
            // reply replaces them.
            WriteDataLog("\r\n" + " 消费推送" + sbLog + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
            respMsg = string.Empty;
            serverMsgID = string.Empty;
            try
            {
                // Apart from a pure search, the record in the backend reply, not the caller's
                // object, feeds the message; a call that yields no usable reply throws while the
                // reply is read, and the catch turns that into respMsg.
                if (msgData.isSearch == false)
                {
                    string postStr = string.Empty;
                    string userUrl = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitSendMessage";
                    string outstr = string.Empty;
                    string postdata = JsonConvert.SerializeObject(msgData);
                    bool b = CommonFunction.SendHttpPostRequest(out postStr, userUrl, postdata, out outstr);

                    CrmAppInterface s = JsonConvert.DeserializeObject<CrmAppInterface>(outstr);
                    string userdata = JsonConvert.SerializeObject(s.data);
                    msgData = JsonConvert.DeserializeObject<SendWeChatSendMassageData>(userdata);
                }
            }
            catch (Exception e)
            {
                respMsg = "微信平台处理出错（后台） " + e.Message.ToString();
            }
            // Skipped when the backend phase failed, so respMsg keeps that error.
            if (respMsg.Length == 0)
            {
                try
                {
                    SendSellMessage data = new SendSellMessage();
                    // 微信授权openid
                    data.touser = msgData.OpenId;

                    // The template chosen by the WachatSendMassageID setting is filled below with
                    // first, keyword1 to keyword5 and remark.
                    data.template_id = ConfigurationManager.AppSettings["WachatSendMassageID"];      // 消费推送
                    string postStr = string.Empty;
                    string postAuthIDStr = string.Empty;
                    string userUrl = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getSendMessageUrl";
                    string outstr = string.Empty;
                    // Asks the internal interface for the card link, posting the publicid setting
                    // as the body; this reply is read as CrmBaseClass.CrmAppInterface, a different
                    // type from the CrmAppInterface above.
                    bool b = CommonFunction.SendHttpPostRequest(out postStr, userUrl, System.Configuration.ConfigurationManager.AppSettings["publicid"], out outstr);
                    CrmBaseClass.CrmAppInterface s = JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(outstr);
                    postAuthIDStr = outstr;
                    WriteDataLog("\r\n" + " 消费推送" + (s.data == null ? "" : s.data.ToString()) + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // If that request reports failure, data.url is not set in this method.
                    if (b)
                    {
                        CrmBaseClass.WeChatSendMessageList _userurl = JsonConvert.DeserializeObject<CrmBaseClass.WeChatSendMessageList>(JsonConvert.SerializeObject(s.data));
                        // An empty url falls back to the WachatSendMassageURL setting plus the
                        // ticket page, e.g. base B and ServerBillId 77 give B followed by the page
                        // path ending in billId=77; a null url is not equal to "" and is copied as
                        // null.
                        if (_userurl.url == "")
                        {
                            data.url = System.Configuration.ConfigurationManager.AppSettings["WachatSendMassageURL"] + "/WeChatVip/MemberCloudTicket.aspx?billId=" + msgData.ServerBillId;//当用户点击卡片后，跳转的URL地址
                        }
                        else
                        {
                            data.url = _userurl.url;//当用户点击卡片后，跳转的URL地址
                        }
                    }


                    // The body is assembled in a new SendSellMessageItem and assigned to data.data
                    // once all parts are set, replacing the one created here.
                    if (data.data == null) data.data = new SendSellMessageItem();

                    SendSellMessageItem newdata = new SendSellMessageItem();

                    if (newdata.first == null) newdata.first = new SendSellMessageDetail();
                    SendSellMessageDetail first = new SendSellMessageDetail();
                    // Takes the last four characters of the card code, e.g. 880012345678 gives
                    // 5678; a code shorter than four characters throws, and the send fails with a
                    // (前台) message.
                    string cardno = msgData.CardCode.Substring(msgData.CardCode.Length - 4, 4);
                    // Example: ending 5678 and vipType 金卡 give 您尾号5678的金卡消费成功.
                    first.value = "您尾号" + cardno + "的" + msgData.vipType + "消费成功";
                    newdata.first = first;

                    if (newdata.keyword1 == null) newdata.keyword1 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword1 = new SendSellMessageDetail();
                    keyword1.value = msgData.TimeShopping;
                    newdata.keyword1 = keyword1;

                    if (newdata.keyword2 == null) newdata.keyword2 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword2 = new SendSellMessageDetail();
                    keyword2.value = msgData.StoreName;
                    newdata.keyword2 = keyword2;

                    if (newdata.keyword3 == null) newdata.keyword3 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword3 = new SendSellMessageDetail();
                    keyword3.value = msgData.Sale + "元";
                    newdata.keyword3 = keyword3;

                    if (newdata.keyword4 == null) newdata.keyword4 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword4 = new SendSellMessageDetail();
                    keyword4.value = msgData.Balance + "元";
                    newdata.keyword4 = keyword4;

                    if (newdata.keyword5 == null) newdata.keyword5 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword5 = new SendSellMessageDetail();
                    // Example: Cent 12 and ValidCent 340 give "12分", a line break, then
                    // "积分余额：340分".
                    keyword5.value = msgData.Cent + "分\n积分余额：" + msgData.ValidCent + "分";
                    newdata.keyword5 = keyword5;

                    if (newdata.remark == null) newdata.remark = new SendSellMessageDetail();
                    SendSellMessageDetail remark = new SendSellMessageDetail();
                    remark.value = "\n欢迎您再次光临！\n点击详情查看小票清单\n";
                    newdata.remark = remark;

                    data.data = newdata;



                    //返回数据
                    string respData = "";         // 返回内容
                    // The regex below drops each ,"name":null pair, e.g. {"a":1,"b":null} becomes
                    // {"a":1}; a null first member has no leading comma and stays.
                    string sent = JsonConvert.SerializeObject(data);
                    // 去掉null数据
                    sent = System.Text.RegularExpressions.Regex.Replace(sent, ",\"[^\"]+\":null", "");
                    // 以字符串传入的JSON对象还原为对象
                    sent = CommonFunction.JsonStringToObject(sent);
                    // The final body is logged before sending, so the log shows exactly what was
                    // posted.
                    WriteDataLog("\r\n" + " send" + sent + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    string url = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=ACCESSTOKEN";
                    string respDataStr = "";        // 返回信息
                    SendToWeChat.WXRequestString(out respData, out respDataStr, url, true, sent);
                    WriteDataLog("\r\n" + " end" + respDataStr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // A reply that parses to null puts the raw respData in the message, otherwise
                    // WeChat's errmsg is used; only errcode 0 counts as sent.
                    remsg back = JsonConvert.DeserializeObject<remsg>(respDataStr);
                    if (back == null || back.errcode != 0)
                    {
                        respMsg = "微信平台处理出错(前台) " + (back == null ? respData : back.errmsg);
                    }
                }
                catch (Exception e)
                {
                    // Any exception while building or sending, including a reply that is not valid
                    // JSON, becomes a (前台) respMsg.
                    respMsg = "微信平台处理出错(前台) " + e.Message.ToString();
                }
            }
            return respMsg.Length == 0;
        }


        /// <summary>
        /// 发送积分使用消息
        /// </summary>
        /// <param name="respMsg">返回信息</param>
        /// <param name="serverMsgID">消息ID</param>
        /// <param name="msgData">传入数据</param>
        /// <param name="saveMsg">是否保存纯查询不用保存默认是false</param>
        /// <returns></returns>
        public static bool SendMessage_CentUsed(out string respMsg, out string serverMsgID, SendWeChatSendMassageData_CentUsed msgData, bool saveMsg)
        {
            respMsg = string.Empty;
            serverMsgID = string.Empty;

            try
            {
                // Same backend step as SendMessage_WX, to the submitCentUsedSendMessage service;
                // there is no entry log and no link lookup, so data.url is not set in this method.
                if (msgData.isSearch == false)
                {
                    string postStr = string.Empty;
                    string userUrl = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.submitCentUsedSendMessage";
                    string outstr = string.Empty;
                    string postdata = JsonConvert.SerializeObject(msgData);
                    bool b = CommonFunction.SendHttpPostRequest(out postStr, userUrl, postdata, out outstr);

                    // As in SendMessage_WX, the reply's data replaces msgData entirely.
                    CrmAppInterface s = JsonConvert.DeserializeObject<CrmAppInterface>(outstr);
                    string userdata = JsonConvert.SerializeObject(s.data);
                    msgData = JsonConvert.DeserializeObject<SendWeChatSendMassageData_CentUsed>(userdata);
                }
            }
            catch (Exception e)
            {
                // A backend failure here also skips the WeChat send.
                respMsg = "微信平台处理出错（后台） " + e.Message.ToString();
            }
            if (respMsg.Length == 0)
            {
                try
                {
                    SendSellMessage_CentUsed data = new SendSellMessage_CentUsed();
                    // 微信授权openid
                    data.touser = msgData.OpenId;

                    // The template chosen by this setting is filled below with first, time, type,
                    // Point, From and remark.
                    data.template_id = ConfigurationManager.AppSettings["WeChatCentUsedSendMassageID"];      // 积分使用消息
                    string postStr = string.Empty;
                    string postAuthIDStr = string.Empty;

                    if (data.data == null) data.data = new SendSellMessageItem_CentUsed();

                    SendSellMessageItem_CentUsed newdata = new SendSellMessageItem_CentUsed();

                    if (newdata.first == null) newdata.first = new SendSellMessageDetail();
                    SendSellMessageDetail first = new SendSellMessageDetail();
                    string vipname = msgData.vipName;
                    // Same last-four rule as SendMessage_WX; a card code under four characters
                    // fails the send.
                    string cardno = msgData.CardCode.Substring(msgData.CardCode.Length - 4, 4);
                    first.value = "尊敬的" + vipname + "顾客,您好：\n您的尾号" + cardno + "的卡最新交易信息";
                    newdata.first = first;

                    if (newdata.time == null) newdata.time = new SendSellMessageDetail();
                    SendSellMessageDetail time = new SendSellMessageDetail();
                    time.value = msgData.TimeShopping;
                    newdata.time = time;

                    if (newdata.type == null) newdata.type = new SendSellMessageDetail();
                    SendSellMessageDetail type = new SendSellMessageDetail();
                    // Example: Cent "-50" gives 使用 and a Point value of "-50分"; "0" gives 增加.
                    if (Convert.ToDouble(msgData.Cent) >= 0) type.value = "增加";
                    else if (Convert.ToDouble(msgData.Cent) < 0) type.value = "使用";
                    newdata.type = type;

                    if (newdata.Point == null) newdata.Point = new SendSellMessageDetail();
                    SendSellMessageDetail Point = new SendSellMessageDetail();
                    Point.value = msgData.Cent + "分";
                    newdata.Point = Point;

                    if (newdata.From == null) newdata.From = new SendSellMessageDetail();
                    SendSellMessageDetail From = new SendSellMessageDetail();
                    From.value = msgData.StoreName;
                    newdata.From = From;

                    if (newdata.remark == null) newdata.remark = new SendSellMessageDetail();
                    SendSellMessageDetail remark = new SendSellMessageDetail();
                    // Example: time T, card ending 5678 and ValidCent 340 give
                    // 截止T，您的尾号5678的卡可用积分为340积分.
                    remark.value = "截止" + msgData.TimeShopping + "，您的尾号" + cardno + "的卡可用积分为" + msgData.ValidCent + "积分";
                    newdata.remark = remark;
                    data.data = newdata;

                    //返回数据
                    string respData = "";         // 返回内容
                    // Same null-pair removal and string-to-object step as SendMessage_WX, then the
                    // same endpoint.
                    string sent = JsonConvert.SerializeObject(data);
                    // 去掉null数据
                    sent = System.Text.RegularExpressions.Regex.Replace(sent, ",\"[^\"]+\":null", "");
                    // 以字符串传入的JSON对象还原为对象
                    sent = CommonFunction.JsonStringToObject(sent);
                    WriteDataLog("\r\n" + " send" + sent + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    string url = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=ACCESSTOKEN";
                    string respDataStr = "";        // 返回信息
                    SendToWeChat.WXRequestString(out respData, out respDataStr, url, true, sent);
                    WriteDataLog("\r\n" + " end" + respDataStr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // Same result check: only errcode 0 leaves respMsg empty.
                    remsg back = JsonConvert.DeserializeObject<remsg>(respDataStr);
                    if (back == null || back.errcode != 0)
                    {
                        respMsg = "微信平台处理出错(前台) " + (back == null ? respData : back.errmsg);
                    }
                }
                catch (Exception e)
                {
                    respMsg = "微信平台处理出错(前台) " + e.Message.ToString();
                }
            }
            return respMsg.Length == 0;
        }

        /// <summary>
        /// 通过授权码获取openid
        /// </summary>
        /// <param name="respMsg">返回信息</param>
        /// <param name="Openid">OPenid</param>
        /// <param name="msgData">传入数据</param>
        /// <returns></returns>
        public static bool GetOpenid(out string respMsg, out string Openid, GetOpenidData msgData)
        {
            //数据处理
            string url = "https://api.mch.weixin.qq.com/tools/authcodetoopenid";
            respMsg = string.Empty;
            Openid = string.Empty;
            // Builds the authcodetoopenid request with the WxPay SDK's key-value helper.
            WxPayData data = new WxPayData();
            data.SetValue("appid", msgData.appid);
            data.SetValue("mch_id", msgData.mch_id);
            data.SetValue("auth_code", msgData.auth_code);
            // A fresh random nonce for each call.
            data.SetValue("nonce_str", WxPayApi.GenerateNonceStr());
            // The sign is added after the four request values, with msgData.key passed only to
            // MakeSign2, so the key is not among the sent fields.
            data.SetValue("sign", data.MakeSign2(msgData.key));
            string xml = data.ToXml();
            Log.Debug("WxPayApi", "authcodetoopenid request : " + xml);
            //读取以及数据准备
            string response = HttpService.Post(xml, url, false, 6);
            WxPayData result = new WxPayData();
            result.FromXml(response);
            //返回数据
            if (result.GetValue("return_code").ToString()!="SUCCESS")
            {
                respMsg = result.GetValue("return_msg").ToString();
            }
            else if (result.GetValue("result_code").ToString() != "SUCCESS")
            {
                respMsg = result.GetValue("err_code_des").ToString();
            }
            else
                Openid = result.GetValue("openid").ToString();
            // True only when the openid was read; Openid stays empty otherwise.
            return respMsg.Length == 0;
        }

        public static bool SendMessageFromCRM(out string respMsg, SendSellMessageFromCRM msgData)
        {
            // msgData is joined into the log text through its ToString().
            WriteDataLog("\r\n" + msgData + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
            respMsg = string.Empty;
            SendSellMessageCRMItem newdata = new SendSellMessageCRMItem();
            try
            {
                string postStr = string.Empty;
                // The backend builds the complete WeChat body for this message and returns it in
                // poststr, which is sent unchanged.
                string userUrl = System.Configuration.ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getCRMSendMessage";
                string outstr = string.Empty;
                string postdata = JsonConvert.SerializeObject(msgData);
                bool b = CommonFunction.SendHttpPostRequest(out postStr, userUrl, postdata, out outstr);

                CrmAppInterface s = JsonConvert.DeserializeObject<CrmAppInterface>(outstr);
                string userdata = JsonConvert.SerializeObject(s.data);
                // If the reply's data is null, newdata becomes null and reading poststr throws in
                // the next phase, which reports a (前台) error.
                newdata = JsonConvert.DeserializeObject<SendSellMessageCRMItem>(userdata);
            }
            catch (Exception e)
            {
                respMsg = "微信平台处理出错（后台） " + e.Message.ToString();
            }
            // When the backend phase fails, the default newdata with its empty poststr is never
            // sent.
            if (respMsg.Length == 0)
            {
                try
                {
                    // poststr is logged twice, once on its own and once as the send body.
                    WriteDataLog("\r\n" + "poststr=" + newdata.poststr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");

                    //返回数据
                    string respData = "";         // 返回内容
                    WriteDataLog("\r\n" + " send" + newdata.poststr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    string url = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=ACCESSTOKEN";
                    string respDataStr = "";        // 返回信息
                    SendToWeChat.WXRequestString(out respData, out respDataStr, url, true, newdata.poststr);
                    WriteDataLog("\r\n" + " end" + respDataStr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // Same errcode check as the other send methods.
                    remsg back = JsonConvert.DeserializeObject<remsg>(respDataStr);
                    if (back == null || back.errcode != 0)
                    {
                        respMsg = "微信平台处理出错(前台) " + (back == null ? respData : back.errmsg);
                    }
                }
                catch (Exception e)
                {
                    respMsg = "微信平台处理出错(前台) " + e.Message.ToString();
                }
            }
            return respMsg.Length == 0;
        }

        // CRM测试用
        public static bool SendMessageFromCRMtest(out string respMsg)
        {
            respMsg = string.Empty;
            SendSellMessageCRMItem newdata = new SendSellMessageCRMItem();
            if (respMsg.Length == 0)
            {
                try
                {
                    // newdata is a new SendSellMessageCRMItem, so this logs an empty poststr.
                    WriteDataLog("\r\n" + "poststr=" + newdata.poststr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // Sends a mini-program template message with fixed recipient, template,
                    // form_id and five keyword values, without any backend call.
                    SendSellMessageFromAPP data = new SendSellMessageFromAPP();
                    // 微信授权openid
                    data.touser = "TEST_OPENID_PLACEHOLDER";

                    data.template_id = "TEMPLATE_ID_PLACEHOLDER";      // 消费推送

                    data.form_id = "1538107562084";
                    if (data.data == null) data.data = new SendSellMessageItemapp();

                    // Built like the other senders: this SendSellMessageItemapp replaces data.data
                    // once its five keywords are set.
                    SendSellMessageItemapp newdata1 = new SendSellMessageItemapp();

                    if (newdata1.keyword1 == null) newdata1.keyword1 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword11 = new SendSellMessageDetail();
                    keyword11.value = "VIP尊享会员卡";
                    newdata1.keyword1 = keyword11;

                    if (newdata1.keyword2 == null) newdata1.keyword2 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword21 = new SendSellMessageDetail();
                    keyword21.value = "2000元";
                    newdata1.keyword2 = keyword21;

                    if (newdata1.keyword3 == null) newdata1.keyword3 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword31 = new SendSellMessageDetail();
                    keyword31.value = "基础版";
                    newdata1.keyword3 = keyword31;

                    if (newdata1.keyword4 == null) newdata1.keyword4 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword41 = new SendSellMessageDetail();
                    keyword41.value = "2000分";
                    newdata1.keyword4 = keyword41;

                    if (newdata1.keyword5 == null) newdata1.keyword5 = new SendSellMessageDetail();
                    SendSellMessageDetail keyword51 = new SendSellMessageDetail();
                    keyword51.value = "2018年9月28日";
                    newdata1.keyword5 = keyword51;

                    data.data = newdata1;

                    //返回数据
                    string respData = "";         // 返回内容
                    // After null pairs are removed, the replacements turn JSON held in strings
                    // into nested objects: "x":"{\"a\":1}" becomes "x":{"a":1}.
                    string sent = JsonConvert.SerializeObject(data);
                    // 去掉null数据
                    sent = System.Text.RegularExpressions.Regex.Replace(sent, ",\"[^\"]+\":null", "");
                    // 替换“\"”
                    sent = sent.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");
                    WriteDataLog("\r\n" + " send" + sent + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                    // Uses the mini-program (wxopen) template endpoint, unlike the other send
                    // methods.
                    string url = "https://api.weixin.qq.com/cgi-bin/message/wxopen/template/send?access_token=ACCESSTOKEN";
                    string respDataStr = "";        // 返回信息
                    // The reply is only logged; respMsg is set only by an exception, so any reply
                    // from WeChat returns true.
                    SendToWeChat.WXRequestString(out respData, out respDataStr, url, true, sent);
                    WriteDataLog("\r\n" + " end" + respDataStr + "----------" + System.DateTime.Now.ToString() + "---------\r\n");
                }
                catch (Exception e)
                {
                    // The only path in this method that sets respMsg.
                    respMsg = "微信平台处理出错(前台) " + e.Message.ToString();
                }
            }
            return respMsg.Length == 0;
        }
    }

}
