namespace WeChatProc.WeChatPlat
{
    /// <summary>
    /// 发送类型
    /// </summary>
    public enum SendTemplateMessageType
	{  
		//无
		WeChat_None = 0,
        //优惠券过期
        WeChat_CouponAccount = 1,
        //会员状态变化详细信息（停卡，解停等）
        WeChat_HykStatusChange = 2,
        //会员等级变化详细信息（升级、等级变更等）
        WeChat_HykClassChange = 3,
    }
}
