/*
 * Provides a database connection that sends JSON commands to a remote data server over one TCP
 * socket, and a per-source data object that creates, pools and drives those connections. The data
 * object creates or dequeues a connection. That connection packs each request with
 * CDalvidexDataServerUtils, writes it, reads the JSON reply and requires a Result of 200. Open
 * gets a server token that later Query, Fetch, Execute and Close requests carry. Close drops the
 * token and returns a pooled connection to the queue unless it is being disposed. After each
 * parsed execute, the affected count, insert id and table name go into thread-local slots that
 * RetrieveNumericKey and LastAffectedRecords read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using WeldaNex;
using Dalvidex.DataServerUtils;
using Dalvidex.SqlManage;
using Dalvidex.DalvidexUtils;
using Windows.System.Threading;
using Newtonsoft.Json.Linq;
using Windows.System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading;

namespace Dalvidex.Runtime.Core.Connectors {
    /// <summary>
    /// Holds one socket and at most one server token. Every request goes through SendData, which
    /// connects on first use and reuses the socket until Dispose.
    /// </summary>
    public class CDalvidexTcpDbConnection : WeldaNex.DalvidexConnectionBase, Dalvidex.DataServerUtils.ISecurityProvider {

        /// <summary>
        /// Seconds to wait for a reply. SendData multiplies by 1000, so the default 30 becomes
        /// 30000 ms; connections made by the pool are set to 3600.
        /// </summary>
        protected int m_nTimeout = 30;
        /// <summary>
        /// Token returned by the server's Open command. Empty means not open; when present, it is
        /// attached to requests as Connection.
        /// </summary>
        protected string m_strOpenToken;
        protected int m_nPort = 8868;
        protected string m_strUrl;
        protected string m_strDbId;
        protected string m_strOperKey;
        /// <summary>
        /// Node id from the connection string. Any value above zero sets bit 128 of the packet
        /// flags and makes ReadCommand's last argument true.
        /// </summary>
        protected uint m_nNode;
        protected bool m_bCompress;
        /// <summary>
        /// Created by the first SendData and kept for all later commands; released only in Dispose.
        /// </summary>
        protected Windows.Networking.Sockets.StreamSocket m_sck;
        /// <summary>
        /// Set at the start of Dispose, so the Close it calls marks the connection closed instead
        /// of queuing it in the pool.
        /// </summary>
        protected bool m_bDisposed;

        public override string ConnectionString {
            get {
                return base.ConnectionString;
            }
            set {
                // Every assignment re-parses the parameters and throws if Data Source is missing.
                // Timeout, port and node keep their earlier values when the new string leaves them
                // out.
                base.ConnectionString = value;
                CheckParamValues();
            }
        }
        public int Timeout {
            get {
                return m_nTimeout;
            }
            set {
                m_nTimeout = value;
            }
        }

        /// <summary>
        /// Set by the data object that created this connection. When non-null, Close enqueues the
        /// connection there for reuse.
        /// </summary>
        internal CDalvidexTcpDbConnectionData Pool { get; set; }

        private void CheckParamValues() {
            string str;
            str = GetConnectionParam("timeout");
            if(!CStringUtils.IsEmptyString(str))
                m_nTimeout = CNumberUtils.SafeToInt(str);

            // A missing host falls back to localhost, while the port stays at 8868 unless given.
            m_strUrl = GetConnectionParam("host");
            if(CStringUtils.IsEmptyString(m_strUrl))
                m_strUrl = "localhost";

            str = GetConnectionParam("port");
            if(!CStringUtils.IsEmptyString(str))
                m_nPort = CNumberUtils.SafeToInt(str);

            m_strDbId = GetConnectionParam("Data Source");
            if(CStringUtils.IsEmptyString(m_strDbId))
                throw new Exception("Missing or invalid data source.");

            m_strOperKey = GetConnectionParam("OperKey");
            str = GetConnectionParam("Node");
            if(!CStringUtils.IsEmptyString(str))
                m_nNode = (uint)CNumberUtils.SafeToInt(str);

            m_bCompress = CStringUtils.ParseBoolValue(str = GetConnectionParam("Compress"), true);
        }

        public override string Database {
            get {
                return m_strDbId;
            }
        }
        public override string DataSource {
            get {
                return m_strDbId;
            }
        }
        public override string ServerVersion {
            get {
                return "1";
            }
        }

        public override bool Open() {
            return DoOpen();
        }

        /// <summary>
        /// Assigning the string parses it first, so a missing Data Source throws here before any
        /// network traffic.
        /// </summary>
        public override bool Open(string ConnectionString) {
            this.ConnectionString = ConnectionString;
            return Open();
        }

        /// <summary>
        /// Tells callers that parsed sentences may be passed to Execute(CSqlParser).
        /// </summary>
        public override bool AcceptsParsedSentences {
            get {
                return true;
            }
        }

        /// <summary>
        /// Runs a parsed sentence with replication. Any failure, including a non-200 reply, is
        /// reported only as false.
        /// </summary>
        public override bool Execute(CSqlParser Sentence) {
            try {
                ExecuteReplicatedSentence(Sentence);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Sends Open for the database and keeps the returned token. Opening twice throws rather
        /// than replacing the first token. State becomes Open once the reply is 200, and the return
        /// value tells whether a token actually came back.
        /// </summary>
        private bool DoOpen() {
            if(!CStringUtils.IsEmptyString(m_strOpenToken))
                throw new Exception("Connection is Already Open.");
            
            JObject request = new JObject();
            request["Database"] = m_strDbId;
            request["Command"] = "Open";
            
            JObject result = SendData(request);
            if(result["Result"].Value<int>() != 200)
                throw new Exception("Open Error.");
            
            m_strOpenToken = Convert.ToString(result["Connection"]);
            m_state = ConnectionState.Open;
            return !CStringUtils.IsEmptyString(m_strOpenToken);
        }

        /// <summary>
        /// Asks the server to release the token, then always clears it. The finally block runs on
        /// every call, including the early return when nothing was open and a failing send. So a
        /// pooled connection that is not disposed goes back in the queue each time Close runs.
        /// </summary>
        public override void Close() {
            try {
                if(CStringUtils.IsEmptyString(m_strOpenToken))
                    return;
                JObject request = new JObject();
                request["Database"] = m_strDbId;
                request["Command"] = "Close";
                request["Connection"] = m_strOpenToken;
                JObject result = SendData(request);
            }
            finally {
                m_strOpenToken = null;
                if(null == Pool || m_bDisposed)
                    m_state = ConnectionState.Closed;
                else
                    Pool.PoolConnection(this);
            }
        }

        /// <summary>
        /// Single round trip used by every command: pack, connect if needed, write, flush, then
        /// block in ReadCommand for the reply. The connection passes itself to PackCommand and
        /// ReadCommand; it implements ISecurityProvider through EncryptData and DecryptData below.
        /// </summary>
        private JObject SendData(JObject Command) {
            byte flags = 0;
            // Bit 128 marks a request aimed at a node; with Node unset or 0 the flags stay 0.
            if(0 < m_nNode)
                flags |= 128;

            LoggerManager.DebugLog(GetType(), "Tcp Connection. Preparing command data...");
            Stopwatch sw = new Stopwatch();
            sw.Start();
            byte[] data = DataServerUtils.CDalvidexDataServerUtils.PackCommand(Command, flags, 0, string.Empty, m_nNode, this);
            sw.Stop();
            
            LoggerManager.DebugLog(GetType(), string.Format("Tcp Connection. Command prepared. Total time: {0}ms", sw.ElapsedMilliseconds));
            
            Stream input, output;
            // ReadCommand takes milliseconds: a Timeout of 3600 gives 3600000.
            int timeout = m_nTimeout * 1000;
            
            // Only the first call connects; later commands reuse the same socket. ConnectAsync
            // takes the port as a string service name.
            if(null == m_sck) {
                LoggerManager.DebugLog(GetType(), "Tcp Connection. Connecting to host...");
                sw.Restart();
                m_sck = new Windows.Networking.Sockets.StreamSocket();
                var hostName = new Windows.Networking.HostName(m_strUrl);
                var task = m_sck.ConnectAsync(hostName, CStringUtils.SafeToString(m_nPort)).AsTask();
                if(!CDalvidexThreadingUtils.WaitForTask(task, -1))
                    throw new TimeoutException("Timeout exeeded.");

                sw.Stop();
                LoggerManager.DebugLog(GetType(), string.Format("Tcp Connection. Connected. Total time: {0}ms", sw.ElapsedMilliseconds));
            }
            // Stream wrappers are taken again on each call over the same socket.
            output = m_sck.OutputStream.AsStreamForWrite();
            input = m_sck.InputStream.AsStreamForRead(); 

            LoggerManager.DebugLog(GetType(), "Tcp Command. Sending data...");
            sw.Restart();
            output.Write(data, 0, data.Length);
            // Flush pushes the packed bytes onto the socket before the blocking read starts.
            output.Flush();
            sw.Stop();
            LoggerManager.DebugLog(GetType(), string.Format("Tcp Command. Data sent. Total time: {0}ms", sw.ElapsedMilliseconds));


            LoggerManager.DebugLog(GetType(), "Tcp Command. Awating response...");
            sw.Restart();
            JObject retval =  DataServerUtils.CDalvidexDataServerUtils.ReadCommand(input, timeout, string.Empty, this, 0 != m_nNode);
            sw.Stop();
            LoggerManager.DebugLog(GetType(), string.Format("Tcp Command. Response received. Total time: {0}ms", sw.ElapsedMilliseconds));

            return retval;
        }

        /// <summary>
        /// Sends a Query and returns a reader preloaded with the first block of rows. A MaxRows of
        /// zero or less is sent as 20, so the -1 used by the parsed-sentence overloads asks for 20
        /// rows. The token is attached only when the connection is open.
        /// </summary>
        public override DbDataReader CreateDataReader(string Sentence, int MaxRows, bool CloseConnection = false) {
            JObject request = new JObject();
            request["Command"] = "Query";
            request["Database"] = m_strDbId;
            request["Sentence"] = Sentence;
            request["MaxRows"] = MaxRows > 0 ? MaxRows : 20;
            if(!CStringUtils.IsEmptyString(m_strOpenToken))
                request["Connection"] = m_strOpenToken;

            byte flags = 0;
            if(0 < m_nNode)
                flags |= 128;

            Stopwatch sw = new Stopwatch();
            LoggerManager.DebugLog(GetType(), "Tcp Connection sending data...");
            sw.Start();
            JObject answer = SendData(request);
            sw.Stop();
            LoggerManager.DebugLog(GetType(), string.Format("Tcp Connection. Request sent. Total time: {0}ms", sw.ElapsedMilliseconds));

            if(answer["Result"].Value<int>() != 200)
                throw new Exception("Error creating data reader.");
            
            LoggerManager.DebugLog(GetType(), "Tcp Connection. Loading data...");
            sw.Restart();
            // The answer is loaded into a row holder, which the reader takes along with a link
            // back to this connection.
            CDalvidexDataServerRowData rowholder = new CDalvidexDataServerRowData();
            rowholder.LoadData(answer);
            CDalvidexTcpDbDataReader reader = new CDalvidexTcpDbDataReader();
            reader.Connection = this;
            reader.LoadData(rowholder);
            sw.Stop();
            LoggerManager.DebugLog(GetType(), string.Format("Tcp Connection. Data loaded. Total time: {0}ms", sw.ElapsedMilliseconds));

            return reader;
        }

        /// <summary>
        /// Requests the next block after the rows already held. Offset is RowHolder.TotalRows and
        /// MaxRows is its FetchRows, so with 20 rows loaded the server is asked for rows from
        /// offset 20. The answer is loaded into the same holder, and the result is whether a row
        /// can be read from it. A non-200 reply throws.
        /// </summary>
        internal bool FetchRows(CDalvidexDataServerRowData RowHolder) {
            JObject request = new JObject();
            request["Command"] = "Fetch";
            request["Database"] = m_strDbId;
            request["MaxRows"] = RowHolder.FetchRows;
            if(!CStringUtils.IsEmptyString(m_strOpenToken))
                request["Connection"] = m_strOpenToken;
            request["Offset"] = RowHolder.TotalRows;


            byte flags = 0;
            if(0 < m_nNode)
                flags |= 128;

            byte[] data = DataServerUtils.CDalvidexDataServerUtils.PackCommand(request, flags, 0, string.Empty, 1, this);

            JObject answer = SendData(request);

            if(answer["Result"].Value<int>() != 200)
                throw new Exception("Error creating data reader.");

            RowHolder.LoadData(answer);

            return RowHolder.Read();
        }

        /// <summary>
        /// Close runs whether or not disposing is true. The finally still releases the socket if
        /// Close throws, but only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing) {
            m_bDisposed = true;
            // The close command goes out on the open socket before it is released.
            try {
                Close();
            }
            finally {
                if(disposing) {
                    if(null != m_sck)
                        m_sck.Dispose();
                    m_sck = null;
                }
            }
        }

        /// <summary>
        /// Regenerates SQL text from the parsed sentence and runs it with Replicate set, returning
        /// the raw JSON answer.
        /// </summary>
        internal object ExecuteReplicatedSentence(CSqlParser Sentence) {
            return ExecuteSentence(Sentence.RegenerateSql(), true);
        }

        /// <summary>
        /// A plain sentence runs on the server without replication.
        /// </summary>
        public override bool Execute(string Sentence) {
            try {
                ExecuteSentence(Sentence, false);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Sends Execute with the Replicate flag and returns the whole JSON answer;
        /// ExecuteParsedSql reads RowsAffected and LastInsertedId from it. Any Result other than
        /// 200 throws, so callers get either a successful answer or an exception.
        /// </summary>
        internal object ExecuteSentence(string Sentence, bool Replicate) {
            JObject request = new JObject();
            request["Command"] = "Execute";
            request["Database"] = m_strDbId;
            request["Sentence"] = Sentence;
            request["Replicate"] = Replicate;
            if(!CStringUtils.IsEmptyString(m_strOpenToken))
                request["Connection"] = m_strOpenToken;

            byte flags = 0;
            if(0 < m_nNode)
                flags |= 128;

            byte[] data = DataServerUtils.CDalvidexDataServerUtils.PackCommand(request, flags, 0, string.Empty, 1, this);

            JObject answer = SendData(request);

            if(answer["Result"].Value<int>() != 200)
                throw new Exception("Error creating data reader.");

            return answer;
        }

        /// <summary>
        /// Derives the key on each call. SHA-1 of the UTF-8 OperKey gives 20 bytes, and the first
        /// AES.BlockLength of them become an AES-CBC key with PKCS7 padding. No IV buffer is given.
        /// Encoding.GetBytes throws if OperKey was not in the connection string.
        /// </summary>
        public byte[] EncryptData(byte[] Data, string ServiceTag, uint Client) {
            byte[] key_src = Encoding.UTF8.GetBytes(m_strOperKey);
            byte[] enc_data;
            HashAlgorithmProvider hasher = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1);
            CryptographicHash hash = hasher.CreateHash();
            hash.Append(CryptographicBuffer.CreateFromByteArray(key_src));
            IBuffer sh = hash.GetValueAndReset();

            byte[] bsh = null;
            CryptographicBuffer.CopyToByteArray(sh, out bsh);
            SymmetricKeyAlgorithmProvider AES = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
            byte[] pks = new byte[AES.BlockLength];

            // AES BlockLength is 16, so bytes 0 to 15 of the 20-byte digest are copied, giving a
            // 128-bit key.
            for(int i = 0; i < pks.Length; i++)
                pks[i] = bsh[i];

            CryptographicKey key = AES.CreateSymmetricKey(CryptographicBuffer.CreateFromByteArray(pks));
            IBuffer enc = CryptographicEngine.Encrypt(key, CryptographicBuffer.CreateFromByteArray(Data), null);
            CryptographicBuffer.CopyToByteArray(enc, out enc_data);

            return enc_data;
        }

        /// <summary>
        /// Rebuilds the same key as EncryptData, so data round-trips only when both sides use the
        /// same OperKey.
        /// </summary>
        public byte[] DecryptData(byte[] Data, string ServiceTag, uint Client) {
            byte[] key_src = Encoding.UTF8.GetBytes(m_strOperKey);
            byte[] dec_data;

            byte[] bsh = null;
            HashAlgorithmProvider hasher = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1);
            CryptographicHash hash = hasher.CreateHash();
            hash.Append(CryptographicBuffer.CreateFromByteArray(key_src));
            IBuffer sh = hash.GetValueAndReset();
            CryptographicBuffer.CopyToByteArray(sh, out bsh);


            SymmetricKeyAlgorithmProvider AES = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
            byte[] pks = new byte[AES.BlockLength];

            for(int i = 0; i < pks.Length; i++)
                pks[i] = bsh[i];

            CryptographicKey key = AES.CreateSymmetricKey(CryptographicBuffer.CreateFromByteArray(pks));
            IBuffer enc = CryptographicEngine.Decrypt(key, CryptographicBuffer.CreateFromByteArray(Data), null);
            CryptographicBuffer.CopyToByteArray(enc, out dec_data);

            return dec_data;
        }

    }

    /// <summary>
    /// Per-source factory and SQL executor for TCP connections. It keeps idle connections in a
    /// concurrent queue and, per thread, the results of the last parsed execute.
    /// </summary>
    public class CDalvidexTcpDbConnectionData : CDalvidexConnectionData {
        /// <summary>
        /// ThreadLocal values are per thread, so one thread's insert id never answers another
        /// thread's RetrieveNumericKey.
        /// </summary>
        protected ThreadLocal<long> m_nLastInsertedId;
        protected ThreadLocal<long> m_nLastRecordsAffected;
        protected ThreadLocal<string> m_strLastInsertedTable;
        /// <summary>
        /// Idle connections returned by Close. ConcurrentQueue lets several threads enqueue and
        /// dequeue at once.
        /// </summary>
        protected ConcurrentQueue<CDalvidexTcpDbConnection> m_pool;
        /// <summary>
        /// Set after the first load attempt, even a failed one.
        /// </summary>
        protected bool m_bDbmsLoaded;

        public CDalvidexTcpDbConnectionData(string Name, Dalvidex.Interfaces.IDalvidexApp Owner)
           : base(Name, Owner) {

            m_nLastInsertedId = new ThreadLocal<long>(true);
            m_nLastRecordsAffected = new ThreadLocal<long>(true);
            m_strLastInsertedTable = new ThreadLocal<string>(true);
            m_pool = new ConcurrentQueue<CDalvidexTcpDbConnection>();
        }

        protected override string DefaultDatemask {
            get {
                return "ymd";
            }
        }
        public override bool TopAllowed {
            get {
                return m_bTopAllowed;
            }
        }

        public override bool HasEscapeChars {
            get {
                return false;
            }
        }
        public override bool AcceptsParsedSentences {
            get {
                return true;
            }
        }
        public override bool RetrievesAutonumericKeys {
            get {
                return true;
            }
        }
        public override bool LimitAllowed {
            get {
                return m_bLimitAllowed;
            }
        }

        /// <summary>
        /// Passed to LoadDbms by CheckLoadDbms.
        /// </summary>
        public override string DbmsTag {
            get {
                return "tcp";
            }
        }

        /// <summary>
        /// The public entry always returns an opened connection.
        /// </summary>
        public override DbConnection GetNewConnection() {
            return GetNewConnection(true);
        }

        private DbConnection GetNewConnection(bool Open) {
            CheckLoadDbms();

            if(CStringUtils.IsEmptyString(m_strConnString))
                throw new Exception("Invalid or missing connection string.");
            CDalvidexTcpDbConnection conn = null;

            // A pooled connection was closed when it was pooled, so an open one is opened again.
            if(m_pool.TryDequeue(out conn)) {
                if(Open)
                    conn.Open();
                return conn;
            }
            else {
                // A new connection reads the stored string and is tied to this pool. Its
                // 3600-second timeout replaces any timeout parameter in the string, because it is
                // set afterwards.
                conn = new CDalvidexTcpDbConnection();
                conn.ConnectionString = m_strConnString;
                conn.Pool = this;
                conn.Timeout = 3600;
                try {
                    if(Open)
                        conn.Open();
                    return conn;
                }
                catch(Exception) {
                    // On a failed open the connection is closed and disposed with errors ignored,
                    // then the original exception is rethrown.
                    try {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch {

                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Tries LoadDbms for the tcp tag once per data object. Errors are swallowed and the flag
        /// is set in finally, so a failing load is not retried. With no owner nothing is loaded,
        /// but the flag is still set.
        /// </summary>
        private void CheckLoadDbms() {
            if(!m_bDbmsLoaded) {
                try {
                    try {
                        if(null != m_owner)
                            LoadDbms(DbmsTag, true);
                    }
                    catch {

                    }
                }
                finally {
                    m_bDbmsLoaded = true;
                }
            }
        }

        /// <summary>
        /// Without a caller connection it uses an unopened temporary one, so the request carries no
        /// token, and disposes it afterwards. When replication is off or not asked for, the plain
        /// Execute result comes back as a boxed bool. Otherwise the text is parsed and handed to
        /// ExecuteParsedSql, which returns the affected count or null.
        /// </summary>
        public override object ExecuteSqlString(DbConnection Connection, string Sentence, bool Replicate) {
            DbConnection conn = Connection;
            try {
                CheckLoadDbms();
                if(null == conn) {
                    conn = GetNewConnection(false);

                    if(null == conn)
                        throw new Exception("Cannot create temp. connection.");
                }

                if(!(conn is CDalvidexTcpDbConnection))
                    throw new Exception("Invalid connection type.");

                if(!m_bIsReplicating || !Replicate) {
                    return (conn as CDalvidexTcpDbConnection).Execute(Sentence);
                }
                else {
                    // Parsing uses the configured row-id field name. An unparsable sentence throws
                    // before anything is sent.
                    CSqlParser Parser = new CSqlParser(m_strRowIdFieldName);
                    if(SqlType.SQLTYPE_ERROR == Parser.ParseSqlString(Sentence))
                        throw new Exception("Syntax Error. Could not parse SQL.");
                    return ExecuteParsedSql(conn, Parser, Replicate);
                }

            }
            catch(Exception ex) {
                LoggerManager.DebugLog(GetType(), "Error: {0}", ex.Message);
                throw;
            }
            finally {
                // Only a connection created here is disposed. Because Dispose marks it disposed
                // before Close, it is not put back in the pool; a caller's connection stays as it
                // was.
                if(null != conn && null == Connection) {
                    try {
                        conn.Dispose();
                        conn = null;
                    }
                    catch {

                    }
                }
            }
        }

        /// <summary>
        /// A temporary connection is opened only when MaxRows is zero or less, such as the -1 from
        /// the parsed overloads. With a positive MaxRows the query goes out without a token. A
        /// connection created here is handed to the reader with CloseConnection set.
        /// </summary>
        public override DbDataReader CreateRecordset(DbConnection Connection, string Sentence, int MaxRows, bool CloseConnection) {
            DbConnection conn = Connection;
            CDalvidexTcpDbDataReader reader = null;
            try {
                CheckLoadDbms();

                if(null == conn) {
                    conn = GetNewConnection(MaxRows <= 0);
                    if(null == conn)
                        return null;
                }

                if(!(conn is CDalvidexTcpDbConnection))
                    throw new Exception("Invalid connection type.");

                reader = (conn as CDalvidexTcpDbConnection).CreateDataReader(Sentence, MaxRows, CloseConnection) as CDalvidexTcpDbDataReader;
                if(null == Connection) {
                    reader.Connection = conn;
                    reader.CloseConnection = true;
                }
                return reader;
            }
            catch(Exception ex) {
                LoggerManager.DebugLog(GetType(), "DalvidexDbConnectionData::CreateRecordset failed: {0}", ex.Message);
                // On failure the reader is unlinked from its connection and disposed, and a
                // connection created here is disposed before rethrowing.
                if(null != reader) {
                    reader.Connection = null;
                    reader.Dispose();
                    reader = null;
                }
                if(null == Connection && null != conn) {
                    conn.Dispose();
                    conn = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the regenerated SQL with MaxRows -1, which opens any temporary connection and is
        /// sent as 20.
        /// </summary>
        public override DbDataReader CreateRecordset(DbConnection conn, CSqlParser Sentence) {
            return CreateRecordset(conn, Sentence.RegenerateSql(), -1, false);
        }

        public override DbDataReader CreateRecordset(DbConnection Connection, CSqlParser Sentence, int MaxRows, bool CloseConnection) {
            return CreateRecordset(Connection, Sentence.RegenerateSql(), MaxRows, CloseConnection);
        }

        /// <summary>
        /// Clears this thread's slots first, so a failure before the server call leaves -1 and an
        /// empty table. Exceptions are logged and turned into a null return rather than rethrown.
        /// </summary>
        public override object ExecuteParsedSql(DbConnection Connection, CSqlParser Sentence, bool Replicate) {
            DbConnection conn = Connection;
            try {
                CheckLoadDbms();

                m_strLastInsertedTable.Value = string.Empty;
                m_nLastInsertedId.Value = m_nLastRecordsAffected.Value = -1;

                if(null == conn) {
                    conn = GetNewConnection(false);
                    if(null == conn)
                        throw new Exception("Error opening temporal connection.");
                }

                CDalvidexTcpDbConnection c = conn as CDalvidexTcpDbConnection;
                if(null == c)
                    throw new Exception("Invalid connection type.");

                // Replicated or not, the server's answer gives the affected count and insert id
                // that Save and RetrieveNumericKey read.
                m_strLastInsertedTable.Value = Sentence.TableName;
                JObject answer = c.ExecuteSentence(Sentence.RegenerateSql(), Replicate) as JObject;
                // A missing or non-numeric RowsAffected or LastInsertedId leaves 0. An id of 0 is
                // never served from the cache later, because RetrieveNumericKey requires a
                // positive value.
                int rows_affectted = 0;
                try {
                    rows_affectted = answer["RowsAffected"].Value<int>();
                }
                catch {

                }
                long last_insert_id = 0;
                try {
                    last_insert_id = answer["LastInsertedId"].Value<long>();
                }
                catch {

                }

                m_nLastInsertedId.Value = last_insert_id;
                m_nLastRecordsAffected.Value = rows_affectted;

                return rows_affectted;
            }
            catch(Exception ex) {
                LoggerManager.DebugLog(GetType(), "Error: {0}", ex.Message);
                return null;
            }
            finally {
                if(null == Connection && null != conn) {
                    try {
                        conn.Dispose();
                    }
                    catch {

                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached id when the table matches this thread's last parsed execute, ignoring
        /// case, and the id is positive. Example: after an execute on Orders that answered
        /// LastInsertedId 42, a call for orders returns 42. Otherwise it selects KeyName by row id,
        /// with RowId appended as given, without quotes.
        /// </summary>
        public override long RetrieveNumericKey(string TableName, string KeyName, string RowIdFieldName, string RowId) {
            try {
                CheckLoadDbms();
                if(TableName.Equals(m_strLastInsertedTable.Value, StringComparison.InvariantCultureIgnoreCase) && 0 < m_nLastInsertedId.Value)
                    return m_nLastInsertedId.Value;

                StringBuilder sbTemp = new StringBuilder();

                sbTemp.Append("SELECT ").Append(KeyName).Append(" FROM ")
                    .Append(TableName).Append(" WHERE ").Append(RowIdFieldName)
                    .Append("=").Append(RowId);

                DbDataReader reader;
                // If no reader is returned, the row with that row id is deleted before error -1999
                // is thrown.
                if(null == (reader = CreateRecordset(sbTemp.ToString()))) {
                    sbTemp = new StringBuilder();
                    sbTemp.Append("DELETE FROM ").Append(TableName).Append(" WHERE ").Append(RowIdFieldName).Append("=").Append(RowId);
                    ExecuteSqlString(sbTemp.ToString());
                    sbTemp = new StringBuilder("{0} failed. Cannot get Object ID.");
                    sbTemp.Replace("{0}", "RetrieveNumericKey");
                    throw new CDalvidexGenericException(-1999, sbTemp.ToString());
                }

                long objId = -1;
                // No matching row leaves objId at -1, which is returned as is. A key of 0 deletes
                // the row and throws -19899, or -19887 if the delete returns null.
                if(reader.Read()) {
                    object data = null;

                    data = reader.GetValue(reader.GetOrdinal(KeyName));
                    objId = CNumberUtils.SafeToLong(data);
                    if(0 == objId) {
                        sbTemp = new StringBuilder();
                        sbTemp.Append("DELETE FROM ").Append(TableName).Append(" WHERE ")
                            .Append(RowIdFieldName).Append("=").Append(RowId);
                        if(null == ExecuteSqlString(sbTemp.ToString()))
                            throw new CDalvidexGenericException(-19887, "Error getting autonumeric ID.");

                        sbTemp = new StringBuilder("{0} failed. Field '{1}' seems to be non-identity or it is not being updated.");
                        sbTemp.Replace("{0}", "RetrieveNumericKey")
                            .Replace("{1}", KeyName);
                        throw new CDalvidexGenericException(-19899, sbTemp.ToString());
                    }
                }
                reader.Dispose();
                reader = null;

                return objId;
            }
            finally {
                // The cache is cleared on every exit, so a cached id serves at most one call. A
                // second call for the same table runs the SELECT.
                m_nLastInsertedId.Value = m_nLastRecordsAffected.Value = -1;
                m_strLastInsertedTable.Value = string.Empty;
            }
        }

        /// <summary>
        /// Uses this thread's count when the table matches the last parsed execute, ignoring case;
        /// otherwise the base class answers. The count is -1 when that execute's server call
        /// failed.
        /// </summary>
        public override long LastAffectedRecords(string TableName) {
            if(TableName.Equals(m_strLastInsertedTable.Value, StringComparison.InvariantCultureIgnoreCase)) {
                return m_nLastRecordsAffected.Value;
            }

            return base.LastAffectedRecords(TableName);
        }

        /// <summary>
        /// Returns true when no row has the given row id. The id is quoted with single quotes
        /// doubled, so O'Neil is sent as 'O''Neil'; a null id appends nothing and compares with an
        /// empty literal. With no caller connection the reader is asked to close the connection
        /// itself, and the reader is disposed on every exit with errors ignored.
        /// </summary>
        public override bool IsUniqueRowID(DbConnection conn, string TableName, string RowID) {
            DbDataReader rdr = null;
            bool has_rows = false;
            try {
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("SELECT ").Append(RowIdFieldName).Append(" FROM ")
                    .Append(TableName).Append(" WHERE ").Append(RowIdFieldName)
                    .Append("='").Append(RowID?.Replace("'", "''")).Append("'");
                if(null == (rdr = CreateRecordset(conn, sbTemp.ToString(), -1, null == conn))) {
                    sbTemp = new StringBuilder("{0} failed. Cannot open data source.");
                    sbTemp.Replace("{0}", "CDalvidexDataCollection::IsUniqueRowId");
                    throw new CDalvidexGenericException(-1999, sbTemp.ToString());
                }
                has_rows = rdr.Read();

                return !has_rows;
            }
            catch(Exception) {
                throw;
            }
            finally {
                if(null != rdr) {
                    try {
                        rdr.Dispose();
                    }
                    catch {

                    }
                    rdr = null;
                }
            }
        }

        /// <summary>
        /// Releases the three thread-local slots only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(null != m_nLastInsertedId)
                    m_nLastInsertedId.Dispose();
                m_nLastInsertedId = null;

                if(null != m_nLastRecordsAffected)
                    m_nLastRecordsAffected.Dispose();
                m_nLastRecordsAffected = null;

                if(null != m_strLastInsertedTable)
                    m_strLastInsertedTable.Dispose();
                m_strLastInsertedTable = null;
            }
        }

        /// <summary>
        /// Called from a connection's Close; GetNewConnection hands queued connections out again,
        /// first in, first out.
        /// </summary>
        internal void PoolConnection(CDalvidexTcpDbConnection conn) {
            m_pool.Enqueue(conn);
        }

    }
}
