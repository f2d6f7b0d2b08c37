/*
 * Sends SQL or OData-style statements to an HTTP endpoint and turns the JSON replies into data
 * readers or rows-affected counts. Open runs CheckParamValues, which reads the connection string
 * into the URL, method, timeout, security level, broker and flag fields that the sending methods
 * read later. Execute queues each statement in m_lstStatements. Outside a transaction DoCommit
 * sends it at once; BeginTrans and Commit nest through a counter, so only the outermost Commit
 * sends the batch. SendData picks the transport: an encrypted login-then-action exchange, a broker
 * helper, or a plain POST or GET. CreateDataReader goes through GetResponseObject, which puts
 * array replies and "d"-wrapped replies under ROWS_TAG before the reader loads them.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using WeldaNex;
using PriraDex.Dalvidex.Runtime.Core.Connectors;
using Dalvidex.Ui.Core;
using Dalvidex.DalvidexUtils;
using PriraDex.Dalvidex.Crypto;
using System.Net.Http;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// Keeps no open socket: every send builds its own HTTP client. The only state kept between
    /// calls is the statement batch, the transaction depth and the secure-session values.
    /// </summary>
    public class CDalvidexJsonConnection : DalvidexConnectionBase
    {
        /// <summary>
        /// Bit values that CheckParamValues ORs into m_nFlags. Of these, this class tests only the
        /// OData bit, in CreateDataReader.
        /// </summary>
        public static int FLAG_XONEJSONSQL = 1;
        public static int FLAG_XONEJSONODATA = 2;
        public static int FLAG_XONEJSONCUSTOM = 4;
        public static int FLAG_DATA_ONELEVEL = 8;
        public static int FLAG_DATA_ROWARRAY = 0x10;

        /// <summary>
        /// Key under which GetResponseObject stores the rows, both for bare array replies and for
        /// replies wrapped in the "d" key.
        /// </summary>
        public const string ROWS_TAG = "##ROWS##";
        /// <summary>
        /// Top-level key that GetResponseObject unwraps only when it is the reply's single key.
        /// </summary>
        private const string WCF_DATASERVICE_TAG = "d";
        protected static string m_strVersion = "1.0";

        protected string m_strUrl;
        /// <summary>
        /// SendData compares this ordinally with "POST". Any other value, including "post" in lower
        /// case, sends the request as a GET.
        /// </summary>
        protected string m_strMethod = "POST";   // GET o POST
        /// <summary>
        /// In seconds; SendRequest compares its waited milliseconds against m_nTimeout * 1000.
        /// </summary>
        protected int m_nTimeout = 60;           // 60 segundos
        /// <summary>
        /// Level 1 adds the LoginCall header in GetRequestHeaders. Any level above 1 sends through
        /// SendSecureRequest, unless the remote broker is on.
        /// </summary>
        protected int m_nSecurityLevel;
        protected bool m_bCache;
        protected int m_nCacheTimeout = 60;
        protected int m_nFlags = 0;              // Se fabrica en base a los parámetros de la cadena de conexión
        /// <summary>
        /// Depth of nested BeginTrans calls; while it is above zero, Execute only queues.
        /// </summary>
        protected int m_nTransCounter;
        /// <summary>
        /// Statements waiting to be sent, joined by DoCommit. Null when no batch is open.
        /// </summary>
        protected List<string> m_lstStatements;
        protected bool m_bIsLoginCall;
        /// <summary>
        /// Set back to -1 before each send, so a failed Execute leaves -1 rather than the previous
        /// count.
        /// </summary>
        protected long m_nLastRowsAffected = -1;

        protected string m_strUserName;
        protected string m_strUserPass;
        protected string m_strEndpoint;
        /// <summary>
        /// When true, SendData hands every request to the broker helper, whatever the security
        /// level.
        /// </summary>
        protected bool m_bRemoteBroker;
        protected bool m_bAuth;
        protected bool m_bAllowUnafeCert;
        protected string m_szMappedBrokerValue;
        protected string m_szUserID;
        protected string m_szPass;

        /// <summary>
        /// An empty token makes SendSecureRequest log in first; a "Session expired" reply clears
        /// it.
        /// </summary>
        private string token;
        private string inSk;
        /// <summary>
        /// Regenerated by each prepareLoginCommand and sent as "id" and "sid" in every wrapped
        /// request.
        /// </summary>
        private string cnn_sessionid;
        /// <summary>
        /// Per-login key of 16 characters that decrypts the login reply block.
        /// </summary>
        private string ck;

        /// <summary>
        /// Also the base that SendSecureRequest extends with "/Auth/" and "/Action/".
        /// </summary>
        public string GetURL()
        {
            return m_strUrl;
        }

        /// <summary>
        /// Sent as "user" in the secure login command; empty when the connection string has no
        /// "user id".
        /// </summary>
        public string GetBrokerUser()
        {
            return this.m_szUserID; 
        }
        public string GetBrokerPassword()
        {
            return this.m_szPass;
        }

        public string GetBrokerMapped()
        {
            return this.m_szMappedBrokerValue;
        }

        /// <summary>
        /// Supplies the application name and device id for the secure commands, so it must be set
        /// before a secure send.
        /// </summary>
        public CDalvidexJsonConnectionData ConnectionData {get;set;}

        /// <summary>
        /// Database and DataSource both report the endpoint URL.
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

        public int Flags
        {
            get { return m_nFlags; }
        }

        /// <summary>
        /// Example: two BeginTrans calls make the depth 2. The first Commit lowers it to 1 and
        /// returns null. The second lowers it to 0 and returns DoCommit's count for both
        /// statements. The finally block also forces a negative depth back to 0.
        /// </summary>
        public override object Commit()
        {
            try
            {
                return (--m_nTransCounter <= 0) ? DoCommit() : null;
            }
            finally
            {
                // An inner commit keeps the batch for the outer one.
                if (m_nTransCounter <= 0)
                {
                    m_nTransCounter = 0;
                    m_lstStatements = null;
                }
            }
        }

        /// <summary>
        /// Only the outermost call starts a fresh list; inner calls add to the same batch.
        /// </summary>
        public override void BeginTrans()
        {
            if (++m_nTransCounter == 1)
                m_lstStatements = new List<string>();
        }

        /// <summary>
        /// Drops every queued statement without sending, whatever the nesting depth.
        /// </summary>
        public override void Rollback()
        {
            m_nTransCounter = 0;
            m_lstStatements = null;
        }

        public override bool Open()
        {
            return DoOpen();
        }

        /// <summary>
        /// Stores the string before DoOpen reads parameters from it.
        /// </summary>
        public override bool Open(string ConnectionString)
        {
            this.ConnectionString = ConnectionString;
            return this.Open();
        }

        /// <summary>
        /// True, so callers may pass parsed sentences; those overloads send the SQL that
        /// RegenerateSql writes.
        /// </summary>
        public override Boolean AcceptsParsedSentences
        {
            get { return true; }
        }

        public override Boolean Execute(Dalvidex.SqlManage.CSqlParser Sentence)
        {
            return this.Execute(Sentence.RegenerateSql());
        }

        /// <summary>
        /// The "recordsaffected" of the last reply to a statement, or -1.
        /// </summary>
        public override long LastRowsAffected()
        {
            return m_nLastRowsAffected;
        }

        /// <summary>
        /// Replies carry no inserted row id, so this is always -1.
        /// </summary>
        public override long LastInsertedRowId()
        {
            return -1;
        }

        /// <summary>
        /// Passes -1 as MaxRows.
        /// </summary>
        public override DbDataReader CreateDataReader(Dalvidex.SqlManage.CSqlParser Sentence)
        {
            return this.CreateDataReader(Sentence.RegenerateSql(), -1, false);
        }

        /// <summary>
        /// Builds a reader from GetResponseObject's JSON. On any failure the half-built reader is
        /// disposed and the exception is rethrown.
        /// </summary>
        public override DbDataReader CreateDataReader(string Sentence, int MaxRows, Boolean CloseConnection = false)
        {
            CDalvidexJsonDataReader Reader = null;
            try
            {
                // In OData mode the sentence must parse; it is sent as the parser writes it.
                if ((m_nFlags & FLAG_XONEJSONODATA) != 0)
                {
                    Dalvidex.SqlManage.CSqlParser Parser = new Dalvidex.SqlManage.CSqlParser("ROWID");
                    if (Parser.ParseSqlString(Sentence) == Dalvidex.SqlManage.SqlType.SQLTYPE_ERROR)
                        throw new Exception("DalvidexJsonConnection::CreateDataReader failed. Invalid sentence.");
                    Sentence = Parser.RegenerateSql();
                }

                JObject TempData = GetResponseObject(Sentence, MaxRows);

                Reader = new CDalvidexJsonDataReader();
                Reader.Connection = this;
                Reader.LoadData(TempData);

                return Reader;
            }
            catch (Exception)
            {
                if (Reader != null)
                {
                    Reader.Dispose();
                    Reader = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Example: with no transaction open, a statement goes into a new list, DoCommit sends it,
        /// its count is kept, and the finally block clears the list. Inside a transaction, the
        /// method returns true right after queuing, before the try, so the batch is kept.
        /// </summary>
        public override bool Execute(string Sentence)
        {
            if (m_lstStatements == null)
                m_lstStatements = new List<string>();
            m_lstStatements.Add(Sentence);
            if (m_nTransCounter > 0)
                return true;
            try
            {
                m_nLastRowsAffected = -1;
                // DoCommit's int result, or 0 when the reply has no "recordsaffected", becomes the
                // long that LastRowsAffected reports.
                m_nLastRowsAffected = CNumberUtils.SafeToLong(this.DoCommit());
                return true;
            }
            catch (Exception Excp)
            {
                // Failures are logged and reported as false instead of being thrown.
                LoggerManager.DebugLog(this.GetType(), "DalvidexJsonConnection::Execute failed: {0}", Excp.Message);
                return false;
            }
            finally
            {
                // Sent or failed, the statement is not sent again with the next one.
                m_lstStatements = null;
            }
        }

        /// <summary>
        /// Each statement is followed by a NUL character, so "A" and "B" go out as "A\0B\0". A
        /// reply that is not a JSON object makes JObject.Parse throw, and an "error" key throws as
        /// well. The result is "recordsaffected" as an int, or 0 when that key is absent.
        /// </summary>
        protected virtual object DoCommit()
        {
            StringBuilder StrBuilder = new StringBuilder();
            foreach (string strCmd in m_lstStatements)
            {
                StrBuilder.Append(strCmd);
                StrBuilder.Append((char)0);
            }

            var dataResp = SendData(StrBuilder.ToString());
            // Every way of sending returns null when the request fails.
            if (dataResp == null)
                throw new Exception("Error executing statement(s)");

            var dataJson = JObject.Parse(Encoding.UTF8.GetString(dataResp, 0, dataResp.Length));
            JToken temp = null;
            if (dataJson.TryGetValue("error", out temp))
            {
                throw new Exception("Error executing statement(s)");
            }

            if (dataJson.TryGetValue("recordsaffected", out temp))
            {
                object o = dataJson.Value<object>("recordsaffected");
                return CNumberUtils.SafeToInt(o);
            }
            else
                return 0;
        }

        /// <summary>
        /// The checks run in order: secure exchange first, then broker, then HTTP method. A remote
        /// broker therefore bypasses the secure path even above level 1.
        /// </summary>
        protected virtual byte[] SendData(string Data)
        {
            if ((m_nSecurityLevel > 1 && !m_bRemoteBroker)) {
                return SendSecureRequest(Data); 
           }
            else if (m_bRemoteBroker) {
                CDalvidexConnectionBrokerHelper Helper = CDalvidexConnectionBrokerHelper.getInstance(this);
                return Helper.SendData(Data);
            }
            else if (m_strMethod.Equals("POST", StringComparison.Ordinal))
                return SendPostRequest(Data);
            else
                return SendGetRequest(Data);
        }

        private byte[] SendGetRequest(string Data)
        {
            // The data starts the query string, or is added to one the URL already has.
            string strRequestUrl = m_strUrl;
            // Examples: "base" becomes "base?" + Data; "base?a=1" becomes "base?a=1&" + Data;
            // "base?" takes Data as it is. Data is appended without escaping.
            if (!strRequestUrl.Contains("?"))
                strRequestUrl += "?";
            else if (!strRequestUrl.EndsWith("?", StringComparison.Ordinal))
                strRequestUrl += "&";

            strRequestUrl += Data;

            try
            {
                var client = new HttpClient();
                var gettask = client.GetAsync(strRequestUrl);
                // Polls in 1 ms steps instead of awaiting, which keeps the method synchronous.
                // m_nTimeout is not applied to this wait.
                while (!gettask.IsCompleted)
                    CDalvidexThreadingUtils.Wait(1);

                HttpResponseMessage response = gettask.Result;
                // A non-success status throws here; the catch turns that into a null result.
                response.EnsureSuccessStatusCode();

                var readtask = response.Content.ReadAsStringAsync();
                while (!readtask.IsCompleted)
                {
                    CDalvidexThreadingUtils.Wait(1);
                }

                return Encoding.UTF8.GetBytes(readtask.Result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both phases add to the same nWaited, so with the default 60 s the whole exchange gets
        /// 60000 ms, in steps of 10 ms. Running out of time returns null. A completed call that
        /// left no response throws instead.
        /// </summary>
        private byte[] SendRequest(WebRequest Request, string BodyData = null)
        {
            int nWaited = 0;
            WebResponse response = null;
            if (BodyData != null)
            {
                Stream postStream = null;
                IAsyncResult Sync = Request.BeginGetRequestStream(x =>
                    {
                        postStream = Request.EndGetRequestStream(x);
                    },
                    null);

                while (!Sync.IsCompleted)
                {
                    CDalvidexThreadingUtils.Wait(10);
                    nWaited += 10;
                    if (nWaited > m_nTimeout * 1000)
                        return null;
                }

                byte[] buffer = Encoding.UTF8.GetBytes(BodyData);
                // The request stream is set inside the callback, so it is written only after
                // completion is seen.
                postStream.Write(buffer, 0, buffer.Length);
                postStream.Flush();
            }

            IAsyncResult response_sync = Request.BeginGetResponse(x =>
            {
                response = Request.EndGetResponse(x);
            }, null);

            while (!response_sync.IsCompleted)
            {
                CDalvidexThreadingUtils.Wait(10);
                nWaited += 10;
                if (nWaited > m_nTimeout * 1000)
                    return null;
            }
            if (response == null)
                throw new Exception("DalvidexJsonConnection::CreateDataReader failed. Connection error or timed out.");

            Stream responseStream = response.GetResponseStream();
            if (responseStream == null)
                throw new Exception("DalvidexJsonConnection::CreateDataReader failed. Cannot get result.");

            // Copies the body one byte at a time until ReadByte throws EndOfStreamException, which
            // ends the loop.
            BinaryReader Reader = new BinaryReader(responseStream);
            MemoryStream OutStream = new MemoryStream();
            while (true)
            {
                try
                {
                    byte nValue = Reader.ReadByte();
                    OutStream.WriteByte(nValue);
                }
                catch (EndOfStreamException)
                {
                    break;
                }
            }
            response.Dispose();
            return OutStream.ToArray();
        }

        /// <summary>
        /// Level 1 sends only an optional LoginCall header. Every other level sends Basic
        /// authorization: the UTF-8 bytes of "user:pass" in Base64, built from the xoneuser and
        /// xonepass values.
        /// </summary>
        private void GetRequestHeaders(WebRequest Request)
        {
            if (m_nSecurityLevel == 1)
            {
                if (m_bIsLoginCall)
                    Request.Headers["LoginCall"] = "true";
            }
            else
            {
                StringBuilder AuthBuilder = new StringBuilder("Basic ");
                string strShowaPass = m_strUserName + ":" + m_strUserPass;
                AuthBuilder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(strShowaPass)));
                Request.Headers["Authorization"] = AuthBuilder.ToString();
            }

            if (!CStringUtils.IsEmptyString(m_strEndpoint))
                Request.Headers["EndPoint"] = this.m_strEndpoint;

            // A User-Agent header is added only when the request is not an HttpWebRequest.
            if (!(Request is HttpWebRequest))
                Request.Headers["User-Agent"] = "Profile/MIDP-2.0 Configuration/CLDC-1.0";

            Request.Headers["Content-Language"] = "es";
            Request.Headers["Cache-Control"] = "no-cache";
        }

        /// <summary>
        /// With no token, a login command is built, encrypted and wrapped as {id, sid, block}, then
        /// posted to "/Auth/". The reply's data.block is Base64-decoded and decrypted with ck to
        /// obtain token and sk. The statement is then posted to "/Action/" in the same way, and the
        /// "data" from the decrypted reply comes back as UTF-8 bytes.
        /// </summary>
        private byte[] SendSecureRequest(String Data)
        {
            // CR, LF and tab characters are removed outright, not turned into spaces.
            var cmd = Data.Replace("\r", "").Replace("\n", "").Replace("\t", "");
            JObject cmdJson = null;

            if (string.IsNullOrEmpty(token))
            {
                var json_login_req = this.prepareLoginCommand();
                var strBody = this.encrypCommanData(json_login_req);
                var strPushData = this.prepareCommandDictionary(strBody);

                var strServiceUri = GetURL() + "/Auth/";
                cmdJson = this.SendPostRequest(strPushData.ToString(), strServiceUri);

                if (cmdJson != null)
                {
                    if (cmdJson["data"] != null)
                    {
                        JToken data = cmdJson["data"];
                        if (data["block"] != null)
                        {
                            var json_resp = JObject.Parse(CryptoManager.Decrypt(Convert.FromBase64String(data["block"].ToString()), Encoding.UTF8.GetBytes(ck)));
                            if (json_resp["token"] != null)
                            {
                                this.token = json_resp["token"].ToString();
                                this.inSk = json_resp["sk"].ToString();
                            }
                        }
                    }
                }
            }

            // A failed login returns null: DoCommit then throws, and GetResponseObject returns
            // null.
            if (string.IsNullOrEmpty(token))
                return null;

            var json_body = this.prepareQueryCommand(cmd);
            var strEncBody = this.encrypCommanData(json_body);
            var strPostData = this.prepareCommandDictionary(strEncBody);

            var strServiceEndpoint = this.GetURL() + "/Action/";
            cmdJson = this.SendPostRequest(strPostData.ToString(), strServiceEndpoint);

            if (cmdJson != null) {

                if (cmdJson["data"] != null)
                {
                    var dataToken = cmdJson["data"];
                    if (dataToken["block"] != null)
                    {
                        var json_resp = JObject.Parse(CryptoManager.Decrypt(dataToken["block"].ToString(), Encoding.UTF8.GetBytes("CLIENT_KEY_PLACEHOLDER")));
                        if (json_resp["data"] != null)
                        {
                            var dataStr = json_resp["data"].ToString();
                            var dataJson = Encoding.UTF8.GetBytes(dataStr);
                            if (dataJson != null)
                                return dataJson;
                        }
                    }
                }
                else if (cmdJson["err"] != null && (cmdJson["err"].ToString() == "Session expired"))
                {
                    this.token = null;
                    return this.SendData(cmd);
                }
            }

            return null;

        }

        /// <summary>
        /// Carries the token and session id from the last login; dashes in the device id become
        /// underscores.
        /// </summary>
        public JObject prepareQueryCommand(string query)
        {
            JObject requestJson = new JObject();
            CDalvidexWrtApplication dalvidexApp = ConnectionData.GetApp();
            requestJson["appname"] = dalvidexApp.AppName;
            requestJson["did"] = dalvidexApp.GetDeviceID().Replace("-", "_");
            requestJson["tk"] = this.token;
            requestJson["sid"] = this.cnn_sessionid;
            requestJson["cpl"] = "adfggdldfkdglkdgmdfgfklflkfkgnfgkfgfkdgnfkdngfdlkngfdknfdlkngdflkngfdlkngfdlkgnfdlk";
            requestJson["q"] = query;

            return requestJson;
        }

        /// <summary>
        /// The UTF-8 bytes of the command's JSON text.
        /// </summary>
        public byte[] prepareCommand(JObject cmd)
        {
            return Encoding.UTF8.GetBytes(cmd.ToString());
        }

        /// <summary>
        /// Encrypts the command's JSON text with the UTF-8 bytes of a fixed client key. The result
        /// becomes the "block" that prepareCommandDictionary wraps.
        /// </summary>
        public string encrypCommanData(JObject cmd)
        {
            CDalvidexWrtApplication dalvidexApp = ConnectionData.GetApp();
            var data_wrapped = prepareCommand(cmd);
            var ClientKey = "CLIENT_KEY_PLACEHOLDER";
            return CryptoManager.Encrypt(cmd.ToString(), Encoding.UTF8.GetBytes(ClientKey));
        }

        /// <summary>
        /// Starts a new session as a side effect: the session id is a GUID with its dashes removed,
        /// and ck is the first 16 characters of another such GUID. ck travels Base64-encoded in the
        /// request and later decrypts the login reply.
        /// </summary>
        public JObject prepareLoginCommand()
        {
            JObject requestJson = new JObject();
            cnn_sessionid = Guid.NewGuid().ToString().Replace("-", "");
            ck = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
            CDalvidexWrtApplication dalvidexApp = ConnectionData.GetApp();
            requestJson["appname"] = dalvidexApp.AppName;
            requestJson["user"] = GetBrokerUser();
            requestJson["pwd"] = GetBrokerPassword();
            requestJson["did"] = dalvidexApp.GetDeviceID().Replace("-", "_");
            requestJson["sid"] = this.cnn_sessionid;
            requestJson["ck"] = CStringUtils.Base64Encode(ck);
            return requestJson;
        }



        /// <summary>
        /// Both "id" and "sid" carry the current session id.
        /// </summary>
        public JObject prepareCommandDictionary(string strData )
        {
            var Request = new JObject();
            Request["id"] = this.cnn_sessionid;
            Request["sid"] = this.cnn_sessionid;
            Request["block"] = strData;
            return Request;
        }

        /// <summary>
        /// Cookies are kept per URI through the session manager; the container is created and
        /// registered on first use. "/Auth/" and "/Action/" are different URIs, so each has its own
        /// container. Any failure, including a reply that is not JSON, returns null.
        /// </summary>
        private JObject SendPostRequest(String Data, String url)
        {
            string strUri = url;
            var cook = CDalvidexSessionManager.GetSession(strUri);
            if (cook == null)
            {
                cook = new CookieContainer();
                CDalvidexSessionManager.AddSession(strUri, cook);
            }
            try
            {
                JObject ret_data = null;
                var handler = new HttpClientHandler()
                {
                    CookieContainer = cook,
                    UseCookies = true,
                    UseDefaultCredentials = false,
                };
                var client = new HttpClient(handler);
                var posttask = client.PostAsync(strUri, new ByteArrayContent(Encoding.UTF8.GetBytes(Data)));
                while (!posttask.IsCompleted)
                    CDalvidexThreadingUtils.Wait(1);

                HttpResponseMessage response = posttask.Result;
                response.EnsureSuccessStatusCode();

                var readtask = response.Content.ReadAsStringAsync();
                while (!readtask.IsCompleted)
                {
                    CDalvidexThreadingUtils.Wait(1);
                }

                var strData = readtask.Result;
                ret_data = JObject.Parse(strData);

                return ret_data;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Posts to the configured URL and shares that URI's cookies across calls. Failures are
        /// logged and return null, which DoCommit turns into an exception.
        /// </summary>
        private byte[] SendPostRequest(string Data)
        {
            string strUri = m_strUrl;
            var cook = CDalvidexSessionManager.GetSession(strUri);
            if (cook == null)
            {
                cook = new CookieContainer();
                CDalvidexSessionManager.AddSession(strUri, cook);
            }

            try
            {
                byte[] bufferArray = null;


                var handler = new HttpClientHandler()
                {
                    CookieContainer = cook,
                    UseCookies = true,
                    UseDefaultCredentials = false,
                };
                var client = new HttpClient(handler);
                var posttask = client.PostAsync(strUri, new ByteArrayContent(Encoding.UTF8.GetBytes(Data)));
                while (!posttask.IsCompleted)
                    CDalvidexThreadingUtils.Wait(1);

                HttpResponseMessage response = posttask.Result;
                response.EnsureSuccessStatusCode();

                var readtask = response.Content.ReadAsStringAsync();
                while (!readtask.IsCompleted)
                {
                    CDalvidexThreadingUtils.Wait(1);
                }

                var strData = readtask.Result;
                
                // The reply text goes back as UTF-8 bytes, which the callers decode again.
                bufferArray = Encoding.UTF8.GetBytes(strData);

                return bufferArray;
            }
            catch (Exception excp)
            {
                LoggerManager.DebugLog(this.GetType(), "CDalvidexJsonConnection::SendPostRequest");
                LoggerManager.DebugLog(this.GetType(), "ERROR:: " + excp.Message);
                return null;
            }


        }

        /// <summary>
        /// Discards any queued batch and resets the nesting depth; no network resource stays open
        /// between calls.
        /// </summary>
        public override void Close()
        {
            m_nTransCounter = 0;
            m_lstStatements = null;
        }

        /// <summary>
        /// Fails with an exception rather than false; the only false-free outcome is true.
        /// </summary>
        private bool DoOpen()
        {
            if (CStringUtils.IsEmptyString(m_strConnString))
                throw new Exception("DalvidexJsonConnection::Open error. Incorrect or missing connection string.");

            if (!CheckParamValues())
                throw new Exception("DalvidexJsonConnection::Open error. Missing or invalid parameter found.");

            return true;
        }

        /// <summary>
        /// Parameters are read by name. An empty value keeps the field's current value, except the
        /// entries below that are assigned directly.
        /// </summary>
        protected virtual bool CheckParamValues()
        {
            string strVal = GetConnectionParam("timeout");
            if (!CStringUtils.IsEmptyString(strVal))
                m_nTimeout = CNumberUtils.SafeToInt(strVal);

            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("security level")))
                m_nSecurityLevel = CNumberUtils.SafeToInt(strVal);

            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("remote broker")))
                this.m_bRemoteBroker = CStringUtils.ParseBoolValue(strVal,false);


            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("auth")))
                this.m_bAuth = CStringUtils.ParseBoolValue(strVal, false);

            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("remote mapped")))
                this.m_szMappedBrokerValue = strVal;

            // A missing value becomes an empty string, never null.
            this.m_szUserID = GetConnectionParam("user id") ?? string.Empty;
            this.m_szPass = GetConnectionParam("password") ?? string.Empty;

            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("cache-timeout")))
                m_nCacheTimeout = CNumberUtils.SafeToInt(strVal);

            // Required: a missing "data source" aborts Open.
            m_strUrl = GetConnectionParam("data source");
            if (CStringUtils.IsEmptyString(m_strUrl))
                throw new Exception("DalvidexJsonConnection::CheckParamValues error. Missing Data Source in connection string.");

            if (!CStringUtils.IsEmptyString(strVal = GetConnectionParam("method")))
                m_strMethod = strVal;

            // Both default to false when the parameter is absent or unparsable.
            m_bCache = CStringUtils.ParseBoolValue(GetConnectionParam("cache"), false);
            m_bIsLoginCall = CStringUtils.ParseBoolValue(GetConnectionParam("logincall"), false);

            // Worked values: odataformat on and customformat off gives 2 | 1 = 3; both off gives
            // 1; both on gives 2 | 4 = 6.
            m_nFlags |= CStringUtils.ParseBoolValue(GetConnectionParam("odataformat"), false) ? FLAG_XONEJSONODATA : FLAG_XONEJSONSQL;
            m_nFlags |= CStringUtils.ParseBoolValue(GetConnectionParam("customformat"), false) ? FLAG_XONEJSONCUSTOM : FLAG_XONEJSONSQL;
            m_strUserName = GetConnectionParam("xoneuser") ?? string.Empty;
            m_strUserPass = GetConnectionParam("xonepass") ?? string.Empty;
            m_strEndpoint = GetConnectionParam("endpoint") ?? string.Empty;

            return true;
        }

        /// <summary>
        /// A null or empty reply returns null. A reply whose first byte is '[' is wrapped as
        /// {ROWS_TAG: array}. Any other reply must parse as an object. An "error" key throws with
        /// its text, and a reply whose only key is "d", such as {"d":[...]}, becomes
        /// {"##ROWS##":[...]}.
        /// </summary>
        private JObject GetResponseObject(string Sentence, int MaxRows)
        {
            byte[] bufferArray = SendData(Sentence);
            if (bufferArray == null)
                return null;

            if (bufferArray.Length == 0)
                return null;

            string strXMLData = Encoding.UTF8.GetString(bufferArray, 0, bufferArray.Length);
            JObject RetVal = null;

            // Only the first byte is tested, so an array with leading whitespace goes to the
            // object parse.
            if (bufferArray[0] == '[') // Response was a JSON array
            {
                RetVal = new JObject();
                RetVal[ROWS_TAG] = JArray.Parse(strXMLData);
            }
            else
            {
                try
                {
                    RetVal = JObject.Parse(strXMLData);
                }
                catch (Exception excp)
                {
                    // The message includes the whole raw reply along with the parser's error.
                    throw new Exception("No se pudo convertir la respuesta del servidor a objeto JSON. Respuesta recibida: " + strXMLData + "\r\n" + excp.Message);
                }
                if (RetVal != null)
                {
                    JToken Token = null;
                    if (RetVal.TryGetValue("error", out Token))
                    {
                        string strError = RetVal.Value<string>("error");
                        throw new Exception(strError);
                    }
                    if (RetVal.TryGetValue(WCF_DATASERVICE_TAG, out Token) && RetVal.Count == 1)
                    {
                        RetVal[ROWS_TAG] = Token;
                        RetVal.Remove(WCF_DATASERVICE_TAG);
                    }
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Disposing only runs Close, dropping any pending batch.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.Close();
        }
    } // class CDalvidexJsonConnection
}
