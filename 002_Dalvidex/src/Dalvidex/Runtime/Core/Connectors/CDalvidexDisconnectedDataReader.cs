/*
 * Copies the schema and rows of another reader into lists once, then serves them as a forward-only
 * reader with no live connection. LoadData fills three parallel stores: m_lstFields and m_lstTypes
 * share one index per column, and each row array has one slot per field. Read moves a cursor over
 * m_rows. Every value getter goes through the indexer and CurrentRow, so it throws until Read has
 * returned true. Typed getters convert with the invariant culture instead of casting, so a stored
 * value of another type is coerced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using WeldaNex;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// An in-memory copy of the rows of another reader, readable after that reader and its
    /// connection are gone. NULL values are kept as null.
    /// </summary>
    public class CDalvidexDisconnectedDataReader : DbDataReader
    {
        /// <summary>
        /// Column names in source order; the position here is the ordinal that every getter and
        /// every row array uses.
        /// </summary>
        protected List<string> m_lstFields = new List<string>();
        protected List<Type> m_lstTypes = new List<Type>();
        protected List<object[]> m_rows = new List<object[]>();
        /// <summary>
        /// Cursor into m_rows: -1 before the first Read, and m_rows.Count once reading has passed
        /// the end.
        /// </summary>
        protected int m_nCurrentRow = -1;

        /// <summary>
        /// Copies up to MaxRows rows (all of them when MaxRows is 0 or less) from the source's
        /// current position.
        /// </summary>
        public void LoadData(DbDataReader Source, int MaxRows)
        {
            m_lstFields.Clear();
            m_lstTypes.Clear();
            m_rows.Clear();
            for (int i = 0; i < Source.FieldCount; i++)
            {
                m_lstFields.Add(Source.GetName(i));
                m_lstTypes.Add(Source.GetFieldType(i));
            }
            // The limit is checked before Source.Read, so once MaxRows rows are copied the source
            // is not advanced further; with MaxRows 2 and five source rows, two are copied and
            // three stay unread in the source.
            while ((MaxRows <= 0 || m_rows.Count < MaxRows) && Source.Read())
            {
                object[] row = new object[m_lstFields.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = Source.IsDBNull(i) ? null : Source.GetValue(i);
                m_rows.Add(row);
            }
            m_nCurrentRow = -1;
            m_bOpen = true;
        }

        protected object[] CurrentRow
        {
            get
            {
                if (m_nCurrentRow < 0 || m_nCurrentRow >= m_rows.Count)
                    throw new InvalidOperationException("No current row.");
                return m_rows[m_nCurrentRow];
            }
        }

        public override int Depth => 0;

        public override int FieldCount => m_lstFields.Count;

        public override bool HasRows => m_rows.Count > 0;

        public override int RecordsAffected => -1;

        public override object this[int ordinal] => CurrentRow[ordinal];

        public override object this[string name] => CurrentRow[GetOrdinal(name)];

        /// <summary>
        /// A null (NULL) value goes through Convert as the type's default, so GetBoolean gives
        /// false and GetInt32 gives 0 instead of throwing; IsDBNull tells the two apart.
        /// </summary>
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(this[ordinal]);

        public override byte GetByte(int ordinal) => Convert.ToByte(this[ordinal]);

        public override char GetChar(int ordinal) => Convert.ToChar(this[ordinal]);

        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal)?.Name;

        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(this[ordinal], CultureInfo.InvariantCulture);

        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(this[ordinal], CultureInfo.InvariantCulture);

        public override double GetDouble(int ordinal) => Convert.ToDouble(this[ordinal], CultureInfo.InvariantCulture);

        public override IEnumerator GetEnumerator() => m_rows.GetEnumerator();

        public override Type GetFieldType(int ordinal) => m_lstTypes[ordinal];

        public override float GetFloat(int ordinal) => Convert.ToSingle(this[ordinal], CultureInfo.InvariantCulture);

        public override short GetInt16(int ordinal) => Convert.ToInt16(this[ordinal], CultureInfo.InvariantCulture);

        public override int GetInt32(int ordinal) => Convert.ToInt32(this[ordinal], CultureInfo.InvariantCulture);

        public override long GetInt64(int ordinal) => Convert.ToInt64(this[ordinal], CultureInfo.InvariantCulture);

        public override string GetName(int ordinal) => m_lstFields[ordinal];

        /// <summary>
        /// Case is ignored; an unknown name throws IndexOutOfRangeException.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            // The first name that matches without regard to case wins, so of two columns differing
            // only in case, the later one cannot be reached by name.
            int n = m_lstFields.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
            if (n < 0)
                throw new IndexOutOfRangeException(name);
            return n;
        }

        public override string GetString(int ordinal)
        {
            object value = this[ordinal];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override object GetValue(int ordinal) => this[ordinal];

        public override bool IsDBNull(int ordinal) => this[ordinal] == null;

        public override bool NextResult() => false;

        public override bool Read()
        {
            // The cursor stops at m_rows.Count: with two rows the calls return true, true, false,
            // and any later call stays false without moving.
            if (m_nCurrentRow < m_rows.Count)
                m_nCurrentRow++;
            return m_nCurrentRow < m_rows.Count;
        }
    } // CDalvidexDisconnectedDataReader
}
