/*
 * Holds a list of openids, each wrapped in its own item object. The list starts empty, so it can
 * be filled without a null check.
 */
using System.Collections.Generic;

namespace WeChatProc
{
    /// <summary>
    /// 测试阶段白名单(WeChatData/ListOfWhiteListPersonnel.TXT)
    /// </summary>
    public class WeChatWhileList
    {
        public List<WeChatWhileItem> White = new List<WeChatWhileItem>();
    }

    public class WeChatWhileItem
    {
        public string openid = string.Empty;
    }
}
