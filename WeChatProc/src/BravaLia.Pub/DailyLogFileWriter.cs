/*
 * Collects lines in memory and appends them all at once to path/name_yyyyMMdd.log when Close runs,
 * creating the folder first if needed.
 */
using System;
using System.IO;
using System.Text;

namespace BravaLia.Pub
{
    /// <summary>
    /// 按天写日志文件：目录path下的 name_yyyyMMdd.log，Write缓存，Close写入文件
    /// </summary>
    public class DailyLogFileWriter
    {
        private static readonly object fileLock = new object();
        private string fileName;
        private StringBuilder buffer = new StringBuilder();

        public DailyLogFileWriter(string path, string name)
        {
            // The date is fixed at construction, so a writer that stays open across midnight still
            // appends to the earlier day's file.
            fileName = Path.Combine(path, name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        public void Write(string head, string text)
        {
            buffer.Append(head).Append(' ').Append(text).Append(Environment.NewLine);
        }

        public void Close()
        {
            // One static lock serialises the appends of all instances, so entries written
            // concurrently within the process do not interleave.
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.AppendAllText(fileName, buffer.ToString(), Encoding.UTF8);
            }
            buffer.Clear();
        }
    }
}
