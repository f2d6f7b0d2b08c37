/*
 * Describes the SOAP data source to the rest of the program and creates CDalvidexSoaConnection
 * objects for it. Its properties declare what SQL the service takes: no TOP, no LIMIT, no escape
 * characters and no autonumeric keys. GetNewConnection opens a connection from the stored
 * connection string. CreateRecordset is the read path: it uses the caller's connection or a new
 * one and returns that connection's reader, while the two execute methods throw
 * NotSupportedException.
 */
using System;

using WeldaNex;

using Dalvidex.Interfaces;
using Dalvidex.SqlManage;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core.Connectors
{
  public class CDalvidexSoaConnectionData : CDalvidexConnectionData
  {
    public CDalvidexSoaConnectionData(string Name, IDalvidexApp Owner)
      : base(Name, Owner)
    {
    }

    public override bool TopAllowed
    {
      get { return false; }
    }

    protected override string DefaultDatemask
    {
      get { return "ymd"; }
    }

    public override bool HasEscapeChars
    {
      get { return false; }
    }

    public override bool AcceptsParsedSentences
    {
      get
      {
        return true;
      }
    }

    public override bool
    RetrievesAutonumericKeys
    {
      get { return false; }
    }

    public override bool
    LimitAllowed
    {
      get { return false; }
    }

    public override string
    DbmsTag
    {
      get { return "dalvidex.soap"; }
    }

    /// <summary>
    /// A connection that fails to open is disposed before the exception goes on, so the caller
    /// never receives a half-opened one.
    /// </summary>
    public override DbConnection GetNewConnection()
    {
      if (CStringUtils.IsEmptyString(m_strConnString))
        throw new Exception("Invalid or missing connection string.");

      CDalvidexSoaConnection conn = new CDalvidexSoaConnection();
      conn.ConnectionString = m_strConnString;
      try
      {
        conn.Open();
        return conn;
      }
      catch (Exception)
      {
        conn.Dispose();
        throw;
      }
    }

    public override object ExecuteSqlString(DbConnection Connection, string Sentence, bool Replicate)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// When no connection is passed, a new one is made here and disposed if reading fails; a
    /// caller's connection is never disposed. After a successful read on a caller's connection, the
    /// finally clears the reader's Connection.
    /// </summary>
    public override DbDataReader CreateRecordset(DbConnection Connection, string Sentence, int MaxRows, bool CloseConnection)
    {
      DbDataReader dr = null;
      var conn = Connection;
      if (conn == null)
        conn = GetNewConnection();
      try
      {
        if (!(conn is CDalvidexSoaConnection)) throw new Exception("Invalid connection type.");
        return dr = (conn as CDalvidexSoaConnection).CreateDataReader(Sentence, MaxRows, CloseConnection);
      }
      catch (Exception)
      {
        if (dr != null)
        {
          dr.Dispose();
          dr = null;
        }
        if (Connection == null && conn != null)
        {
          conn.Dispose();
        }
        throw;
      }
      finally
      {
        if (dr != null && Connection != null && (dr is CDalvidexSoaDataReader)) (dr as CDalvidexSoaDataReader).Connection = null;

      }
    }

    public override DbDataReader
    CreateRecordset(DbConnection conn, CSqlParser Sentence)
    {
      return CreateRecordset(conn, Sentence.RegenerateSql(), -1, false);
    }

    public override DbDataReader
    CreateRecordset(DbConnection Connection, CSqlParser Sentence, int MaxRows, bool CloseConnection)
    {
      return CreateRecordset(Connection, Sentence.RegenerateSql(), MaxRows, CloseConnection);
    }

    public override object ExecuteParsedSql(DbConnection Connection, CSqlParser Sentence, bool Replicate)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Always -1; no key lookup is made for this source.
    /// </summary>
    public override long RetrieveNumericKey(string TableName, string KeyName, string RowIdFieldName, string RowId)
    {
      return -1;
    }

    /// <summary>
    /// Every row id is reported unique without asking the service.
    /// </summary>
    public override bool IsUniqueRowID(DbConnection conn, string tableName, string RowID)
    {
      return true;
    }

    #region IDisposable Members

    protected override void Dispose(bool disposing)
    {
    }
    #endregion IDisposable Members
  }
}
