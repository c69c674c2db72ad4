/*
 * Hands log entries to DailyLogFileWriter, either on the caller's thread or, once Register has
 * run, through an unbounded blocking queue that one background thread drains. Add packs path, file
 * name, time plus level, and text into a four-element array, and WriteFile unpacks it in that
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BravaLia.Pub;

namespace BFLogFactory
{
    /// <summary>
    /// 日志队列：Register后由后台线程写文件，未注册时直接写
    /// </summary>
    public class LogQueue
    {
        private static readonly LogQueue instance = new LogQueue();
        private BlockingCollection<string[]> queue = new BlockingCollection<string[]>();
        private Thread writeThread = null;

        public static LogQueue Instance()
        {
            return instance;
        }

        public void Register()
        {
            lock (this)
            {
                // Repeat calls stop here, so at most one consumer thread drains the queue.
                if (writeThread != null) return;
                writeThread = new Thread(() =>
                {
                    foreach (string[] item in queue.GetConsumingEnumerable())
                    {
                        WriteFile(item);
                    }
                });
                // A background thread does not keep the process alive, so entries still queued at
                // exit are not written.
                writeThread.IsBackground = true;
                writeThread.Start();
            }
        }

        public void Add(string path, string name, string level, string text)
        {
            string[] item = { path, name, DateTime.Now.ToString("HH:mm:ss.fff") + " " + level, text };
            if (writeThread != null)
                queue.Add(item);
            else
                WriteFile(item);
        }

        private static void WriteFile(string[] item)
        {
            try
            {
                DailyLogFileWriter wr = new DailyLogFileWriter(item[0], item[1]);
                wr.Write(item[2], item[3]);
                wr.Close();
            }
            catch (Exception)
            {
                //日志写失败不影响业务
            }
        }
    }
}
