/*
 * Presents a buffer of rows received from a data server through the DbDataReader interface.
 * LoadData hands over the buffer and marks the reader open; Read then advances the buffer's cursor
 * and, when the buffered rows run out before the end of the result, asks the owning connection to
 * fetch more into the same buffer. Typed getters all go through GetValue and convert the current
 * row's object, and the accessors that touch rows throw once Close has cleared the buffer.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Dalvidex.DalvidexUtils;
using Dalvidex.DataServerUtils;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// Dalvidex TCP Data Reader
    /// </summary>
    public class CDalvidexTcpDbDataReader : WeldaNex.DbDataReader
    {
        /// <summary>
        /// Rows buffer
        /// </summary>
        protected CDalvidexDataServerRowData m_rows;

        /// <summary>
        /// Index pointer
        /// </summary>
        protected int m_nIndex = -1;

        /// <summary>
        /// Connection that can refill m_rows; when null, Read stops at the last buffered row.
        /// </summary>
        protected CDalvidexTcpDbConnection m_ownerConn;

        /// <summary>
        /// Close connection when disposin
        /// </summary>
        public bool CloseConnection { get; set; }

        public override int Depth { get { return 0; } }

        public override int FieldCount
        {
            get
            {
                if (m_rows == null) throw new InvalidOperationException("Data Reader is not open.");
                return m_rows.FieldCount;
            }
        }

        public override bool HasRows
        {
            get
            {
                if (m_rows == null) throw new InvalidOperationException("Data Reader is not open.");
                return m_rows.RowCount > 0;
            }
        }

        public override int RecordsAffected
        {
            get
            {
                if (m_rows == null) throw new InvalidOperationException("Data Reader is not open.");
                // Returns the buffer's RowCount cast to int rather than a count of changed rows.
                return (int)m_rows.RowCount;
            }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return this[GetOrdinal(name)]; }
        }

        public override bool GetBoolean(int ordinal)
        {
            // Bool, int, long, string and date go through the SafeTo helpers; the other getters
            // use Convert, which turns a null value into zero.
            return CObjUtils.SafeToBool(GetValue(ordinal));
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal));
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override char GetChar(int ordinal)
        {
            return Convert.ToChar(GetValue(ordinal));
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override string GetDataTypeName(int ordinal)
        {
            if (m_rows == null) throw new Exception("Invalid operation. No current row.");
            Type fieldType = m_rows.GetFieldType(ordinal);
            return fieldType.ToString();
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return CObjUtils.SafeToDate(GetValue(ordinal)).Value;
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal));
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal));
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            throw new NotImplementedException();
        }

        public override Type GetFieldType(int ordinal)
        {
            if (m_rows == null) throw new Exception("Resultset is not open.");
            return m_rows.GetFieldType(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal));
        }

        public override Guid GetGuid(int ordinal)
        {
            throw new NotImplementedException();     
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal));
        }

        public override int GetInt32(int ordinal)
        {
            return CNumberUtils.SafeToInt(GetValue(ordinal));
        }

        public override long GetInt64(int ordinal)
        {
            return CNumberUtils.SafeToLong(GetValue(ordinal));
        }

        public override string GetName(int ordinal)
        {
            if (m_rows == null) throw new Exception("Resultset is not open.");
            return m_rows.GetFieldName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            if (m_rows == null) throw new Exception("Resultset is not open.");
            return m_rows.GetOrdinal(name);
        }

        public override string GetString(int ordinal)
        {
            return CStringUtils.SafeToString(GetValue(ordinal));
        }

        public override string GetString(string name)
        {
            return GetString(GetOrdinal(name));
        }

        /// <summary>
        /// Only a CDalvidexTcpDbConnection is kept. Any other connection is stored as null, which
        /// also stops Read from fetching further rows.
        /// </summary>
        public override WeldaNex.DbConnection Connection
        {
            get
            {
                return m_ownerConn;
            }
            set
            {
                m_ownerConn = value as CDalvidexTcpDbConnection;
            }
        }

        public override object GetValue(int ordinal)
        {
            if (m_rows == null) throw new Exception("Resultset is not open.");
            return m_rows.GetObject(ordinal);
        }

        public override int GetValues(object[] values)
        {
            throw new NotImplementedException();
        }

        public override bool IsDBNull(int ordinal)
        {
            object val = GetValue(ordinal);
            // Treats a null object from the buffer as a database null.
            return (val == null);
        }

        public override bool NextResult()
        {
            throw new NotImplementedException();
        }

        public override bool Read()
        {
            if (m_rows == null) throw new Exception("Resultset is not open.");
            // move the cursor to next position
            bool bOk = m_rows.Read();
            if (bOk) return true;
            if (m_rows.Eof) return false; // no more rows avaiable
            if (m_ownerConn == null) return false; // no more rows available and no owner to fetch another row.
            return m_ownerConn.FetchRows(m_rows);
        }

        /// <summary>
        /// Also disposes the owning connection when CloseConnection is set, then drops the
        /// reference so a second Close does not dispose it again.
        /// </summary>
        public override void Close()
        {
            m_rows = null;
            if (CloseConnection && m_ownerConn != null) m_ownerConn.Dispose();
            m_ownerConn = null;
            m_nIndex = -1;
            m_bOpen = false;
            base.Close();
        }

        /// <summary>
        /// Closes regardless of the disposing flag.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Close();
        }

        public override bool IsClosed
        {
            get { return (!m_bOpen); }
        }

        /// <summary>
        /// Loads the rows to read
        /// </summary>
        /// <param name="Rows">Rows buffer</param>
        internal void LoadData(Dalvidex.DataServerUtils.CDalvidexDataServerRowData Rows)
        {
            // Replaces any previous buffer and marks the reader open; Read and the getters throw
            // until this has been called.
            m_rows = Rows;
            m_bOpen = true;
        }
    }
}
