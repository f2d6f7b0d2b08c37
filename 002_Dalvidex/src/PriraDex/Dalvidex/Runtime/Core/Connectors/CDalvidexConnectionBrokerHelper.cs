/*
 * Talks to a broker over HTTP in two phases: a login that obtains a token, then a query that
 * carries that token. One helper is cached per connection name in a static dictionary, and each
 * helper keeps its own random credentials, session id and reply key from the constructor. SendData
 * strips whitespace, logs in if it has no token, and encrypts the query. It wraps the query in an
 * envelope, posts it to the Action endpoint, decrypts the reply block and returns the inner "data"
 * as UTF-8 bytes. When the server reports "Session expired", it drops the token and repeats the
 * whole sequence; every other failure yields null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using System.Net.Http;
using Windows.Networking.Connectivity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Core.Connectors;
using Dalvidex.Ui.Core;
using PriraDex.Dalvidex.Crypto;
using Dalvidex.Ui.Common;
using Dalvidex.DalvidexUtils;

namespace PriraDex.Dalvidex.Runtime.Core.Connectors
{
    public class CDalvidexConnectionBrokerHelper
    {
        /// <summary>
        /// Keyed by connection name with the default case-sensitive comparer, so "Main" and "main"
        /// get separate helpers.
        /// </summary>
        private static Dictionary<string,CDalvidexConnectionBrokerHelper> share_broker_Instances;

        private CDalvidexJsonConnection connection;
        private string cmdUser;
        private string cmdPass;
        private string sessionid;
        private string ck;
        private string cnn_sessionid;
        private string token;
        private string inSk;

        public CDalvidexConnectionBrokerHelper() {}

        public static CDalvidexConnectionBrokerHelper getInstance(CDalvidexJsonConnection cnn)
        {
            // Created lazily on the first request.
            if (share_broker_Instances == null)
                share_broker_Instances = new Dictionary<string, CDalvidexConnectionBrokerHelper>();

            string cnnName = cnn.Name;

            // A second connection with the same name reuses the first helper, including its token
            // and keys.
            if (share_broker_Instances.ContainsKey(cnnName))
                return share_broker_Instances[cnnName];

            CDalvidexConnectionBrokerHelper tmp = null;

            object lockThis = new Object();
            lock (lockThis)
            {
                tmp = new CDalvidexConnectionBrokerHelper(cnn);
                share_broker_Instances[cnnName] = tmp;
            }

            return tmp;
        }


        public static void ClearInstances()
        {
            // Replacing the dictionary makes the next getInstance build new helpers, each with a
            // fresh session id and no token.
            share_broker_Instances = new Dictionary<string, CDalvidexConnectionBrokerHelper>();
        }

        public CDalvidexConnectionBrokerHelper(CDalvidexJsonConnection cnn)
        {
            this.connection = cnn;
            this.cmdUser = "usersecurity";
            // The first eight characters of a GUID string are the hex digits before its first
            // hyphen.
            this.cmdPass = Guid.NewGuid().ToString().Substring(0, 8);
            this.sessionid = null;
            // A GUID without hyphens has 32 hex characters; the first 16 are kept. This key is
            // sent in the login command, and the login reply is decrypted with it.
            this.ck = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
            // 32 hex characters, sent as "sid" in login, query and envelope.
            this.cnn_sessionid = Guid.NewGuid().ToString().Replace("-", "");
        }

        public Object encrypStringData(string cmd)
        {
            return null;
        }

        public string encrypCommanData(JObject cmd)
        {
            CDalvidexWrtApplication app = connection.ConnectionData.GetApp();
            byte[] cmdBytes = prepareCommand(cmd);
            string rk =  "YOUR_32_CHARACTER_ENCRYPTION_KEY";

            // Concatenating with a string calls JObject.ToString, so the indented JSON text is
            // what gets encrypted.
            return CryptoManager.Encrypt(""+cmd,System.Text.Encoding.UTF8.GetBytes(rk));
        }

        public byte[] prepareCommand(JObject cmd)
        {
            // Produces the same indented JSON text that encrypCommanData encrypts, as UTF-8 bytes.
            return System.Text.Encoding.UTF8.GetBytes("" + cmd); 
        }

        public JObject prepareLoginCommand()
        {
            JObject login = new JObject();
            CDalvidexWrtApplication app = connection.ConnectionData.GetApp();
            login["appname"] = app.AppName;
            login["user"] = connection.GetBrokerUser();
            login["pwd"] = connection.GetBrokerPassword();
            // Hyphens in the device id become underscores, for example "ab-cd" becomes "ab_cd";
            // the query and envelope use the same form.
            login["did"] = app.GetDeviceID().Replace("-","_");
            login["sid"] = cnn_sessionid;        
            // Sent Base64-encoded; SendData later uses the raw ck bytes to decrypt the login
            // reply.
            login["ck"] = CStringUtils.Base64Encode(ck);
            return login;
        }

        public JObject prepareQueryCommand(string query)
        {
            JObject qry = new JObject();
            CDalvidexWrtApplication app = connection.ConnectionData.GetApp();
            qry["appname"] = app.AppName;
            qry["did"] = app.GetDeviceID().Replace("-","_");
            // SendData builds a query only after login has set the token, so it is never null
            // here.
            qry["tk"] = token;
            qry["sid"] = cnn_sessionid;
            qry["cpl"] = "adfggdldfkdglkdgmdfgfklflkfkgnfgkfgfkdgnfkdngfdlkngfdknfdlkngdflkngfdlkngfdlkgnfdlk";
            qry["q"] = query;
            return qry;
        }

        public JObject prepareCommandDictionary(string strData)
        {
            JObject jsonCmd = new JObject();
            CDalvidexWrtApplication app = connection.ConnectionData.GetApp();
            jsonCmd["protocol"] = "json";
            jsonCmd["tkey"] = "1234567890";
            jsonCmd["mapped"] = false;
            jsonCmd["url"] = connection.GetURL();

            // A non-empty mapped broker address replaces the connection URL in the envelope and
            // flips "mapped" to true.
            if (!string.IsNullOrEmpty(connection.GetBrokerMapped()))
            {
                jsonCmd["mapped"] = true;
                jsonCmd["url"] = connection.GetBrokerMapped();
            }
            
            jsonCmd["login"] = cmdUser;
            jsonCmd["pass"] = cmdPass;
            // The constructor always sets cnn_sessionid, so in practice "sid" is always present.
            if (!string.IsNullOrEmpty(cnn_sessionid))
                jsonCmd["sid"] = cnn_sessionid;
    
            jsonCmd["uid"] = app.GetDeviceID().Replace("-","_");
            jsonCmd["id"] = app.GetDeviceID().Replace("-", "_");
            // A new transaction id is generated for every envelope, including repeat attempts.
            jsonCmd["transacid"] =  Guid.NewGuid().ToString().Replace("-", "_");
            jsonCmd["type"] = "device";
            // "block" carries the already encrypted inner command as a string.
            jsonCmd["block"] = strData;
            return jsonCmd;
        }

        private JObject SendPostRequest(string Data, string url)
        {
            // Cookies are kept per full URL, so the /Auth/ and /Action/ endpoints each have their
            // own cookie container.
            string key = url;
            CookieContainer url_session = CDalvidexSessionManager.GetSession(key);
            if (url_session == null)
            {
                url_session = new CookieContainer();
                CDalvidexSessionManager.AddSession(key, url_session);
            }
            try
            {
                 JObject result = null;

                //Create the web request  
                HttpClientHandler cookieHandler = new HttpClientHandler()
                {
                    CookieContainer = url_session,
                    UseCookies = true,
                    UseDefaultCredentials = false
                };
                System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(cookieHandler);
                // The body is the raw UTF-8 bytes of the envelope, posted without setting a
                // content type.
                var rq_task = client.PostAsync(url, new ByteArrayContent(Encoding.UTF8.GetBytes(Data)));
                // Polls the task in one-unit waits instead of awaiting it, which blocks the
                // calling thread until the response arrives.
                while (!rq_task.IsCompleted)
                    CDalvidexThreadingUtils.Wait(1);   
                HttpResponseMessage rp = rq_task.Result;
                // A non-success status throws here and ends in the catch, which returns null.
                rp.EnsureSuccessStatusCode();
                var rq_resp_task = rp.Content.ReadAsStringAsync();
                while (!rq_resp_task.IsCompleted)
                {
                    CDalvidexThreadingUtils.Wait(1);
                    
                }
                string responseText = rq_resp_task.Result;

                // A body that is not a JSON object also throws and ends as null.
                result = JObject.Parse(responseText);
                return result;

            }
            catch (Exception ex)
            {
                // Every failure collapses to null, so callers cannot tell a network error from a
                // bad status or bad JSON.
                return null;
            }
        }

        public byte[] SendData(string data)
        {
            // Removes carriage returns, line feeds and tabs, for example "a\r\n\tb" becomes "ab",
            // before the query is embedded.
            data = data.Replace("\r","").Replace("\n","").Replace("\t","");
            JObject jsonResp = new JObject();

            #region LOGIN

            //prepara a operador jsons para poder ser enviados en http, envía la peticion y procesa la respuesta
            if(string.IsNullOrEmpty(token))
            {
                
                // The token is cached on the instance, so logging in happens only on the first
                // call or after a session expiry.
                JObject loginCmd = prepareLoginCommand();
                JObject loginOutCmd = prepareCommandDictionary(encrypCommanData(loginCmd));

                string urlLogin = connection.GetURL() + "/Auth/";
                jsonResp = SendPostRequest(loginOutCmd.ToString(), urlLogin);
                if (jsonResp != null)
                {
                    
                    if (jsonResp["data"] != null)
                    {
                        JToken data_obj = jsonResp["data"];
                        if (data_obj["block"] != null)
                        {
                            // The login reply block is Base64-decoded and then decrypted with the
                            // random ck, so it only works when the server encrypted it with the
                            // key sent in the login command.
                            JObject login_commad_resp = JObject.Parse(CryptoManager.Decrypt(Convert.FromBase64String(data_obj["block"].ToString()), System.Text.Encoding.UTF8.GetBytes(ck), null));
                            if (login_commad_resp["token"] != null)
                            {
                                // Once stored, the token makes later SendData calls skip login.
                                token = login_commad_resp["token"].ToString();
                                inSk = login_commad_resp["sk"].ToString();
                            }                          
                        }
                    }


                }
            }

            // No token means login failed or returned no token, so no query is attempted.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            #endregion
            #region QUERY
            JObject queryCmd = prepareQueryCommand(data);
            
                JObject outCmd = prepareCommandDictionary(encrypCommanData(queryCmd));
                
                string urlQuery = connection.GetURL() + "/Action/";
                jsonResp = SendPostRequest(outCmd.ToString(), urlQuery);
                if (jsonResp != null)
                {
                    
                    if (jsonResp["data"] != null)
                    { //si el servidor responde con datos válidos, a desencriptar y procesar
                        JToken data_obj = jsonResp["data"];
                        if (data_obj["block"] != null)
                        {
                            // Unlike the login reply, this block is passed as a string and
                            // decrypted with the same fixed key used to encrypt outgoing commands.
                            JObject decryptedObj = JObject.Parse(CryptoManager.Decrypt( data_obj["block"].ToString(), System.Text.Encoding.UTF8.GetBytes("YOUR_32_CHARACTER_ENCRYPTION_KEY"), null));
                            if (decryptedObj["data"] != null)
                            {
                                // If "data" is a JSON object, ToString returns its indented JSON
                                // text, and that text is what the caller receives.
                                string respData = decryptedObj["data"].ToString();
                                byte[] jsonByteRespData =  System.Text.Encoding.UTF8.GetBytes(respData);
                                if (jsonByteRespData != null)
                                    return jsonByteRespData;
                            }
                        }
                    }
                    else //en caso de error, cerrar sesion y volver a solicitar los datos
                    {
                        // Checked only when the reply has no "data"; the text must match "Session
                        // expired" exactly.
                        if (jsonResp["err"] != null)
                            if (jsonResp["err"].ToString() == "Session expired")
                            {
                                //se cierra sesion y se vuelve a solicitar los datos
                                token = null;
                                // With the token cleared, the recursive call logs in again and
                                // resends the same query.
                                return SendData(data);
                            }

                    }
                }
            #endregion

            // Reached when a reply lacks "data", "block" or the inner "data", or when the query
            // request fails.
            return null;
        }
    }
}
