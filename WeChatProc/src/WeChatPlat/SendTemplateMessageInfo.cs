using System;
using System.Collections.Generic;

namespace WeChatProc.WeChatPlat
{
    #region 发送消息模板数据信息
    /// <summary>
    /// Flat form of one push request. The top text, up to six keywords and the bottom text are
    /// separate strings. templateType is a plain int code whose listed values jump from 7 to 98 and
    /// 99.
    /// </summary>
    public class SendTemplateMessageInfo
    {
        /// <summary>
        /// 业务单号
        /// </summary>
        public int billId { set; get; }

        /// <summary>
        /// 推送类型
        /// 1.新会员开户
        /// 2.会员重充值
        /// 3.会员消费
        /// 4.会员使用
        /// 5.优惠券发放通知
        /// 6.优惠券使用成功提醒
        /// 7.积分变化通知
        /// 98.券即将过期
        /// 99.储值卡即将过期
        /// </summary>
        public int templateType { set; get; }

        /// <summary>
        /// 微信openid
        /// </summary>
        public string openId { set; get; }
        /// <summary>
        /// 顶部
        /// </summary>
        public string firstdata { set; get; }
        /// <summary>
        /// 底部
        /// </summary>
        public string remarkdata { set; get; }

        /// <summary>
        /// 关键字1
        /// </summary>
        public string keydata1 { set; get; }
        /// <summary>
        /// 关键字2
        /// </summary>
        public string keydata2 { set; get; }
        /// <summary>
        /// 关键字3
        /// </summary>
        public string keydata3 { set; get; }
        /// <summary>
        /// 关键字4
        /// </summary>
        public string keydata4 { set; get; }
        /// <summary>
        /// 关键字5
        /// </summary>
        public string keydata5 { set; get; }
        /// <summary>
        /// 关键字6
        /// </summary>
        public string keydata6 { set; get; }

        /// <summary>
        /// 跳转url
        /// </summary>
        public string url { set; get; }

        /// <summary>
        /// 消息模板ID
        /// </summary>
        public string templateId { set; get; }


        #region 公众号新模板使用的参数
        /// <summary>
        /// 小程序appID
        /// </summary>
        public string miniAppId { set; get; }

        /// <summary>
        /// 小程序页面路径
        /// </summary>
        public string miniPagePath { set; get; }

        /// <summary>
        /// miniprogram 小程序对象
        /// </summary>
        public string miniProgram { set; get; }
        #endregion

        #region 小程序推送模块消息使用的参数
        /// <summary>
        /// Read only for mini program pushes. The weapp form_id field is documented as either a
        /// submit-event formId or a payment prepay_id.
        /// </summary>
        public string formId { set; get; }
        #endregion

        
    }

    /// <summary>
    /// 修改模板消息状态
    /// </summary>
    public class UpdateSendTemplateMessageParam
    {
        /// <summary>
        /// 业务单号
        /// </summary>
        public int billId { set; get; }

        /// <summary>
        /// 状态值
        /// 发送推送 取值0
        /// 推送成功 取值1
        /// 推送失败 取值2
        /// </summary>
        public int status { set; get; }

        /// <summary>
        /// These defaults mark an update that has not been filled in: billId 0 and a status outside
        /// the listed 0, 1 and 2.
        /// </summary>
        public UpdateSendTemplateMessageParam()
        {
            billId = 0;
            // -1 keeps an unassigned status from reading as 0, which means the push is being sent.
            status = -1;
        }
    }
    #endregion

    #region 微信模板推送数据格式

    /// <summary>
    /// 发送微信统一消息格式（微信从2019 年 8 月 15 日开始，将发送“模板消息”、“订阅消息”统一升级为发送“统一服务消息”。）
    /// </summary>
    public class WeCahtUniformSendDataInfo
    {
        /// <summary>
        /// 微信openID
        /// </summary>
        public string touser { set; get; }
        /// <summary>
        /// 小程序模板结构对象
        /// </summary>
        public weapp_template_msg weapp_template { set; get; }
        /// <summary>
        /// 公众模板结构对象
        /// </summary>
        public mp_template_msg mp_template_msg { set; get; }
    }

    /// <summary>
    /// 公众模板结构对象
    /// </summary>
    public class mp_template_msg
    {
        /// <summary>
        /// 公众号appid，要求与 Access_token 对应
        /// </summary>
        public string appid { set; get; }
        /// <summary>
        /// 模板ID
        /// </summary>
        public string template_id { set; get; }
        /// <summary>
        /// 跳转地址
        /// </summary>
        public string url { set; get; }
        /// <summary>
        /// 小程序对象
        /// </summary>
        public WeCahtTempalteMiniprogram miniprogram { set; get; }
        /// <summary>
        /// 推送内容
        ///  first顶部文字、keywrod关键字、remark底部
        /// </summary>
        public Dictionary<string, WeCahtTempalteSendKeyInfo> data { set; get; }
    }

    /// <summary>
    /// 小程序推送模板结构对象
    /// </summary>
    public class weapp_template_msg
    {
        /// <summary>
        /// 点击模板卡片后的跳转页面，仅限本小程序内的页面
        /// </summary>
        public string page { set; get; }
        /// <summary>
        /// 模板ID
        /// </summary>
        public string template_id { set; get; }
        /// <summary>
        /// 表单提交场景下，为 submit 事件带上的 formId；支付场景下，为本次支付的 prepay_id
        /// </summary>
        public string form_id { set; get; }
        /// <summary>
        /// 推送内容
        /// </summary>
        public Dictionary<string, WeCahtTempalteSendKeyInfo> data { set; get; }
    }

    /// <summary>
    /// 发送微信模板推送消息格式
    /// https://mp.weixin.qq.com/debug/wxadoc/theme/wx-ZmFjZTAwMjc1bGln.html
    /// </summary>
    public class WeCahtTempalteSendDataInfo
    {
        /// <summary>
        /// 微信openID
        /// </summary>
        public string touser { get; set; }
        /// <summary>
        /// 微信模板ID
        /// </summary>
        public string template_id { get; set; }
        /// <summary>
        /// 跳转地址
        /// </summary>
        public string url { set; get; }
        /// <summary>
        /// 小程序对象
        /// </summary>
        public WeCahtTempalteMiniprogram miniprogram { set; get; }
        /// <summary>
        /// 保留字段，不管他
        /// </summary>
        public string appid { set; get; }
        /// <summary>
        /// 保留字段，不管他
        /// </summary>
        public string pagepath { set; get; }
        /// <summary>
        /// first顶部文字、keywrod关键字、remark底部
        /// </summary>
        public Dictionary<string, WeCahtTempalteSendKeyInfo> data { set; get; }
    }


    /// <summary>
    /// 小程序对象
    /// </summary>
    public class WeCahtTempalteMiniprogram
    {
        /// <summary>
        /// 跳转的小程序的ID
        /// </summary>
        public string appid = string.Empty;
        /// <summary>
        /// 跳转的小程序的页面路径，必须带参数
        /// </summary>
        public string pagepath = string.Empty;
    }

    /// <summary>
    /// 模板发送key参数信息
    /// </summary>
    public class WeCahtTempalteSendKeyInfo
    {
        /// <summary>
        /// 字段文字值
        /// </summary>
        public string value { set; get; }

        /// <summary>
        /// 文字颜色
        /// </summary>
        public string color { set; get; }
    }

    #endregion

    #region 微信优惠券消息
    /// <summary>
    /// Coupon message layout using public fields. topcolor and each detail color default to black
    /// "#000", and url is empty unless set.
    /// </summary>
    public class SendSellMessageCoupon
    {
        public string touser = string.Empty;						//OPENID
        public string template_id = string.Empty;					//消息模版ID
        public string topcolor = "#000";							//顶部颜色
        public string url = "";
        /// <summary>
        /// Starts null, so the message has no content until a SendSellMessageCouponItem is
        /// assigned.
        /// </summary>
        public SendSellMessageCouponItem data = null;				//消息内容
    }

    public class postdata
    {
        /// <summary>
        /// publicid is a string here, while Cache_AppHtml5Interface.publicid is an int, so convert
        /// when passing it between them.
        /// </summary>
        public string publicid = string.Empty;
    }

    public class SendSellMessageCouponItem
    {
        /// <summary>
        /// All four entries start null, and any one left unset stays null rather than holding an
        /// empty value.
        /// </summary>
        public SendSellMessageCouponDetail first = null;            //头部信息
        public SendSellMessageCouponDetail name = null;             //优惠券
        public SendSellMessageCouponDetail expDate = null;          //有效期
        public SendSellMessageCouponDetail remark = null;           //底部信息
    }

    public class SendSellMessageCouponDetail
    {
        public string value = string.Empty;
        /// <summary>
        /// Same black default as topcolor in SendSellMessageCoupon.
        /// </summary>
        public string color = "#000";
    }
    #endregion

    #region 微信未验券通知相关业务操作
    /// <summary>
    /// 优惠券发送记录
    /// </summary>
    public class WeChatUnValidCouponRecords
    {
        /// <summary>
        /// 业务单号主键
        /// </summary>
        public int billId { set; get; }
        /// <summary>
        /// 仓储会员ID
        /// </summary>
        public int vipId { set; get; }
        /// <summary>
        /// 微信unionId
        /// </summary>
        public string unionId { set; get; }
        /// <summary>
        /// 微信公众号ID
        /// </summary>
        public int publicId { set; get; }
        /// <summary>
        /// 微信openId
        /// </summary>
        public string openId { set; get; }
        /// <summary>
        /// 优惠券ID
        /// </summary>
        public int couponId { set; get; }
        /// <summary>
        /// 优惠券名称
        /// </summary>
        public string couponName { set; get; }
        /// <summary>
        /// 优惠券金额
        /// </summary>
        public double couponMoney { set; get; }
        /// <summary>
        /// 有效期
        /// </summary>
        public DateTime validDate { set; get; }
        /// <summary>
        /// 发送时间
        /// </summary>
        public DateTime sendTime { set; get; }
        /// <summary>
        /// 会员号
        /// </summary>
        public string vipNo { set; get; }
        /// <summary>
        /// 会员姓名
        /// </summary>
        public string vipName { set; get; }
        /// <summary>
        /// 卡类型名称
        /// </summary>
        public string viptypeName { set; get; }
        /// <summary>
        /// 构造函数
        /// </summary>
        public WeChatUnValidCouponRecords()
        {
            // Every string starts empty and both dates start at DateTime.MinValue, so no field is
            // null. Treat MinValue as a date that was never set.
            billId = 0;
            vipId = 0;
            unionId = string.Empty;
            publicId = 0;
            openId = string.Empty;
            couponId = 0;
            couponName = string.Empty;
            couponMoney = 0.00;
            // A validDate at MinValue means no expiry was recorded. Comparing it as a real date
            // would make every unset coupon look long expired.
            validDate = DateTime.MinValue;
            sendTime = DateTime.MinValue;
            vipNo = string.Empty;
            vipName = string.Empty;
            viptypeName = string.Empty;
        }
    }
    #endregion

    #region 微信消费推送消息

    /// <summary>
    /// Flat consumption message. Each keyword is a bare string with no per-key color, unlike
    /// WeCahtTempalteSendKeyInfo, so topcolor is the only color field.
    /// </summary>
    public class SendSellMessageCRMItem
    {
        public string touser = string.Empty;                        //OPENID
        public string template_id = string.Empty;					//消息模版ID
        public string topcolor = "#000";							//顶部颜色
        public string url = "";
        public string first = string.Empty;					        //超市
        public string keyword1 = string.Empty;						//卡号
        public string keyword2 = string.Empty;						//内容
        public string keyword3 = string.Empty;						//时间
        public string keyword4 = string.Empty;						//时间
        public string keyword5 = string.Empty;						//时间
        public string remark = string.Empty;						//备注
        public int jlbh = 0;                                        //描述信息
        public string poststr = string.Empty;                           //描述信息
    }
    #endregion
}
