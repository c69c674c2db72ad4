/*
 * Defines data classes only: template-message payloads and a small result record, with no behavior
 * of their own. SendSellMessage nests a SendSellMessageItem whose slots are SendSellMessageDetail
 * objects, each a value plus a color that defaults to "#000". The APP and points variants follow
 * the same pattern with different slot names. SendSellMessageCRMItem keeps the same slots as flat
 * strings.
 */
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using System.Collections.Generic; //泛型
using System.Linq;//分组
using System.Security.Cryptography;

using Newtonsoft.Json;
using static WeChatProc.CrmBaseClass;

using WeChatProc;
using System.Runtime.CompilerServices;
using static WeChatProc.CommonFunction;

namespace WeChatProc
{
    /// <summary>
    /// The members have no initializers, so each is null until assigned.
    /// </summary>
    public class repResutInfo
    {
        public string code;
        public string msg;
        public string openid;
        public string unionid;
    }
    #region==========模板消息类==============
    /// <summary>
    /// 模板消息类CRM
    /// </summary>
    public class SendSellMessage
    {
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
        /// <summary>
        /// data starts null and must be set before the message has any content.
        /// </summary>
        public SendSellMessageItem data = null;
    }

    /// <summary>
    /// 模板消息类APP
    /// </summary>
    public class SendSellMessageFromAPP
    {
        public string touser = string.Empty;
        public string template_id = string.Empty;
        /// <summary>
        /// form_id belongs only to the APP variant, which has no topcolor or url.
        /// </summary>
        public string form_id = string.Empty;
        public SendSellMessageItemapp data = null;
    }
    /// <summary>
    /// CRM服务接口提供给微信调用
    /// </summary>
    public class SendSellMessageFromCRM
    {
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
        /// <summary>
        /// Refers to an activity by id instead of carrying message slots.
        /// </summary>
        public int activityid = 0;
    }

    /// <summary>
    ///一键下发公共类
    /// </summary>
    public class SendSellMessageCRMItem
    {
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
        public string first = string.Empty;
        public string keyword1 = string.Empty;
        public string keyword2 = string.Empty;
        public string keyword3 = string.Empty;
        public string keyword4 = string.Empty;
        public string keyword5 = string.Empty;
        public string remark = string.Empty;
        /// <summary>
        /// poststr is an extra string beside the flat slots; this class does not use it.
        /// </summary>
        public string poststr = string.Empty;

    }

    public class SendSellMessageItem
    {
        public SendSellMessageDetail first = null;
        public SendSellMessageDetail keyword1 = null;
        public SendSellMessageDetail keyword2 = null;
        public SendSellMessageDetail keyword3 = null;
        public SendSellMessageDetail keyword4 = null;
        public SendSellMessageDetail keyword5 = null;
        public SendSellMessageDetail remark = null;
    }
    public class SendSellMessageItemapp
    {
        public SendSellMessageDetail keyword1 = null;
        public SendSellMessageDetail keyword2 = null;
        public SendSellMessageDetail keyword3 = null;
        public SendSellMessageDetail keyword4 = null;
        public SendSellMessageDetail keyword5 = null;
    }
    public class SendSellMessageDetail
    {
        public string value = string.Empty;
        /// <summary>
        /// Each slot is colored "#000" unless the caller sets another color.
        /// </summary>
        public string color = "#000";
    }
    /// <summary>
    /// 模板消息类(使用积分)
    /// </summary>
    public class SendSellMessage_CentUsed
    {
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
        public SendSellMessageItem_CentUsed data = null;
    }
    public class SendSellMessageItem_CentUsed
    {
        public SendSellMessageDetail first = null;
        public SendSellMessageDetail time = null;
        public SendSellMessageDetail type = null;
        /// <summary>
        /// With no naming attributes, JSON member names follow the field names exactly, so the
        /// capitalized "Point" and "From" keep their case.
        /// </summary>
        public SendSellMessageDetail Point = null;
        public SendSellMessageDetail From = null;
        public SendSellMessageDetail remark = null;
    }
    #endregion===========  
}
