using System;
using System.IO;
using System.Threading.Tasks;
using Dalvidex.PlatformUtils;
using Dalvidex.Xml;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Loads an XML file given by its full path, through the platform's file storage.
    /// </summary>
    public static class XmlFileUtils
    {
        /// <summary>
        /// The parsed document, or null when the file cannot be opened or is not valid XML.
        /// UseEncoding decodes the file (UTF-8 when empty; a byte order mark wins).
        /// </summary>
        public static async Task<XmlDocument> LoadXmlFile(string Filename, string UseEncoding)
        {
            using (Stream stream = await CDalvidexFileUtils.OpenFileStreamAsync(Filename))
            {
                XmlDocument doc = new XmlDocument();
                return doc.LoadStream(stream, UseEncoding, Filename) ? doc : null;
            }
        }
    }
}
