/*
 * Stateless helper whose one call decodes an entire file into memory as GB2312.
 */
using System.IO;
using System.Text;

namespace BravaLia.Pub
{
    public class LogFileReader
    {
        /// <summary>
        /// 按GB2312读文件，文件不存在返回空串
        /// </summary>
        public string readFilestr_GB2312(string filename)
        {
            return File.Exists(filename) ? File.ReadAllText(filename, Encoding.GetEncoding("GB2312")) : string.Empty;
        }
    }
}
