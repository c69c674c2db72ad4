/*
 * Joins the arguments into one text line and passes it, with the level and this writer's name as
 * file prefix, to LogQueue. The folder is resolved on every write from log.path, defaulting to
 * "log" under the application base directory.
 */
using System;
using System.Configuration;
using System.Text;

namespace BFLogFactory
{
    /// <summary>
    /// 按名称写日志，每天一个文件，目录为配置log.path(相对时在程序目录下)
    /// </summary>
    public class LogWriter
    {
        private string name;

        public LogWriter(string name)
        {
            this.name = name;
        }

        public void Info(params object[] args)
        {
            Write("INFO", args);
        }

        public void Error(params object[] args)
        {
            Write("ERROR", args);
        }

        private void Write(string level, object[] args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object arg in args ?? new object[0])
            {
                sb.Append(sb.Length > 0 ? " | " : string.Empty);
                object[] list = arg as object[];
                // An object[] argument is flattened one level, so Error("a", new object[]{1, 2})
                // gives "a | 1 | 2". Convert.ToString turns null into an empty string. An absolute
                // log.path replaces the base directory in Path.Combine.
                sb.Append(list != null ? string.Join(" | ", list) : Convert.ToString(arg));
            }
            string logPath = ConfigurationManager.AppSettings["log.path"] ?? "log";
            LogQueue.Instance().Add(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logPath), name, level, sb.ToString());
        }
    }
}
