/*
 * Wraps a Microsoft.Data.Sqlite connection so it can serve as a Dalvidex DalvidexConnectionBase.
 * The field m_conn and the flag m_state change together in Open and Close. Every statement goes
 * through NewCommand, which opens the connection when needed and enlists the command in the
 * transaction that BeginTrans stored; the base class's Commit or Rollback ends that transaction.
 * Execute keeps the affected row count for LastRowsAffected. CreateDataReader hands its command to
 * the reader, which then disposes it. A SqliteException from opening, executing or creating a
 * reader is rethrown as DbException carrying SqliteErrorCode.
 */
using System;
using Microsoft.Data.Sqlite;
using Dalvidex.SqlManage;

namespace WeldaNex
{
    /// <summary>
    /// The SQLite driver over Microsoft.Data.Sqlite. The connection string is a database file name
    /// or "Data Source=file;…" (other keys are Dalvidex settings and are left to the caller). A
    /// statement or reader opens the connection when it is closed. An SQL error throws DbException
    /// with SQLite's error code.
    /// </summary>
    public class CDalvidexSqliteConnection : DalvidexConnectionBase
    {
        protected SqliteConnection m_conn;
        /// <summary>
        /// Stays -1 until an Execute succeeds and goes back to -1 when one fails, so
        /// LastRowsAffected gives no stale count after a failed statement.
        /// </summary>
        protected long m_nLastRowsAffected = -1;

        public CDalvidexSqliteConnection()
        {
        }

        public CDalvidexSqliteConnection(string ConnString)
        {
            this.ConnectionString = ConnString;
        }

        #region PROPERTIES
        public string DbmsName => "sqlite";

        public override string Database => DataSource;
        /// <summary>
        /// A string with no '=' is taken whole as the file name, so "app.db" gives "app.db". A
        /// string with '=' is read from the parsed parameters, so "Data Source=app.db;Mode=X" gives
        /// "app.db". Such a string without a data source key gives null here, and Open rejects
        /// that.
        /// </summary>
        public override string DataSource => m_strConnString == null ? null : (m_strConnString.Contains("=") ? GetConnectionParam("data source") : m_strConnString);
        /// <summary>
        /// Null while the connection is closed, since m_conn is set only by a successful Open.
        /// </summary>
        public override string ServerVersion => m_conn?.ServerVersion;
        public override bool AcceptsParsedSentences => true;
        #endregion PROPERTIES

        #region METHODS
        public override bool Open()
        {
            // Any state other than Closed counts as open. NewCommand calls Open before every
            // statement, and this return keeps the existing connection and its transaction.
            if (m_state != ConnectionState.Closed)
                return true;
            if (string.IsNullOrEmpty(DataSource))
                throw new DbException(-1, "Missing data source in the connection string.");
            // Only the data source is passed on to SQLite; the other Dalvidex keys of the string
            // never reach it.
            m_conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DataSource }.ToString());
            try
            {
                m_conn.Open();
            }
            catch (SqliteException x)
            {
                // A failed open leaves m_conn null and m_state Closed, so the next Open starts
                // again from scratch.
                m_conn.Dispose();
                m_conn = null;
                throw new DbException(x.SqliteErrorCode, x.Message, x);
            }
            m_state = ConnectionState.Open;
            return true;
        }

        public override bool Open(string ConnectionString)
        {
            this.ConnectionString = ConnectionString;
            return Open();
        }

        public override void Close()
        {
            // A pending transaction is disposed without a commit, and disposing an uncommitted
            // SqliteTransaction rolls it back.
            if (m_trans != null)
            {
                m_trans.Dispose();
                m_trans = null;
            }
            if (m_conn != null)
            {
                m_conn.Dispose();
                m_conn = null;
            }
            m_state = ConnectionState.Closed;
        }

        /// <summary>
        /// The cast binds each command to the transaction BeginTrans opened, or to none when
        /// m_trans is null.
        /// </summary>
        private SqliteCommand NewCommand(string Sentence)
        {
            Open();
            SqliteCommand cmd = m_conn.CreateCommand();
            cmd.CommandText = Sentence;
            cmd.Transaction = (SqliteTransaction)m_trans;
            return cmd;
        }

        public override bool Execute(string Sentence)
        {
            using (SqliteCommand cmd = NewCommand(Sentence))
            {
                try
                {
                    m_nLastRowsAffected = cmd.ExecuteNonQuery();
                }
                catch (SqliteException x)
                {
                    m_nLastRowsAffected = -1;
                    throw new DbException(x.SqliteErrorCode, x.Message, x);
                }
            }
            // Always true; failures surface only as DbException.
            return true;
        }

        public override bool Execute(CSqlParser Sentence) => Execute(Sentence.RegenerateSql());

        /// <summary>
        /// MaxRows is left to the sentence (the callers add TOP/LIMIT themselves). The reader carries
        /// this connection and closes it too when CloseConnection is set.
        /// </summary>
        public override DbDataReader CreateDataReader(string Sentence, int MaxRows, bool CloseConnection = false)
        {
            // The command is not in a using block. On success the reader takes ownership and
            // disposes it in Close; only the failure path disposes it here.
            SqliteCommand cmd = NewCommand(Sentence);
            try
            {
                CDalvidexSqliteDataReader reader = new CDalvidexSqliteDataReader(cmd.ExecuteReader(), cmd);
                // Close on the reader uses this connection when CloseConnection is true.
                reader.Connection = this;
                reader.CloseConnection = CloseConnection;
                return reader;
            }
            catch (SqliteException x)
            {
                cmd.Dispose();
                throw new DbException(x.SqliteErrorCode, x.Message, x);
            }
        }

        public override long LastInsertedRowId()
        {
            // With no open connection, -1 is returned rather than letting NewCommand open a new
            // connection. On a fresh connection last_insert_rowid would give 0.
            if (m_conn == null)
                return -1;
            using (SqliteCommand cmd = NewCommand("SELECT last_insert_rowid()"))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public override long LastRowsAffected() => m_nLastRowsAffected;

        /// <summary>
        /// A second call while a transaction is pending keeps the first one, so nested calls share
        /// one transaction, which a single Commit or Rollback ends.
        /// </summary>
        public override void BeginTrans()
        {
            Open();
            if (m_trans == null)
                m_trans = m_conn.BeginTransaction();
        }

        #endregion METHODS
    } // CDalvidexSqliteConnection
}
