/*
 * Starts the WeChatBackgroundProc polling thread once per process. InitiateData is synchronized
 * and checks isInitiated, so concurrent first calls start only one thread, and simply reading
 * CurrentDbId is enough to trigger it.
 */
using BravaLia.Pub;
using System.Runtime.CompilerServices;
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
        /// 初始化数据，同时只有一个线程进入，后台线程只启动一次
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void InitiateData()
        {
            if (!isInitiated)
            {
                var autoRollBack = new WeChatBackgroundProc();
                autoRollBackTransThread = new Thread(autoRollBack.AutoRollBackTrans);
                // Marking the thread as background lets the process exit without waiting for the
                // endless AutoRollBackTrans loop.
                autoRollBackTransThread.IsBackground = true;
                autoRollBackTransThread.Start();
                isInitiated = true;
            }
        }
    }
}
