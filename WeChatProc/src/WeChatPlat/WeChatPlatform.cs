using BravaLia.Pub;
using System.Threading;

namespace WeChatProc.WeChatPlat
{
    /// <summary>
    /// 微信平台，负责启动后台自动任务线程
    /// </summary>
    public class WeChatPlatform
    {
        private static int currentDbId;
        /// <summary>
        /// 当前数据库Id
        /// </summary>
        public static int CurrentDbId
        {
            get
            {
                InitiateData();

                return currentDbId;
            }
        }
        static Thread autoRollBackTransThread;
        public static bool isInitiated = false;
        /// <summary>
        /// 初始化数据
        /// </summary>
        public static void InitiateData()
        {
            if (!isInitiated)
            {
                var autoRollBack = new WeChatBackgroundProc();
                autoRollBackTransThread = new Thread(autoRollBack.AutoRollBackTrans);
                autoRollBackTransThread.IsBackground = true;
                autoRollBackTransThread.Start();
                isInitiated = true;
            }
        }
    }
}
