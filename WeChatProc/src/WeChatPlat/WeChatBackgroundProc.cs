/*
 * Runs a background polling loop against a LAN CRM interface and the WeChat message APIs.
 * AutoRollBackTrans repeats about once a minute. Depending on app settings it posts a refund order
 * query and a data compensation task. Inside the configured time window it fetches pending push
 * records, builds one JSON body per record, sends each to WeChat and posts the resulting status
 * back to the CRM. The steps report problems through an out msg string instead of throwing, and
 * the log helpers forward to CommonFunction.BfLog with today's date as the first argument.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using static WeChatProc.CrmBaseClass;

namespace WeChatProc.WeChatPlat
{
    /// <summary>
    /// Holds a bill id and status pair; both start at 0 when constructed.
    /// </summary>
    public class WeChatSubUnValidCouponCon
    {
        public int billId { get; set; }
        public int status { get; set; }
        public WeChatSubUnValidCouponCon()
        {
            billId = 0;
            status = 0;
        }
    }

    /// <summary>
    /// Receives the errcode and errmsg fields of a WeChat reply; SendTempLateMessage reads only
    /// errcode.
    /// </summary>
    public class remsg
    {
        public int errcode = 0;
        public string errmsg = string.Empty;
    }

    /// <summary>
    /// 用于后台自动任务（查询退款订单、数据补偿、发送微信推送消息等）。
    /// 本类型现为内部使用，如果需要直接使用，请参照AutoRollBackTrans()方法进行调用。
    /// </summary>
    public class WeChatBackgroundProc
    {
        /// <summary>
        /// Request payload for the refund order query; submitWeChatPayOrderRecords sets code to
        /// "refund" before handing it to WeChatPayProc.GetPostMsg.
        /// </summary>
        public class testCon
        {
            /// <summary>
            /// 类型
            /// </summary>
            public string code { get; set; }
            public testCon()
            {
                code=string.Empty;
            }
        }

        /// <summary>
        ///  记录基础处理记录
        /// </summary>
        /// <param name="e"></param>
        public static void WriteToLog(string e)
        {

            var createTime = System.DateTime.Now;
          
            // The date formatted yyyy-MM-dd goes in BfLog's first argument, and a null message is
            // logged as an empty string.
            CommonFunction.BfLog.Error(createTime.ToString("yyyy-MM-dd"), e??"");
           
        }
        /// <summary>
        /// Posts data as UTF-8 form content and echoes the status description and body to the
        /// console. It returns true whenever no exception occurs; any failure in creating, writing
        /// or reading the request propagates to the caller.
        /// </summary>
        public bool SendHttpRequest(string url, string data)
        {
            // 创建Web访问对象
            WebRequest myRequest = WebRequest.Create(url);
            // 把用户传过来的数据转成“UTF-8”的字节流
            // 提交方式
            myRequest.Method = "POST";

            byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
            myRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be the byte count, not the character count, because UTF-8 can use
            // several bytes for one character.
            myRequest.ContentLength = buf.Length;
            using (Stream requestStream = myRequest.GetRequestStream())
            {
                requestStream.Write(buf, 0, buf.Length);
            }

            using (WebResponse myResponse = myRequest.GetResponse())
            {
                Console.WriteLine(((HttpWebResponse)myResponse).StatusDescription);
                Stream newStream = myResponse.GetResponseStream();
                StreamReader reader = new StreamReader(newStream);
                string s = reader.ReadToEnd();
                Console.WriteLine(s);
                reader.Close();
                newStream.Close();
            }
            return true;
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        /// <param name="sb"></param>
        public static void WriteErrorLog(string sb)
        {
            // Uses the same BfLog.Error call as WriteToLog, so both helpers produce the same kind
            // of entry.
            var createTime = System.DateTime.Now;

            CommonFunction.BfLog.Error(createTime.ToString("yyyy-MM-dd"), sb??"");

        }

        public static void WriteDataLog(string sb)
        {
            var createTime = System.DateTime.Now;

            // Same pattern as the error helpers, but at Info level.
            CommonFunction.BfLog.Info(createTime.ToString("yyyy-MM-dd"), sb??"");

        }
        
        /// <summary>
        /// Returns the response body, or the string "-1" with msg set to the exception text when
        /// the request fails, so callers check msg or that value instead of catching.
        /// </summary>
        public string SendHttpGetRequest(out string msg, string url)
        {
            msg = "";
            try
            {
                WebRequest myRequest = WebRequest.Create(url);
                myRequest.Method = "GET";

                using (WebResponse myResponse = myRequest.GetResponse())
                using (StreamReader sr = new StreamReader(myResponse.GetResponseStream()))
                {
                    string result = sr.ReadToEnd();

                    return result.ToString();
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return "-1";
            }
        }

        /// <summary>
        /// Never returns normally. Each pass runs the enabled jobs in a fixed order (refund query,
        /// compensation task, template push) and then sleeps. Settings are reread on every pass, so
        /// a change to WeChatPay or autoTask takes effect on the next cycle. A missing setting
        /// converts to false, while a value other than true or false throws and is logged like any
        /// other error.
        /// </summary>
        public void AutoRollBackTrans()
        {
             
            while (true)
            {
                DateTime methodStartTime = DateTime.Now;
                string msg = string.Empty;
                try
                {
                    bool sendmsg = Convert.ToBoolean(ConfigurationManager.AppSettings["WeChatPay"]);
                    if (sendmsg)
                    {
                        submitWeChatPayOrderRecords(out msg);
                        CommonFunction.BfLog.Error("微信查询退款线程结束--AutoRollBackTrans",msg);
                    }
                    bool autotask = Convert.ToBoolean(ConfigurationManager.AppSettings["autoTask"]);
                    if (autotask)
                    {
                        // The start entry logs the msg left by the refund step, because msg is not
                        // cleared between the jobs.
                        CommonFunction.BfLog.Error("微信查询数据补偿线程开始--AutoRollBackTrans", msg);
                        submitWeChatAutoTask(out msg);
                        CommonFunction.BfLog.Error("微信查询数据补偿线程结束--AutoRollBackTrans", msg);
                    }
                    bool cansend=CanSendWxMsg();
                    if (cansend)
                    {
                        CommonFunction.BfLog.Error("微信推送线程开始--AutoRollBackTrans", cansend);
                        
                        SendTempLateMessage(out msg);
                        CommonFunction.BfLog.Error("微信推送线程结束--AutoRollBackTrans", msg);
                        if (msg.Length > 0)
                            WriteToLog(msg);
                    }
                }
                catch (Exception e)
                {
                    WriteErrorLog(e.ToString());
                    // Database exceptions are rethrown, which leaves the while loop and ends the
                    // polling; every other exception is logged and the next cycle still runs.
                    if (e is BravaLia.Pub.MyDbException)
                        throw e;
                }
                DateTime methodEndTime = DateTime.Now;
                // 如果处理时间小于一分钟，则延时到1分钟，不少于1秒
                int delayTime = 60000 - BravaLia.Pub.MathUtils.Truncate((methodEndTime - methodStartTime).TotalMilliseconds);
                if (delayTime < 1000)
                    delayTime = 1000;
                Thread.Sleep(delayTime);
            }
        }

        /// <summary>
        /// Asks the CRM interface for coupon purchase orders to handle as refunds. The request body
        /// is the AppHtml5Interface that WeChatPayProc.GetPostMsg builds from a testCon whose code
        /// is "refund". msg becomes the interface's info when apiStatus is non-zero, and a
        /// transport error from SendHttpPostRequest overrides that.
        /// </summary>
        private void submitWeChatPayOrderRecords(out string msg)
        {
            msg = string.Empty;
            WeChatMsg.AppHtml5Interface appHtmlParam = new WeChatMsg.AppHtml5Interface();
            string paymsg = string.Empty;
            // 调用web service服务
            string newUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"]   + "WXHandler.ashx?service=WeChat.getBuyCouponOrderRecords";
            string msgJson = string.Empty;
            string result = string.Empty;
            testCon test = new testCon();
            test.code = "refund";
            WeChatMsg.WeChatPayProc.GetPostMsg(test, "", "tstopenid", out appHtmlParam);//调用测试，换成微信用户的openid
            msgJson = Newtonsoft.Json.JsonConvert.SerializeObject(appHtmlParam);
            CommonFunction.SendHttpPostRequest(out paymsg, newUrl, msgJson, out result);
            // A null result, such as from an empty reply, is skipped here, which leaves msg to the
            // transport check below.
            CrmAppInterface api = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(result);
            if (api != null && api.apiStatus != 0)                
                msg = api.info;
            if (paymsg.Length > 0)//如果处理失败，加异常日志                
                msg = paymsg;
        }
        /// <summary>
        /// Fetches pending push records from the CRM for the configured publicid and sends each one
        /// to WeChat. publicid defaults to "0" when the setting is absent. A value below 9000
        /// selects official account template messages; anything else selects mini program uniform
        /// messages. After each send, the WeChat errcode is mapped to a status and written back
        /// through UpadteSendTempLateMessage. When nothing is pending, msg comes back as "暂无数据",
        /// and the caller then logs it.
        /// </summary>
        private void SendTempLateMessage(out string msg)
        {
            msg = string.Empty;
            string publicId = "0";
            List<SendTemplateMessageInfo> messagelist = new List<SendTemplateMessageInfo>();
            try
            {
                string rMsg = string.Empty;
                if (ConfigurationManager.AppSettings["publicid"] != null)
                {
                    publicId = ConfigurationManager.AppSettings["publicid"].ToString();
                }
                string postdata = Newtonsoft.Json.JsonConvert.SerializeObject(new { publicid = publicId });
                //取推送信息
                //调用接口
                string newUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.getSendTemplateMessageList";
                string result = string.Empty;
                CommonFunction.SendHttpPostRequest(out rMsg, newUrl, postdata, out result);
                CrmAppInterface api = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(result);
                // An empty or unparseable reply ends the run with msg still empty, so the caller's
                // WriteToLog is skipped.
                if (api == null || api.data == null)
                {
                    return;
                }
                // api.data is serialized back to JSON and read again as a list, converting
                // whatever shape the interface returned into SendTemplateMessageInfo items.
                var obj = Newtonsoft.Json.JsonConvert.SerializeObject(api.data);
                if (!string.IsNullOrEmpty(obj))
                {
                    messagelist = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SendTemplateMessageInfo>>(obj);
                }
                if (messagelist == null || messagelist.Count == 0)
                {
                    msg = "暂无数据";
                    return;
                }
            }
            catch (Exception ex)
            {
                msg = "微信平台处理出错（后台） " + ex.Message.ToString();
                return;
            }
            //循环发送推送
            try
            {
                // Records without an openId are skipped before anything is built, and no status
                // update is posted for them.
                for (int i = 0; i < messagelist.Count; i++)
                {
                    //处理发送
                    //调用消息处理类
                    if (string.IsNullOrEmpty(messagelist[i].openId))
                        continue;
                    string pMsg = string.Empty;
                    msg = string.Empty;
                    // int.Parse throws on a non-numeric publicid; the outer catch turns that into
                    // an error msg and no further records are sent in this run.
                    if (int.Parse(publicId) < 9000)
                    {
                        //公众号模板消息
                        string postmsg = MakeWechatTemplatePostJsonStr(messagelist[i], out msg);
                        // A builder error or an empty body skips both the send and the status
                        // update for this record.
                        if (!string.IsNullOrEmpty(msg) || string.IsNullOrEmpty(postmsg))
                        {
                            continue;
                        }
                        string newWxUrl = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=ACCESSTOKEN";
                        SendToWeChat.WXRequestString(out pMsg, out msg, newWxUrl, true, postmsg);
                        // pMsg is compared with the literal "请求成功"; any other value is logged to
                        // MsgLog, and processing goes on to the status update either way.
                        if (pMsg != "请求成功")//调用时，将返回推送发送详情，根据返回判断推送状态
                        {
                            CommonFunction.MsgLog.Info("公众号发送定时消息", "rMsg=" + pMsg + ",msg=" + msg);
                        }
                    }
                    else
                    {
                        //小程序统一服务消息
                        string postmsg = MakeWechatUniformPostJsonStr(messagelist[i], out msg);
                        if (!string.IsNullOrEmpty(msg) || string.IsNullOrEmpty(postmsg))
                        {
                            continue;
                        }
                        string newWxUrl = "https://api.weixin.qq.com/cgi-bin/message/wxopen/template/uniform_send?access_token=ACCESSTOKEN";
                        SendToWeChat.WXRequestString(out pMsg, out msg, newWxUrl, true, postmsg);
                        if (pMsg != "请求成功")
                        {
                            CommonFunction.MsgLog.Info("小程序发送定时消息", "rMsg=" + pMsg + ",msg=" + msg);
                        }
                    }
                    // msg from WXRequestString is parsed as the WeChat reply. errcode 0 maps to
                    // status 1, 43004 maps to status 2, and any other code maps to status 3.
                    remsg model = Newtonsoft.Json.JsonConvert.DeserializeObject<remsg>(msg);
                    UpdateSendTemplateMessageParam updateparam = new UpdateSendTemplateMessageParam();
                    updateparam.billId = messagelist[i].billId;
                    if (model.errcode == 0)
                    {
                        updateparam.status = 1;
                    }
                    else if (model.errcode == 43004)
                    {
                        updateparam.status = 2;
                    }
                    else
                    {
                        updateparam.status = 3;
                    }
                    // A failed status write is only logged; msg is then cleared so the next record
                    // starts fresh.
                    if (!UpadteSendTempLateMessage(updateparam, out msg))
                    {
                        WriteErrorLog("推送状态更新失败 billId=" + updateparam.billId + ",status=" + updateparam.status + "," + msg);
                    }
                    msg = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop, so records after the failing one are not sent
                // in this run.
                msg = "微信平台处理出错(前台) " + ex.Message.ToString();
            }
        }       
        /// <summary>
        /// 生成微信推送模板消息的发送消息
        /// </summary>
        /// <param name="tempmsgInfo">推送信息</param>
        /// <param name="msg">操作提示信息</param>
        /// <returns></returns>
        private string MakeWechatTemplatePostJsonStr(SendTemplateMessageInfo tempmsgInfo, out string msg)
        {
            // Builds the JSON body for an official account template message. touser, miniprogram
            // and url are always copied, even when empty. data gets "first", then the fields
            // chosen by templateType, then "remark". Each entry is added only when its source
            // value is non-empty, and the key names within each branch differ, so Dictionary.Add
            // never meets a duplicate key.
            msg = string.Empty;
            string postStr = string.Empty;
            if (tempmsgInfo == null)
            {
                msg = "无推送数据";
                return postStr;
            }
            #region 拼装dictionary用于组转json
            WeCahtTempalteSendDataInfo datainfo = new WeCahtTempalteSendDataInfo();
            datainfo.touser = tempmsgInfo.openId;
            //自定义模板：通用类型
            if (!string.IsNullOrEmpty(tempmsgInfo.templateId))
            {
                // A templateId on the record takes precedence; the app-settings defaults below
                // apply only for the three known types and only while template_id is still empty.
                datainfo.template_id = tempmsgInfo.templateId;//模板id
            }
            datainfo.miniprogram = new WeCahtTempalteMiniprogram();
            datainfo.miniprogram.appid = tempmsgInfo.miniAppId;//消息跳转微信小程序的id
            datainfo.miniprogram.pagepath = tempmsgInfo.miniPagePath;//消息跳转微信小程序,改页面的路径
            datainfo.url = tempmsgInfo.url;//消息的链接，如果消息跳转小程序连同时有消息连接和跳转连接，优先跳转小程序
            datainfo.data = new Dictionary<string, WeCahtTempalteSendKeyInfo>();
            if (!string.IsNullOrEmpty(tempmsgInfo.firstdata))
            {
                datainfo.data.Add("first", new WeCahtTempalteSendKeyInfo
                {
                    value = tempmsgInfo.firstdata
                });
            }
            //根据type判断模板需要拼的数据字段
            //额度变化
            if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_CouponAccount)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.template_id))
                {
                    datainfo.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_CouponAccount"];
                }
                // For this type, keydata1 to keydata4 map to accountType, account, amount and
                // result in order.
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.data.Add("accountType", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.data.Add("account", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.data.Add("amount", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata4))
                {
                    datainfo.data.Add("result", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata4
                    });
                }
            }
            //卡状态发生改变，状态改变（微信卡激活也属于该推送）
            else if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_HykStatusChange)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.template_id))
                {
                    datainfo.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_HykStatusChange"];
                }
                // This type uses only keydata1 and keydata2, sent as keyword1 and keyword2.
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.data.Add("keyword1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.data.Add("keyword2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
            }
            //卡等级发生改变
            else if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_HykClassChange)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.template_id))
                {
                    datainfo.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_HykClassChange"];
                }
                // keydata1 to keydata3 become grade1, grade2 and time.
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.data.Add("grade1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.data.Add("grade2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.data.Add("time", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
            }
            //其他类型：默认模板
            else
            {
                //自定义模板：通用类型
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    // Other types map keydata1 to keydata6 onto keyword1 to keyword6 in order, and
                    // no default template id is filled in for them.
                    datainfo.data.Add("keyword1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.data.Add("keyword2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.data.Add("keyword3", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata4))
                {
                    datainfo.data.Add("keyword4", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata4
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata5))
                {
                    datainfo.data.Add("keyword5", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata5
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata6))
                {
                    datainfo.data.Add("keyword6", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata6
                    });
                }
            }
           
            if (!string.IsNullOrEmpty(tempmsgInfo.remarkdata))
            {
                // The remark is prefixed with a newline, so a remark of "thanks" is sent as
                // "\nthanks".
                datainfo.data.Add("remark", new WeCahtTempalteSendKeyInfo
                {
                    value = "\n"+tempmsgInfo.remarkdata
                });
            }
            #endregion
            postStr = Newtonsoft.Json.JsonConvert.SerializeObject(datainfo);
            return postStr;
        }      

        /// <summary>
        /// 生成小程序统一服务消息（公众号模板消息）的发送消息
        /// </summary>
        /// <param name="tempmsgInfo">推送信息</param>
        /// <param name="msg">操作提示信息</param>
        /// <returns></returns>
        private string MakeWechatUniformPostJsonStr(SendTemplateMessageInfo tempmsgInfo, out string msg)
        {
            // Builds the uniform message body. It uses the same data keys as
            // MakeWechatTemplatePostJsonStr, but nests them under mp_template_msg and takes the
            // account appid from the uniformMessageAppId setting. Unlike that builder, it sets the
            // miniprogram fields, template_id and url only when the record has them, although the
            // miniprogram object is always created.
            msg = string.Empty;
            string postStr = string.Empty;
            if (tempmsgInfo == null)
            {
                msg = "无推送数据";
                return postStr;
            }
            #region 拼装dictionary用于组转json
            WeCahtUniformSendDataInfo datainfo = new WeCahtUniformSendDataInfo();
            datainfo.touser = tempmsgInfo.openId;
            datainfo.mp_template_msg = new mp_template_msg();
            datainfo.mp_template_msg.miniprogram = new WeCahtTempalteMiniprogram();
            datainfo.mp_template_msg.appid = ConfigurationManager.AppSettings["uniformMessageAppId"];//公众号appid
            if (!string.IsNullOrEmpty(tempmsgInfo.miniAppId))
            {
                datainfo.mp_template_msg.miniprogram.appid = tempmsgInfo.miniAppId;//消息跳转微信小程序的id
            }
            if (!string.IsNullOrEmpty(tempmsgInfo.miniPagePath))
            {
                datainfo.mp_template_msg.miniprogram.pagepath = tempmsgInfo.miniPagePath;//消息跳转微信小程序页面的路径
            }
            if (!string.IsNullOrEmpty(tempmsgInfo.templateId))
            {
                datainfo.mp_template_msg.template_id = tempmsgInfo.templateId;//模板id
            }
            if (!string.IsNullOrEmpty(tempmsgInfo.url))
            {
                datainfo.mp_template_msg.url = tempmsgInfo.url;//消息的链接
            }
            datainfo.mp_template_msg.data = new Dictionary<string, WeCahtTempalteSendKeyInfo>();
            if (!string.IsNullOrEmpty(tempmsgInfo.firstdata))
            {
                datainfo.mp_template_msg.data.Add("first", new WeCahtTempalteSendKeyInfo
                {
                    value = tempmsgInfo.firstdata
                });
            }
            //额度变化
            if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_CouponAccount)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.mp_template_msg.template_id))
                {
                    // Same default-template rule as the template builder: used only when the
                    // record gave no templateId.
                    datainfo.mp_template_msg.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_CouponAccount"];
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.mp_template_msg.data.Add("accountType", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.mp_template_msg.data.Add("account", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.mp_template_msg.data.Add("amount", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata4))
                {
                    datainfo.mp_template_msg.data.Add("result", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata4
                    });
                }
            }
            //卡状态发生改变
            else if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_HykStatusChange)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.mp_template_msg.template_id))
                {
                    datainfo.mp_template_msg.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_HykStatusChange"];
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.mp_template_msg.data.Add("keyword1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.mp_template_msg.data.Add("keyword2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
            }
            //卡等级发生改变
            else if (tempmsgInfo.templateType == (int)SendTemplateMessageType.WeChat_HykClassChange)
            {
                //判断模板，如果没有则使用默认模板
                if (string.IsNullOrEmpty(datainfo.mp_template_msg.template_id))
                {
                    datainfo.mp_template_msg.template_id = ConfigurationManager.AppSettings["WachatSendMsgId_HykClassChange"];
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.mp_template_msg.data.Add("grade1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.mp_template_msg.data.Add("grade2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.mp_template_msg.data.Add("time", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
            }
            //其他类型：默认模板
            else
            {
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata1))
                {
                    datainfo.mp_template_msg.data.Add("keyword1", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata1
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata2))
                {
                    datainfo.mp_template_msg.data.Add("keyword2", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata2
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata3))
                {
                    datainfo.mp_template_msg.data.Add("keyword3", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata3
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata4))
                {
                    datainfo.mp_template_msg.data.Add("keyword4", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata4
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata5))
                {
                    datainfo.mp_template_msg.data.Add("keyword5", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata5
                    });
                }
                if (!string.IsNullOrEmpty(tempmsgInfo.keydata6))
                {
                    datainfo.mp_template_msg.data.Add("keyword6", new WeCahtTempalteSendKeyInfo
                    {
                        value = tempmsgInfo.keydata6
                    });
                }
            }

            if (!string.IsNullOrEmpty(tempmsgInfo.remarkdata))
            {
                datainfo.mp_template_msg.data.Add("remark", new WeCahtTempalteSendKeyInfo
                {
                    value = "\n" + tempmsgInfo.remarkdata
                });
            }
            #endregion
            postStr = Newtonsoft.Json.JsonConvert.SerializeObject(datainfo);
            return postStr;
        }

        /// <summary>
        /// Posts the new status for one bill to the CRM. A transport error returns false with that
        /// text. Otherwise the call succeeds only when apiStatus is 0, and on any other status the
        /// interface's info is returned as msg.
        /// </summary>
        private bool UpadteSendTempLateMessage(UpdateSendTemplateMessageParam paramInfo, out string msg)
        {
            msg = string.Empty;
            bool isok = false;
            string rMsg = string.Empty;
            //调用接口
            string newUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatInteractiveHandler.ashx?service=WeChat.updateSendTemplateMessage";
            string result = string.Empty;
            string postmsg = Newtonsoft.Json.JsonConvert.SerializeObject(paramInfo);
            CommonFunction.SendHttpPostRequest(out rMsg, newUrl, postmsg, out result);
            if (!string.IsNullOrEmpty(rMsg))
            {
                msg = rMsg;
                return isok;
            }
            CrmAppInterface api = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(result);
            if (api.apiStatus != 0)
            {
                msg = api.info;//返回接口的错误信息
            }
            else
            {
                isok = true;
            }
            return isok;
        }

        /// <summary>
        /// 判断当前是否可发送微信推送消息
        /// </summary>
        /// <returns></returns>
        public bool CanSendWxMsg()
        {
            // Pushing needs the wxsmgsendtime setting; if it is missing or empty, this returns
            // false and no messages are sent that cycle.
            bool rResult = true;
            string wxsmgsendtime = string.Empty;
            if (ConfigurationManager.AppSettings["wxsmgsendtime"] == null)
            {
                return false;
            }
            wxsmgsendtime = ConfigurationManager.AppSettings["wxsmgsendtime"].ToString();
            if (string.IsNullOrEmpty(wxsmgsendtime))
            {
                return false;
            }
            // The value needs a '-' separator: the first part is the start and the second is the
            // end. Without a '-', wx[1] throws and the loop's catch logs it.
            string[] wx = wxsmgsendtime.Split('-');
            string w1 = wx[0];
            string w2 = wx[1];
            // The window and the current time are both logged on every check, which means once per
            // cycle.
            WriteToLog("\r\n" + w1 + "--" + w2);
            // Times are compared as strings, which follows clock order only for zero-padded HH:mm.
            // With "08:00-22:00", 21:59 is allowed and 22:00 is not. A window that spans midnight,
            // such as "22:00-06:00", is never satisfied, because no time is both at or after the
            // start and before the end.
            string nowtime = System.DateTime.Now.ToString("HH:mm");
            WriteToLog("\r\n" + nowtime);
            //如果现在的时间小于开始时间或者不小于结束时间，不可发送
            if (w1.CompareTo(nowtime) > 0 || !(nowtime.CompareTo(w2) < 0))
            {
                rResult = false;
            }
            return rResult;
        }
        /// <summary>
        /// Triggers the CRM's data compensation task with an empty AppHtml5Interface body, logging
        /// that body first. msg follows the same rule as submitWeChatPayOrderRecords: the
        /// interface's info on a non-zero apiStatus, overridden by any transport error.
        /// </summary>
        private void submitWeChatAutoTask(out string msg)
        {
            msg = string.Empty;
            WeChatMsg.AppHtml5Interface appHtmlParam = new WeChatMsg.AppHtml5Interface();
            string paymsg = string.Empty;
            // 调用web service服务
            string newUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"]
                   + "WXHandler.ashx?service=WeChat.AutoTask";
            string msgJson = string.Empty;
            string result = string.Empty;
            msgJson = Newtonsoft.Json.JsonConvert.SerializeObject(appHtmlParam);
            CommonFunction.BfLog.Error("微信查询crm数据补偿订单--submitWeChatAutoTask", msgJson);

            CommonFunction.SendHttpPostRequest(out paymsg, newUrl, msgJson, out result);
            CrmAppInterface api = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmAppInterface>(result);
            if (api != null && api.apiStatus != 0)
                msg = api.info;
            if (paymsg.Length > 0)//如果处理失败，加异常日志             
                msg = paymsg;
        }
    }
}
