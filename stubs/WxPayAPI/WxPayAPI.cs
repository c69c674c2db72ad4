// 替代件(stand-in)：腾讯微信支付示例SDK WxPayAPI 中本项目调用到的成员，
// 按调用方与微信支付公开的签名规则编写，不是腾讯的原代码。
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace WxPayAPI
{
    /// <summary>
    /// 微信支付参数，按参数名ASCII排序
    /// </summary>
    public class WxPayData
    {
        private SortedDictionary<string, object> m_values = new SortedDictionary<string, object>(StringComparer.Ordinal);

        public void SetValue(string key, object value)
        {
            m_values[key] = value;
        }

        public object GetValue(string key)
        {
            object o;
            m_values.TryGetValue(key, out o);
            return o;
        }

        /// <summary>
        /// 签名：非空参数(sign除外)按key=value&拼接，末尾加&key=商户密钥，MD5转大写
        /// </summary>
        public string MakeSign2(string key)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in m_values)
            {
                if (pair.Key != "sign" && pair.Value != null && pair.Value.ToString() != "")
                {
                    sb.Append(pair.Key).Append('=').Append(pair.Value).Append('&');
                }
            }
            sb.Append("key=").Append(key);
            return WeChatProc.CommonFunction.MD5Encrypt(sb.ToString());
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder("<xml>");
            foreach (KeyValuePair<string, object> pair in m_values)
            {
                if (pair.Value is string)
                    sb.Append("<" + pair.Key + "><![CDATA[" + pair.Value + "]]></" + pair.Key + ">");
                else
                    sb.Append("<" + pair.Key + ">" + pair.Value + "</" + pair.Key + ">");
            }
            return sb.Append("</xml>").ToString();
        }

        public SortedDictionary<string, object> FromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement) m_values[node.Name] = node.InnerText;
            }
            return m_values;
        }
    }

    public class WxPayApi
    {
        public static string GenerateNonceStr()
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    public class HttpService
    {
        /// <summary>
        /// POST xml到微信支付接口(经项目的HTTP请求，WeChatApiHost可改指地址)，失败抛出异常
        /// </summary>
        public static string Post(string xml, string url, bool isUseCert, int timeout)
        {
            string msg, result;
            if (!WeChatProc.CommonFunction.SendHttpPostRequest(out msg, url, xml, out result))
            {
                throw new Exception(msg);
            }
            return result;
        }
    }

    public class Log
    {
        public static void Debug(string className, string content)
        {
            WeChatProc.CommonFunction.BfLog.Info(className, content);
        }
    }
}
