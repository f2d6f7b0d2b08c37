/*
 * Runs SQL against a SQLite database for one named data source and, when replication is on, writes
 * a row to master_replica_queue for each change before executing it. Connections come from
 * GetNewConnection or from one lazily created explicit connection (m_Conn), which every call with
 * a null connection shares. Both kinds of connection run the dbms and configured init strings
 * first. A replicated write goes from ExecuteSqlString through CSqlParser to ExecuteParsedSql,
 * which takes the arbiter write lock, queues entries tagged with a session id, runs the statement,
 * then commits or rolls back that session. The last inserted id, table and affected count are kept
 * per thread, so RetrieveNumericKey and LastAffectedRecords can answer without a query.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Globalization;

using Dalvidex;
using Dalvidex.DalvidexUtils;
using Dalvidex.Interfaces;
using Dalvidex.SqlManage;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Sqlite data source that adds replication queueing, session ids and per-thread last-insert
    /// values on top of CDalvidexConnectionData, whose fields (m_strConnString, m_dbms, m_arbiter,
    /// m_bIsReplicating and others) it reads throughout.
    /// </summary>
    public class CDalvidexDbConnectionData : CDalvidexConnectionData
    {
        /// <summary>
        /// Keeps a statement together with the reads of LastInsertedRowId and LastRowsAffected that
        /// follow it, in both paths of ExecuteParsedSql.
        /// </summary>
        protected object m_locker = new object();
        protected string m_strRplFilename;          // Contiene la ruta completa al fichero de configuracion de la replica "rpldefs.xml"
        protected WeldaNex.CDalvidexSqliteConnection m_Conn;   // Conexion explicita hasta el servidor, creada en el constructor
        /// <summary>
        /// Last session id handed out. GenerateSessionId increments it atomically, so the first id
        /// after a reset is 1.
        /// </summary>
        protected long m_nSessionIdCounter = 0;
        /// <summary>
        /// Set before the SESSIONID probe runs, which also stops GetNewConnection from starting a
        /// second probe while CheckSessionId opens its own connection.
        /// </summary>
        protected bool m_bSessionIdChecked = false;
        /// <summary>
        /// True when the probe query on master_replica_queue.SESSIONID succeeded. While false,
        /// session ids are 0 and commit and rollback do nothing.
        /// </summary>
        protected bool m_bHasSessionId = false;
        /// <summary>
        /// Makes GetNewConnection run Initialize at most once for a replicating source.
        /// </summary>
        protected bool m_bReplicationChecked = false;
        protected IDalvidexFileUtils m_fileUtils;
        /// <summary>
        /// Per-thread results of the last executed statement. They are reset to -1 or empty at the
        /// start of each ExecuteParsedSql and after each RetrieveNumericKey, so one thread never
        /// reads another thread's insert.
        /// </summary>
        protected ThreadLocal<long> m_nLastInsertedId;
        protected ThreadLocal<long> m_nLastRecordsAffected;
        protected ThreadLocal<string> m_strLastInsertedTable;

        public CDalvidexDbConnectionData(string Name, IDalvidexApp Owner) : base(Name, Owner)
        {
            m_strDatemask = "ymd";
            // m_fileUtils is only set when the owner implements IDalvidexFileUtils. It is needed to
            // resolve connection strings that are plain file names.
            if (Owner is IDalvidexFileUtils)
                m_fileUtils = (IDalvidexFileUtils)Owner;
            // The true argument makes each ThreadLocal track the values of all threads.
            m_nLastInsertedId = new ThreadLocal<long>(true);
            m_nLastRecordsAffected = new ThreadLocal<long>(true);
            m_strLastInsertedTable = new ThreadLocal<string>(true);
        }

        protected override string DefaultDatemask
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => "ymd";
        }

        public override Dalvidex.Xml.XmlNode NodeData
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_xmlNodeData;
            set
            {
                base.NodeData = value;
                // ReadNodeParams runs only if the node field is non-null after the base setter.
                if (m_xmlNodeData != null)
                    ReadNodeParams();
                // Changing the node data restarts session numbering from 1 and checks the
                // SESSIONID column again.
                m_nSessionIdCounter = 0;
                m_bHasSessionId = false;
                m_bSessionIdChecked = false;
                // The probe needs a connection string, so with none set it waits until
                // GetNewConnection starts it.
                if (!CStringUtils.IsEmptyString(m_strConnString))
                    CheckSessionId();
            }
        }

        /// <summary>
        /// Probes once whether master_replica_queue has a SESSIONID column. A non-null reader from
        /// the query sets m_bHasSessionId, and any exception, such as a missing column or table,
        /// leaves it false. Afterwards RollbackSessionIds deletes queue rows left under an
        /// uncommitted session id, which has effect only when the column exists.
        /// </summary>
        private void CheckSessionId()
        {
            try
            {
                if (!m_bSessionIdChecked)
                {
                    try
                    {
                        // Set before GetNewConnection, which calls back into this method while the
                        // flag is still false; this order keeps that call from recursing.
                        m_bSessionIdChecked = true;
                        using (var conn = (WeldaNex.CDalvidexSqliteConnection)GetNewConnection())
                        {
                            using (WeldaNex.DbDataReader reader = CreateRecordset(conn, "SELECT SESSIONID FROM master_replica_queue WHERE SESSIONID IS NULL", -1, false))
                            {
                                if (reader != null)
                                {
                                    m_bHasSessionId = true;
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        LoggerManager.DebugLog(this.GetType(), string.Format("DalvidexDbConnectionData::CheckSessionId: {0}", x.Message));
                        m_bHasSessionId = false;
                    }
                    // Runs even after a failed probe; RollbackSessionId returns at once when
                    // m_bHasSessionId is false.
                    RollbackSessionIds();
                }
            }
            catch
            {
                // Any other failure still marks the check done, so it is not retried on every new
                // connection.
                m_bSessionIdChecked = true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ReadNodeParams()
        {

        }

        public string RplFileName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_strRplFilename;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_strRplFilename = value;
        }

        public override string ConnString
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => base.ConnString;
            set
            {
                string ConnStr = value;
                // A value with no ';' is taken as a bare file name and resolved through
                // m_fileUtils. For example 'data.db' becomes the absolute write path for that
                // name, while 'Data Source=x;Version=3' is kept as given.
                if (m_fileUtils != null && !CStringUtils.IsEmptyString(ConnStr))
                {
                    if (!ConnStr.Contains(";"))
                        ConnStr = m_fileUtils.GetAbsoluteWritePath(ConnStr);
                }
                // The explicit connection is repointed only while it is closed; an open m_Conn
                // keeps its old string.
                if (m_Conn != null)
                    if (m_Conn.State == WeldaNex.ConnectionState.Closed)
                        m_Conn.ConnectionString = ConnStr;
                base.ConnString = ConnStr;
            }
        }

        public override bool TopAllowed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_bTopAllowed;
        }

        public override bool HasEscapeChars
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Without a loaded dbms description there are no escape characters to report.
                if (m_dbms == null)
                    return false;
                return m_dbms.HasEscapeChars;
            }
        }

        public override bool LimitAllowed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_bLimitAllowed;
        }

        public override string DbmsTag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => "sqlite";
        }

        /// <summary>
        /// Each call builds a fresh connection that the caller owns and must dispose. It returns
        /// null when an init string reports false, and disposes the connection before rethrowing
        /// any exception from the init strings.
        /// </summary>
        public override WeldaNex.DbConnection GetNewConnection()
        {
            var NewConnection = new WeldaNex.CDalvidexSqliteConnection();
            if (NewConnection == null)
                return null;

            // Configure Connection
            if (!m_strConnString.Contains(";") && m_fileUtils != null)
                NewConnection.ConnectionString = m_fileUtils.GetAbsoluteWritePath(m_strConnString);
            else
            {
                NewConnection.ConnectionString = m_strConnString;
            }
            NewConnection.LocalConnection = false;
            NewConnection.Datemask = m_strDatemask;
            NewConnection.RowIdFieldName = m_strRowIdFieldName;
            NewConnection.RowIdLength = m_nRowIdLength;
            NewConnection.SqlFieldName = m_strSqlFieldName;
            NewConnection.Encoding = m_encoding;

            // A replicating datasource looks for its replication file once (IsReplicating is set
            // after NodeData, so this runs on a later connection than the first).
            if (m_bIsReplicating && !m_bReplicationChecked)
            {
                m_bReplicationChecked = true;
                Initialize();
            }

            if (m_dbms == null && !m_bDbmsChecked)
            {
                m_bDbmsChecked = true;
                // The second argument is true only when no replication file name is known; because
                // Initialize runs first, it reflects any file InitializeReplication found.
                // LoadDbms is tried once, even if it leaves m_dbms null.
                LoadDbms(NewConnection.DbmsName, CStringUtils.IsEmptyString(m_strRplFilename));
            }

            try
            {
                // Init strings go through ExecuteSqlString with Replicate false, so they run
                // straight on the connection under the arbiter lock and are never queued.
                if (!ExecuteInitStrings(NewConnection))
                {
                    NewConnection.Dispose();
                    NewConnection = null;
                    return null;
                }
            }
            catch (Exception)
            {
                NewConnection.Dispose();
                NewConnection = null;
                throw;
            }
            // While the SESSIONID probe has not run (for example when NodeData was set with no
            // connection string), the first new connection starts it. CheckSessionId then opens a
            // second connection through this method, which skips this step because the flag is
            // already set.
            if (!m_bSessionIdChecked)
                CheckSessionId();
            return NewConnection;
        }

        /// <summary>
        /// Runs a statement and returns what the connection's Execute returns. A null Connection
        /// means the shared m_Conn from CreateConnection. Writes go straight to the database when
        /// the source is not replicating or Replicate is false; otherwise the text is parsed and
        /// handed to ExecuteParsedSql to be queued. Errors are logged and rethrown.
        /// </summary>
        public override object ExecuteSqlString(WeldaNex.DbConnection Connection, string Sentence, bool Replicate)
        {
            WeldaNex.DbConnection lconn = Connection;
            try
            {
                if (lconn == null)
                {
                    CreateConnection();
                    lconn = m_Conn;
                }
                if (!m_bIsReplicating || !Replicate)
                {
                    try
                    {
                        // The arbiter write lock is held only around the Execute call and is
                        // released in the finally, even when Execute throws.
                        if (m_arbiter != null)
                        {
                            if (!m_arbiter.EnterWriteLock(-1, this))
                                throw new Replication.Common.CReplicationException(Replication.Common.ReplicationErrorCodes.RPLR_LOCK_ERROR, "App Lock Error", "La base de datos no se puede bloquear.");
                        }
                        return lconn.Execute(Sentence);
                    }
                    finally 
                    {
                        if (m_arbiter != null)
                            m_arbiter.ExitWriteLock(this);
                    }
                }
                // Execute the Sql Sentence with replication (load queue)
                CSqlParser parser = new CSqlParser(m_strRowIdFieldName);
                // A statement the parser cannot classify is rejected before anything is queued or
                // executed.
                if (SqlType.SQLTYPE_ERROR == parser.ParseSqlString(Sentence))
                {
                    throw new Exception("Error de sintaxis. El comando no se puede interpretar.");
                }

                // Si todo ha ido bien, ejecutamos la sentencia
                return ExecuteParsedSql(Connection, parser, Replicate);
            }
            catch (Exception x)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexDbConnectionData failed: {0}", x.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the Execute result on the plain path and true once a replicated write completes;
        /// returns false only when no connection can be had.
        /// </summary>
        public override object ExecuteParsedSql(WeldaNex.DbConnection Connection, CSqlParser Sentence, bool Replicate)
        {
            WeldaNex.DbConnection lconn = Connection; // Si Connection es null, ejecutamos sobre la conexion explicita
            // Cleared first, so a failed statement leaves no stale values for RetrieveNumericKey
            // or LastAffectedRecords on this thread.
            m_strLastInsertedTable.Value = string.Empty;
            m_nLastInsertedId.Value = m_nLastRecordsAffected.Value = -1;

            if (lconn == null)
            {
                CreateConnection();
                lconn = m_Conn;
                if (lconn == null) // Error creando la conexion
                    return false;
            }
            // Si la operacion se hace con <Replicate>false</Replicate> simplemente ejecutamos la sentencia
            if (!Replicate)
            {
                // As in the replicated path, the statement and the reads of its results are kept
                // together under m_locker.
                lock (m_locker)
                {
                    // With Replicate false, ExecuteSqlString takes its direct branch, so this call
                    // does not loop back into this method.
                    var res = ExecuteSqlString(Connection, Sentence.RegenerateSql(), Replicate);
                    m_strLastInsertedTable.Value = Sentence.TableName;
                    switch (Sentence.SqlType)
                    {
                        // An INSERT records the new row id and then falls through to record the
                        // affected row count, as UPDATE and DELETE do.
                        case SqlType.SQLTYPE_INSERT:
                            m_nLastInsertedId.Value = lconn.LastInsertedRowId();
                            goto case SqlType.SQLTYPE_UPDATE;
                        case SqlType.SQLTYPE_UPDATE:
                        case SqlType.SQLTYPE_DELETE:
                            m_nLastRecordsAffected.Value = lconn.LastRowsAffected();
                            break;
                    }
                    return res;
                }
            }
            // Cada juego de okups generarán un OperId único que los identificará en el caso de multiples 
            // updates en un registro que no esten ya subidos y en espera de ser procesados
            string strsql;
            string OperId;
            WeldaNex.DbDataReader recordset = null;
            // An INSERT with an empty row-id value goes through GenerateRowId first; the queue
            // entry and the executed SQL are both produced from Sentence after that call.
            if (Sentence.SqlType == SqlType.SQLTYPE_INSERT)
            {
                if (CStringUtils.IsEmptyString(Sentence.GetFieldValue(m_strRowIdFieldName)))
                    GenerateRowId(Sentence);
            }
            // 0 when the queue has no SESSIONID column; InsertOperInQueue then leaves the column
            // out, and commit and rollback do nothing.
            long SessionId = 0;
            if (m_bHasSessionId)
                SessionId = GenerateSessionId();

            // Execute Sql sentence adding to the queue
#pragma warning disable CS0168 // Variable is declared but never used
            if (m_arbiter != null)
            {
                if (!m_arbiter.EnterWriteLock(-1, this))
                    throw new Replication.Common.CReplicationException(Replication.Common.ReplicationErrorCodes.RPLR_LOCK_ERROR, "App Lock Error", "La base de datos no se puede bloquear.");
            }
            // An UPDATE or DELETE may touch many rows, so the row ids matching its WHERE are read
            // first and one queue entry is made per row, with the statement narrowed to that row.
            // For example 'UPDATE t SET a=1 WHERE b=2' matching rows R1 and R2 queues two copies,
            // ending in the row-id field ='R1' and ='R2'. With no matching row nothing is queued,
            // but the statement still runs below.
            if (Sentence.SqlType == SqlType.SQLTYPE_UPDATE || Sentence.SqlType == SqlType.SQLTYPE_DELETE)
            {
                // The clone is changed for each row, leaving Sentence's own WHERE for the real
                // execution.
                CSqlParser SentenceClone = new CSqlParser(Sentence);

                strsql = string.Format("SELECT {0} FROM {1} {2}", m_strRowIdFieldName, Sentence.TableName, Sentence.WhereSentence);
                List<string> RowIdList = new List<string>();
                try
                {
                    recordset = CreateRecordset(lconn, strsql, -1, false);
                    while (recordset.Read())
                    {
                        OperId = recordset.GetString(recordset.GetOrdinal(m_strRowIdFieldName));
                        RowIdList.Add(OperId);
                    }
                }
                catch (Exception)
                {
                    // A failed read of the row ids releases the reader and the lock.
                    recordset?.Dispose();
                    if (m_arbiter != null)
                        m_arbiter.ExitWriteLock(this);
                    throw;
                }
                recordset.Dispose();
                recordset = null;
                // Now loop to insert in queue
                for (int i = 0; i < RowIdList.Count; i++)
                {
                    OperId = RowIdList[i];
                    // Quotes in the row id are doubled so it stays one SQL string literal.
                    SentenceClone.WhereSentence = string.Format(" WHERE {0}='{1}'", m_strRowIdFieldName, EscapeSqlValue(OperId));
                    // Insertamos en la cola
                    try
                    {
                        // A failed entry releases the lock and rolls back this session's queue
                        // rows, which also removes this statement's earlier entries when session
                        // ids are in use.
                        if (!InsertOperInQueue(lconn, SentenceClone, OperId, SessionId))
                        {
                            if (m_arbiter != null)
                                m_arbiter.ExitWriteLock(this);
                            RollbackSessionId(SessionId);
                            throw new Replication.Common.CReplicationException(Replication.Common.ReplicationErrorCodes.RPLR_DATA_ERROR, "Error insertando la operación en la cola.", "No se ha podido insertar la operación en la cola.");
                        }
                    }
                    // The failed enqueue above has already released the lock and rolled back.
                    catch (Exception x) when (!(x is Replication.Common.CReplicationException))
                    {
                        LoggerManager.DebugLog(this.GetType(), "DbConnectionData::ExecuteParsedSql exception: {0}", x.Message);
                        if (m_arbiter != null)
                            m_arbiter.ExitWriteLock(this);
                        RollbackSessionId(SessionId);
                        throw;
                    }
                } // for (int i=0;i<RowIdList.Count;i++)
            } // if (Sentence.SqlType == SqlType.SQLTYPE_UPDATE || Sentence.SqlType == SqlType.SQLTYPE_DELETE)
            else
            {
                // Insert,Add,Replace
                try
                {
                    // INSERT and the other single-row kinds queue one entry under Sentence.RowId.
                    if (!InsertOperInQueue(lconn, Sentence, Sentence.RowId, SessionId))
                    {
                        if (m_arbiter != null)
                            m_arbiter.ExitWriteLock(this);
                        RollbackSessionId(SessionId);
                        throw new Replication.Common.CReplicationException(Replication.Common.ReplicationErrorCodes.RPLR_DATA_ERROR, "Error insertando la operación en la cola.", "No se ha podido insertar la operación en la cola.");
                    }
                }
                // The failed enqueue above has already released the lock and rolled back.
                catch (Exception x) when (!(x is Replication.Common.CReplicationException))
                {
                    LoggerManager.DebugLog(this.GetType(), "DbConnectionData::ExecuteParsedSql exception: {0}", x.Message);
                    if (m_arbiter != null)
                        m_arbiter.ExitWriteLock(this);
                    RollbackSessionId(SessionId);
                    throw;
                }
            }
            // The SQL is regenerated from the unchanged Sentence, so the database runs the
            // original WHERE once, after all queue entries are in place.
            strsql = Sentence.RegenerateSql();

            try
            {
                lock (m_locker)
                {
                    m_strLastInsertedTable.Value = Sentence.TableName;
                    // A statement that fails without throwing takes the same rollback path.
                    if (!lconn.Execute(strsql))
                        throw new Exception("Error ejecutando la sentencia.");
                    switch (Sentence.SqlType)
                    {
                        case SqlType.SQLTYPE_INSERT:
                            m_nLastInsertedId.Value = lconn.LastInsertedRowId();
                            goto case SqlType.SQLTYPE_UPDATE;
                        case SqlType.SQLTYPE_UPDATE:
                        case SqlType.SQLTYPE_DELETE:
                            m_nLastRecordsAffected.Value = lconn.LastRowsAffected();
                            break;
                    }
                }
                // Commit clears SESSIONID on this session's queue rows, so a later
                // RollbackSessionIds no longer deletes them. It runs after m_locker is released
                // and before the arbiter lock is.
                CommitSessionId(SessionId);
            }
            catch (Exception)
            {
                // When session ids are in use, a failed statement removes this session's queue
                // entries, so nothing stays queued for a change that did not happen.
                RollbackSessionId(SessionId);
                throw;
            }
            finally
            {
                if (m_arbiter != null)
                    m_arbiter.ExitWriteLock(this);
            }

            return true;

        }

        /// <summary>
        /// Doubles single quotes for use inside a '...' literal, so it's becomes it''s. Null stays
        /// null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Writes one master_replica_queue row describing Sentence. Returns true only when the
        /// insert ran and produced a positive row id; an exception is logged and rethrown for the
        /// caller to roll back.
        /// </summary>
        private bool InsertOperInQueue(WeldaNex.DbConnection Connection, CSqlParser Sentence, string RowId, long SessionId)
        {
            var guid = Guid.NewGuid();
            // OperId is the row id, a dash and a 32-hex-digit GUID. Row id 'AB12' gives a
            // 37-character value, which is cut with Left to m_nOperIdLength when longer and then
            // upper-cased.
            string OperId = RowId + "-" + guid.ToString("N");
            if (OperId.Length > m_nOperIdLength)
                OperId = OperId.Left(m_nOperIdLength);
            OperId = OperId.ToUpper();
            string ts = DateTime.Now.ToString();
            string strsql;
            string strOld = Sentence.RegenerateSql();
            // The stored SQL text has quotes doubled and then backslashes doubled, so n='a\b' is
            // stored as n=''a\\b''.
            string strNew = strOld.Replace("'", "''");
            strNew = strNew.Replace("\\", "\\\\");
            // Without a session id the SESSIONID column is left out of the insert.
            if (SessionId <= 0)
                strsql = string.Format("INSERT INTO master_replica_queue ({0},OPERID,TIMESTAMP,OPER,MID,{1}) VALUES ('{2}','{3}','{4}',{5},{6},'{7}')",
                        m_strRowIdFieldName, m_strSqlFieldName, EscapeSqlValue(RowId), EscapeSqlValue(OperId), ts, (int)Sentence.SqlType, m_nMid, strNew);
            else
                strsql = string.Format("INSERT INTO master_replica_queue ({0},OPERID,TIMESTAMP,OPER,SESSIONID,MID,{1}) VALUES ('{2}','{3}','{4}',{5},{6},{7},'{8}')",
                        m_strRowIdFieldName, m_strSqlFieldName, EscapeSqlValue(RowId), EscapeSqlValue(OperId), ts, (int)Sentence.SqlType, SessionId, m_nMid, strNew);
            // Execute Sql (insert operation in queue) / no replication
            try
            {
                if (false == Connection.Execute(strsql))
                    return false;
                // A queue insert that reports no positive row id counts as a failure.
                if (Connection.LastInsertedRowId() <= 0)
                    return false;
                return true;
            }
            catch (Exception x)
            {
                LoggerManager.DebugLog(this.GetType(), "DbConnectionData::InsertOperInqueue exception: {0}", x.Message);
                throw;
            }
        }

        /// <summary>
        /// Opens a reader for Sentence on Connection or, when that is null, on m_Conn. Returns null
        /// only when m_Conn could not be created.
        /// </summary>
        public override WeldaNex.DbDataReader CreateRecordset(WeldaNex.DbConnection Connection, string Sentence, int MaxRows, bool CloseConnection)
        {
            WeldaNex.DbConnection lconn = Connection; // Si Connection es null, ejecutamos sobre la conexion explicita
            WeldaNex.DbDataReader recordset = null;

            try
            {
                if (lconn == null)
                {
                    CreateConnection();
                    lconn = m_Conn;
                    if (lconn == null) // Error creando la conexion
                        return null;
                }

                recordset = lconn.CreateDataReader(Sentence, MaxRows, CloseConnection);
                if (MaxRows == 1) // Return a disconnected recordset (one record only)
                {
                    var drecset = new Core.Connectors.CDalvidexDisconnectedDataReader();
                    drecset.LoadData(recordset, MaxRows);
                    recordset.Dispose();
                    recordset = null;
                    return drecset;
                }
                return recordset;
            }
            catch (Exception x)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexDbConnectionData::CreateRecordset failed: {0}", x.Message);
                if (recordset != null)
                {
                    recordset.Dispose();
                    recordset = null;
                }
                // Only a connection that came from m_Conn is disposed here, and m_Conn is cleared so
                // the next call makes a new one. A connection passed in by the caller is left open.
                if ((Connection == null) && (lconn != null))
                {
                    lconn.Dispose();
                    lconn = null;
                    m_Conn = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the dbms description's init strings and then the configured ones, in order. Stops
        /// and returns false at the first one whose result converts to false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool ExecuteInitStrings(WeldaNex.DbConnection Connection)
        {
            // Initialize Connection with required strings.
            if (m_dbms != null)
            {
                foreach (string istr in m_dbms.InitStrings)
                {
                    if (!Convert.ToBoolean(ExecuteSqlString(Connection, istr, false)))
                        return false;
                }
            }
            foreach (string istr in m_lstInitStrings)
            {
                if (!Convert.ToBoolean(ExecuteSqlString(Connection, istr, false)))
                    return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool Initialize()
        {
            // Initialization for this datasource only
            if (m_bIsReplicating)
                if (!InitializeReplication())
                    return false;
            return true;
        }

        /// <summary>
        /// Looks for the replication configuration file in the app's local folder. It tries the
        /// explicit m_strRplFilename if set, otherwise the name CompeteFilename gives for
        /// rpldefs.xml, which is stored in m_strRplFilename when found, and otherwise
        /// LoadRegistryData. A false from that last step throws.
        /// </summary>
        private bool InitializeReplication()
        {
            string uristr;
            StorageFile rplFile;

            // An explicit replication file name is tried first and used when found. A missing file
            // throws with the name in the message.
            if (!CStringUtils.IsEmptyString(m_strRplFilename))
            {
                // Si disponemos de nombre especifico de fichero de configuracion
                // usamos este.
                try
                {
                    // GetFileAsync is waited on through .Result, which blocks the calling thread;
                    // a missing file surfaces as an exception from that wait.
                    rplFile = ApplicationData.Current.LocalFolder.GetFileAsync(m_strRplFilename).AsTask().Result;
                    return true;
                }
                catch (Exception x)
                {
                    throw new Exception("Error accediendo al fichero de configuración de réplica '" + m_strRplFilename + "'." + x.Message);
                }
            }
            // Comprobamos el fichero de configuracion de la replica
            uristr = m_owner.CompeteFilename("rpldefs.xml");
            try
            {
                rplFile = ApplicationData.Current.LocalFolder.GetFileAsync(uristr).AsTask().Result;
                m_strRplFilename = uristr;
                return true;
            }
            catch (Exception x)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexDbConnectionData::InitializeReplication Error: {0}", x.Message);
            }

            if (LoadRegistryData())
                return true;
            throw new Exception("Ha ocurrido un error cargando los datos de configuración de la réplica. Posiblemente el registro no esté configurado correctamente.");
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool LoadRegistryData()
        {
            return true;
        }

        /// <summary>
        /// Builds m_Conn from m_strConnString as given, with no file-name resolution here, and runs
        /// the init strings on it. If they report false, m_Conn is disposed and left null, which
        /// ExecuteParsedSql and CreateRecordset check for.
        /// </summary>
        public void CreateConnection()
        {
            // The explicit connection is created once. Later calls return at once and reuse it,
            // until a failure clears it.
            if (m_Conn == null)
            {
                if (!String.IsNullOrEmpty(m_strConnString))
                {
                    m_Conn = new WeldaNex.CDalvidexSqliteConnection(m_strConnString);
                }
                else
                    m_Conn = new WeldaNex.CDalvidexSqliteConnection();
            }
            else
                return;
            if (m_Conn == null)
                return;
            try
            {
                // m_Conn is passed explicitly, so the ExecuteSqlString calls inside do not
                // re-enter CreateConnection.
                if (!ExecuteInitStrings(m_Conn))
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
            }
            catch (Exception)
            {
                m_Conn.Dispose();
                m_Conn = null;
                throw;
            }
        }

        /// <summary>
        /// Closes and drops the shared connection and disposes the three per-thread slots. The
        /// fields are set to null, so a repeated Dispose does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_Conn != null)
                {
                    m_Conn.Close();
                    m_Conn.Dispose();
                    m_Conn = null;
                }
                if (m_nLastInsertedId != null)
                    m_nLastInsertedId.Dispose();
                m_nLastInsertedId = null;
                if (m_strLastInsertedTable != null)
                    m_strLastInsertedTable.Dispose();
                m_strLastInsertedTable = null;
                if (m_nLastRecordsAffected != null)
                    m_nLastRecordsAffected.Dispose();
                m_nLastRecordsAffected = null;
            }
        }

        /// <summary>
        /// Declares that this source takes CSqlParser sentences, which ExecuteParsedSql and the
        /// parser overloads of CreateRecordset accept.
        /// </summary>
        public override bool AcceptsParsedSentences
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => true;
        }

        public override bool RetrievesAutonumericKeys
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => true;
        }

        /// <summary>
        /// Both parser overloads turn the sentence back into SQL and use the string version.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override WeldaNex.DbDataReader CreateRecordset(WeldaNex.DbConnection conn, CSqlParser Sentence)
        {
            return CreateRecordset(conn, Sentence.RegenerateSql(), -1, false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override WeldaNex.DbDataReader CreateRecordset(WeldaNex.DbConnection Connection, CSqlParser Sentence, int MaxRows, bool CloseConnection)
        {
            return CreateRecordset(Connection, Sentence.RegenerateSql(), MaxRows, CloseConnection);
        }


        /// <summary>
        /// Returns the numeric key of the row with RowId. If this thread's last statement was an
        /// INSERT into TableName (compared without case) with a positive id, that id is returned
        /// without a query: after inserting into 'Orders' with new id 42, a call for 'orders' gives
        /// 42. Otherwise KeyName is selected by row id, and -1 is returned when no row matches.
        /// </summary>
        public override long RetrieveNumericKey(string TableName, string KeyName, string RowIdFieldName, string RowId)
        {
            try
            {
                if (TableName.Equals(m_strLastInsertedTable.Value, StringComparison.OrdinalIgnoreCase) && m_nLastInsertedId.Value > 0)
                    return m_nLastInsertedId.Value;

                WeldaNex.DbDataReader recordset = null;
                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT ").Append(KeyName).Append(" FROM ").Append(TableName).Append(" WHERE ").Append(RowIdFieldName).Append("=").Append(RowId);
                // If the query cannot be opened, the row is deleted and an error is raised.
                if ((recordset = CreateRecordset(sql.ToString())) == null)
                {
                    sql = new StringBuilder();
                    sql.Append("DELETE FROM ").Append(TableName).Append(" WHERE ").Append(RowIdFieldName).Append("=").Append(RowId);
                    ExecuteSqlString(sql.ToString());
                    sql = new StringBuilder("{0} failed. Cannot get Object ID.");
                    sql.Replace("{0}", "RetrieveNumericKey");
                    throw new CDalvidexGenericException(-1999, sql.ToString());
                }

                long obId = -1;
                if (recordset.Read())
                {
                    object value = null;
                    value = recordset.GetValue(recordset.GetOrdinal(KeyName));
                    obId = CNumberUtils.SafeToLong(value);
                    // A key of 0 means the field is not autonumbered here. The row is deleted and
                    // an error thrown, or a different error if the delete itself returns null.
                    if (obId == 0)
                    {
                        // Si el id es 0 (el campo NO ES AUTONUMERIC) borrar el registro antiguo
                        // ya que la tabla no es compatible con la réplica...
                        sql = new StringBuilder();
                        sql.Append("DELETE FROM ").Append(TableName).Append(" WHERE ").Append(RowIdFieldName).Append("=").Append(RowId);
                        if (ExecuteSqlString(sql.ToString()) == null)
                            throw new CDalvidexGenericException(-19887, "Error getting autonumeric ID.");
                        sql = new StringBuilder("{0} failed. Field '{1}' seems to be non-identity or it is not being updated.");
                        sql.Replace("{0}", "RetrieveNumericKey").Replace("{1}", KeyName);
                        throw new CDalvidexGenericException(-19899, sql.ToString());
                    }
                }
                recordset.Dispose();
                recordset = null;
                return obId;
            }
            finally 
            {
                // The per-thread values are always cleared here, so the shortcut above serves at
                // most one call per statement.
                m_nLastInsertedId.Value = m_nLastRecordsAffected.Value = -1;
                m_strLastInsertedTable.Value = string.Empty;
            }
        }

        /// <summary>
        /// Uses this thread's count only when the last statement was on TableName (compared without
        /// case); otherwise defers to the base class. The count is -1 unless that statement was an
        /// INSERT, UPDATE or DELETE.
        /// </summary>
        public override long LastAffectedRecords(string TableName)
        {
            if (TableName.Equals(m_strLastInsertedTable.Value, StringComparison.OrdinalIgnoreCase))
                return m_nLastRecordsAffected.Value;
            return base.LastAffectedRecords(TableName);
        }

        /// <summary>
        /// Returns true when no row in TableName has RowID in the row-id field, so an existing id
        /// gives false. The reader is disposed in every case, and an error while disposing it is
        /// ignored.
        /// </summary>
        public override bool IsUniqueRowID(WeldaNex.DbConnection conn, string TableName, string RowID)
        {
            WeldaNex.DbDataReader recordset = null;
            bool result = false;

            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT ").Append(this.RowIdFieldName).Append(" FROM ").Append(TableName).Append(" WHERE ").Append(this.RowIdFieldName).Append("='").Append(EscapeSqlValue(RowID)).Append("'");
                if ((recordset = this.CreateRecordset(conn, sql.ToString(), -1, false)) == null)
                {
                    sql = new StringBuilder("{0} failed. Cannot open data source.");
                    sql.Replace("{0}", "CDalvidexDataCollection::IsUniqueRowId");
                    throw new CDalvidexGenericException(-1999, sql.ToString());
                }

                if (recordset.Read())
                {
                    result = true;
                }
                else
                {
                    result = false;
                }

                return !result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (recordset != null)
                {
                    try
                    {
                        recordset.Dispose();
                    }
                    catch
                    {
                    }
                    recordset = null;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RollbackSessionIds()
        {
            // 0 selects the branch of RollbackSessionId that drops every uncommitted session.
            RollbackSessionId(0);
        }

        /// <summary>
        /// Ids are unique across the threads using this instance because of Interlocked.Increment,
        /// and restart at 1 when NodeData resets the counter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected long GenerateSessionId()
        {
            if (!m_bHasSessionId)
                return 0;
            long num = Interlocked.Increment(ref m_nSessionIdCounter);
            return num;
        }

        protected void RollbackSessionId(long SessionId)
        {
            if (!m_bHasSessionId)
                return;
            string strsql;
            // A positive id removes only that operation's queue rows. Any other value selects the
            // rows still under a session id: committed rows have SESSIONID NULL and stay queued.
            if (SessionId > 0)
                strsql = string.Format("DELETE FROM master_replica_queue WHERE SESSIONID={0}", SessionId);
            else
                strsql = "DELETE FROM master_replica_queue WHERE (SESSIONID IS NOT NULL) AND (SESSIONID<>0)";
            try
            {
                // Failures are ignored, so a rollback never throws over the exception that led to
                // it.
                ExecuteLocalSqlString(null, strsql);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets SESSIONID to NULL on the session's queue rows, turning them into committed rows
        /// that RollbackSessionIds leaves in place. Errors are ignored, as in rollback.
        /// </summary>
        protected void CommitSessionId(long SessionId)
        {
            if (!m_bHasSessionId)
                return;
            string strsql = string.Format("UPDATE master_replica_queue SET SESSIONID=NULL WHERE SESSIONID={0}", SessionId);
            try
            {
                ExecuteLocalSqlString(null, strsql);
            }
            catch
            {
            }
        }
    }
}
