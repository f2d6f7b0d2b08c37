using System;
using Dalvidex.SqlManage;

namespace WeldaNex
{
    /// <summary>
    /// A connection of the Dalvidex driver layer. Open returns whether the connection could be
    /// opened; statements run as plain SQL text or as a parsed sentence.
    /// </summary>
    public abstract class DbConnection : IDisposable
    {
        public abstract string ConnectionString { get; set; }

        public abstract ConnectionState State { get; }

        public abstract string Database { get; }

        public abstract string DataSource { get; }

        public abstract string ServerVersion { get; }

        /// <summary>
        /// True when the connection runs parsed sentences (Execute(CSqlParser), CreateDataReader(CSqlParser)).
        /// </summary>
        public abstract bool AcceptsParsedSentences { get; }

        public abstract bool Open();

        public abstract bool Open(string ConnectionString);

        public abstract void Close();

        public abstract bool Execute(string Sentence);

        public abstract bool Execute(CSqlParser Sentence);

        public abstract DbDataReader CreateDataReader(string Sentence, int MaxRows, bool CloseConnection = false);

        public abstract DbDataReader CreateDataReader(CSqlParser Sentence);

        public abstract long LastInsertedRowId();

        public abstract long LastRowsAffected();

        public abstract void BeginTrans();

        public abstract object Commit();

        public abstract void Rollback();

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                this.Close();
        }
    } // DbConnection
}
