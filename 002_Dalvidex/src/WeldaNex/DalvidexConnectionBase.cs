using System;
using System.Collections.Generic;
using System.Text;
using Dalvidex.SqlManage;

namespace WeldaNex
{
    /// <summary>
    /// Base of the Dalvidex connections: keeps the connection string and its "key=value;" parameters,
    /// the state and the name, and gives the defaults of a connection without transactions, insert
    /// ids or affected counts.
    /// </summary>
    public abstract class DalvidexConnectionBase : DbConnection
    {
        protected ConnectionState m_state = ConnectionState.Closed;
        protected string m_strConnString;
        protected Dictionary<string, string> m_lstParams;
        protected System.Data.Common.DbTransaction m_trans;

        /// <summary>
        /// The name of the connection data that made this connection.
        /// </summary>
        public string Name { get; set; }

        // Settings the connection data hands on to the drivers it creates.
        public bool LocalConnection { get; set; }
        public string Datemask { get; set; }
        public string RowIdFieldName { get; set; }
        public int RowIdLength { get; set; }
        public string SqlFieldName { get; set; }
        public Encoding Encoding { get; set; }

        public override ConnectionState State => m_state;

        public override string ConnectionString
        {
            get => m_strConnString;
            set
            {
                m_strConnString = value;
                ParseConnString();
            }
        }

        /// <summary>
        /// Same parsing as CDalvidexConnectionData: split on ';', the key before the first '=' in
        /// lower case, the rest as the value; a repeated key keeps its last value.
        /// </summary>
        protected virtual void ParseConnString()
        {
            m_lstParams = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(m_strConnString))
                return;
            foreach (string strPart in m_strConnString.Split(';'))
            {
                int nPos = strPart.IndexOf('=');
                if (nPos >= 0)
                    m_lstParams[strPart.Substring(0, nPos).ToLower()] = strPart.Substring(nPos + 1);
            }
        }

        /// <summary>
        /// Returns empty when nothing was parsed and null when the key is absent.
        /// </summary>
        protected virtual string GetConnectionParam(string ParamName)
        {
            if (m_lstParams == null)
                return string.Empty;
            string strValue;
            m_lstParams.TryGetValue(ParamName.ToLower(), out strValue);
            return strValue;
        }

        /// <summary>
        /// A read-only connection (the Remote one hands its parsed sentences here) runs no statements.
        /// </summary>
        public override bool Execute(string Sentence)
        {
            throw new NotSupportedException(GetType().Name + " does not execute statements.");
        }

        public override DbDataReader CreateDataReader(CSqlParser Sentence) => CreateDataReader(Sentence.RegenerateSql(), -1, false);

        public override long LastInsertedRowId() => -1;

        public override long LastRowsAffected() => -1;

        public override void BeginTrans()
        {
            // A connection without transactions runs each statement as it comes.
        }

        /// <summary>
        /// Commits the transaction a driver opened in BeginTrans; null when there is none.
        /// </summary>
        public override object Commit()
        {
            if (m_trans == null)
                return null;
            m_trans.Commit();
            m_trans.Dispose();
            m_trans = null;
            return true;
        }

        public override void Rollback()
        {
            if (m_trans == null)
                return;
            m_trans.Rollback();
            m_trans.Dispose();
            m_trans = null;
        }
    } // DalvidexConnectionBase
}
