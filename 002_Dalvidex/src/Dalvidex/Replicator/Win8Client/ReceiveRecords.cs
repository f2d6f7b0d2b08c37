/*
 * Holds the client-side pieces of file replication. ClientLicenseTools splits a 24-character
 * license into a database license prefix, a certificate code, a machine number (Mid) and a
 * database id, and rebuilds a license in the same layout for a new Mid. CDalvidexFieldList records
 * which fields belong to which table. CDalvidexFileRplItem describes one replicated file; it is
 * filled either from a queue row through Read or from a pipe-separated header through
 * ParseFileData, and GenerateSignature hashes the file at FullPath. GenerateClientLicense relies
 * on LicenseHasDbId, DbId and DbLicense, which the parsing constructor sets from an existing
 * license.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Dalvidex.DalvidexUtils;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;

namespace Dalvidex.Replicator.Win8Client
{
    /// <summary>
    /// Licensing
    /// </summary>
    public class ClientLicenseTools
    {
        /// <summary>
        /// Leaves LicenseHasDbId false, so GenerateClientLicense on this instance uses the layout
        /// without a database id; the eight-character DbLicense gives the prefix the same width a
        /// parsed one has.
        /// </summary>
        public ClientLicenseTools()
        {
            DbLicense = "00000000";
        }

        /// <summary>
        /// Throws ArgumentException when the license is not exactly 24 characters or carries an
        /// unknown certificate code; a null license throws when its Length is read.
        /// </summary>
        public ClientLicenseTools(string license)
        {
            ParseLicense(license);
        }

        public bool IsJavaServer { get; set; }

        public bool LicenseHasDbId { get; set; }

        public string DbLicense { get; set; }

        public int DbId { get; set; }

        public int Mid { get; private set; }

        /// <summary>
        /// Characters 0-7 are the database license and 8-9 a two-character certificate code written
        /// by GenerateClientLicense. The code decides how wide the Mid is, where it starts, and
        /// whether a database id sits at 22-23 in decimal or hexadecimal.
        /// </summary>
        private void ParseLicense(string license)
        {
            // parse the license aabbcc
            // aa = DB id (in fl_udata)
            // bb = certificate op.
            // cc = starting number (mid)
            // enforce license length
            if (license.Length != 24) throw new ArgumentException("license");
            DbLicense = license.Left(8);
            string opCert = license.Substring(8, 2);
            // base 10 numbers
            if (opCert.Equals("F6", StringComparison.OrdinalIgnoreCase) || opCert.Equals("F5", StringComparison.OrdinalIgnoreCase))
            {
                // F5/F6: four-digit Mid at 18-21 and a decimal database id at 22-23; only F6 marks
                // a Java server.
                Mid = CNumberUtils.SafeToInt(license.Substring(18, 4));
                DbId = CNumberUtils.SafeToInt(license.Substring(22, 2));
                LicenseHasDbId = true;
                IsJavaServer = (opCert.Equals("F6", StringComparison.OrdinalIgnoreCase));
            }
            // base 16 db id
            else if (opCert.Equals("F0", StringComparison.OrdinalIgnoreCase))
            {
                Mid = CNumberUtils.SafeToInt(license.Substring(18, 4));
                // F0: same positions, but the id is hexadecimal, as written for ids 100 to 255
                // (e.g. "C8" gives 200); int.Parse throws FormatException on non-hex characters.
                DbId = int.Parse(license.Substring(22, 2), System.Globalization.NumberStyles.HexNumber);
                LicenseHasDbId = true;
                IsJavaServer = false;
            }
            // base 10 numbers 5 digit
            else if (opCert.Equals("F1", StringComparison.OrdinalIgnoreCase))
            {
                // F1: characters 10-11 hold the Mid width, put there by GenerateClientLicense
                // through randompool[0]. The Mid always ends at position 21, so a width of 5 is
                // read from 17 (18 - 5 + 4) to 21, and the hexadecimal id stays at 22-23.
                int nDigits = CNumberUtils.SafeToInt(license.Substring(10, 2));
                if (nDigits > 10) throw new ArgumentException("license");
                Mid = CNumberUtils.SafeToInt(license.Substring(18 - nDigits + 4, nDigits));
                DbId = int.Parse(license.Substring(22, 2), System.Globalization.NumberStyles.HexNumber);
                LicenseHasDbId = true;
                IsJavaServer = false;
            }
            // base 10 numbers 5 digit (no dbid)
            else if (opCert.Equals("F2", StringComparison.OrdinalIgnoreCase))
            {
                // F2: same variable-width Mid as F1; the id characters are ignored and DbId
                // becomes 0, matching the "00" written for ids of 256 and above.
                int nDigits = CNumberUtils.SafeToInt(license.Substring(10, 2));
                if (nDigits > 10) throw new ArgumentException("license");
                Mid = CNumberUtils.SafeToInt(license.Substring(18 - nDigits + 4, nDigits));
                DbId = 0;
                LicenseHasDbId = true;
                IsJavaServer = false;
            }
            // base 10 numbers 5 digit
            else if (opCert.Equals("FA", StringComparison.OrdinalIgnoreCase))
            {
                // FA: variable-width Mid ending at 21 with a decimal id, e.g. Mid 12345 read from
                // position 17.
                int nDigits = CNumberUtils.SafeToInt(license.Substring(10, 2));
                if (nDigits > 10) throw new ArgumentException("license");
                Mid = CNumberUtils.SafeToInt(license.Substring(18 - nDigits + 4, nDigits));
                DbId = CNumberUtils.SafeToInt(license.Substring(22, 2));
                LicenseHasDbId = true;
                IsJavaServer = false;
            }
            // base 10 numbers - 6 digits mid - no dbid 
            else if (opCert.Equals("FB", StringComparison.OrdinalIgnoreCase))
            {
                // FB: six-digit Mid filling 18-23 and no database id.
                Mid = CNumberUtils.SafeToInt(license.Substring(18, 6));
                DbId = 0;
                LicenseHasDbId = false;
                IsJavaServer = false;
            }
            // base 10 numbers 6 digit  - no dbid
            else if (opCert.Equals("FC", StringComparison.OrdinalIgnoreCase))
            {
                // FC: a Mid wider than six digits ending at position 23, so a width of 7 is read
                // from 17 (18 - 7 + 6).
                int nDigits = CNumberUtils.SafeToInt(license.Substring(10, 2));
                if (nDigits > 12) throw new ArgumentException("license");
                Mid = CNumberUtils.SafeToInt(license.Substring(18 - nDigits + 6, nDigits));
                DbId = 0;
                LicenseHasDbId = false;
                IsJavaServer = false;
            }
            else throw new ArgumentException("license");
        }

        /// <summary>
        /// Builds a 24-character license for mid from DbLicense, DbId and LicenseHasDbId, using the
        /// first four bytes of randompool as hex filler. When mid needs more than the default four
        /// (or six) digits, randompool[0] in the caller's array is overwritten with the digit count
        /// so ParseLicense can find the width, and the filler is shortened by the extra digits.
        /// </summary>
        public string GenerateClientLicense(int mid, byte[] randompool)
        {
            byte Certificate = 245; // F5 - base 10
            int preselectedDigits = 4;
            string strmid;
            if (LicenseHasDbId)
            {
                // D04 pads to at least four digits, e.g. 42 becomes "0042"; mid 12345 stays five
                // digits and switches the code to FA.
                strmid = string.Format("{0:D04}", mid);
                if (mid > 9999)
                {
                    Certificate = 250; // FA 5 digits mid
                    randompool[0] = (byte) strmid.Length;
                }
            }
            else
            {
                // Without a database id the Mid takes six digits, using the two characters the id
                // would occupy.
                preselectedDigits = 6;
                Certificate = 251; //FB, 6 digits mid
                strmid = string.Format("{0:D06}", mid);
                if (strmid.Length > preselectedDigits)
                {
                    Certificate = 252; //FC, 6 digits mid
                    randompool[0] = (byte) strmid.Length;
                }
            }
            // Eight hex characters; when the digit count was stored in the first byte above, it
            // lands at characters 10-11 where ParseLicense reads it.
            string strRandom = string.Format("{0:X02}{1:X02}{2:X02}{3:X02}", randompool[0], randompool[1], randompool[2], randompool[3]);
            // Keeps the total at 24: for mid 12345 the filler drops to 8 - 5 + 4 = 7 characters,
            // so the Mid runs from 17 to 21.
            if (strmid.Length > preselectedDigits) strRandom = strRandom.Left(strRandom.Length - strmid.Length + preselectedDigits);
            string newLicense;
            if (LicenseHasDbId)
            {
                string strDb;
                // Ids under 100 fit two decimal digits; 100 to 255 switch to hexadecimal under F0
                // (F1 when the Mid has five digits); larger ids are written as "00" under F0 or F2
                // and parse back as 0.
                if (DbId < 100) strDb = string.Format("{0:D02}", DbId);
                else if (DbId >= 100 && DbId < 256)
                {
                    Certificate = (byte) (Certificate == 250 ? 241 : 240); //(5 digits mid = Fx) else (deb id = Fx)
                    strDb = string.Format("{0:X02}", DbId);
                }
                else
                {
                    Certificate = (byte) (Certificate == 250 ? 242 : 240); //(5 digits mid = Fx) else (deb id = Fx)
                    strDb = "00";
                }
                // Layout is prefix, code as two hex digits, filler, Mid, id; e.g. an
                // eight-character prefix, "F5", eight filler characters, "0042" and "07" make 24.
                newLicense = string.Format("{0}{1:X02}{2}{3}{4}", DbLicense, Certificate, strRandom, strmid, strDb);
            }
            else newLicense = string.Format("{0}{1:X02}{2}{3}", DbLicense, Certificate, strRandom, strmid);
            // Rejects any result longer than the 24 characters ParseLicense requires, e.g. when
            // DbLicense was set to more than eight characters.
            if (newLicense.Length > 24) throw new InvalidOperationException();
            return newLicense;
        }

    }

    /// <summary>
    /// dalvidex field list
    /// </summary>
    public class CDalvidexFieldList
    {
        /// <summary>
        /// List of tables
        /// </summary>
        Dictionary<string, List<string>> m_lstTableList;

        public CDalvidexFieldList()
        {
            m_lstTableList = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Table names are compared lower-cased, so "Orders" and "ORDERS" share one list, while
        /// field names stay case-sensitive; a field already listed for the table is not added
        /// twice. Returns true in every case.
        /// </summary>
        public bool AddField(string Table, string Field)
        {
            List<string> fieldsTable;
            string tableToLower = Table.ToLower();
            if (!m_lstTableList.ContainsKey(tableToLower))
            {
                fieldsTable = new List<string>();
                m_lstTableList[tableToLower] = fieldsTable;
            }
            else fieldsTable = m_lstTableList[tableToLower];
            if (!fieldsTable.Contains(Field)) fieldsTable.Add(Field);
            return true;
        }

        public void ClearList()
        {
            m_lstTableList.Clear();
        }

        /// <summary>
        /// Returns true if the table and field exists
        /// </summary>
        /// <param name="Table">Table</param>
        /// <param name="Field">Field</param>
        /// <returns></returns>
        public bool FieldExists(string Table, string Field)
        {
            List<string> fieldsTable;
            // An unknown table gives false; the field match is case-sensitive, unlike the table
            // lookup.
            string tableToLower = Table.ToLower();
            if (!m_lstTableList.ContainsKey(tableToLower)) return false;
            fieldsTable = m_lstTableList[tableToLower];
            return fieldsTable.Contains(Field);
        }

        /// <summary>
        /// Counts tables, not fields.
        /// </summary>
        public int GetCount()
        {
            return m_lstTableList.Count;
        }

        /// <summary>
        /// Returns true if the table exists
        /// </summary>
        /// <param name="Table">Table name</param>
        /// <returns></returns>
        public bool TableExists(string Table)
        {
            string tableToLower = Table.ToLower();
            return m_lstTableList.ContainsKey(tableToLower);
        }
    }

    /// <summary>
    /// Describes one replicated file: name and path, block layout (size, count, current, expected
    /// and acknowledged block), compression sizes, status and hash. ParseFileData validates a
    /// header before changing any member, Read loads a queued row, and GenerateSignature hashes the
    /// local file.
    /// </summary>
    public class CDalvidexFileRplItem
    {
        /// <summary>
        /// Used by Read when the stored block size is zero or negative.
        /// </summary>
        public static int DEFAULT_BLOCKSIZE = 16384;

        /// <summary>
        /// source file name
        /// </summary>
        private string m_strFilename;
        private int m_nBlocks;
        private int m_nBlockSize;
        private string m_strTimestamp;
        private CompressionMethod m_nCompression;
        private string m_strFullPath;
        private int m_nBlock;
        private int m_nFileId;
        private byte[] m_blockData;
        private string m_strTempFilename;
        private int m_nCpxSize;
        private int m_nCpxBlocks;
        private FileStatus m_status;
        private int m_nFileSize;
        private int m_nMidf;
        private int m_nAckBlock;
        private bool m_bNextBlock;
        private int m_nMid;
        private int m_nMaxRetry;
        private string m_strFilenameFrom;
        private int m_nIdServer;
        private int m_nExpectedBlock;
        private string m_strFileHash;

        /// <summary>
        /// A rooted path is kept as FullPath, which GenerateSignature needs; a relative one leaves
        /// FullPath null and keeps only the file name. Block starts at -1 so Read will load it from
        /// the row.
        /// </summary>
        public CDalvidexFileRplItem(string Filename)
        {
            if (System.IO.Path.IsPathRooted(Filename)) m_strFullPath = Filename;
            m_strFilename = System.IO.Path.GetFileName(Filename);
            m_nCompression = CompressionMethod.FCT_NONE;
            m_status = FileStatus.FS_OK;
            m_nBlock = -1;
            m_bNextBlock = true;
        }

        /// <summary>
        /// Starts with no file name; an Id above zero set here is kept by Read, which only loads ID
        /// when FileId is zero or less.
        /// </summary>
        public CDalvidexFileRplItem(int Id)
        {
            m_strFilename = null;
            m_nFileId = Id;
            m_nCompression = CompressionMethod.FCT_NONE;
            m_status = FileStatus.FS_OK;
            m_nBlock = -1;
            m_bNextBlock = true;
        }

        public string Filename
        {
            get { return m_strFilename; }
            set { m_strFilename = value; }
        }

        public int Blocks
        {
            get { return m_nBlocks; }
            set { m_nBlocks = value; }
        }

        public int BlockSize
        {
            get { return m_nBlockSize; }
            set { m_nBlockSize = value; }
        }

        public string Timestamp
        {
            get { return m_strTimestamp; }
            set { m_strTimestamp = value; }
        }

        public CompressionMethod Compression
        {
            get
            {
                return m_nCompression;
            }
            set
            {
                try
                {
                    m_nCompression = value;
                }
                catch
                {
                    m_nCompression = CompressionMethod.FCT_NONE;
                }
            }
        }

        public string FullPath
        {
            get { return m_strFullPath; }
            set { m_strFullPath = value; }
        }

        public int Block
        {
            get { return m_nBlock; }
            set { m_nBlock = value; }
        }

        public int FileId
        {
            get { return m_nFileId; }
            set { m_nFileId = value; }
        }

        public byte[] BlockData
        {
            get { return m_blockData; }
            set { m_blockData = value; }
        }

        public string TempFilename
        {
            get { return m_strTempFilename; }
            set { m_strTempFilename = value; }
        }

        public int CompressedSize
        {
            get { return m_nCpxSize; }
            set { m_nCpxSize = value; }
        }

        public int CompressedBlocks
        {
            get { return m_nCpxBlocks; }
            set { m_nCpxBlocks = value; }
        }

        public FileStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public int FileSize
        {
            get { return m_nFileSize; }
            set { m_nFileSize = value; }
        }

        public int Midf
        {
            get { return m_nMidf; }
            set { m_nMidf = value; }
        }

        public int AckBlock
        {
            get { return m_nAckBlock; }
            set { m_nAckBlock = value; }
        }

        public bool NextBlock
        {
            get { return m_bNextBlock; }
            set { m_bNextBlock = value; }
        }

        public int Mid
        {
            get { return m_nMid; }
            set { m_nMid = value; }
        }

        public int MaxRetry
        {
            get { return m_nMaxRetry; }
            set { m_nMaxRetry = value; }
        }

        public string FilenameFrom
        {
            get { return m_strFilenameFrom; }
            set { m_strFilenameFrom = value; }
        }

        public int IdServer
        {
            get { return m_nIdServer; }
            set { m_nIdServer = value; }
        }

        public int ExpectedBlock
        {
            get { return m_nExpectedBlock; }
            set { m_nExpectedBlock = value; }
        }

        public string Hash
        {
            get { return m_strFileHash; }
            set { m_strFileHash = value; }
        }

        /// <summary>
        /// Generate md5 of file
        /// </summary>
        /// <returns></returns>
        public async Task<string> GenerateSignature()
        {
            Stream fs = null;
            try
            {
                if (CStringUtils.IsEmptyString(m_strFullPath)) throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_FILERPL_ERROR, "Error calculating file hash for '" + m_strFilename + "'", "Error in GenerateSignature()");
                // Forward slashes become backslashes before the path is split into folder and file
                // name for the storage API.
                string filename = m_strFullPath.Replace("/", "\\");
                StorageFolder folder;
                try
                {
                    // Failing to open the folder is rethrown as RPLR_FILERPL_ERROR carrying the
                    // system message.
                    folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(filename));
                }
                catch (Exception ex)
                {
                    throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_FILERPL_ERROR, ex.Message, "Error calculating file hash for '" + m_strFilename + "'");
                }
                try
                {
                    fs = await folder.OpenStreamForReadAsync(Path.GetFileName(filename));
                }
                catch (FileNotFoundException)
                {
                    // A missing file returns the marker "##NF##" instead of a hash, so callers
                    // must check for it before comparing hashes.
                    return "##NF##";
                }
                catch (Exception ex)
                {
                    throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_FILERPL_ERROR, ex.Message, "Error calculating file hash for '" + m_strFilename + "'");
                }
                var hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
                var crypt = hashProvider.CreateHash();
                // Reads 4 KB at a time; each chunk is copied into an array of exactly bytesRead
                // bytes because CreateFromByteArray wraps the whole array, and a short final read
                // would otherwise feed stale bytes into the hash.
                byte[] buff = new byte[4096];
                int bytesRead = 0;
                do
                {
                    bytesRead = await fs.ReadAsync(buff, 0, buff.Length);
                    if ((bytesRead) > 0)
                    {
                        byte[] buff2 = new byte[bytesRead];
                        Array.Copy(buff, buff2, bytesRead);
                        crypt.Append(CryptographicBuffer.CreateFromByteArray(buff2));
                    }
                } while (bytesRead > 0);

                fs.Dispose();

                var valRet = crypt.GetValueAndReset();
                byte[] data = null;
                CryptographicBuffer.CopyToByteArray(valRet, out data);
                // The 16-byte MD5 digest encodes to 24 Base64 characters.
                string ret = Convert.ToBase64String(data);
                return ret;
            }
            catch (Exception ex)
            {
                // Closes the stream on any failure after it was opened.
                if (fs != null) fs.Dispose();
                throw ex;
            }
        }

        /// <summary>
        /// Reads the record
        /// </summary>
        /// <returns></returns>
        public bool Read(WeldaNex.DbDataReader Source)
        {
            try
            {
                // Keeps a FileId given to the constructor; only an unset (zero or negative) id is
                // read from the row.
                if (m_nFileId <= 0) m_nFileId = Source.GetInt32(Source.GetOrdinal("ID"));
                string strPath = Source.GetString("FILENAME");
                m_strFilename = System.IO.Path.GetFileName(strPath);
                // Only a rooted FILENAME sets FullPath; otherwise FullPath keeps its earlier
                // value.
                if (System.IO.Path.IsPathRooted(strPath)) m_strFullPath = strPath;
                m_nMid = Source.GetInt32(Source.GetOrdinal("MID"));
                m_status = (FileStatus) Source.GetInt32(Source.GetOrdinal("STATUS"));
                // BLOCK is loaded only while Block still holds the -1 set by the constructors, so
                // a position already set survives a reload.
                if (m_nBlock == -1) m_nBlock = Source.GetInt32(Source.GetOrdinal("BLOCK"));
                m_strTempFilename = Source.GetString("TMPFILE");
                m_strTimestamp = Source.GetString("TIMESTAMP");
                m_nBlocks = Source.GetInt32(Source.GetOrdinal("BLOCKS"));
                // A zero or negative stored size falls back to DEFAULT_BLOCKSIZE (16384).
                if ((m_nBlockSize = Source.GetInt32(Source.GetOrdinal("BLOCKSIZE"))) <= 0) m_nBlockSize = DEFAULT_BLOCKSIZE;
                m_nMaxRetry = Source.GetInt32(Source.GetOrdinal("MAXRETRY"));
                m_nCompression = (CompressionMethod) Source.GetInt32(Source.GetOrdinal("COMPRESS"));
                m_nMidf = Source.GetInt32(Source.GetOrdinal("MIDF"));
                m_strFilenameFrom = Source.GetString("FILENAMEF");
                m_nIdServer = Source.GetInt32(Source.GetOrdinal("IDSERVER"));
                m_strFileHash = Source.GetString("HASH");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while reading columns is rethrown as RPLR_DATA_ERROR.
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_DATA_ERROR, ex.Message, "Error reading file item from queue.");
            }
        }

        /// <summary>
        /// Parses the file info
        /// </summary>
        /// <param name="FileData">Data</param>
        /// <returns></returns>
        public bool ParseFileData(string FileData)
        {
            // Fields are read in this order: file size, block size, block count, Mid, file name,
            // compression, compressed size, compressed blocks. Fields after the first are skipped
            // when absent, but a present field must pass its check; members are assigned only
            // after every check passes, so a rejected header leaves the item unchanged.
            try
            {
                // min data required
                // field 1 ! filesize >0
                // field 2 ! blocksize >0
                // field 3 ! blocks >0 (filesize/blocksize | m + 1)
                // field 4 ! Source file
                // field 5 timestamp
                // field 6 ! Source Mid
                // field 7 compress mode
                // field 8 compressed size >= 0
                // field 9 compressed blocks >= 0 (compsize/blocksize | m + 1)
                int nField = 0;
                if (CStringUtils.IsEmptyString(FileData)) return false;
                if (!FileData.Contains("|")) return false;
                string[] fieldFileData = FileData.Split('|');
                if (fieldFileData == null) return false;
                
                int nFilesize = 0;
                int nBlocksize = 0;
                int nBlocks = 0;
                int nMidf = 0;
                int reqBlocks;

                // A zero file size rejects the header.
                if ((nFilesize = CNumberUtils.SafeToInt(fieldFileData[nField])) == 0) return false;
                if (fieldFileData.Length > ++nField)
                {
                    if ((nBlocksize = CNumberUtils.SafeToInt(fieldFileData[nField])) <= 0) return false;
                }
                if (fieldFileData.Length > ++nField)
                {
                    if ((nBlocks = CNumberUtils.SafeToInt(fieldFileData[nField])) <= 0) return false;
                    // The block count must equal size divided by block size, rounded up: 1000
                    // bytes in 400-byte blocks gives 2 remainder 200, so 3.
                    reqBlocks = (nFilesize / nBlocksize);
                    if (nFilesize % nBlocksize > 0) reqBlocks++;
                    if (reqBlocks != nBlocks) return false;
                }
                if (fieldFileData.Length > ++nField)
                {
                    // A present Mid must be non-zero.
                    if ((nMidf = CNumberUtils.SafeToInt(fieldFileData[nField])) == 0) return false;
                }
                string strFilename = null;
                if (fieldFileData.Length > ++nField)
                {
                    strFilename = fieldFileData[nField];
                    if (CStringUtils.IsEmptyString(strFilename)) return false;
                }
                CompressionMethod compMethod = CompressionMethod.FCT_NONE;
                if (fieldFileData.Length > ++nField)
                {
                    // Any code other than none or zip rejects the header.
                    compMethod = (CompressionMethod)CNumberUtils.SafeToInt(fieldFileData[nField]);
                    // only no compression and zip are supported in this client
                    if (compMethod != CompressionMethod.FCT_NONE && compMethod != CompressionMethod.FCT_ZIP) return false;
                }
                int nCompSize = 0;
                if (fieldFileData.Length > ++nField)
                {
                    // Convert.ToInt32 throws on non-numeric text, which the catch below turns into
                    // false; a zero size is allowed only without compression.
                    if((nCompSize = Convert.ToInt32(fieldFileData[nField])) == 0)
                    {
                        // trigger only if compression is different from none..
                        if (compMethod != CompressionMethod.FCT_NONE) return false;
                    }
                }
                int nCompBlocks = 0;
                if (fieldFileData.Length > ++nField)
                {
                    if ((nCompBlocks = Convert.ToInt32(fieldFileData[nField])) == 0)
                    {
                        // trigger only if compression is different from none..
                        if (compMethod != CompressionMethod.FCT_NONE) return false;
                    }
                }
                // validate block size and total size
                if (compMethod != CompressionMethod.FCT_NONE)
                {
                    // With compression the compressed block count must match as well, e.g. 500
                    // compressed bytes in 400-byte blocks need 2 blocks.
                    reqBlocks = (nCompSize / nBlocksize);
                    if (nCompSize % nBlocksize > 0) reqBlocks++;
                    if (reqBlocks != nCompBlocks) return false;
                }
                // if no validations triggered, assign values
                m_nCompression = compMethod;
                m_nCpxBlocks = nCompBlocks;
                m_nCpxSize = nCompSize;
                m_nBlocks = nBlocks;
                m_nBlockSize = nBlocksize;
                m_nFileSize = nFilesize;
                m_nMidf = nMidf;
                m_strFilename = strFilename;
                return true;
            }
            catch
            {
                // Any exception marks the header invalid instead of propagating.
                return false;
            }
        }
    }
}
