using Dalvidex.Xml;

namespace Dalvidex.DalvidexUtils
{
    public static class CXmlUtils
    {
        /// <summary>
        /// The attribute's value, or null when the node is null or lacks the attribute (as
        /// XmlNode.GetNodeAttr does for an XElement).
        /// </summary>
        public static string GetNodeAttr(XmlNode Node, string AttrName)
        {
            if (Node == null)
                return null;
            return Node.getAttrValue(AttrName);
        }
    }
}
