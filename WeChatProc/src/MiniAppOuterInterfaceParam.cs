/*
 * Serializable parameter holder for mini-program calls. The constructor gives every property a
 * value, so unset fields read as empty strings, 0 or null data instead of null strings, and
 * m_authId starts as the text "0".
 */
namespace WeChatProc
{
    /// <summary>
    /// 小程序调用接口的参数
    /// </summary>
    [System.Serializable]
    public class MiniAppOuterInterfaceParam
    {
        //版本号
        public string ver { get; set; }
        //公众号
        public int publicid { get; set; }
        //0 校验登录令牌token
        public int checkLogin { get; set; }
        //登录令牌 publicid@@openid@@unionid@@签名
        public string token { get; set; }
        //数据
        public object data { get; set; }
        public int timestamp { get; set; }
        // 授权用户ID
        public string m_authId { get; set; }

        public MiniAppOuterInterfaceParam()
        {
            ver = string.Empty;
            publicid = 0;
            checkLogin = 0;
            token = string.Empty;
            data = null;
            timestamp = 0;
            m_authId = "0";
        }
    }
}
