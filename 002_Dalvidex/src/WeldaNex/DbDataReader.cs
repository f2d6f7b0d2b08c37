/*
 * Abstract reader that the Dalvidex drivers implement. Access by ordinal is abstract. Reads by
 * name, byte and char copying, GetGuid and GetValues are built here on GetOrdinal, GetValue,
 * GetString and FieldCount, so a driver gets them by implementing those. Open or closed is only
 * the m_bOpen flag: the driver sets it, and Close clears it. Dispose routes to Close, so a using
 * block closes the reader along with whatever the driver's Close releases.
 */
using System;
using System.Collections;

namespace WeldaNex
{
    /// <summary>
    /// A forward reader of the Dalvidex driver layer. Besides the usual members it reads a string by
    /// field name and carries the connection it came from, which the code that closes the reader
    /// also closes or hands back.
    /// </summary>
    public abstract class DbDataReader : IDisposable, IEnumerable
    {
        /// <summary>
        /// Starts false, so a subclass that never sets it reports IsClosed as true from the start.
        /// </summary>
        protected bool m_bOpen;

        public abstract int Depth { get; }

        public abstract int FieldCount { get; }

        public abstract bool HasRows { get; }

        public abstract int RecordsAffected { get; }

        public virtual bool IsClosed => !m_bOpen;

        public virtual DbConnection Connection { get; set; }

        public abstract object this[int ordinal] { get; }

        public abstract object this[string name] { get; }

        public abstract bool GetBoolean(int ordinal);

        public abstract byte GetByte(int ordinal);

        public abstract char GetChar(int ordinal);

        public abstract string GetDataTypeName(int ordinal);

        public abstract DateTime GetDateTime(int ordinal);

        public abstract decimal GetDecimal(int ordinal);

        public abstract double GetDouble(int ordinal);

        public abstract IEnumerator GetEnumerator();

        public abstract Type GetFieldType(int ordinal);

        public abstract float GetFloat(int ordinal);

        public abstract short GetInt16(int ordinal);

        public abstract int GetInt32(int ordinal);

        public abstract long GetInt64(int ordinal);

        public abstract string GetName(int ordinal);

        public abstract int GetOrdinal(string name);

        public abstract string GetString(int ordinal);

        /// <summary>
        /// A name lookup goes through the driver's GetOrdinal, so an unknown name fails there.
        /// </summary>
        public virtual string GetString(string name) => GetString(GetOrdinal(name));

        public abstract object GetValue(int ordinal);

        public virtual object GetValue(string name) => GetValue(GetOrdinal(name));

        public abstract bool IsDBNull(int ordinal);

        public abstract bool NextResult();

        public abstract bool Read();

        /// <summary>
        /// Copies from a byte[] value; with no buffer, returns the value's length.
        /// </summary>
        public virtual long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            // The field must hold a byte[]; any other value makes the cast throw.
            byte[] data = (byte[])GetValue(ordinal);
            if (buffer == null)
                return data.Length;
            // n is the smaller of length and the bytes left after dataOffset, never below 0. For
            // example, with 10 bytes, dataOffset 8 and length 5, n is 2; with dataOffset 10, n is
            // 0.
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        /// <summary>
        /// Copies from the value as a string; with no buffer, returns its length.
        /// </summary>
        public virtual long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            // A null string is read as empty, so a NULL field gives length 0 instead of failing.
            string data = GetString(ordinal) ?? string.Empty;
            if (buffer == null)
                return data.Length;
            // Same clamp as GetBytes, counted in characters.
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public virtual Guid GetGuid(int ordinal)
        {
            object value = GetValue(ordinal);
            // A Guid value is returned as is. Anything else is turned into text and parsed, so a
            // text column holding a GUID format that Guid.Parse accepts works, and other text
            // throws FormatException.
            return value is Guid ? (Guid)value : Guid.Parse(Convert.ToString(value));
        }

        public virtual int GetValues(object[] values)
        {
            // Fills at most FieldCount slots and returns how many it filled. For example, 3 fields
            // into an array of 5 returns 3 and leaves the last two slots untouched.
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        /// <summary>
        /// This only clears the flag. The SQLite reader overrides Close to release its reader and
        /// command first, then calls this last.
        /// </summary>
        public virtual void Close()
        {
            m_bOpen = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(true) always reaches Close, including a driver's override, so disposing and
        /// closing do the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }
    } // DbDataReader
}
