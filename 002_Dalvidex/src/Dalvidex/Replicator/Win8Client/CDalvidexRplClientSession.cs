using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.Cryptography.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Replicator.Win8Client
{
    /// <summary>
    /// Connection data and keys of one replication session. The frame bodies are AES encrypted
    /// with the key kept in the slot each command names: the logon key (derived from the logon
    /// salt carried in the frame's GUID and the licence), the client key sent at logon (session),
    /// the key the server returns (server) and the pre-shared key. The database certificate keys
    /// are RSA-OAEP, through the platform's key objects. JavaCrypt selects ECB with PKCS#7 padding,
    /// the Java default for "AES"; otherwise CBC with an IV taken from the key material.
    /// </summary>
    public class CDalvidexRplClientSession
    {
        #region Member Variables
        protected CDalvidexReplicationDatabase m_db;
        protected string m_strHost;
        protected int m_nPort;
        protected bool m_bUseTls;
        protected bool m_bJavaCrypt;
        protected RplConnectionModes m_connectionMode;
        protected string m_strAgent;
        protected string m_strRemoteAgent;
        protected Guid m_session;
        protected SecureRandom m_random;
        protected Certificate m_clientCertificate;
        protected CryptographicKey m_clientKeyPair;
        // One slot per RplSessionCryptKey value: the AES key, then the IV
        protected byte[][] m_keys;
        protected byte[][] m_ivs;
        protected object m_locker;
        #endregion

        #region Constructors
        public CDalvidexRplClientSession(CDalvidexReplicationDatabase Database, string Host, int Port)
        {
            m_db = Database;
            m_strHost = Host;
            m_nPort = Port;
            m_locker = new object();
            Initialize();
        }

        public CDalvidexRplClientSession(CDalvidexReplicationDatabase Database, string Host, bool JavaCrypt)
            : this(Database, Host, 0)
        {
            m_bJavaCrypt = JavaCrypt;
        }
        #endregion

        #region Public Properties
        public string Host
        {
            get { return m_strHost; }
            set { m_strHost = value; }
        }

        /// <summary>
        /// Without a port set, the direct port: 7759 with TLS, 7757 without.
        /// </summary>
        public int Port
        {
            get { return m_nPort > 0 ? m_nPort : (m_bUseTls ? 7759 : 7757); }
            set { m_nPort = value; }
        }

        public bool UseTls
        {
            get { return m_bUseTls; }
            set { m_bUseTls = value; }
        }

        public SecureRandom RandomGenerator
        {
            get { return m_random; }
        }

        public RplConnectionModes ConnectionMode
        {
            get { return m_connectionMode; }
            set { m_connectionMode = value; }
        }

        public string Agent
        {
            get { return m_strAgent; }
            set { m_strAgent = value; }
        }

        public string RemoteAgent
        {
            get { return m_strRemoteAgent; }
            set { m_strRemoteAgent = value; }
        }

        /// <summary>
        /// The database's machine id; 0 without a database, so a command keeps its own.
        /// </summary>
        public int Mid
        {
            get { return m_db == null ? 0 : m_db.Mid; }
        }

        public Guid Session
        {
            get { return m_session; }
            set { m_session = value; }
        }

        public bool JavaCrypt
        {
            get { return m_bJavaCrypt; }
        }

        /// <summary>
        /// True while the session has its logon key, which Initialize sets: the bodies are AES
        /// encrypted, with the client and server keys once the logon has set them.
        /// </summary>
        public bool Encrypted
        {
            get { return m_keys[(int)RplSessionCryptKey.KEY_LOGON] != null; }
        }

        public bool HasSharedKey
        {
            get { return m_keys[(int)RplSessionCryptKey.KEY_SHARED] != null; }
        }

        public Certificate ClientCertificate
        {
            get { return m_clientCertificate; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clears every key and the session id, and sets the logon key for an empty logon GUID.
        /// </summary>
        public void Initialize()
        {
            lock(m_locker)
            {
                m_random = new SecureRandom();
                m_keys = new byte[8][];
                m_ivs = new byte[8][];
                m_session = Guid.Empty;
                SetLogonSalt(Guid.Empty.ToByteArray());
            }
        }

        /// <summary>
        /// Returns a new random GUID to carry in the frame header; the logon key is derived from it,
        /// so the peer can derive the same key from the header.
        /// </summary>
        public Guid GenerateEncodedGuid()
        {
            byte[] salt = new byte[16];
            m_random.NextBytes(salt);
            SetLogonSalt(salt);
            return new Guid(salt);
        }

        public bool SetClientKey(byte[] KeyData)
        {
            return SetKey(RplSessionCryptKey.KEY_SESSION, KeyData);
        }

        public bool SetServerKey(byte[] KeyData)
        {
            return SetKey(RplSessionCryptKey.KEY_SERVER, KeyData);
        }

        /// <summary>
        /// Loads the pre-shared key. A non-empty Hash must be the Base64 SHA-256 of the key text,
        /// else the key is refused.
        /// </summary>
        public bool LoadSharedKey(string Key, string Hash)
        {
            if(CStringUtils.IsEmptyString(Key))
                return false;
            byte[] keyData = Encoding.UTF8.GetBytes(Key);
            if(!CStringUtils.IsEmptyString(Hash))
            {
                using(SHA256 sha = SHA256.Create())
                {
                    if(!string.Equals(Convert.ToBase64String(sha.ComputeHash(keyData)), Hash.Trim(), StringComparison.Ordinal))
                        return false;
                }
            }
            return SetKey(RplSessionCryptKey.KEY_SHARED, keyData);
        }

        /// <summary>
        /// Opens the certificate's RSA key pair, which decrypts what the server encrypts for it.
        /// </summary>
        public bool LoadClientCertificate(Certificate ClientCertificate)
        {
            try
            {
                Task<CryptographicKey> open = PersistedKeyProvider.OpenKeyPairFromCertificateAsync(ClientCertificate, HashAlgorithmNames.Sha1, CryptographicPadding.RsaOaep).AsTask();
                m_clientKeyPair = open.Result;
                m_clientCertificate = ClientCertificate;
                return m_clientKeyPair != null;
            }
            catch(Exception e)
            {
                LoggerManager.DebugLog(GetType(), "Error loading the client certificate. {0}", e.Message);
                m_clientCertificate = null;
                m_clientKeyPair = null;
                return false;
            }
        }

        public byte[] EncryptData(byte[] Data, RplSessionCryptKey Key)
        {
            if(Key == RplSessionCryptKey.KEY_DBCERT)
                return CryptographicEngine.Encrypt(DbCertKey(), CryptographicBuffer.CreateFromByteArray(Data), null).ToArray();
            return Transform(Data, Key, true);
        }

        /// <summary>
        /// KEY_DBCERT answers are encrypted with the client key that went out under the database
        /// certificate; KEY_DBCERT_XCLIENT ones with the client certificate's public key.
        /// </summary>
        public byte[] DecryptData(byte[] Data, RplSessionCryptKey Key)
        {
            if(Key == RplSessionCryptKey.KEY_DBCERT_XCLIENT)
            {
                if(m_clientKeyPair == null)
                    throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_CRYPT_ERROR, "No client certificate", "No se ha cargado el certificado del cliente.");
                return CryptographicEngine.Decrypt(m_clientKeyPair, CryptographicBuffer.CreateFromByteArray(Data), null).ToArray();
            }
            if(Key == RplSessionCryptKey.KEY_DBCERT)
                Key = RplSessionCryptKey.KEY_SESSION;
            return Transform(Data, Key, false);
        }
        #endregion

        #region Private Methods
        private CryptographicKey DbCertKey()
        {
            if(m_db == null || m_db.DbCertKey == null)
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_CRYPT_ERROR, "No database certificate", "No se ha recibido el certificado de la base de datos.");
            return m_db.DbCertKey;
        }

        private void SetLogonSalt(byte[] Salt)
        {
            m_keys[(int)RplSessionCryptKey.KEY_LOGON_SALT] = Salt;
            string strLicense = m_db == null ? null : m_db.License;
            byte[] lic = Encoding.ASCII.GetBytes(strLicense ?? String.Empty);
            byte[] material = new byte[Salt.Length + lic.Length];
            Array.Copy(Salt, material, Salt.Length);
            Array.Copy(lic, 0, material, Salt.Length, lic.Length);
            SetKey(RplSessionCryptKey.KEY_LOGON, material);
        }

        /// <summary>
        /// The AES-256 key is the SHA-256 of the key material, the IV the first 16 bytes of its
        /// SHA-256 taken again.
        /// </summary>
        private bool SetKey(RplSessionCryptKey Key, byte[] KeyData)
        {
            if(KeyData == null || KeyData.Length == 0)
                return false;
            using(SHA256 sha = SHA256.Create())
            {
                byte[] key = sha.ComputeHash(KeyData);
                byte[] iv = new byte[16];
                Array.Copy(sha.ComputeHash(key), iv, 16);
                lock(m_locker)
                {
                    m_keys[(int)Key] = key;
                    m_ivs[(int)Key] = iv;
                }
            }
            return true;
        }

        private byte[] Transform(byte[] Data, RplSessionCryptKey Key, bool Encrypt)
        {
            byte[] key = m_keys[(int)Key];
            if(key == null)
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_CRYPT_ERROR, "Key not set: " + Key, "No se ha establecido la clave de cifrado.");
            try
            {
                using(Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.Mode = m_bJavaCrypt ? CipherMode.ECB : CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    if(!m_bJavaCrypt)
                        aes.IV = m_ivs[(int)Key];
                    using(ICryptoTransform t = Encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                        return t.TransformFinalBlock(Data, 0, Data.Length);
                }
            }
            catch(CryptographicException e)
            {
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_CRYPT_ERROR, e.Message, "Error de cifrado en los datos de la sesión.");
            }
        }
        #endregion
    }
}
