/*
 * Adapts a SqliteDataReader to the Dalvidex DbDataReader contract by forwarding each member
 * through Rs. Rs throws once Close has cleared the reader field.
 * CDalvidexSqliteConnection.CreateDataReader passes in both the result and its command. Close
 * releases them in order: the reader, then the command, then the connection if requested, and last
 * the base flag.
 */
using System;
using System.Collections;
using Microsoft.Data.Sqlite;

namespace WeldaNex
{
    /// <summary>
    /// Forward reader over a Microsoft.Data.Sqlite result. Closing it closes its command, and its
    /// connection too when it was asked for with CloseConnection.
    /// </summary>
    public class CDalvidexSqliteDataReader : DbDataReader
    {
        private SqliteDataReader m_rs;
        private SqliteCommand m_cmd;

        public CDalvidexSqliteDataReader(SqliteDataReader SourceRs, SqliteCommand SourceCmd)
        {
            m_rs = SourceRs;
            m_cmd = SourceCmd;
            // m_bOpen is the base class flag behind IsClosed; base.Close at the end of Close
            // clears it.
            m_bOpen = true;
        }

        public bool CloseConnection { get; set; }

        /// <summary>
        /// After Close, every forwarded member throws InvalidOperationException here instead of a
        /// null reference error.
        /// </summary>
        private SqliteDataReader Rs => m_rs ?? throw new InvalidOperationException("Data Reader is closed.");

        public override int Depth => Rs.Depth;
        public override int FieldCount => Rs.FieldCount;
        public override bool HasRows => Rs.HasRows;
        public override int RecordsAffected => Rs.RecordsAffected;
        public override object this[int ordinal] => Rs[ordinal];
        public override object this[string name] => Rs[name];
        public override bool GetBoolean(int ordinal) => Rs.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => Rs.GetByte(ordinal);
        public override char GetChar(int ordinal) => Rs.GetChar(ordinal);
        public override string GetDataTypeName(int ordinal) => Rs.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => Rs.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => Rs.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => Rs.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => Rs.GetEnumerator();
        public override Type GetFieldType(int ordinal) => Rs.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => Rs.GetFloat(ordinal);
        public override short GetInt16(int ordinal) => Rs.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => Rs.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => Rs.GetInt64(ordinal);
        public override string GetName(int ordinal) => Rs.GetName(ordinal);
        public override int GetOrdinal(string name) => Rs.GetOrdinal(name);
        /// <summary>
        /// Any stored type is converted to text with the invariant culture, so no TEXT column is
        /// needed. For example, INTEGER 42 gives "42" and REAL 1.5 gives "1.5" whatever the current
        /// culture. NULL gives null instead of throwing.
        /// </summary>
        public override string GetString(int ordinal) => Rs.IsDBNull(ordinal) ? null : Convert.ToString(Rs.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
        public override object GetValue(int ordinal) => Rs.GetValue(ordinal);
        public override bool IsDBNull(int ordinal) => Rs.IsDBNull(ordinal);
        public override bool NextResult() => Rs.NextResult();
        public override bool Read() => Rs.Read();

        /// <summary>
        /// Close can be called more than once: each step clears its field, so a second call
        /// disposes nothing again. When CloseConnection is false, Connection stays set.
        /// </summary>
        public override void Close()
        {
            if (m_rs != null)
            {
                m_rs.Dispose();
                m_rs = null;
            }
            if (m_cmd != null)
            {
                m_cmd.Dispose();
                m_cmd = null;
            }
            if (CloseConnection && Connection != null)
            {
                Connection.Close();
                Connection = null;
            }
            base.Close();
        }
    } // CDalvidexSqliteDataReader
}
