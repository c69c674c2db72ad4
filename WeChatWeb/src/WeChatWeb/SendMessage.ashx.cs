/*
 * Receives a framed packet by HTTP POST, runs the WeChat function its code selects and writes a
 * framed XML reply. A request is a 20-byte header (tag BFCRMXML, a 4-character function code, an
 * 8-digit body length) and an XML body; the reply is the tag, an 8-digit byte count and the XML.
 * Codes 0502 and 0503 validate member fields and send a WeChat message, and 0504 exchanges an
 * authorization code for an openid. Each handler returns bfcrm_resp success XML or bfwx_resp
 * failure XML from SpellFailXml, and every handled packet is logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using BravaLia.Pub;
using WeChatProc;
using System.Configuration;
using System.Web.SessionState;

namespace WeChatWeb
{
    /// <summary>
    /// SendMessage 的摘要说明
    /// </summary>
    public class SendMessage : IHttpHandler
    {
        /// <summary>
        /// 写执行日志
        /// </summary>
        /// <param name="sb">日志内容</param>
        public void WriteDataLog(string sb)
        {
            // The day string passed first keys the entry by date, and a null text is logged as an
            // empty string.
            DateTime time = DateTime.Now;
            CommonFunction.BfLog.Info(time.ToString("yyyy-MM-dd"), sb ?? "");
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        /// <param name="sb">日志内容</param>
        public void WriteErrorLog(string sb)
        {
            // Same shape as WriteDataLog but at error level; ProcessRequest uses it only for
            // packets whose dispatch failed outright.
            DateTime time = DateTime.Now;
            CommonFunction.BfLog.Error(time.ToString("yyyy-MM-dd"), sb ?? "");
        }

        /// <summary>
        /// A GET only answers with a fixed text, which lets a caller check that the handler is
        /// reachable. A POST must carry a whole framed packet, or it is dropped with no reply body.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            //响应get请求
            if (context.Request.HttpMethod.Equals("GET"))
            {
                context.Response.Write("响应成功！");
            }
            //响应post请求
            else if (context.Request.HttpMethod.Equals("POST"))
            {
                // Anything shorter than the 20-byte header is dropped with an empty response.
                if (context.Request.ContentLength < 20) return;
                //请求开始时间
                DateTime fBeginDateTime = DateTime.Now;
                Stream istream = context.Request.InputStream;
                int headLength = 20;
                byte[] recvHeadBuffer = new byte[headLength];

                int packageHeadLength = 0;
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // until all 20 header bytes arrive. An end of stream before then drops the
                // request.
                while (packageHeadLength < headLength)
                {
                    int iReadLen = istream.Read(recvHeadBuffer, packageHeadLength, headLength - packageHeadLength);
                    if (iReadLen <= 0) return;
                    packageHeadLength += iReadLen;
                }

                string sheadflag;
                //表示请求包信头

                sheadflag = Encoding.Default.GetString(recvHeadBuffer, 0, 8);
                // Bytes 0 to 7, decoded with Encoding.Default (the system ANSI code page), must
                // spell the tag exactly; any other tag ends the request silently.
                if (!sheadflag.Equals("BFCRMXML"))
                    return;

                // Bytes 8 to 11 hold the function code compared during dispatch, such as 0502.
                string sPackageType;
                //表示请求的功能号
                sPackageType = Encoding.Default.GetString(recvHeadBuffer, 8, 4);

                int iBodyLen;
                // Bytes 12 to 19 are the body length as plain decimal digits. NumberStyles.None
                // allows no sign, spaces or separators, so a field like "     100" throws a
                // FormatException. This parse is outside the try block, so that exception leaves
                // ProcessRequest. A 120-byte request must therefore carry "00000100".
                iBodyLen = Int32.Parse(Encoding.Default.GetString(recvHeadBuffer, 12, 8), System.Globalization.NumberStyles.None);
                // The declared length must equal the bytes actually sent after the header,
                // otherwise the packet is dropped.
                if (iBodyLen != context.Request.ContentLength - headLength)
                {
                    return;
                }


                //请求包体内容
                recvHeadBuffer = new byte[context.Request.ContentLength];
                // The buffer is replaced by one sized to the whole content, and the body is read
                // into it from offset 20. The header area of the new array stays zero, and the
                // body sits where it was in the packet.
                int packageBodyLength = 0;
                while (packageBodyLength < iBodyLen)
                {
                    // As with the header, reads repeat until iBodyLen bytes are in, and a stream
                    // that ends early drops the request.
                    int iReadLen = istream.Read(recvHeadBuffer, packageHeadLength + packageBodyLength, iBodyLen - packageBodyLength);
                    if (iReadLen <= 0) return;
                    packageBodyLength += iReadLen;
                }
                // Only the body bytes are decoded, with the same Encoding.Default code page that
                // is later used to count the reply bytes.
                string reqContent = Encoding.Default.GetString(recvHeadBuffer, packageHeadLength, iBodyLen);
                // This timestamp marks the end of receiving; the log reports it against the start
                // as the receive time.
                DateTime fStopDateTime = DateTime.Now;

                // 输出内容
                string respContent = string.Empty;
                string errMsg = string.Empty;
                string requestMessage = string.Empty;
                // Exceptions from the handlers, such as an XML parse error in LoadXml or a missing
                // publicid setting, are caught here and become a serverproc failure.
                try
                {
                    // Dispatch is on the exact four-character code; an unknown code fills errMsg
                    // instead of calling a handler.
                    if (sPackageType.Equals("0502"))//微信发送信息
                    {
                        SendWXMassage(reqContent, out respContent);
                    }
                    else if (sPackageType.Equals("0503"))//微信发送信息
                    {
                        SendWXMessage_CentUsed(reqContent, out respContent);
                    }
                    else if (sPackageType.Equals("0504"))//微信获取openid
                    {
                        GetOpenid(reqContent, out respContent);
                    }
                    else
                        errMsg = sPackageType + "功能代码不存在！";
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                }

                // Only an unknown code or an exception reaches here. Validation and send failures
                // inside a handler already return their own failure XML and leave errMsg empty, so
                // they are not copied into requestMessage and do not reach the error log.
                if (errMsg.Length > 0)
                {
                    respContent = SpellFailXml("serverproc", errMsg);
                    requestMessage = errMsg;
                }



                StringBuilder sb = new StringBuilder();
                // The length field is the byte count of respContent in Encoding.Default, not its
                // character count, padded to eight digits: a 57-byte reply gives 00000057. Unlike
                // the request header, the reply carries no function code.
                sb.Append("BFCRMXML").Append(Encoding.Default.GetByteCount(respContent).ToString("d8")).Append(respContent);

                // 将输出内容组合成Http包输出
                byte[] respBody = Encoding.Default.GetBytes(sb.ToString());

                Stream iOStream = context.Response.OutputStream;
                iOStream.Write(respBody, 0, respBody.Length);
                iOStream.Flush();

                // 将收发包结计写入日志
                DateTime fBodyEndTime = DateTime.Now;
                StringBuilder logText = new StringBuilder();
                // Each data log entry holds the code, the start time and the client address, then
                // the request and reply XML. It ends with the end time and two durations in whole
                // milliseconds: receive time (start to fStopDateTime) and total time (start to
                // end).
                logText.Append("\r\n begin ").Append(sPackageType).Append(",").Append(fBeginDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(", ").Append(context.Request.UserHostAddress);
                logText.Append("\r\n").Append(reqContent);
                logText.Append("\r\n").Append(respContent);
                logText.Append("\r\n end ").Append(fBodyEndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                logText.Append(", ").Append(fStopDateTime.Subtract(fBeginDateTime).TotalMilliseconds.ToString("f0"));
                logText.Append(", ").Append(fBodyEndTime.Subtract(fBeginDateTime).TotalMilliseconds.ToString("f0")).Append(" ms");
                logText.Append("\r\n");

                WriteDataLog(logText.ToString());
                //记录报错日志
                if (requestMessage.Length > 0)
                {
                    // The builder is cleared and reused for the error entry, which repeats the
                    // request but replaces the reply with the error text.
                    logText.Length = 0;
                    //有错误日志，
                    logText.Append("\r\n request ").Append(sPackageType).Append(",").Append(fBeginDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(", ").Append(context.Request.UserHostAddress);
                    logText.Append("\r\n").Append(reqContent);
                    logText.Append("\r\n error ").Append(fBodyEndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    logText.Append(", ").Append(fStopDateTime.Subtract(fBeginDateTime).TotalMilliseconds.ToString("f0"));
                    logText.Append(", ").Append(fBodyEndTime.Subtract(fBeginDateTime).TotalMilliseconds.ToString("f0")).Append(" ms");
                    logText.Append("\r\n").Append(requestMessage);
                    WriteErrorLog(logText.ToString());
                }

            }
        }
        /// <summary>
        /// 功能0502 微信发送信息
        /// </summary>
        /// <param name="reqXml"></param>
        /// <param name="respXml"></param>
        private void SendWXMassage(string reqXml, out string respXml)
        {
            // respXml is set on every path: reqdata failure XML when a required field is empty,
            // logic failure XML when sending fails, or success XML carrying the message ID. A
            // malformed body makes LoadXml throw, and ProcessRequest reports that.
            respXml = string.Empty;

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(reqXml);

            XmlNode root = xmldoc.DocumentElement;
            string isSearchTag = string.Empty;

            //解析reqxml
            SendWeChatSendMassageData dataModel = new SendWeChatSendMassageData();
            //openid
            XmlUtils.GetChildTextNodeValue(root, "openid", ref dataModel.OpenId);
            //会员账号
            XmlUtils.GetChildTextNodeValue(root, "member_id", ref dataModel.MemberId);
            //会员卡号
            XmlUtils.GetChildTextNodeValue(root, "member_code", ref dataModel.CardCode);
            //交易时间
            XmlUtils.GetChildTextNodeValue(root, "time_shopping", ref dataModel.TimeShopping);
            //交易地点ID
            XmlUtils.GetChildTextNodeValue(root, "store_id", ref dataModel.StoreId);
            //交易地点名称
            XmlUtils.GetChildTextNodeValue(root, "store_name", ref dataModel.StoreName);
            //交易单号
            XmlUtils.GetChildTextNodeValue(root, "server_bill_id", ref dataModel.ServerBillId);
            //交易金额
            XmlUtils.GetChildTextNodeValue(root, "sale", ref dataModel.Sale);
            //会员余额
            XmlUtils.GetChildTextNodeValue(root, "balance", ref dataModel.Balance);
            //会员积分
            XmlUtils.GetChildTextNodeValue(root, "cent", ref dataModel.Cent);
            //可用积分
            XmlUtils.GetChildTextNodeValue(root, "valid_cent", ref dataModel.ValidCent);
            //是否搜狐订单
            XmlUtils.GetChildTextNodeValue(root, "is_search", ref isSearchTag);
            //会员类型
            XmlUtils.GetChildTextNodeValue(root, "viptype", ref dataModel.vipType);
            // Only Y or y sets the flag; any other value leaves it false.
            dataModel.isSearch = isSearchTag.Equals("Y") || isSearchTag.Equals("y");
            //是否通知人工坐席
            bool notifyagent = false;
            XmlUtils.GetChildTextNodeValue(root, "is_save_msg", ref dataModel.IsSaveMsg);
            // The same Y/y rule decides notifyagent, which is passed to the send call separately
            // from the IsSaveMsg text kept on the model.
            notifyagent = dataModel.IsSaveMsg.Equals("Y") || dataModel.IsSaveMsg.Equals("y");
            //公众号ID 
            dataModel.publicId = ConfigurationManager.AppSettings["publicid"].ToString();

            //验证请求xml是否正确
            string errmsg = string.Empty;
            // Later checks overwrite errmsg, so only the last failing check is reported. With both
            // openid and member_id empty, the message names openid, because the openid check runs
            // again after the member_id one.
            if (dataModel.OpenId.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (dataModel.MemberId.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素member_id必须有值";
            }
            if (dataModel.OpenId.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (errmsg.Length > 0)
            {
                respXml = SpellFailXml("reqdata", errmsg);
                return;
            }

            //发送微信
            string MessageID = string.Empty;
            // The send reports its message ID through MessageID, which becomes the serverMsgID
            // element of the reply.
            bool flag = WeChatSendMassage.SendMessage_WX(out errmsg, out MessageID, dataModel, notifyagent);
            if (!flag)
            {
                respXml = SpellFailXml("logic", errmsg);
                return;
            }
            
            #region 生成资料是否成功   ++

            // The success reply declares GBK and uses the bfcrm_resp root with success="Y".
            // OuterXml includes the declaration, and the string is still framed with
            // Encoding.Default in ProcessRequest.
            XmlDocument respXmlDoc = new XmlDocument();
            XmlDeclaration declaration = respXmlDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respXmlDoc.AppendChild(declaration);

            XmlNode root_resp = respXmlDoc.CreateElement("bfcrm_resp");
            respXmlDoc.AppendChild(root_resp);

            //添加属性
            XmlUtils.SetAttributeValue(respXmlDoc, root_resp, "success", "Y");
            XmlUtils.AppendChildTextNode(respXmlDoc, root_resp, "serverMsgID", MessageID);

            respXml = respXmlDoc.OuterXml;
            #endregion --


        }
        /// <summary>
        /// 功能0503 微信发送信息
        /// </summary>
        /// <param name="reqXml"></param>
        /// <param name="respXml"></param>
        private void SendWXMessage_CentUsed(string reqXml, out string respXml)
        {
            // Follows the same steps as code 0502 with a different field set: it reads bill_id and
            // vip_name, leaves out server_bill_id, sale, balance and viptype, and sends through
            // SendMessage_CentUsed.
            respXml = string.Empty;

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(reqXml);

            XmlNode root = xmldoc.DocumentElement;
            string isSearchTag = string.Empty;

            //解析reqxml
            SendWeChatSendMassageData_CentUsed dataModel = new SendWeChatSendMassageData_CentUsed();
            //openid
            XmlUtils.GetChildTextNodeValue(root, "openid", ref dataModel.OpenId);
            //会员账号
            XmlUtils.GetChildTextNodeValue(root, "member_id", ref dataModel.MemberId);
            //会员卡号
            XmlUtils.GetChildTextNodeValue(root, "member_code", ref dataModel.CardCode);
            //交易时间
            XmlUtils.GetChildTextNodeValue(root, "time_shopping", ref dataModel.TimeShopping);
            //交易地点ID
            XmlUtils.GetChildTextNodeValue(root, "store_id", ref dataModel.StoreId);
            //交易地点名称
            XmlUtils.GetChildTextNodeValue(root, "store_name", ref dataModel.StoreName);
            //积分消费订单号
            XmlUtils.GetChildTextNodeValue(root, "bill_id", ref dataModel.BillId);
            //会员积分
            XmlUtils.GetChildTextNodeValue(root, "cent", ref dataModel.Cent);
            //可用积分
            XmlUtils.GetChildTextNodeValue(root, "valid_cent", ref dataModel.ValidCent);
            //会员名称
            XmlUtils.GetChildTextNodeValue(root, "vip_name", ref dataModel.vipName);
            //是否搜狐订单
            XmlUtils.GetChildTextNodeValue(root, "is_search", ref isSearchTag);
            dataModel.isSearch = isSearchTag.Equals("Y") || isSearchTag.Equals("y");
            //是否通知人工坐席
            bool notifyagent = false;
            XmlUtils.GetChildTextNodeValue(root, "is_save_msg", ref dataModel.IsSaveMsg);
            notifyagent = dataModel.IsSaveMsg.Equals("Y") || dataModel.IsSaveMsg.Equals("y");
            //公众号ID 
            dataModel.publicId = ConfigurationManager.AppSettings["publicid"].ToString();

            //验证请求xml是否正确
            string errmsg = string.Empty;
            // With both fields empty, the member_id message is the one reported, since it is
            // checked last.
            if (dataModel.OpenId.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (dataModel.MemberId.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素member_id必须有值";
            }
            if (errmsg.Length > 0)
            {
                respXml = SpellFailXml("reqdata", errmsg);
                return;
            }

            //发送微信
            string MessageID = string.Empty;
            // A false result from SendMessage_CentUsed becomes a logic failure carrying its
            // errmsg; a true one yields serverMsgID as in 0502.
            bool flag = WeChatSendMassage.SendMessage_CentUsed(out errmsg, out MessageID, dataModel, notifyagent);
            if (!flag)
            {
                respXml = SpellFailXml("logic", errmsg);
                return;
            }

            #region 生成资料是否成功   ++

            XmlDocument respXmlDoc = new XmlDocument();
            XmlDeclaration declaration = respXmlDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respXmlDoc.AppendChild(declaration);

            XmlNode root_resp = respXmlDoc.CreateElement("bfcrm_resp");
            respXmlDoc.AppendChild(root_resp);

            //添加属性
            XmlUtils.SetAttributeValue(respXmlDoc, root_resp, "success", "Y");
            XmlUtils.AppendChildTextNode(respXmlDoc, root_resp, "serverMsgID", MessageID);
          

            respXml = respXmlDoc.OuterXml;
            #endregion --


        }

        /// <summary>
        /// 功能0504 微信获取openid
        /// </summary>
        /// <param name="reqXml"></param>
        /// <param name="respXml"></param>
        private void GetOpenid(string reqXml, out string respXml)
        {
            // Handles code 0504: it takes mch_id and auth_code from the request, asks
            // WeChatSendMassage.GetOpenid for the matching openid and returns it in an OpenId
            // element.
            respXml = string.Empty;

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(reqXml);

            XmlNode root = xmldoc.DocumentElement;
            string isSearchTag = string.Empty;

            //解析reqxml
            GetOpenidData dataModel = new GetOpenidData();
            //子商户号ID
            XmlUtils.GetChildTextNodeValue(root, "mch_id", ref dataModel.mch_id);
            //授权码
            XmlUtils.GetChildTextNodeValue(root, "auth_code", ref dataModel.auth_code);


            //验证请求xml是否正确
            string errmsg = string.Empty;
            if (dataModel.mch_id.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素mch_id必须有值";
            }
            // If both fields are empty, the auth_code message is reported, because it is checked
            // last.
            if (dataModel.auth_code.Length == 0)
            {
                errmsg = "元素bfcrm_req必须有子元素auth_code必须有值";
            }
            if (errmsg.Length > 0)
            {
                respXml = SpellFailXml("reqdata", errmsg);
                return;
            }



            //发送微信
            string MessageID = string.Empty;
            string returnOpenId = string.Empty;
            // A false result turns GetOpenid's errmsg into a logic failure; otherwise returnOpenId
            // goes into the reply.
            bool flag = WeChatSendMassage.GetOpenid(out errmsg, out returnOpenId, dataModel);
            if (!flag)
            {
                respXml = SpellFailXml("logic", errmsg);
                return;
            }

            #region 生成资料是否成功   ++

            XmlDocument respXmlDoc = new XmlDocument();
            XmlDeclaration declaration = respXmlDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respXmlDoc.AppendChild(declaration);

            XmlNode root_resp = respXmlDoc.CreateElement("bfcrm_resp");
            respXmlDoc.AppendChild(root_resp);

            //添加属性
            XmlUtils.SetAttributeValue(respXmlDoc, root_resp, "success", "Y");
            XmlUtils.AppendChildTextNode(respXmlDoc, root_resp, "OpenId", returnOpenId);

            respXml = respXmlDoc.OuterXml;
            #endregion --


        }

        /// <summary>
        /// 拼装错误的Xml
        /// </summary>
        /// <param name="failType"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private string SpellFailXml(string failType, string msg)
        {
            // Builds the failure reply used on every error path: root bfwx_resp with success="N",
            // a fail_type element (reqdata, logic or serverproc from the callers here) and the
            // message text. Callers frame it like a success reply.
            XmlDocument xmlFree = new XmlDocument();
            XmlDeclaration declaration = xmlFree.CreateXmlDeclaration("1.0", "GBK", null);
            xmlFree.AppendChild(declaration);

            XmlNode root = xmlFree.CreateElement("bfwx_resp");
            xmlFree.AppendChild(root);

            XmlUtils.SetAttributeValue(xmlFree, root, "success", "N");
            XmlUtils.AppendChildTextNode(xmlFree, root, "fail_type", failType);
            XmlUtils.AppendChildTextNode(xmlFree, root, "message", msg);

            return xmlFree.OuterXml;
        }



        /// <summary>
        /// Returning false makes ASP.NET create a new handler for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
