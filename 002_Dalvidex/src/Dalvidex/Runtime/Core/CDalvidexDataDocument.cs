using System;
using System.IO;
using System.Threading.Tasks;

using Windows.Storage;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// A record seen as a document with an attachment: the file is kept in the app's files folder
    /// and the record's field holds its name, as the attachment control reads it.
    /// </summary>
    public class CDalvidexDataDocument
    {
        #region Members
        protected CDalvidexApplication m_app;
        protected CDalvidexDataObject m_objDocument;
        protected string m_strPropName;
        #endregion

        #region Constructor
        public CDalvidexDataDocument(CDalvidexApplication App, CDalvidexDataObject Document, string PropName)
        {
            m_app = App;
            m_objDocument = Document;
            m_strPropName = PropName;
        }
        #endregion

        #region Attachments
        /// <summary>
        /// Where the attachment named Name is kept; the file need not exist yet.
        /// </summary>
        public string GetObjectAttachmentPath(string Name)
        {
            return m_app.CreateAbsoluteFilesPath(Name);
        }

        /// <summary>
        /// Copies the file at SourcePath in as the attachment named Name (replacing one of that
        /// name) and points the record's field at it.
        /// </summary>
        public async Task PutObjectAttachmentFromPath(string Name, string SourcePath)
        {
            string strDest = GetObjectAttachmentPath(Name);
            StorageFile source = await StorageFile.GetFileFromPathAsync(SourcePath);
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(strDest));
            await source.CopyAsync(folder, Path.GetFileName(strDest), NameCollisionOption.ReplaceExisting);

            m_objDocument[m_strPropName] = Name;
        }
        #endregion
    }
}
