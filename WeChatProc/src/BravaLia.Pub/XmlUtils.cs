/*
 * Static helpers that read a child element's text and that build XML by creating attributes and
 * text-only child elements through the owning XmlDocument.
 */
using System.Xml;

namespace BravaLia.Pub
{
    public class XmlUtils
    {
        /// <summary>
        /// 取子节点文本，子节点不存在时value不变
        /// </summary>
        public static bool GetChildTextNodeValue(XmlNode parent, string name, ref string value)
        {
            // name is an XPath relative to parent, so a plain name matches the first child element
            // of that name.
            XmlNode node = parent.SelectSingleNode(name);
            if (node == null) return false;
            value = node.InnerText;
            return true;
        }

        public static void SetAttributeValue(XmlDocument doc, XmlNode node, string name, string value)
        {
            XmlAttribute attr = doc.CreateAttribute(name);
            attr.Value = value;
            // SetNamedItem replaces an existing attribute of the same name rather than adding a
            // second one.
            node.Attributes.SetNamedItem(attr);
        }

        public static XmlNode AppendChildTextNode(XmlDocument doc, XmlNode parent, string name, string value)
        {
            XmlNode node = doc.CreateElement(name);
            node.AppendChild(doc.CreateTextNode(value));
            // Returns the appended element so that callers can nest further children under it.
            return parent.AppendChild(node);
        }
    }
}
