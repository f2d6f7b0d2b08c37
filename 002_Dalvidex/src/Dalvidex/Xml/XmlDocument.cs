using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Dalvidex.DalvidexUtils;
using Dalvidex.Interfaces;

namespace Dalvidex.Xml
{
    /// <summary>
    /// A parsed XML file or text: holds the root XmlNode and the last parse error.
    /// Name lookups on the document look at the root and its children; a name that starts with
    /// "//" looks at the root and all its descendants.
    /// </summary>
    public class XmlDocument
    {
        #region Fields

        private XmlNode m_root;
        private string m_strError;

        #endregion Fields

        #region Loading

        /// <summary>
        /// Parses the text. On failure the document is left without a root and getXMLError tells
        /// why.
        /// </summary>
        public bool LoadXml(string Xml)
        {
            try
            {
                XDocument doc = XDocument.Parse(Xml);
                m_root = new XmlNode((XmlNode)null, doc.Root);
                m_strError = null;
                return true;
            }
            catch (Exception e) when (e is XmlException || e is ArgumentException)
            {
                m_root = null;
                m_strError = e.Message;
                LoggerManager.DebugLog(GetType(), "XmlDocument::LoadXml failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// 0 when the text parses, -1 when it does not.
        /// </summary>
        public int loadXML(string Xml)
        {
            return LoadXml(Xml) ? 0 : -1;
        }

        public string getXMLError()
        {
            return m_strError ?? string.Empty;
        }

        /// <summary>
        /// Reads FileName through FileUtils, decoding it with UseEncoding (UTF-8 when empty; a byte
        /// order mark wins), and parses it. A missing file throws as FileUtils does. Encrypted
        /// definition files (Utils.ENC_EXT) are not decoded here, so they do not load.
        /// </summary>
        public async Task<bool> Load(string FileName, IDalvidexFileUtils FileUtils, string UseEncoding)
        {
            if (FileName.EndsWith(Utils.ENC_EXT, StringComparison.OrdinalIgnoreCase))
            {
                m_root = null;
                m_strError = string.Format("Encrypted file '{0}' cannot be read.", FileName);
                LoggerManager.DebugLog(GetType(), "XmlDocument::Load: {0}", m_strError);
                return false;
            }

            using (Stream stream = await FileUtils.OpenStreamAsync(FileName))
            {
                return LoadStream(stream, UseEncoding, FileName);
            }
        }

        internal bool LoadStream(Stream Source, string UseEncoding, string FileName)
        {
            if (Source == null)
            {
                m_root = null;
                m_strError = string.Format("Cannot open file '{0}'.", FileName);
                return false;
            }

            Encoding encoding = CStringUtils.IsEmptyString(UseEncoding) ? Encoding.UTF8 : Encoding.GetEncoding(UseEncoding);
            using (StreamReader reader = new StreamReader(Source, encoding, true))
            {
                return LoadXml(reader.ReadToEnd());
            }
        }

        #endregion Loading

        #region Root

        public XmlNode getRootNode()
        {
            return m_root;
        }

        public void setRootNode(XmlNode Node)
        {
            m_root = Node;
        }

        /// <summary>
        /// The document's text: its root element and everything under it; empty without a root.
        /// </summary>
        public string GetXml()
        {
            return (m_root != null) ? m_root.GetXml() : string.Empty;
        }

        #endregion Root

        #region Selection

        /// <summary>
        /// The nodes a name lookup looks at, in document order: the root and its children, or the
        /// root and every descendant when NodeName starts with "//" (which is then removed).
        /// </summary>
        private IEnumerable<XmlNode> Candidates(ref string NodeName)
        {
            if (m_root == null)
                return Enumerable.Empty<XmlNode>();

            if (NodeName.StartsWith("//", StringComparison.Ordinal))
            {
                NodeName = NodeName.Substring(2);
                return Descendants(m_root);
            }

            return new[] { m_root }.Concat(m_root.getChildren());
        }

        private static IEnumerable<XmlNode> Descendants(XmlNode Node)
        {
            yield return Node;
            foreach (XmlNode child in Node.getChildren())
                foreach (XmlNode node in Descendants(child))
                    yield return node;
        }

        private IEnumerable<XmlNode> Named(string NodeName)
        {
            return Candidates(ref NodeName).Where(x => x.getName().Equals(NodeName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public XmlNode SelectSingleNode(string NodeName)
        {
            return Named(NodeName).FirstOrDefault();
        }

        /// <summary>
        /// The first node named NodeName whose attribute AttrName equals AttrValue, ignoring case.
        /// </summary>
        public XmlNode SelectSingleNode(string NodeName, string AttrName, string AttrValue)
        {
            return Named(NodeName).FirstOrDefault(x => x.getSafeAttrValue(AttrName).Equals(AttrValue, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The nodes of List followed by the nodes named NodeName.
        /// </summary>
        public XmlNodeList SelectNodes(string NodeName, XmlNodeList List)
        {
            XmlNodeList result = List == null ? new XmlNodeList() : new XmlNodeList(List);
            foreach (XmlNode node in Named(NodeName))
                result.addNode(node);
            return result;
        }

        /// <summary>
        /// The nodes named NodeName that carry the attribute AttrName.
        /// </summary>
        public List<XmlNode> selectNodesToList(string NodeName, string AttrName)
        {
            return Named(NodeName).Where(x => x.attrExists(AttrName)).ToList();
        }

        /// <summary>
        /// Walks the root's children: see XmlNode.GetFirstChild. Null when there is no root.
        /// </summary>
        public XmlNode getFirstChild(out int NextSibling)
        {
            NextSibling = -1;
            return m_root?.GetFirstChild(out NextSibling);
        }

        public XmlNode GetNextSibling(out int NextSibling)
        {
            NextSibling = -1;
            return m_root?.GetNextSibling(out NextSibling);
        }

        #endregion Selection
    }
}
