/*
 * Holds a SOAP result fully in memory and exposes it through the DbDataReader interface; each
 * value is a string or a nested reader. LoadData(XmlDocument) finds the body element, and the
 * private LoadData walks it. Each child of the body is a row and each child of a row is a field;
 * the field names come from the first row. A field with child elements becomes a nested
 * CDalvidexSoaDataReader loaded the same way. Read moves m_nCurrentRow forward from -1, and every
 * getter reads the current row through GetValue, converting on demand.
 */
using System;
using System.Collections.Generic;

using WeldaNex;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core.Connectors
{
  public class CDalvidexSoaDataReader : DbDataReader
  {
    private CDalvidexSoaConnection m_conn;
    private string[] m_fieldNames;
    private List<object[]> m_rows;
    private object[] m_row;
    /// <summary>
    /// -1 before the first Read; Read increments it before using it.
    /// </summary>
    private int m_nCurrentRow;

    /// <summary>
    /// 1 once a result is loaded and -1 before, nested readers included.
    /// </summary>
    public override int Depth
    {
      get
      {
        if (null == m_fieldNames) return -1; else return 1;
      }
    }

    /// <summary>
    /// Reports -1 rather than 0 before anything is loaded.
    /// </summary>
    public override int FieldCount
    {
      get
      {
        if (null == m_fieldNames) return -1; else return m_fieldNames.Length;
      }
    }

    public override bool HasRows
    {
      get
      {
        if (null == m_rows) return false;
        return (m_rows.Count > 0);
      }
    }

    /// <summary>
    /// Counts the loaded rows; 0 when nothing was loaded or the body was empty.
    /// </summary>
    public override int RecordsAffected
    {
      get
        {
          if (!HasRows)
            return 0;
          return m_rows.Count;
        }
    }

    public override object this[int ordinal]
    {
      get
      {
        return GetValue(ordinal);
      }
    }

    public override object this[string name]
    {
      get
      {
        return GetValue(name);
      }
    }

    public override bool GetBoolean(int ordinal)
    {
      return CObjUtils.SafeToBool(GetValue(ordinal));
    }

    public override byte GetByte(int ordinal)
    {
      return Convert.ToByte(GetValue(ordinal));
    }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
      throw new NotSupportedException();
    }

    public override char GetChar(int ordinal)
    {
      return Convert.ToChar(GetValue(ordinal));
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Values are strings or nested readers, so this gives their type name, or "DBNull" for null.
    /// </summary>
    public override string GetDataTypeName(int ordinal)
    {
      var o = GetValue(ordinal);
      if (o == null)
        return "DBNull";
      return o.GetType().Name;
    }

    /// <summary>
    /// A text value is parsed with DateTime.TryParse, which follows the current culture; text that
    /// does not parse throws.
    /// </summary>
    public override DateTime GetDateTime(int ordinal)
    {
      var val = GetValue(ordinal);
      DateTime dt;
      if (val is DateTime)
        return (DateTime)val;
      else
        if (!DateTime.TryParse(CStringUtils.SafeToString(val), out dt))
          throw new Exception("Field Value is not a Datetime");
        else
          return dt;
    }

    public override decimal GetDecimal(int ordinal)
    {
      return Convert.ToDecimal(GetValue(ordinal));
    }

    public override double GetDouble(int ordinal)
    {
      return CNumberUtils.SafeToDouble(GetValue(ordinal));
    }

    /// <summary>
    /// Enumerates the raw row arrays, without regard to the Read position.
    /// </summary>
    public override System.Collections.IEnumerator GetEnumerator()
    {
      if(null == m_rows)
        throw new Exception("Resultset is not open.");

      return m_rows.GetEnumerator();
    }

    public override Type GetFieldType(int ordinal)
    {
      var mark = GetValue(ordinal);
      if (mark == null)
        return null;
      return mark.GetType();
    }

    public override float GetFloat(int ordinal)
    {
      return CNumberUtils.SafeToFloat(GetValue(ordinal));
    }

    public override Guid GetGuid(int ordinal)
    {
      throw new NotSupportedException();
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
      if (m_fieldNames == null)
        throw new Exception("Resultset is not open.");
      if (ordinal < 0 || ordinal >= m_fieldNames.Length)
        throw new Exception("Ordinal is out of range.");

      return m_fieldNames[ordinal];
    }

    /// <summary>
    /// The search ignores case; a missing name returns -1 instead of throwing.
    /// </summary>
    public override int GetOrdinal(string name)
    {
      if (m_fieldNames == null)
        throw new Exception("Resultset is not open.");

      for (int loop = 0; loop < m_fieldNames.Length; loop++)
      {
        if (m_fieldNames[loop].Equals(name, System.StringComparison.OrdinalIgnoreCase))
          return loop;
      }

      return -1;
    }

    public override string GetString(int ordinal)
    {
      return CStringUtils.SafeToString(GetValue(ordinal));
    }

    public override string GetString(string name)
    {
      return CStringUtils.SafeToString(GetValue(name));
    }

    /// <summary>
    /// The ordinal is checked against the current row's own length, which can differ from
    /// FieldCount when rows have different numbers of fields.
    /// </summary>
    public override object GetValue(int ordinal)
    {
      if (m_row == null)
        throw new Exception("There is no current row.");
      if (ordinal < 0 || ordinal >= m_row.Length)
        throw new Exception("Ordinal out of range.");

      return m_row[ordinal];
    }

    public override int GetValues(object[] values)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Only a null entry counts as a database null.
    /// </summary>
    public override bool IsDBNull(int ordinal)
    {
      object val = GetValue(ordinal);
      return (val == null);
    }

    public override bool NextResult()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Because the index starts at -1, the first call lands on row 0. With 2 rows, calls return
    /// true, true, false, and any later call also returns false while m_row stays on the last row.
    /// </summary>
    public override bool Read()
    {
      if (null == m_rows)
        throw new Exception("Resultset is not open.");

      if (++m_nCurrentRow >= m_rows.Count)
        return false;

      m_row = m_rows[m_nCurrentRow];

      return true;
    }

    #region IDisposable
    protected override void Dispose(bool disposing)
    {
      Close();
    }
    #endregion IDisposable

    #region DbDataReader members
    /// <summary>
    /// Clearing the rows makes any later Read or GetEnumerator throw "Resultset is not open."
    /// </summary>
    public override void Close()
    {
      m_fieldNames = null;
      m_rows = null;
      m_nCurrentRow = -1;
      m_row = null;

      base.Close();
    }

    public override DbConnection Connection
    {
      get
      {
        return m_conn;
      }
      set
      {
        // A connection of any other type is stored as null, because the as cast yields null.
        m_conn = value as CDalvidexSoaConnection;
      }
    }
    #endregion DbDataReader members

    #region private class methods

    /// <summary>
    /// The rows are read from the envelope's Body, which may follow a Header, or from the root's
    /// only child. Without either nothing is loaded, and Read throws "Resultset is not open".
    /// </summary>
    internal void LoadData(XmlDocument SourceData)
    {
      var root = SourceData.getRootNode();
      if (null == root) return;

      XmlNode body = null;
      // If several children are named Body, the last one is used.
      foreach (XmlNode child in root.ChildNodes)
        if (child.Name == "Body")
          body = child;
      if (null == body && root.ChildNodes.Count == 1)
        body = root.ChildNodes[0];
      if (null == body) return;

      LoadData(body);
    }

    /// <summary>
    /// Each call replaces m_rows. For a nested field, a new reader gets its own rows, field names
    /// and cursor.
    /// </summary>
    private void LoadData(XmlNode body)
    {
      m_rows = new List<object[]>();

      for (int i = 0; i < body.ChildNodes.Count; i++)
      {
        var row = body.ChildNodes[i];
        var fields = row.ChildNodes;

        object[] rdr = new object[fields.Count];

        // Names come from the first row only. A later row with more fields still keeps every
        // value, but the extra ordinals have no name.
        if (0 == i)
          m_fieldNames = new string[fields.Count];

        for (int j = 0; j < fields.Count; j++)
        {
          var f = fields[j];

          if (0 == i)
            m_fieldNames[j] = f.getName();

          if (0 == f.ChildNodes.Count)
          {
            //its a value
            rdr[j] = f.InnerText;
          }
          else
          {
            //its another set of fields
            var rdr2 = new CDalvidexSoaDataReader();
            rdr2.LoadData(f);
            rdr[j] = rdr2;
          }
        }

        m_rows.Add(rdr);
      }

      this.m_nCurrentRow = -1;
      // The reader is marked open only after all rows are in place.
      this.m_bOpen = true;
    }

    #endregion private class methods
  }
}
