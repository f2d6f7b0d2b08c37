/*
 * Carries SQL statements to a SOAP 1.2 service over HTTP POST and reads the XML replies into
 * readers. Open takes its settings from the connection string through CheckParamValues, which has
 * to run before any send because it sets the URL and the SOAP options. Execute queues a statement
 * and, outside a transaction, sends it at once through DoCommit. Between BeginTrans and the
 * matching Commit, statements pile up and go out as one request. Every request goes through
 * SendData, which wraps the text with GenerateSoapMessage, reuses the cookie session kept for the
 * URL, and returns the reply text or null on failure. CreateDataReader loads that reply into a
 * CDalvidexSoaDataReader.
 */
using Dalvidex.DalvidexUtils;
using Dalvidex;
using Dalvidex.SqlManage;
using Dalvidex.Xml;

using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;

using WeldaNex;

namespace Dalvidex.Runtime.Core.Connectors
{
  public class CDalvidexSoaConnection : DalvidexConnectionBase
  {
    /// <summary>
    /// Distinct powers of two, so CheckParamValues can OR them into m_nFlags and code can test each
    /// one with &amp;.
    /// </summary>
    public static int FLAG_XONEJSONSQL = 1;
    public static int FLAG_XONEJSONODATA = 2;
    public static int FLAG_XONEJSONCUSTOM = 4;
    public static int FLAG_DATA_ONELEVEL = 8;
    public static int FLAG_DATA_ROWARRAY = 16;

    protected static string m_strVersion = "1.0";
    protected string m_strUrl;
    protected bool m_bCache;
    protected string m_strMethod = "POST";

    protected int m_nTimeout = 60;
    protected int m_nCacheTimeout = 60;

    /// <summary>
    /// Nesting depth of BeginTrans calls; queued statements are sent only when Commit brings it
    /// back to zero.
    /// </summary>
    protected int m_nTransCounter;
    /// <summary>
    /// Statements waiting to be sent. It is null outside a transaction and after each send, so
    /// Execute creates it when needed.
    /// </summary>
    protected List<string> m_lstStatements;

    protected bool m_bIsLoginCall;
    protected string m_strUserName;
    protected string m_strUserPass;

    protected string m_strEndpoint;
    protected int m_nSecurityLevel;
    protected string m_strSoapAction;
    protected string m_strSoapNamespace;
    protected string m_strLocalCertPath;
    protected string m_strSoapUser;
    protected string m_strSoapPass;

    protected bool m_bEnablePinning;

    /// <summary>
    /// Only FLAG_XONEJSONODATA is tested, in CreateDataReader.
    /// </summary>
    protected int m_nFlags = 0;

    #region Public methods and properties

    #region DbConnection Overrides

    /// <summary>
    /// Database and DataSource both report the URL taken from "data source".
    /// </summary>
    public override string Database
    {
      get { return m_strUrl; }
    }

    public override string DataSource
    {
      get { return m_strUrl; }
    }

    public override string ServerVersion
    {
      get { return m_strVersion; }
    }

    /// <summary>
    /// A nested Commit only lowers the depth and returns null, and the outermost one sends the
    /// queue. For example, after two BeginTrans calls the first Commit returns null with depth 1,
    /// and the second sends. The finally resets depth and queue once depth is zero or below, even
    /// when DoCommit throws, so a failed send also drops the queued statements and a negative depth
    /// is clamped to zero.
    /// </summary>
    public override object Commit()
    {
      try
      {
        if (--m_nTransCounter > 0)
          return null;

        return DoCommit();
      }
      finally
      {
        if (m_nTransCounter <= 0)
        {
          m_nTransCounter = 0;
          m_lstStatements = null;
        }
      }
    }

    /// <summary>
    /// Sends the queued statements as one request, each followed by a '\0' terminator, so "A" and
    /// "B" become "A\0B\0". Returns 0 once a reply arrives; a failed send throws.
    /// </summary>
    private object DoCommit()
    {
      StringBuilder sb = new StringBuilder();
      foreach (string sentence in m_lstStatements)
      {
        sb.Append(sentence);
        sb.Append('\0');
      }

      // Any reply text, even an empty one, counts as success; only null means the send failed.
      string responseContent = SendData(sb.ToString());
      // SendData has logged the failure and returned null.
      if (responseContent == null)
        throw new Exception("Error executing statement(s)");

      if (CStringUtils.IsEmptyString(responseContent))
        return 0;//if it is empty data, then return 0 rows modified

      return 0;//0 rows modified
    }

    /// <summary>
    /// Posts Data as a SOAP envelope to m_strUrl and returns the reply body. Any exception is
    /// logged and turned into null, including a non-success status from EnsureSuccessStatusCode or
    /// a parse error from GenerateSoapMessage. Cookies are kept per URL in CDalvidexSessionManager,
    /// so later requests to the same URL reuse the session.
    /// </summary>
    private string SendData(string Data)
    {
      string strUrl = m_strUrl;

      System.Net.CookieContainer cookies = CDalvidexSessionManager.GetSession(strUrl);
      if (cookies == null)
      {
        cookies = new System.Net.CookieContainer();
        CDalvidexSessionManager.AddSession(strUrl, cookies);
      }

      try
      {
        var handler = new HttpClientHandler
        {
          CookieContainer = cookies,
          UseCookies = true,
          UseDefaultCredentials = false
        };
        // With pinning on, the server's certificate must equal one of the DER files listed, comma
        // separated, in localcertificatepath; a file that cannot be read fails the request.
        if (m_bEnablePinning)
        {
          List<byte[]> lstPinned = new List<byte[]>();
          // Each name is used exactly as split, without trimming, so a space after a comma becomes
          // part of the path.
          foreach (string strCertName in m_strLocalCertPath.Split(','))
            lstPinned.Add(System.IO.File.ReadAllBytes(strCertName));
          // The whole DER encoding is compared byte for byte; the callback ignores the chain and
          // the policy errors, so the pinned files alone decide.
          handler.ServerCertificateCustomValidationCallback = (msg, srvCert, chain, errors) =>
            srvCert != null && lstPinned.Exists(c => Org.BouncyCastle.Utilities.Arrays.AreEqual(c, srvCert.RawData));
        }
        var httpClient = new HttpClient(handler);
    
        string soapMessage = GenerateSoapMessage(Data);
        var content = new StringContent(soapMessage, Encoding.UTF8, "application/soap+xml");
        // SOAP 1.2 carries the action in the content type; the service credentials go as basic
        // authentication.
        if (!CStringUtils.IsEmptyString(m_strSoapAction))
          content.Headers.ContentType.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("action", "\"" + m_strSoapAction + "\""));
        if (!CStringUtils.IsEmptyString(m_strSoapUser))
          httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(m_strSoapUser + ":" + m_strSoapPass)));
        // The task is polled with CDalvidexThreadingUtils.Wait until it completes, which blocks
        // the calling thread instead of awaiting.
        var postTask = httpClient.PostAsync(strUrl, content);
  
        while(!postTask.IsCompleted)
          CDalvidexThreadingUtils.Wait(1);
      
        var response = postTask.Result;
        response.EnsureSuccessStatusCode();

        var readTask = response.Content.ReadAsStringAsync();
        while(!readTask.IsCompleted)
          CDalvidexThreadingUtils.Wait(1);
      
        string responseContent = readTask.Result;
        
        return responseContent;
      }
      catch (Exception ex)
      {
        LoggerManager.DebugLog(GetType(), "DalvidexSoaConnection::SendData failed: " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Data must parse as one SQL sentence. Its FROM table becomes the operation element in the ws
    /// namespace, and the WHERE tokens become child elements. A leading "where" is cut by taking
    /// the last Length-5 characters: "where a = 1" (11 characters) keeps 6, " a = 1", which trims
    /// to "a = 1".
    /// </summary>
    private string GenerateSoapMessage(string Data)
    {
      StringBuilder sb = new StringBuilder();

      // The ws prefix is bound to the "namespace" parameter, read from the connection string at
      // each call.
      sb.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:ws=\"");
      sb.Append(GetConnectionParam("namespace")).Append("\"");
      sb.Append("><soap:Header/><soap:Body>");
 
      CSqlParser sql = new CSqlParser("ROWID");
      if (SqlType.SQLTYPE_ERROR == sql.ParseSqlString(Data))
        throw new Exception("Sentence syntax error.");

      sb.Append("<ws:").Append(sql.TableFrom.ActualName).Append(">");

      string w = sql.WhereSentence;
      if (!CStringUtils.IsEmptyString(w))
      {
        if(w.StartsWith("where", StringComparison.OrdinalIgnoreCase))
          w = w.Right(w.Length-5).Trim();

        CFormulaParser fp = new CFormulaParser();
        if(-1 == fp.ParseFormula(w))
          throw new Exception("WHERE sentence syntax error.");

        // Operator tokens are skipped. For every other token popped, the next two tokens are also
        // consumed, and the element takes the popped token as its name and the next token, escaped
        // as XML text, as its text.
        while(fp.Stack.Count>0)
        {
          var oper = CStringUtils.SafeToString(fp.Stack.PopToken());
          if(CFormulaParser.IsOperator(oper))
            continue;

          var second = CStringUtils.SafeToString(fp.Stack.PopToken());
          var first = CStringUtils.SafeToString(fp.Stack.PopToken());

          // Escape replaces XML special characters in the value only; the element name is written
          // as it came from the parser.
          sb.Append("<ws:").Append(oper).Append(">").Append(System.Security.SecurityElement.Escape(second)).Append("</ws:").Append(oper).Append(">");
        }
      }

      sb.Append("</ws:").Append(sql.TableFrom.ActualName).Append(">");

      sb.Append("</soap:Body></soap:Envelope>");

      return sb.ToString();
    }

    /// <summary>
    /// Only the outermost call creates the queue. Nested calls just raise the count, so their
    /// statements join the same request.
    /// </summary>
    public override void BeginTrans()
    {
      if (1 == ++m_nTransCounter)
      {
        m_lstStatements = new List<string>();
      }
    }

    /// <summary>
    /// Discards queued statements without sending them and drops every nesting level at once.
    /// </summary>
    public override void Rollback()
    {
      m_nTransCounter = 0;
      m_lstStatements = null;
    }

    /// <summary>
    /// Resets the same transaction state as Rollback. There is no network state to close, because
    /// SendData builds a new HttpClient for each request.
    /// </summary>
    public override void Close()
    {
      m_nTransCounter = 0;
      m_lstStatements = null;
    }

    public override bool Open()
    {
      return DoOpen();
    }

    /// <summary>
    /// Opening only checks and stores settings and makes no request, so a wrong URL first shows up
    /// at the first send.
    /// </summary>
    private bool DoOpen()
    {
      if (CStringUtils.IsEmptyString(m_strConnString))
        throw new Exception("DalvidexSoaConnection::Open error. Incorrect or missing connection string.");

      bool b = CheckParamValues();

      if (!b)
        throw new Exception("DalvidexSoaConnection::Open error. Missing or invalid parameter found.");

      return (true);
    }

    /// <summary>
    /// Reads each setting by name. Timeout, security level, cache timeout and method keep their
    /// defaults when absent, and several string settings become empty instead of null. Only "data
    /// source" is required. Returning false makes DoOpen throw.
    /// </summary>
    protected virtual bool CheckParamValues()
    {
      string s;

      s = GetConnectionParam("timeout");
      if (!CStringUtils.IsEmptyString(s))
        m_nTimeout = CNumberUtils.SafeToInt(s);

      s = GetConnectionParam("security level");
      if (!CStringUtils.IsEmptyString(s))
        m_nSecurityLevel = CNumberUtils.SafeToInt(s);

      s = GetConnectionParam("cache-timeout");
      if (!CStringUtils.IsEmptyString(s))
        m_nCacheTimeout = CNumberUtils.SafeToInt(s);

      // The URL is stored before the check, and it is what Database and DataSource report.
      s = m_strUrl = GetConnectionParam("data source");
      if (CStringUtils.IsEmptyString(s))
        throw new Exception("DalvidexSoaConnection::CheckParamValues error. Missing Data Source in connection string.");

      s = GetConnectionParam("method");
      if (!CStringUtils.IsEmptyString(s))
        m_strMethod = s;

      m_bCache = CStringUtils.ParseBoolValue(GetConnectionParam("cache"), false);

      m_bIsLoginCall = CStringUtils.ParseBoolValue(GetConnectionParam("logincall"), false);

      // Each of these two lines sets one bit: the option's own bit when true, FLAG_XONEJSONSQL
      // otherwise. For example, odataformat true and customformat false give 2 | 1 = 3.
      m_nFlags |= CStringUtils.ParseBoolValue(GetConnectionParam("odataformat"), false) ? FLAG_XONEJSONODATA : FLAG_XONEJSONSQL;
      m_nFlags |= CStringUtils.ParseBoolValue(GetConnectionParam("customformat"), false) ? FLAG_XONEJSONCUSTOM : FLAG_XONEJSONSQL;

      m_strUserName = GetConnectionParam("xoneuser");
      if (m_strUserName == null) m_strUserName = string.Empty;

      m_strUserPass = GetConnectionParam("xonepass");
      if (m_strUserPass == null) m_strUserPass = string.Empty;

      m_strSoapUser = GetConnectionParam("username");
      m_strSoapPass = GetConnectionParam("password");


      m_strEndpoint = GetConnectionParam("endpoint");
      if (m_strEndpoint == null) m_strEndpoint = string.Empty;

      m_strSoapAction = GetConnectionParam("soapaction");
      if (m_strSoapAction == null) m_strSoapAction = string.Empty;

      m_strSoapNamespace = GetConnectionParam("namespace");
      if (m_strSoapNamespace == null) m_strSoapNamespace = string.Empty;

      m_bEnablePinning  = CStringUtils.ParseBoolValue(GetConnectionParam("enablecertificatepinning"), false);
      m_strLocalCertPath = CStringUtils.SafeToString(GetConnectionParam("localcertificatepath"));
      return true;
    }

    /// <summary>
    /// ConnectionString is set first so that CheckParamValues, run from Open, reads the new
    /// settings.
    /// </summary>
    public override bool Open(string ConnectionString)
    {
      this.ConnectionString = ConnectionString;
      return Open();
    }

    /// <summary>
    /// Sends the sentence, parses the reply as XML and loads it into a new reader tied to this
    /// connection. On any failure the partly built reader is disposed and the exception is
    /// rethrown.
    /// </summary>
    public override WeldaNex.DbDataReader CreateDataReader(string Sentence, int MaxRows, bool CloseConnection = false)
    {
      CDalvidexSoaDataReader dr = null;
      try
      {
        // In OData mode the sentence must parse; it is sent as the parser writes it.
        if ((m_nFlags & FLAG_XONEJSONODATA) != 0)
        {
          var sql = new CSqlParser("ROWID");
          if (SqlType.SQLTYPE_ERROR == sql.ParseSqlString(Sentence))
            throw new Exception("Sentence syntax error.");
          Sentence = sql.RegenerateSql();
        }
        string responseContent = GetResponse(Sentence, MaxRows);
        XmlDocument xml = new XmlDocument();
        if (!xml.LoadXml(responseContent)) throw new Exception("Invalid SOAP result.");
        
        dr = new CDalvidexSoaDataReader();
        dr.Connection = this;
        dr.LoadData(xml);

        return dr;

      }
      catch (Exception)
      {
        if (dr != null)
        {
          dr.Dispose();
          dr = null;
        }
        throw;
      }
    }

    /// <summary>
    /// Queries take the same SendData path as statements, so they too are wrapped by
    /// GenerateSoapMessage.
    /// </summary>
    private string GetResponse(string Sentence, int MaxRows)
    {
      return SendData(Sentence);
    }

    public override bool AcceptsParsedSentences
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// The parsed sentence is turned back into text and follows the string path.
    /// </summary>
    public override WeldaNex.DbDataReader CreateDataReader(CSqlParser Sentence)
    {
      return CreateDataReader(Sentence.RegenerateSql(), -1);
    }

    /// <summary>
    /// Always -1, because no row count is read from the reply.
    /// </summary>
    public override long LastRowsAffected()
    {
      return (-1);
    }

    public override long LastInsertedRowId()
    {
      return (-1);
    }

    public override bool Execute(CSqlParser Sentence)
    {
      return Execute(Sentence.RegenerateSql());
    }

    /// <summary>
    /// Inside a transaction the sentence is only queued, and the method returns true. Outside one
    /// it is sent at once on its own. A failed send is logged and gives false instead of throwing,
    /// and the finally clears the queue either way.
    /// </summary>
    public override bool Execute(string Sentence)
    {
      if (m_lstStatements == null)
        m_lstStatements = new List<string>();
      m_lstStatements.Add(Sentence);

      if (0 < m_nTransCounter)
        return true;

      try
      {
        DoCommit();
        return (true);
      }
      catch (Exception e)
      {
        LoggerManager.DebugLog(GetType
                               (), "DalvidexJsonConnection::Execute failed: {0}", e.Message);
        return (false);
      }
      finally
      {
        m_lstStatements = null;
      }
    }

    #endregion DbConnection Overrides
    #endregion Public method and properties

    #region Protected method and properties
    #region Disposable Implementation

    /// <summary>
    /// Calls Close whatever the value of disposing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      Close();
    }
    #endregion Disposable Implementation
    #endregion Protected methods and properties
  }
}
