using System;

namespace WeChatProc
{
    /// <summary>
    /// Serializable envelope for a request. T is limited to reference types, so data can stay null
    /// when a request carries no parameters.
    /// </summary>
    [Serializable]
    public class Cache_AppHtml5Interface<T> where T : class
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string ver;
        /// <summary>
        /// 签名
        /// </summary>
        public string sign;
        /// <summary>
        /// 参数数据
        /// </summary>
        public T data;
        /// <summary>
        /// 毫秒时间戳
        /// </summary>
        public int timestamp;
        /// <summary>
        /// 预留：微信返回值
        /// </summary>
        public string unionid;
        /// <summary>
        /// 预留：微信返回值
        /// </summary>
        public string openid;
        /// <summary>
        /// 精灵中的publicid参数
        /// </summary>
        public int publicid;
    }

    /* APP获取官网导航服务 */
    public class Param_WeChatGetNavDetail
    {
        /// <summary>
        /// 0，扫码进入；1，关注后进入；2，菜单点击进入；3，模板消息跳转
        /// </summary>
        public int homeType { get; set; }

        public Param_WeChatGetNavDetail() 
        {
            // A new instance defaults to 0, the scan-code entry.
            homeType = 0; 
        }
    }
}
