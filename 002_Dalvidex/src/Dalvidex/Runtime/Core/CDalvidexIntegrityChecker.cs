/*
 * Verifies a signed XML manifest that lists application files with base64 hashes, then checks
 * files on disk against those hashes. The constructor verifies the manifest's RSA signature and
 * throws a SecurityException if it fails, so any constructed instance has a verified list.
 * Verification opens the public key from a certificate or falls back to a raw key, hashes the
 * listed hashes in document order, and checks the signature over that digest, filling the file map
 * on the way. CheckFileIntegrity then hashes each requested file with SHA1 and caches the verdict
 * per file in the same map.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Windows.Storage;

using Dalvidex.DalvidexUtils;
using Dalvidex.Xml;

namespace Dalvidex.Runtime.Core
{
    public class CDalvidexIntegrityChecker
    {
        private XmlDocument                         m_doc;
        private bool                                m_bSignatureChecked;
        /// <summary>
        /// Keyed by file name as written in the manifest, relative to the application folder; a
        /// duplicate name keeps the last entry, though both hashes count toward the signature.
        /// </summary>
        private Dictionary<string, DalvidexFileInfo>    m_files;

        public CDalvidexIntegrityChecker(XmlDocument Source)
        {
            m_doc       = Source;
            m_files     = new Dictionary<string, DalvidexFileInfo>();

            //check if the signature is valid
            if (!CheckDocumentSignature()) throw new System.Security.SecurityException("Error checking file signature.");

            //signature is valid
            m_bSignatureChecked = true;
        }

        public bool SignatureChecked
        {
            get { return m_bSignatureChecked; }
        }

        //--------------------------------------------------
        private bool CheckDocumentSignature()
        {
            try
            {
                return CheckDocumentSignatureWinrt();
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexIntegrityChecker::CheckDocumentSignature failed. {0}", ex.Message);
                return false;
            }
        }

        private bool CheckDocumentSignatureWinrt()
        {
            CryptographicKey                ckeyKey             = null;
            AsymmetricKeyAlgorithmProvider  aka;
            string                          strEncryptAlgorithm;

            XmlNode                         xSignatureNode      = m_doc.getRootNode().selectSingleNode("signature");
            // Only "SHA1" or "SHA256", in any letter case, are accepted; any other value fails the
            // check. The chosen hash name is also used to open the key from the certificate.
            string                          strAlgorithm        = xSignatureNode.getAttrValue("algorithm");

            //set depending on the algorithm
            if (strAlgorithm.Equals("SHA1", StringComparison.OrdinalIgnoreCase))
            {
                aka                 = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaSignPkcs1Sha1);
                strEncryptAlgorithm = HashAlgorithmNames.Sha1;
            }
            else if (strAlgorithm.Equals("SHA256", StringComparison.OrdinalIgnoreCase))
            {
                aka                 = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaSignPkcs1Sha256);
                strEncryptAlgorithm = HashAlgorithmNames.Sha256;
            }
            else
            {
                return false;
            }

            //get the certinfo node
            Certificate certificate             = null;
            XmlNode     xCertInfoNode           = m_doc.getRootNode().SelectSingleNode("certinfo");
            // A certificate that cannot be decoded or yields no key is logged and falls through to
            // the keyinfo path below.
            if (xCertInfoNode!=null)
            {
                try
                {
                    string      strCertificate  = xCertInfoNode.InnerText;
                    byte[]      bCertificate    = Convert.FromBase64String(strCertificate);
                    IBuffer     bufCertificate  = CryptographicBuffer.CreateFromByteArray(bCertificate);
                    certificate                 = new Certificate(bufCertificate);
                    ckeyKey                     = PersistedKeyProvider.OpenPublicKeyFromCertificate(certificate, strEncryptAlgorithm, CryptographicPadding.RsaPkcs1V15);
                }
                catch(Exception ex)
                {
                    LoggerManager.DebugLog(this.GetType(), "Could not read certificate data from signature file. {0}", ex.Message);
                    ckeyKey = null;
                }
            }

            //try old method for certificate
            if (ckeyKey==null)
            {
                XmlNode     xKeyInfoNode        = m_doc.getRootNode().SelectSingleNode("keyinfo");
                // With neither a usable certificate nor a keyinfo node there is no key to verify
                // with.
                if (xKeyInfoNode==null) return false;

                string      strKey              = xKeyInfoNode.InnerText;
                byte[]      bKey                = Convert.FromBase64String(strKey);
                IBuffer     bufKey              = CryptographicBuffer.CreateFromByteArray(bKey);
                ckeyKey             = aka.ImportPublicKey(bufKey, CryptographicPublicKeyBlobType.Pkcs1RsaPublicKey);
            }

            //use sha1 for checking the file
            HashAlgorithmProvider   hash        = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1);
            // The signed data is the SHA1 digest of the decoded file hashes concatenated in node
            // order, so reordering, adding or changing any entry changes the digest.
            CryptographicHash       cryptHash   = hash.CreateHash();

            XmlNode     xFileListNode       = m_doc.getRootNode().selectSingleNode("filelist");
            XmlNodeList xFileNodes          = xFileListNode.SelectNodes("file", new XmlNodeList());
            for (int k=0; k<xFileNodes.Count; k++)
            {
                XmlNode xFileNode       = xFileNodes[k];
                string  strFileName     = xFileNode.getAttrValue("name");
                string  strFileHash     = xFileNode.getAttrValue("hash-value");

                //append for the final calculation
                byte[]  bFileHash       = Convert.FromBase64String(strFileHash);
                cryptHash.Append(CryptographicBuffer.CreateFromByteArray(bFileHash));

                //add it to the list
                DalvidexFileInfo    fileinfo    = new DalvidexFileInfo(){FileName = strFileName, FileHash = strFileHash};
                m_files[strFileName]        = fileinfo;
            }

            //calculate the final hash value
            IBuffer bufValue        = cryptHash.GetValueAndReset();

            //check the signature
            byte[]  bValue          = null;
            CryptographicBuffer.CopyToByteArray(bufValue, out bValue);

            string  strSignValue    = xSignatureNode.InnerText;
            byte[]  bSignValue      = Convert.FromBase64String(strSignValue);
            IBuffer bufSignValue    = CryptographicBuffer.CreateFromByteArray(bSignValue);
            // The signature provider chosen from the algorithm attribute hashes this digest again
            // as part of verification.
            return (CryptographicEngine.VerifySignature(ckeyKey, bufValue, bufSignValue));
        }

        /// <summary>
        /// Compares each file the list names, under the app's folder, with its hash.
        /// </summary>
        public async Task<bool>     CheckIntegryti(CDalvidexApplication App)
        {
            // Iterates over a copy of the keys, so the updates CheckFileIntegrity makes to m_files
            // cannot disturb the loop; stops at the first failing file.
            foreach (string strFileName in new List<string>(m_files.Keys))
            {
                if (!await CheckFileIntegrity(strFileName, App.AppPath)) return false;
            }
            return true;
        }

        public async Task<bool>     CheckFileIntegrity(string FileName, string BasePath)
        {
            //remove the base path from FileName
            string strBasePath      = BasePath;
            // Example: BasePath "C:\App" becomes "C:\App\", and FileName "C:\App\bin\x.dll" is
            // reduced to the key "bin\x.dll"; a name that is already relative passes through
            // unchanged. Names not in the manifest fail.
            if (!strBasePath.EndsWith("\\", StringComparison.OrdinalIgnoreCase)) strBasePath += "\\";

            string strCheckedPath   = FileName.Replace(strBasePath, string.Empty);
            if (!m_files.ContainsKey(strCheckedPath)) return false;

            try
            {
                DalvidexFileInfo fileinfo   = m_files[strCheckedPath];
                // A file already hashed returns its cached verdict without being read again.
                if (fileinfo.IsChecked) return fileinfo.IsValid;

                //calculate the hash for the file
                strCheckedPath          = strBasePath + strCheckedPath;

                string  strFileHash     = await GenerateFileHash(strCheckedPath);

                // Compares base64 strings ordinally, which matches only when the manifest stores
                // the same base64 form of the SHA1 digest that GenerateFileHash returns.
                fileinfo.IsValid        = (strFileHash.Equals(fileinfo.FileHash, StringComparison.Ordinal));
                fileinfo.IsChecked      = true;
                // Writes the entry back under the relative key recovered from the rebuilt path, so
                // the cached flags persist even if DalvidexFileInfo is a value type.
                m_files[strCheckedPath.Substring(strBasePath.Length)] = fileinfo;

                return fileinfo.IsValid;
            }
            catch(Exception ex)
            {
                // Missing or unreadable files are logged and reported as failing; they stay
                // unchecked, so a later call tries again.
                LoggerManager.DebugLog(this.GetType(), "DalvidexIntegrityChecker::CheckFileIntegrity failed: {0}", ex.Message);
                return false;
            }
        }

        private async Task<string>  GenerateFileHash(string FileName)
        {
            try
            {
                return await GenerateFileHashWinrt(FileName);
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexIntegrityChecker::GenerateFileHash failed. {0}", ex.Message);
                // Rethrows after logging so the caller's catch decides the result.
                throw;
            }
        }

        private async Task<string>  GenerateFileHashWinrt(string FileName)
        {
            Stream      strm            = null;

            try
            {
                StorageFile         file    = await StorageFile.GetFileFromPathAsync(FileName);

                HashAlgorithmProvider   hash    = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1);
                CryptographicHash       chash   = hash.CreateHash();

                strm = await file.OpenStreamForReadAsync();

                int     nBytes  = 0;
                // Reads in 16 KB chunks; a short read is copied into an exact-size array so the
                // hash never includes stale bytes left from an earlier read.
                byte[]  arr     = new byte[16384];

                do
                {
                    nBytes  = await strm.ReadAsync(arr, 0, arr.Length);
                    if (nBytes<=0) break;

                    byte[]  arRead  = arr;
                    if (nBytes<arr.Length)
                    {
                        arRead  = new byte[nBytes];
                        Array.Copy(arr, arRead, nBytes);
                    }

                    //create the buffer with the data we just read
                    chash.Append(CryptographicBuffer.CreateFromByteArray(arRead));

                    arRead  = null;

                } while (nBytes>0);

                //done... take the hash value
                IBuffer bufChash    = chash.GetValueAndReset();
                CryptographicBuffer.CopyToByteArray(bufChash, out arr);
                // Returns the digest as base64, the form compared with the manifest's hash-value
                // attribute.
                return Convert.ToBase64String(arr);
            }
            finally
            {
                // Closes the stream on every path, including a failed read.
                if (strm!=null) strm.Dispose();
            }
        }
    }
}
