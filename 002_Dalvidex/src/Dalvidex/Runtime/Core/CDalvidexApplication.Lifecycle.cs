using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ParserLib;
using ParserLib.Interfaces;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core.Connectors;
using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    ///     Application implementation. Holds global context.
    /// </summary>
    public partial class CDalvidexApplication : IDalvidexApp, IDebugger, IDalvidexFileUtils
    {
        /// <summary>
        ///     Terminates the application.
        ///     Any attached connections will be closed at this point.
        /// </summary>
        public void TerminateApp()
        {
            try
            {
                LogOperation(6, "Terminating application.", "DalvidexApplication::TerminateApp");
                m_bIsTerminating = true;
                StopLogger();
                m_user = null;
                m_arbiter = null;
                m_classTypeInfoList.Clear();
                m_currentContext.Value = null;
                m_currentContext.Dispose();
                m_currentContext = null;
                m_error.Value = null;
                m_error.Dispose();
                m_factory = null;
                m_fileUtils = null;
                PriraDex.Dalvidex.Runtime.Core.Connectors.CDalvidexConnectionBrokerHelper.ClearInstances();
                m_globalItems.Clear();
                m_locator = null;
                m_lstCollectionFileMap?.Clear();
                m_lstConditionCssList.Clear();
                m_lstCssList.Clear();
                m_lstEvaluatedAttributes.Clear();
                m_lstExternalCollFiles?.Clear();
                m_lstGlobalMacros.Clear();
                m_lstParamStack.Clear();
                m_lstVisualCondDescriptors.Clear();
                m_now = null;
                m_objectDeveloper = null;
                m_rtFunctionSolver = null;
                m_scriptObserver = null;
                if (m_sleepEvent != null)
                {
                    m_sleepEvent.Dispose();
                    m_sleepEvent = null;
                }
                m_strConsole.Length = 0;
                m_time = null;
                m_timer = null;
                if (m_ui != null)
                {
                    if (m_ui is IDisposable)
                        (m_ui as IDisposable).Dispose();
                    m_ui = null;
                }
                m_xmlAppNode = null;
                m_xmlConfigFile = null;
                m_xmlDbmsFile = null;
                m_company = null;
                foreach (var kvp in m_lstConnections)
                {
                    var conn = kvp.Value;
                    conn.Dispose();
                }
                m_lstConnections.Clear();

                foreach (var collKvp in m_lstCollections)
                {
                    if (collKvp.Value == null)
                        continue; //This should never happen.
                    collKvp.Value.Dispose();
                }
                m_lstCollections.Clear();
                m_lstQualifyCaches.Clear();
                m_lstSysCollNames.Clear();
                if (m_lstIncludeFiles != null)
                {
                    foreach (var kvp1 in m_lstIncludeFiles)
                    {
                        foreach (var kvp in kvp1.Value)
                        {
                            var inf = kvp.Value;
                            if (inf.VbsScript != null)
                                inf.VbsScript.Dispose();
                        }
                        kvp1.Value.Clear();
                    }
                    m_lstIncludeFiles.Clear();
                    m_lstIncludeFiles = null;
                }
                foreach (var kvp in m_lstCachedScripts)
                {
                    kvp.Value.Dispose();
                }
                m_lstCachedScripts.Clear();

                m_xmlConfigFile = null;
                m_bIsReady = false;
                LogOperation(6, "Application terminated successfully.", "DalvidexApplication::TerminateApp");
            }
            catch (Exception e)
            {
                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), 
                    "DalvidexApplication::TerminateApp failed: {0}", e.Message);
                m_bIsReady = false;
                m_bIsTerminating = false;
                LogOperation(1, string.Format("Error terminating application. {0}", e.Message),
                    "DalvidexApplication::TerminateApp");
                throw;
            }
        }


        /// <summary>
        ///     Initializes master data while replicating.
        /// </summary>
        /// <param name="Replicate"></param>
        /// <param name="Mid"></param>
        /// <param name="Dbid"></param>
        /// <returns></returns>
        public virtual bool InitMasterData(bool Replicate, int Mid, int Dbid)
        {
            if (m_bIsReplicating = Replicate)
            {
                var conn = GetConnection();
                if (conn == null)
                {
                    m_nMasterMid = Mid;
                    m_nMasterDbid = Dbid;
                }
                else
                {
                    conn.MID = Mid;
                    conn.DBID = Dbid;
                    conn.IsReplicating = true;
                }
            }
            return true;
        }


        /// <summary>
        ///     Returns the given string unchanged.
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Flags"></param>
        /// <returns></returns>
        public string EncryptString(string Source, int Flags)
        {
            return Source;
        }

        /// <summary>
        ///     Returns the given string unchanged.
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Flags"></param>
        /// <returns></returns>
        public string DecryptString(string Source, int Flags)
        {
            return Source;
        }


        /// <summary>
        /// Starts the logger.
        /// </summary>
        private void StartLogger()
        {
            lock (m_locker)
            {
                if (m_bLoggerRunning) return;
                m_bLoggerRunning = true;
                m_logLines = new ConcurrentQueue<string>();
                m_logEvent = new AutoResetEvent(false);
                Task.Run(async () =>
                {
                    while (true)
                    {
                        if (m_nDiskFullIndicator > 0) //If we find disk full we stop logger informing of the problem.
                        {
                            try
                            {
                                //1) tell application logger user should free space in disk so local database can be saved
                                var sp = ApplicationData.Current.LocalFolder.Path;
                                MessageDisplay.ShowError(
                                    "Attention: Low memory would corrupt data and logs.\n" +
                                    "Free space in disk " + sp[0] + " for apps to work properly",
                                    "Running out of space for personal data",
                                    -1990);
                                break; //finish logger
                            }
                            catch (Exception e)
                            {
                                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), e.Message);
                                break; //finish logger
                            }
                        }

                        if (m_bStopRequested)
                        {
                            await WriteLogLines(m_logFileFolder);
                            lock (m_locker)
                            {
                                m_bLoggerRunning = false;
                                m_bStopRequested = false;
                            }
                            break;
                        }
                        m_logEvent.WaitOne();
                        await WriteLogLines(m_logFileFolder);
                    }
                    lock (m_locker)
                    {
                        m_bLoggerRunning = false;
                    }
                });
                LogOperation(0, "Application logger is running", "StartLogger");
            }
        }


        /// <summary>
        /// Writes the queued log lines into the log file.
        /// </summary>
        /// <param name="sf"></param>
        /// <returns></returns>
        private async Task WriteLogLines(StorageFolder sf)
        {
            string line;
            // Get actual log file and write to it
            if (m_logFile is null) await GettimeLogFile(sf);
            while (m_logLines.TryDequeue(out line))
            {
                if (!(m_logFile is null))
                {
                    try
                    {
                        await FileIO.AppendTextAsync(m_logFile, line + "\r\n"); // LOG
                    }
                    catch(Exception e)
                    {
                        // Log and write line in console 
                        // handle dir not existing if user move the file manually
                        Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), "writeLog error: {0}", new object[] { e.Message });
                        SaveLocalLogLine($"*** WARNING: Cannot save to file '{m_logFile.Path}'. Error: '{e.Message}' " +
                            $"Logging to local DB ***");
                        
                        await FileUtils.CreateDirIfNotExists(m_logFileFolder.Path);
                        m_logFile = null;
                        await GettimeLogFile(sf);
                        if (!(m_logFile is null))
                        {
                            await FileIO.AppendTextAsync(m_logFile, line + "\r\n");
                        }
                    }
                }
            }
        }


        /// <summary>
        ///     Opens (or creates) the day's log file, XRTCW8yyyyMMdd.TXT, in the given folder; with
        ///     no folder, in the app's local folder. m_logFile stays null if it cannot be opened.
        /// </summary>
        private async Task GettimeLogFile(StorageFolder sf)
        {
            try
            {
                if (sf is null)
                    sf = m_logFileFolder = ApplicationData.Current.LocalFolder;
                DateTime dtCurrent = DateTime.Now;
                string strLogFilename = string.Format("XRTCW8{0:0000}{1:00}{2:00}.TXT",
                    dtCurrent.Year, dtCurrent.Month, dtCurrent.Day);
                m_logFile = await sf.CreateFileAsync(strLogFilename, CreationCollisionOption.OpenIfExists);
            }
            catch (Exception e)
            {
                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), "GettimeLogFile error: {0}", e.Message);
                m_logFile = null;
            }
        }

        /// <summary>
        ///     Keeps a line the log file could not take in the application's console buffer.
        /// </summary>
        private void SaveLocalLogLine(string Line)
        {
            WriteConsoleString(Line + "\r\n");
        }


        /// <summary>
        ///     Logs a message into the debug output and, depending on expected log level, into the log file
        ///     if logger is enabled.
        ///     Log to file is performed by a background process so it won't degrade app performance.
        /// </summary>
        /// <param name="ExpectedLevel"></param>
        /// <param name="LogData"></param>
        /// <param name="LogPrefix"></param>
        public void LogOperation(int ExpectedLevel, string LogData, string LogPrefix)
        {
            DalvidexUtils.LoggerManager.DebugLog(GetType(), "{0}: {1}", LogPrefix, LogData);
            if (m_logLines == null || ExpectedLevel > m_nLogLevel) return;
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss")).Append(" ");
            sb.Append(LogPrefix).Append(": ").Append(LogData);
            m_logLines.Enqueue(sb.ToString());
            m_logEvent.Set();
        }


        /// <summary>
        ///     Stops the logging system
        /// </summary>
        public void StopLogger()
        {
            lock (m_locker)
            {
                if (!m_bLoggerRunning) return;
                LogOperation(6, "Stopping Logger.", "StopLogger");
                m_bStopRequested = true;
                m_logEvent.Set();
                // Monitor.Wait lets go of m_locker while waiting, so the logger task can take it
                // to clear the flag.
                while (m_bLoggerRunning)
                    Monitor.Wait(m_locker, 1);
            }
        }


        /// <summary>
        ///     Suspends main thread if so required.
        /// </summary>
        /// <param name="Millis" />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Sleep(int Millis)
        {
            m_sleepEvent.WaitOne(Millis);
        }


        /// <summary>
        ///     Wakes up main thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Wakeup()
        {
            m_sleepEvent.Set();
        }


        /// <summary>
        ///     Gets the main connection.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public CDalvidexConnectionData GetConnection()
        {
            return GetConnection(CDalvidexConnectionData.MAIN_CONNECTION);
        }


        /// <summary>
        ///     Gets a connection by name. An empty name means the main connection.
        /// </summary>
        /// <param name="ConnectionName"></param>
        /// <returns></returns>
        public CDalvidexConnectionData GetConnection(string ConnectionName)
        {
            var name = ConnectionName;
            if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(ConnectionName))
                name = CDalvidexConnectionData.MAIN_CONNECTION;
            m_lstConnections.TryGetValue(name, out var conn);
            return conn;
        }


        /// <summary>
        ///     Creates a connection from its configuration node and adds it to the application.
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public bool LoadConnection(Dalvidex.Xml.XmlNode Data)
        {
            var conn = CreateConnection(Data, null);
            if (conn == null) return false;
            return AddConnection(conn);
        }


        /// <summary>
        ///     Loads DBMS connections file.
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="UseEncoding"></param>
        /// <returns></returns>
        public Task<bool> LoadDbmsFile(string Filename, string UseEncoding = "utf-8")
        {
            return Task.Run<bool>(async () =>
            {
                const string
                    nullNodeMsg =
                        "CDalvidexApplication::LoadDbmsFile NULL node '{0}' in file '{1}'. Ignoring and continuing.";
                var xDoc = await XmlFileUtils.LoadXmlFile(Filename, UseEncoding);
                if (xDoc == null) return false;
                var xDbmsNode = xDoc.SelectSingleNode("xonedbms");
                if (xDbmsNode == null)
                {
                    LogOperation(3, string.Format(nullNodeMsg, "xonedbms", Filename), "DalvidexApplication::LoadDbmsFile");
                    return false;
                }
                var xAppClassNode = xDbmsNode.SelectSingleNode("appclass");
                if (xAppClassNode == null)
                {
                    LogOperation(3,
                        string.Format(nullNodeMsg, Dalvidex.DalvidexUtils.SystemConstants.KXONE_XMLAPPCLASSNODE_NAME, Filename),
                        "DalvidexApplication::LoadDbmsFile");
                    return false;
                }
                var nodeValue = xAppClassNode.getAttrValue(Dalvidex.DalvidexUtils.SystemConstants.KXONE_XMLCLASSPROG_ID_ATTR);
                if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(nodeValue))
                    m_strProgId = nodeValue;

                //Universal connections file.
                var conns = xDbmsNode.SelectSingleNode("connections");
                if (conns == null) return true;
                var xDefAlias = conns.SelectSingleNode("default_alias");
                if (xDefAlias != null)
                {
                    nodeValue = xDefAlias.getText();
                    m_strMainConn = Dalvidex.DalvidexUtils.CStringUtils.SafeTrim(nodeValue, null);
                }
                if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strMainConn))
                    m_strMainConn = CDalvidexConnectionData.MAIN_CONNECTION;
                var lstConns = conns.SelectNodes(Dalvidex.DalvidexUtils.Utils.CONN_CONN);
                foreach (Dalvidex.Xml.XmlNode conn in lstConns)
                {
                    nodeValue = conn.getAttrValue(Dalvidex.DalvidexUtils.SystemConstants.KXONE_XMLCONNECTION_ALIAS_ATTR);
                    if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(nodeValue))
                    {
                        LogOperation(3, "El atributo ALIAS falta en el nodo <conn>, pasando al siguiente...",
                            "DalvidexApplication::LoadDbmsFile");
                        continue;
                    }
                    if (GetConnection(nodeValue) != null)
                    {
                        LogOperation(3, string.Format("La conexión '{0}' ya está cargada, pasando a la siguiente...",
                            nodeValue), "DalvidexApplication::LoadDbmsFile");
                        continue;
                    }
                    LoadConnection(conn);
                }
                return true;
            });
        }


        /// <summary>
        ///     Initializes value integrity checking system
        /// </summary>
        /// <returns></returns>
        public Task<bool> InitIntegrityChecking()
        {
            return Task.Run(async () =>
            {
                var bResult = false;
                try
                {
                    // The signed file list, checksum.xml in the app folder; an app that ships none
                    // fails the check. A list whose signature fails throws from the checker.
                    var strFile = GetAbsolutePath("checksum.xml", true);
                    if (!FileExists(strFile)) return false;
                    var doc = await LoadXmlFile(strFile);
                    if (doc == null) return false;
                    m_checker = new CDalvidexIntegrityChecker(doc);
                    if (!m_checker.SignatureChecked) return false;
                    bResult = await m_checker.CheckIntegryti(this);
                    return bResult;
                }
                catch (Exception e)
                {
                    Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), 
                        "DalvidexApplication::InitIntegrityChecking failed: {0}", e.Message);
                    throw;
                }
                finally
                {
                    m_bChecksum = bResult;
                }
            });
        }


        /// <summary>
        ///     initializes DalvidexApp object.
        /// </summary>
        /// <param name="ConnString"></param>
        /// <returns></returns>
        public virtual bool Initialize(string ConnString = null)
        {
            if (m_dispatcher == null)
                m_dispatcher = CoreWindow.GetForCurrentThread()?.Dispatcher;
            var conn = GetConnection();
            if (conn == null)
            {
                conn = CreateConnection(null, ConnString);
                if (conn == null)
                    throw new Exception("No se puede crear la conexión principal. Posiblemente haya un problema de memoria.");
                conn.ConnString = ConnString;
                if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strObjectPrefix))
                    conn.Prefix = m_strObjectPrefix;
                AddConnection(conn);
            }
            else
            {
                if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(conn.ConnString))
                    conn.ConnString = ConnString;
            }
            if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strDatemask) &&
                !Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(conn.Datemask))
                m_strDatemask = conn.Datemask;
            if (m_locator == null)
                m_locator = new CDalvidexLocationSource();

            var empresas = GetSysCollection("Empresas");
            if(empresas != null)
            {
                var connection = empresas.Connection;
                if (connection == null)
                    return false;
            }
                

            m_bIsReady = true;
            return true;

        }


        /// <summary>
        ///     Logs on without credentials (the app node's autologon): StartSession signs in the
        ///     first user of the system user collection and loads its company.
        /// </summary>
        /// <returns>
        ///     true upon success, false otherwise.
        /// </returns>
        public virtual Task<bool> Autologon()
        {
            return StartSession();
        }

        /// <summary>
        ///     Logs or impersonates user as a temporal user object.
        ///     This method is used when automatic logging validation system is accessed and user data
        ///     are not obtainable. For example, if we want to log surrogated user but this user could
        ///     not be retrieved due to a connectivity problem, we will need to impersonate the user with
        ///     a temporal user.
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public bool LogonTemporalUser(string UserName)
        {
            var usrColl = GetSysCollection("Usuarios");
            if (usrColl == null) return false;
            var osur = usrColl.GetObject("LOGIN", UserName);
            if (osur == null) return false;
            m_user = osur;
            var empresaId = osur.ObjectItem("IDEMPRESA");
            return empresaId == null ? true : LoadCompanyData(empresaId);
        }


        /// <summary>
        ///     Logs or impersonates a user using login/pwd credentials.
        ///     This method is has been added to support a SSO system.
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ErrorMessage"></param>
        /// <returns></returns>
        public virtual bool LogonUser(string UserName, string Password, string ErrorMessage = null)
        {
            var usrColl = GetSysCollection("Usuarios");
            var errMsg = ErrorMessage;
            if (usrColl == null)
            {
                if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(ErrorMessage))
                    errMsg = "Cannot logon user. User collection not found.";
                throw new Exception(errMsg);
            }
            var user = usrColl.GetObject("LOGIN", UserName);
            if (user == null)
            {
                if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(ErrorMessage))
                    errMsg = "Cannot logon user. User LOGIN='{0}' cannot be found.";
                var sb = new StringBuilder(errMsg);
                sb.Replace("{0}", UserName);
                throw new Exception(sb.ToString());
            }
            IUserCredentialValidator v = null;
            if (user is IUserCredentialValidator)
            {
                v = (IUserCredentialValidator)user;
                object[] args = { Password };
                if (!v.ValidateUserCredentials(args))
                    return false;
            }
            else
            {
                var pwd = (string)user["PWD"];
                if (Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(Password))
                {
                    if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(pwd))
                        return false;
                }
                else
                {
                    if (!Password.Equals(pwd, StringComparison.CurrentCulture))
                        return false;
                }
            }
            m_user = user;
            var empresaId = user.ObjectItem("IDEMPRESA");
            return empresaId == null ? true : LoadCompanyData(empresaId);
        }

        /// <summary>
        ///     Receives an input value and returns a output value with all escaped characters switched to
        ///     actual single characters.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public string DevelopObjectValue(object Value)
        {
            var conn = GetConnection();
            return conn == null ? DevelopObjectValue(Value, m_strDatemask) : conn.DevelopObjectValue(Value, true);
        }

        /// <summary>
        ///     Receives an input value and returns a output value with all escaped characters switched to
        ///     actual single characters.
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Mask"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string DevelopObjectValue(object Value, string Mask)
        {
            return m_objectDeveloper.DevelopObjectValue(Value, Mask, true);
        }


        /// <summary>
        ///     Gets the qualiffied columns for a given collection, or creates a new entry for it.
        /// </summary>
        /// <param name="CollName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetQualifyCache(string CollName)
        {
            Dictionary<string, string> lstCache;
            if (m_lstQualifyCaches.TryGetValue(CollName, out lstCache)) return lstCache;
            lstCache = new Dictionary<string, string>();
            m_lstQualifyCaches[CollName] = lstCache;
            return lstCache;
        }


        /// <summary>
        ///     Sets value for a system defined macro.
        /// </summary>
        /// <param name="MacroName"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public void SetSysMacro(string MacroName, string Value)
        {
            switch (MacroName)
            {
                case "##ENTIDCOLL##":
                    m_strEntIdColl = Value;
                    m_bExternalEntIdColl = !Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strEntIdColl);
                    break;

                case "##ENTIDLEVEL##":
                    m_strEntIdLevel = Value;
                    m_bExternalEntIdLevel = !Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strEntIdLevel);
                    break;

                case "##ENTIDOWNER##":
                    m_strEntIdOwner = Value;
                    m_bExternalEntIdOwner = !Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strEntIdOwner);
                    break;

                case "##USERIDCOLL##":
                    m_strUserIdColl = Value;
                    m_bExternalUserIdColl = !Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(m_strUserIdColl);
                    break;

                default:
                    throw new Exception("Macro no reconocida '" + MacroName + "'");
            }
        }


        /// <summary>
        ///     Creates a context for script execution.
        /// </summary>
        /// <param name="LanguageName"></param>
        /// <param name="Context"></param>
        /// <returns></returns>
        public virtual bool CreateScriptContext(string LanguageName, CScriptContext Context)
        {
            if (m_lstIncludeFiles == null)
            {
                var evt = new AutoResetEvent(false);
                var task = LoadIncludeFiles(evt);
                evt.WaitOne();
                evt.Dispose();
            }
            m_currentContext.Value = new CDalvidexScriptingContext(LanguageName);
            var currentCtx = m_currentContext.Value;
            // According language it can be VB, Javascript, etc. More languages can be added so we only
            // need to implement here the specifics for each new language without impact in other sections of
            // code
            if (m_lstIncludeFiles.TryGetValue(LanguageName, out var dicIncludeInfo))
            {
                foreach (var kvp in dicIncludeInfo)
                {
                    if (kvp.Value.Language == DalvidexLanguageType.VbScript)
                    {
                        var script = kvp.Value.VbsScript;
                        currentCtx.AddIncludedScript(script);
                    }
                    else if (kvp.Value.Language == DalvidexLanguageType.Javascript)
                    {
                        var script = kvp.Value.JsScript;
                        if(!kvp.Key.StartsWith("@", StringComparison.Ordinal))
                            currentCtx.AddIncludedScript(kvp.Key, script);
                    }
                    else
                    {
                        currentCtx.AddIncludedScript(kvp.Key, kvp.Value.ScriptSource);
                    }
                }
            }
            for (var i = 0; i < Context.LocalIncludes.Count; i++)
            {
                var inf = Context.LocalIncludes[i];
                if (inf.Language == DalvidexLanguageType.VbScript)
                    currentCtx.AddIncludedScript(inf.VbsScript);
                else if (inf.Language == DalvidexLanguageType.Javascript)
                    currentCtx.AddIncludedScript(inf.Filename, inf.JsScript);
                else
                    currentCtx.AddIncludedScript(inf.Filename, inf.ScriptSource);
            }

            //For performance reasons, both collection host (thisDataColl) and object host (this) are direct references
            //belonging to Context. Consider no local copies are made and do not dispose their container.
            AddGlobalItem((IRuntimeObject)this);
            AddGlobalItem("This", (IRuntimeObject)Context.ObjectHost);
            AddGlobalItem("$http", new PriraDex.Dalvidex.Runtime.Core.CDalvidexHttp(Context.ObjectHost));
            AddGlobalItem("ThisDataColl", (IRuntimeObject)Context.CollectionHost);
            AddGlobalItem("User", (IRuntimeObject)m_user);
            AddGlobalItem("Err", (IRuntimeObject)Error);

            //Additional names for performance purposes.
            AddGlobalItem("user", (IRuntimeObject)m_user);
            AddGlobalItem("err", (IRuntimeObject)Error);
            if (m_ui != null)
            {
                AddGlobalItem("UI", (IRuntimeObject)m_ui);
                //Additional names for performance purposes.
                AddGlobalItem("ui", (IRuntimeObject)m_ui);
            }
            if (m_replica != null)
            {
                AddGlobalItem("REPLICA", (IRuntimeObject)m_replica);
                AddGlobalItem("replica", (IRuntimeObject)m_replica);
                AddGlobalItem("Replica", (IRuntimeObject)m_replica);
            }
            AddGlobalItem("Application", (IRuntimeObject)this);

            //Additional names for performance purposes.
            AddGlobalItem("appData", (IRuntimeObject)this);
            AddGlobalItem("application", (IRuntimeObject)this);
            AddGlobalItem("self", (IRuntimeObject)Context.ObjectHost);
            AddGlobalItem("selfDataColl", (IRuntimeObject)Context.CollectionHost); 
            AddGlobalItem("vb", (IRuntimeObject)m_rtFunctionSolver);
            foreach (var kvp in m_globalItems)
                AddGlobalItem(kvp.Key, kvp.Value);
            lock (m_lstGlobalScriptValues)
            {
                if (m_lstGlobalScriptValues.TryGetValue(LanguageName, out var lstGlobalValues))
                {
                    foreach (var kvp in lstGlobalValues)
                        AddGlobalItem(kvp.Key, kvp.Value);
                }
            }
            var lstContextParams = Context.Params;
            if (lstContextParams != null)
            {
                foreach (var kvp in lstContextParams)
                {
                    //Parameters should not conflict with DalvidexApp reserved names.
                    var key = kvp.Key;
                    if (currentCtx.Language == DalvidexLanguageType.VbScript)
                    {
                        if (CVbsLexAnn.IsReservedWord(key))
                            throw new CDalvidexScriptException("Invalid use of reserved word '" + key + "'", -1990, 0);
                        if (IsReservedWord(key))
                            throw new CDalvidexScriptException("Invalid use of reserved word '" + key + "'", -1991, 0);
                        var value = kvp.Value;
                        IRuntimeObject avaover = null;
                        if (value is IRuntimeObject)
                            avaover = (IRuntimeObject)value;
                        else
                        {
                            var avarover = new CDalvidexVBSVariable(key, null, this);
                            avarover.AssignValue(value);
                            avaover = avarover;
                        }
                        AddGlobalItem(key, avaover);
                    }
                    else
                        currentCtx.AddExternalItem(key, kvp.Value);
                }
            }
            return true;
        }

        /// <summary>
        ///     Runs a script. Returns true upon successfully finished execution or throws an exception
        ///     if fails
        /// </summary>
        /// <param name="ScriptName"></param>
        /// <param name="LanguageName"></param>
        /// <param name="ScriptText"></param>
        /// <param name="Context"></param>
        /// <returns></returns>
        public virtual bool RunScript(string ScriptName, string LanguageName, string ScriptText,
            CScriptContext Context)
        {
            try
            {
                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), "DalvidexApplication::RunScript ({0}) entering.", ScriptName);
                string lowerStr = LanguageName.ToLower();
                var currentOldContext = m_currentContext.Value;
                if (currentOldContext == null) Error.Clear();
                CDalvidexScriptingContext currentCtx = null;
                int incCounter=0;
                try
                {
                    if (CreateScriptContext(LanguageName, Context) == false)
                        return false;

                    //Now assign recently created context to our current thread context.
                    currentCtx = m_currentContext.Value;
                    incCounter = 1;
                    Interlocked.Increment(ref m_nScriptsRunning);
                    // A VBScript syntax error is a failure, reported like a JavaScript one (-968).
                    if (!ExecuteScript(ScriptName, ScriptText))
                        throw new CDalvidexScriptException(currentCtx.ParsedScript.ErrorText, -968, currentCtx.ParsedScript.ErrorLine);
                    currentCtx.Dispose();

                    //At this point current thread context can be destroyed. Otherwise we would overwrite the
                    //objects we are interested in.
                    currentCtx = currentOldContext;
                    m_currentContext.Value = currentCtx;
                    //Now verify execution did not raise or signaled an error.
                    var error = Error;
                    if (error.Number != 0)
                        throw new CDalvidexFailException(error.Number, error.Description);
                }
                catch (Exception e)
                {
                    Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), "DalvidexApplication::RunScript failed or signaled: {0}", e.Message);
                    m_currentContext.Value = currentOldContext;
                    throw;
                }
                finally
                {
                    var newVal = Interlocked.Add(ref m_nScriptsRunning, -incCounter);
                    if (m_scriptObserver != null && incCounter > 0)
                        m_scriptObserver.ScriptCompleted(newVal);
                    Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), "DalvidexApplication::RunScript ({0}) exiting.", ScriptName);
                }
                return true;
            }
            catch(Exception e)
            {
                WriteConsoleString("CDalvidexApplication::RunScript ha fallado. " + e.Message + "\r\n" + e.StackTrace.ToString());
                throw;
            }
        }


        /// <summary>
        ///     Sets or adds a global macro.
        /// </summary>
        /// <param name="MacroName"></param>
        /// <param name="MacroValue"></param>
        public void SetGlobalMacro(string MacroName, string MacroValue)
        {
            if (m_lstGlobalMacros == null)
                m_lstGlobalMacros = new Dictionary<string, string>();
            m_lstGlobalMacros[MacroName] = MacroValue;
        }


        public string GetGlobalMacro(string MacroName)
        {
            if (m_lstGlobalMacros == null) return null;
            m_lstGlobalMacros.TryGetValue(MacroName, out var strTemp);
            return strTemp;
        }


        /// <summary>
        ///     Sets up a" sentence so any defined global macros will be substituted by its value.
        /// </summary>
        /// <param name="Sentence"></param>
        /// <returns></returns>
        public string PrepareSqlString(string Sentence)
        {
            if (Sentence.Contains("##") == false) return Sentence;
            var strTemp = Sentence;
            foreach (var kvp in m_lstGlobalMacros)
            {
                var macroName = kvp.Key;
                var value = kvp.Value;
                strTemp = strTemp.Replace(macroName, value);
            }
            return strTemp;
        }

        /// <summary>
        ///     Clears error information.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ClearError()
        {
            m_error.Value = null;
        }


        /// <summary>
        ///     Displays an threaded message box.
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="Caption"></param>
        /// <param name="Options"></param>
        /// <returns></returns>
        public virtual int DoMessageBox(string Message, string Caption, long Options)
        {
            if (m_ui != null)
            {
                if(m_ui is IRuntimeObject)
                {
                    var obj = (IRuntimeObject)m_ui;
                    var resVal = obj.Invoke("MsgBox", ParserLib.InvokeType.INVOKE_TYPE_METHOD,
                        new object[] {
                            Message, Caption, Options
                        });
                    var retVal = DalvidexUtils.CNumberUtils.SafeToInt(resVal);
                    return (int)retVal;
                }
            }
            return 0; // Return OK until UI is implemented for current platform
        }

        public string GetWeekDayName(int Day)
        {
            if (Day < 1 || Day > 7)
                return null;
            return CultureInfo.CurrentCulture.DateTimeFormat.DayNames[Day - 1];
        }
        
        /// <summary>
        ///     Gets a system collection by name. Returns null if collection cannot be found.
        /// </summary>
        /// <param name="CollName">
        ///     This is the collection system name.
        /// </param>
        public virtual CDalvidexDataCollection GetSysCollection(string CollName)
        {
            var strSysCollectionName = GetSysCollName(CollName);
            return GetCollection(strSysCollectionName);
        }

        public virtual async Task<CDalvidexDataCollection> GetSysCollectionAsync(string CollName)
        {
            var strSysCollectionName = GetSysCollName(CollName);
            return await GetCollectionAsync(strSysCollectionName);
        }
        /// <summary>
        ///     Generates an unique function name for the node prefixed by an @. The nodes are processed
        ///     according their tag and attributes, to ensure uniqueness.
        ///     This method is not valid for function group subnodes (childrens of a FUNC_GRP)
        /// </summary>
        /// <param name="Node"></param>
        /// <returns></returns>
        public string GenerateFunctionName(Dalvidex.Xml.XmlNode Node)
        {
            var sb = new StringBuilder();
            var strNameValue = string.Empty;
            var lst = Node.getParentNode().SelectNodes(Node.getName());
            if (lst.count() == 1)
            {
                strNameValue = Node.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                sb.Append(Node.getName());
                if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(strNameValue))
                {
                    sb.Append('.');
                    sb.Append(strNameValue);
                }
            }
            else
            {
                strNameValue = Node.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                sb.Append(Node.getName());
                for (var i = 0; i < lst.count(); i++)
                {
                    var nodeTemp = lst.get(i);
                    if (nodeTemp.Equals(Node))
                    {
                        if (sb.Length > 0)
                            sb.Append('.');
                        sb.AppendFormat("{0:02}", i);
                        break; //For performance reasons this break saves time if search is found
                    }
                }
                if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(strNameValue))
                {
                    if (sb.Length > 0)
                        sb.Append('.');
                    sb.Append(strNameValue);
                }
            }
            if (sb.Length == 0)
                sb.Append(Node.getName());
            var parent = Node.getParentNode();
            while (true)
            {
                string strTemp;
                strTemp = parent.getName();
                strNameValue = parent.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                if (!Dalvidex.DalvidexUtils.CStringUtils.IsEmptyString(strNameValue))
                {
                    strTemp += ".";
                    strTemp += strNameValue;
                }
                strTemp = strTemp.Replace('-', '_');
                sb.Insert(0, '.');
                sb.Insert(0, strTemp);
                parent = parent.getParentNode();
                if (parent.getName().Equals(Dalvidex.DalvidexUtils.Utils.COLL_COLL, StringComparison.Ordinal))
                {
                    sb.Insert(0, '.');
                    sb.Insert(0, parent.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME));
                    break;
                }
            }
            sb.Insert(0, '@');
            return sb.ToString();
        }


        /// <summary>
        ///     Function executed immediately after User logon method ends.
        /// </summary>
        public virtual void OnLogon()
        {
            //If user has an "onlogon" collection action we will execute it here.
            var lstColls = m_xmlConfigFile.SelectSingleNode("collprops");
            if (lstColls != null)
            {
                var lstCollNodes = lstColls.SelectNodes(Dalvidex.DalvidexUtils.Utils.COLL_COLL);
                foreach (Dalvidex.Xml.XmlNode nodeTemp in lstCollNodes)
                {
                    var actions = nodeTemp.SelectSingleNode("onlogon");
                    if (actions != null)
                    {
                        var strCollName = nodeTemp.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                        var coll = GetCollection(strCollName);
                        if (coll == null)
                        {
                            continue;
                        }
                        bool bTemp = coll.ExecuteCollAction("onlogon", null);
                        if (bTemp == false)
                            throw new CDalvidexGenericException(-9111, "DalvidexApplication::OnLogon ha fallado. Se ha producido un error ejecutando la acción " +
                              "onlogon para la colección '" + strCollName + "'");
                    }
                }
            }
        }


        /// <summary>
        ///     Returns the external user listing if any or generate a valid internal user
        ///     listing of WSUID and index.
        ///     This method is a hook for overriden method.
        /// </summary>
        /// <param name="UserId"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual void GenerateUserIdString(long UserId)
        {
            if (!m_bExternalUserIdColl)
            {
                List<long> lst = null;

                lst = GenerateUserIdString(lst, UserId);
                var sb = new StringBuilder();
                foreach (var lg in lst)
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.Append(lg);
                }
                m_strUserIdColl = sb.ToString();
            }
        }
    } //CDalvidexApplication
} //namespace
