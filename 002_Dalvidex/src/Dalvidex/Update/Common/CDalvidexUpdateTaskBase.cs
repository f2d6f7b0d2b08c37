using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using WeldaNex;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;
using Dalvidex.Xml;
using Dalvidex.Tasks.Core;
using Dalvidex.Ui.Core;
using Dalvidex.Ui.Common;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.ApplicationModel.Core;

namespace Dalvidex.Update.Common
{
    /// <summary>
    /// Handles the general operations for performing update checks and updates, including remote calls methods acting as interface between UWP and the .NET server side
    /// </summary>
    public abstract class CDalvidexUpdateTaskBase : CDalvidexTaskBase
    {
        public static string UpdateMsgIdle = "UpdateMsg_Idle";
        public static string UpdateMsg_Confirming = "UpdateMsg_Confirming";
        public static string UpdateMsg_Downloaded = "UpdateMsg_Downloaded";
        public static string UpdateMsg_Installed = "UpdateMsg_Installed";
        public static string UpdateMsg_Installing = "UpdateMsg_Installing";
        public static string UpdateMsg_InUse = "UpdateMsg_InUse";
        public static string UpdateMsg_NotUpdating = "UpdateMsg_NotUpdating";
        public static string UpdateMsg_Updating = "UpdateMsg_Updating";

        protected enum UpdateResult { Ok = 0, Error = -1, Retry = 1, NotUpdated = 2 }
        protected enum UpdateTimeout { Milliseconds = 0, Seconds = 1, Minutes = 2, Hours = 3 };

        protected String m_strIdsUrl = String.Empty;
        protected String m_strIdsTokenEndpoint = String.Empty;
        protected String m_strIdsClientId = String.Empty;
        protected String m_strIdsClientSecret = String.Empty;
        protected String m_strIdsScope = String.Empty;
        protected String m_strIdsGrantType = String.Empty;
        protected String m_strAccessTokenError = String.Empty;
        protected String m_strAccessToken = String.Empty;

        protected int m_nTimeout;
        protected CDalvidexIniFileHandler m_settings;
        protected string m_strDefaultAddress;
        protected string m_strDeviceId;
        protected IDalvidexAppContainer m_container;
        protected ResourceLoader m_rsc;
        protected StorageFolder m_logFolder;
        protected string m_strModuleVersion;
        protected bool m_bNoDatabase;
        protected int m_nMultiplier;

        //----------------------------------------------------------------------
        /// <summary>
        /// API call to send an error report to the Dalvidex Update server
        /// </summary>
        /// <param name="sCode">The error code</param>
        /// <param name="sDescription">The error code description</param>
        /// <param name="sIMEI">The device identification</param>
        /// <param name="gui">Unique GUID related to the error to identify the context between client and server</param>
        /// <param name="lic">The license number related to the error</param>
        /// <param name="Version">Version of the application causing the error</param>
        protected abstract Task SendReportErrorAsync(string sCode, string sDescription, string sIMEI, string gui, string lic, string Version);

        /// <summary>
        /// API call to get licences for a device
        /// </summary>
        /// <param name="DeviceId">Unique device id</param>
        protected abstract Task<string> GetLicenseDataAsync(string DeviceId);

        /// <summary>
        /// API call to resolve a stored (ecrypted) license and return a usable license code
        /// </summary>
        /// <param name="License"> The license string</param>
        protected abstract Task<string> ResolveLicenseString(string License);

        /// <summary>
        /// API call to determine if there are pending updates for a specific licence
        /// </summary>
        /// <param name="DbLicense">The license number related to the request</param>
        /// <param name="Mid">Unique system id</param>
        protected abstract Task<bool> IsUpdateReady(string DbLicense, string Mid);

        /// <summary>
        /// API call to request a licence install for a specific license
        /// </summary>
        /// <param name="DbLicense">The license number related to the request</param>
        protected abstract Task<bool> RequestInstall(string DbLicense);

        /// <summary>
        /// API call to get information about an specific update
        /// </summary>
        /// <param name="Mid">Unique system id</param>
        /// <param name="DbLicense">The license number related to the request</param>
        protected abstract Task<string> GetUpdateVersion(string Mid, string DbLicense);

        /// <summary>
        /// API call to get the size (in bytes) of a specific update for a specific license
        /// </summary>
        /// <param name="Mid">Unique system id</param>
        /// <param name="DbLicense">The license number related to the request</param>
        protected abstract Task<long> GetUpdateSize(string Mid, string DbLicense);

        /// <summary>
        /// API call to get a chunk of data (in pre-determined size) or a specific update for a specific license, at a specific offset
        /// </summary>
        /// <param name="Mid">Unique system id</param>
        /// <param name="DbLicense">The license number related to the request</param>
        /// <param name="Offset">The offset of the chunk of data to download</param>
        protected abstract Task<byte[]> GetUpdateChunk(string Mid, string DbLicense, long Offset);

        /// <summary>
        /// API call to confirm a specific update is being processed by a local client (so server doesn't present it on next calls)
        /// </summary>
        /// <param name="Mid">Unique system id</param>
        /// <param name="DbLicense">The license number related to the request</param>
        /// <param name="Version">Version of the update</param>
        protected abstract Task<bool> ConfirmUpdate(string Mid, string DbLicense, string Version);

        //---------------------------------------------------------------------- 
        /// <summary>
        /// Initializes a new instance
        /// </summary>
        /// <param name="DeviceId">Unique device id</param>
        /// <param name="Container">The container so we can invoke stuff in the main UWP thread</param>
        public CDalvidexUpdateTaskBase(string DeviceId, IDalvidexAppContainer Container)
        {
            m_strDefaultAddress = "http://www.liveservice.example/live/livews.asmx";
            m_strDeviceId = DeviceId;
            m_container = Container;
            m_rsc = ResourceLoader.GetForCurrentView("PriraDex/Resources");
            // extract version from this class
            string s = GetType().AssemblyQualifiedName;
            Regex rgx = new Regex("Version=(?<version>[0-9.]*)");
            Match m = rgx.Match(s);

            m_strModuleVersion = "Unknown";
            if (m.Success) m_strModuleVersion = m.Groups["version"].Value;

            m_nMultiplier = 17;
        }

        public int Multiplier { get { return m_nMultiplier; } }

        /// <summary>
        /// Gets or sets the default address to connecto to Dalvidex update server
        /// </summary>
        public string DefaultAddress { get { return m_strDefaultAddress; } set { m_strDefaultAddress = value; } }
        /// <summary>
        /// Gets the current unique device id for this device
        /// </summary>
        public string DeviceId { get { return m_strDeviceId; } }
        /// <summary>
        /// Gets information about the current version of the update module
        /// </summary>
        public string ModuleVersion { get { return m_strModuleVersion; } }

        /// <summary>
        /// Initializes the task once created (UWP)
        /// </summary>
        public virtual Boolean Initialize() { return true; }

        /// <summary>
        /// Main Update task. Performs update logic like installation and confirmation. Must be executed in a task
        /// </summary>
        protected async override void MainTask()
        {
            m_bRunning = true;

            // get task execution folder
            StorageFolder tempFolder = ApplicationData.Current.LocalFolder;

            // get updates folder inside local state
            m_logFolder = await GetUpdatesFolder(tempFolder);
            //-----------------------------------------------
            try
            {
                StorageFile deleteFile = await m_logFolder.GetFileAsync("updatelog.txt");
                await deleteFile.DeleteAsync();
            }
            catch { }

            await LogOperation(string.Format("Module Version: {0}", m_strModuleVersion));
            await LogOperation(string.Format("Service Address: {0}", m_strDefaultAddress));
            await LogOperation(string.Format("Device ID: {0}", m_strDeviceId));
            await LogOperation(string.Format("Service Refresh period: {0}ms", m_nTimeout));

            while (m_bStopRequested == false)
            {
                String error = null;
                bool bNeedsRetry = false;
                // perform update
                //-----------------------------------------------
                try
                {
                    // get licences from the server
                    await LogOperation("Main Update Task cycle starting...");
                    List<string> Licenses = await CollectLicenseInfo();

                    foreach (string license in Licenses)
                    {
                        await LogOperation(string.Concat("Updating license: ", license));
                        UpdateResult res = await UpdateLicense(license);

                        switch (res)
                        {
                            case UpdateResult.Retry:
                                bNeedsRetry = true;
                                break;
                            default: break;
                        }
                    }

                    m_container.SetUpdateMessage(LoadUpdateMessage(CDalvidexUpdateTaskBase.UpdateMsgIdle, "Idle"));
                }
                catch (Exception dt)
                {
                    error = dt.Message;
                    LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::MainTask error: ", dt.Message));
                }

                if (!CStringUtils.IsEmptyString(error))
                {
                    await LogOperation(string.Concat("Update cycle failed. ", error));
                    error = null;
                }

                int Timeout = m_nTimeout;
                if (m_bNoDatabase) Timeout = 60000;     // if no DB is found try every few minutes as a new database location might popup

                // wait until next cycle, unless we received a stop request
                if ((!m_bStopRequested) && (!bNeedsRetry)) Sleep(Timeout);
                error = null;

            }

            m_bRunning = false;
        }

        //---------------------------------------------------------------------- 
        /// <summary>
        /// Manually starts an update cycle
        /// </summary>
        public void UpdateNow() { Wakeup(); }

        //----------------------------------------------------------------------
        /// <summary>
        /// Loads a message from the resource manager (an update cycle text description)
        /// </summary>
        /// <param name="Key">The key to lookup in the resource file. See constants UpdateMsg</param>
        /// <param name="Default">A default value if the key is not found</param>
        /// <returns>Retrieved string or the default value</returns>
        public string LoadUpdateMessage(string Key, string Default)
        {
            String s = m_rsc?.GetString(Key);
            if (CStringUtils.IsEmptyString(s)) return Default;
            return s;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Loads a series of application-specific preferences. Must be invoked at least once so some update module behaviour can be customized, like server addres, update time etc.
        /// </summary>
        /// <param name="SettingsFile">A loaded Ini file</param>
        /// <returns>true on success, false on failure</returns>
        public virtual Boolean LoadPreferences(CDalvidexIniFileHandler SettingsFile)
        {
            if ((m_settings = SettingsFile) == null) return false;
            String s;

            //-------------------
            s = m_settings.GetValue("ServiceAddress");
            if (!CStringUtils.IsEmptyString(s)) m_strDefaultAddress = s;
            s = m_settings.GetValue("ClientId");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsClientId = s;
            s = m_settings.GetValue("ClientSecret");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsClientSecret = s;
            s = m_settings.GetValue("IDSURL");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsUrl = s;
            s = m_settings.GetValue("IDSScope");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsScope = s;
            s = m_settings.GetValue("IDSTokenEndPoint");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsTokenEndpoint = s;
            s = m_settings.GetValue("IDSGrantType");
            if (!CStringUtils.IsEmptyString(s)) m_strIdsGrantType = s;
            
            int uTimeout = 30;
            UpdateTimeout Scale = UpdateTimeout.Minutes;
            if (!CStringUtils.IsEmptyString(s = m_settings.GetValue("Timeout")))
                uTimeout = CNumberUtils.SafeToInt(s);

            if (!CStringUtils.IsEmptyString(s = m_settings.GetValue("Interval")))
            {
                int nScale = CNumberUtils.SafeToInt(s);
                if ((nScale >= 0) && (nScale <= 3)) Scale = (UpdateTimeout)nScale;
            }
            switch (Scale)
            {
                case UpdateTimeout.Milliseconds:
                    break;
                case UpdateTimeout.Seconds:
                    uTimeout *= 1000;
                    break;
                case UpdateTimeout.Minutes:
                    uTimeout *= 60000;
                    break;
                case UpdateTimeout.Hours:
                    uTimeout *= 3600000;
                    break;
            }
            if (uTimeout < 60000) uTimeout = 60000;
            m_nTimeout = uTimeout;

            if (!CStringUtils.IsEmptyString(s = m_settings.GetValue("Multiplier")))
                m_nMultiplier = CNumberUtils.SafeToInt(s, 17);

            //-------------------
            return true;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Logs an operation into a text file (for debugging purposes)
        /// </summary>
        /// <param name="Operation">The operation being logged</param>
        protected async Task LogOperation(string Operation)
        {
            Stream s = null;
            if (m_logFolder != null)
            {
                try { s = await m_logFolder.OpenStreamForWriteAsync("updatelog.txt", CreationCollisionOption.OpenIfExists); }
                catch { }
            }

            if (s != null)
            {
                s.Seek(0, SeekOrigin.End);
                StreamWriter w = new StreamWriter(s);
                w.WriteLine(string.Format("{0} - {1}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), Operation));
                w.Flush();
                s.Flush();
                s.Dispose();
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Creates a path under another path, if the child paths doesn't exists create them as they're being traversed
        /// </summary>
        /// <param name="RootPath">The root path</param>
        /// <param name="PathName">An absolute path that is expected to be under Root path</param>
        /// <returns>A StorageFolder instance directly towards the newly created path</returns>
        protected async Task<StorageFolder> CreateDirectoryTree(String RootPath, String PathName)
        {
            StorageFolder folder;
            StorageFolder cFolder;

            String path = PathName.Replace(RootPath, string.Empty);
            if (path.StartsWith("\\")) path = path.Substring(1, path.Length - 1);
            String[] folders = path.Split('\\');

            folder = await StorageFolder.GetFolderFromPathAsync(RootPath);
            // go through the tree, explore folders searching for the correct path
            for (int i = 0; i < folders.Length; i++)
            {
                try
                {
                    cFolder = null;
                    cFolder = await folder.GetFolderAsync(folders[i]);
                }
                catch (System.IO.FileNotFoundException) { cFolder = null; }
                // if a folder along the way is missing, create it
                if (cFolder == null)
                {
                    try { cFolder = await folder.CreateFolderAsync(folders[i]); }
                    catch (Exception ex)
                    {
                        LoggerManager.DebugLog(GetType(), string.Format("DalvidexUpdateTask::CreateDirectoryTree cannot create directory: {0} ({1})", folders[i], ex.Message));
                        return null;
                    }
                }
                folder = cFolder;
            }
            return folder;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Performs the actual application update. Extracts the downloaded file and executes operations like embedding files and performing direct SQL operations
        /// </summary>
        /// <param name="Application">The application itself</param>
        /// <param name="UpdateFilePath">The file path were downloaded file is located</param>
        /// <returns>The result of the operation</returns>
        protected async Task<UpdateResult> ExecuteUpdate(IDalvidexAppController Application, String UpdateFilePath)
        {
            try
            {
                // show progress UI to main thread from here
                m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_Installing, "Installing update..."));

                CDalvidexCompressedArchive arc = new CDalvidexCompressedArchive();
                await LogOperation(string.Format("Reading compressed file header for: {0}", UpdateFilePath));

                // verify we are reading the correct file. If not, log it and return
                if (!await arc.ReadHeaderAsync(UpdateFilePath))
                {
                    await LogOperation(string.Format("Error reading compressed file header for: {0}", UpdateFilePath));
                    return UpdateResult.Error;
                }

                string RootPath = Path.GetDirectoryName(UpdateFilePath);
                StorageFolder root = await StorageFolder.GetFolderFromPathAsync(RootPath);

                // first, extract updates.xml
                if (await arc.ExtractFile("updates.xml", "updates.xml", UpdateFilePath, root) != CDalvidexCompressedArchive.ExtractFileResult.Ok)
                {                      
                    await LogOperation("Error extracting updates.xml from archive. Possible corrupt or incorrect update.");
                    return UpdateResult.Error;
                }

                // check if application is running. Update is extremely sensitive if running.
                if (Application.IsRunning)
                {
                    if (!await Application.RequestStop())
                    {
                        // application can't be stopped (forced wait? there.. just in case..)
                        m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_InUse, "Application in use. Cannot install update."));
                        await LogOperation("Application is running. Cannot install update.");

                        LoggerManager.DebugLog(GetType(), "Cannot update application... currently in use.");
                        return UpdateResult.Error;
                    }
                    CDalvidexWrtApplication app = Application as CDalvidexWrtApplication;
                    app.ShowWaitUi();            
                }

                // give a chance to the application to load and prepare for updates
                if (!await Application.StartUpdateCycle())
                {
                    await LogOperation("Error starting update cycle for application.");
                    LoggerManager.DebugLog(GetType(), "Cannot start update cycle.");

                    return UpdateResult.Error;
                }

                XmlDocument doc = new XmlDocument();
                string path = Path.Combine(RootPath, "updates.xml");

                if (!await doc.Load(path, Application as IDalvidexFileUtils, "utf-8"))
                {
                    await LogOperation("Error loading updates.xml. Possible malformed XML format or incorrect file.");
                    Application.EndUpdateCycle("Error loading updates.");
                    return UpdateResult.Error;
                }

                // extract and save every file? then execute instructions from xml
                XmlNodeList nodes = doc.getRootNode().ChildNodes;
                int Progress = 0;

                m_container.StartProgress(nodes.Count);

                Boolean bUpdateDatabase = false;
                foreach (XmlNode child in nodes)
                {
                    if (child.Name.Equals("uninstall", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (child.Name.Equals("delete", StringComparison.Ordinal))
                    {
                        string file = child.getAttribute("name");
                        string ID = child.getAttribute("id");
                        string Newpath = child.getAttribute("path").Replace("{apppath}", Application.AppPath).Replace("/", "\\");
                        StorageFile cleanupFile;
                        try
                        {
                            cleanupFile = await StorageFile.GetFileFromPathAsync(Path.Combine(Newpath, file));
                            await LogOperation(string.Format("Deleting file: {0}", cleanupFile.Name));
                            await cleanupFile.DeleteAsync();
                        }
                        catch (FileNotFoundException) { }
                        catch (Exception ex)
                        {
                            LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::ExecuteUpdate error report failed: ", ex.Message));
                            return UpdateResult.Error;
                        }
                        continue;
                    }

                    if (child.Name.Equals("copy", StringComparison.Ordinal))
                    {
                        string IDstr = child.getAttrValue("id");
                        string name = child.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                        if (name.Equals("gestion.db", StringComparison.Ordinal)) bUpdateDatabase = true;
                        string inpath = child.getAttrValue("from");
                        string outpath = child.getAttrValue("to");
                        // update progress
                        m_container.UpdateProgress(++Progress, name);

                        outpath = outpath.Replace("{apppath}", Application.AppPath).Replace("/", "\\");
                        StorageFolder outFolder = null;

                        await LogOperation(string.Format("Copying {0} to {1}", name, outpath));    

                        try { outFolder = await StorageFolder.GetFolderFromPathAsync(outpath); }
                        catch (FileNotFoundException) { outFolder = null; }
                        // create folder tree if not found
                        if (outFolder == null)
                        {
                            outFolder = await CreateDirectoryTree(Application.AppPath, outpath);
                        }
                        // begin extraction
                        CDalvidexCompressedArchive.ExtractFileResult ExtractRes = await arc.ExtractFile(string.IsNullOrEmpty(IDstr) ? name : IDstr, name, UpdateFilePath, outFolder);
                        // check result then perform actions                  
                        if (ExtractRes != CDalvidexCompressedArchive.ExtractFileResult.Ok)
                        {
                            await LogOperation(string.Format("Error copying file: {0} to: {1} ({2})", name, outFolder.Name, ExtractRes.ToString()));
                            Application.EndUpdateCycle("Error copying new file to destination.");

                            // error report (optional)
                            try
                            {
                                await SendReportErrorAsync("EXEUTE-001", string.Concat("Error extracting file: ", name), m_strDeviceId, new Guid().ToString(), "000", "1.0");
                            }
                            catch (Exception ex)
                            {
                                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::ExecuteUpdate error report failed: ", ex.Message));
                            }
                            m_container.EndProgress(false);
                            return UpdateResult.Error;
                        }
                        continue;
                    }

                    if (child.Name.Equals("execute", StringComparison.Ordinal))
                    {
                        string name = child.getAttrValue(Dalvidex.DalvidexUtils.Utils.PROP_ATTR_NAME);
                        String Newpath = child.getAttrValue("path").Replace("{apppath}", Application.AppPath).Replace("/", "\\");

                        try
                        {
                            // For Fulltrust
                            ApplicationData.Current.LocalSettings.Values["execPath"] = Path.Combine(Newpath, name);
                            await FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync();
                            // The installer runs on its own; the next instruction follows.
                            continue;
                        }
                        catch(System.UnauthorizedAccessException acc)
                        {
                            await LogOperation(string.Format("Error executing: {0} ({1})", name, acc.Message));
                        }
                        catch (Exception ex)
                        {
                            await LogOperation(string.Format("Error executing: {0} ({1})", name, ex.Message));
                        }

                        // A launch that failed ends the cycle as a failed copy does.
                        Application.EndUpdateCycle("Error executing update instruction.");
                        m_container.EndProgress(false);
                        return UpdateResult.Error;
                    }

                    if (child.Name.Equals("dbms", StringComparison.Ordinal))
                    {
                        XmlNode dbms = child.getChildren().FirstOrDefault();
                        if (dbms != null)
                        {
                            foreach (XmlNode script in dbms.getChildren())
                            {
                                if (script != null)
                                {
                                    if (script.getSafeAttrValue("type").Equals("direct execute", StringComparison.Ordinal))
                                    {
                                        // execute, no response needed
                                        try
                                        {
                                            lock (m_locker)
                                            {
                                                string SqlStm = script.InnerText;
                                                string sConnString = ((CDalvidexWrtApplication)Application).GetConfigValue("ConnString");
                                                sConnString = ((CDalvidexWrtApplication)Application).GetAbsoluteWritePath(sConnString);
                                                using (CDalvidexSqliteConnection conn = new CDalvidexSqliteConnection(sConnString))
                                                {
                                                    // execute directly
                                                    if (!conn.Execute(SqlStm))
                                                    {
                                                        conn.Close();
                                                        throw new Exception("Error executing update script.");
                                                    }
                                                    conn.Close();
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // A script that fails ends the cycle as a failed launch does.
                                            Application.EndUpdateCycle(string.Concat("Update Error: ", e.Message));
                                            m_container.EndProgress(false);
                                            return UpdateResult.Error;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                await LogOperation("Terminating update cycle.");
                Application.EndUpdateCycle("Update installed successfully");

                // clean up
                StorageFile xmlFile = await StorageFile.GetFileFromPathAsync(path);

                await LogOperation(string.Format("Deleting file: {0}", xmlFile.Name));
                await xmlFile.DeleteAsync();
                //--------------------------------------------------
                m_container.EndProgress(bUpdateDatabase);
                return UpdateResult.Ok;
            }
            catch (Exception ex)
            {
                Application.EndUpdateCycle(string.Concat("Update Error: ", ex.Message));
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::ExecuteUpdate error: ", ex.Message));
                return UpdateResult.Error;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Obtains available licenses for this device. Then decrypts using device Id
        /// </summary>
        /// <returns>A list of strings, each string with a license</returns>
        protected async Task<List<string>> CollectLicenseInfo()
        {
            List<string> licenses = new List<string>();
            try
            {
                // get the license string (it's encrypted)
                await LogOperation("Collecting license info... calling MultipleCheckLic");
                string data = await GetLicenseDataAsync(m_strDeviceId);

                await LogOperation("MultipleCheckLic has returned... Checking licenses.");
                // license codes are separated by a semicolon
                if (!CStringUtils.IsEmptyString(data))
                {
                    String[] licenceStrings = data.Split(';');
                    foreach (string lic in licenceStrings)
                    {
                        if (!CStringUtils.IsEmptyString(lic)) licenses.Add(lic);
                    }
                }
                await LogOperation(string.Format("Found ({0}) licenses.", licenses.Count));
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTasks::CollectLicenseInfo error: ", ex.Message));
            }
            return licenses;
        }

        //----------------------------------------------------------------------
        protected async Task<StorageFolder> GetUpdatesFolder(StorageFolder RootFolder)
        {
            StorageFolder folder = null;
            try
            {
                // get or create "Update" folder
                folder = null;
                folder = await RootFolder.GetFolderAsync("Updates");
            }
            catch (FileNotFoundException) { folder = null; }
            // create folder if not found
            if (folder == null)
            {
                try { folder = await RootFolder.CreateFolderAsync("Updates"); }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(GetType(), string.Format("DalvidexUpdateTask::GetUpdatesFolder cannot create Updates folder ({0})", ex.Message));
                    return null;
                }
            }
            return folder;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Obtains a temporary filename for downloading an update file
        /// </summary>
        /// <param name="Mid">Unique device id</param>
        /// <param name="DbLicense">The license related to this operation</param>
        /// <param name="Create">Falg indicating if a file should be created (delete existing if found)</param>
        /// <returns></returns>
        protected async Task<string> CreateTempFilename(string Mid, string DbLicense, Boolean Create)
        {
            try
            {
                // get task execution folder
                StorageFolder tempFolder = ApplicationData.Current.LocalFolder;
                StorageFolder folder = await GetUpdatesFolder(tempFolder);
                if (folder == null)
                {
                    LoggerManager.DebugLog(GetType(), string.Format("DalvidexUpdateTask::CreateTempFilename cannot get/create Updates folder ({0})", DbLicense));
                    return string.Empty;
                }

                string s = string.Format("{0}{1}updates.gzip", Mid, DbLicense);
                if (!Create) return Path.Combine(folder.Path, s);

                // find / create update subfolder for this file
                StorageFile file = null;
                try { file = await folder.GetFileAsync(s); }
                catch (System.IO.FileNotFoundException) { file = null; }
                // delete pre-existing files
                if (file != null)
                {
                    try { await file.DeleteAsync(); }
                    catch (Exception ex)
                    {
                        LoggerManager.DebugLog(GetType(), string.Format("DalvidexUpdateTask::CreateTempFilename cannot delete old copy. ({0})", ex.Message));
                        return string.Empty;
                    }
                }

                file = await folder.CreateFileAsync(s);
                return file.Path;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::CreateTempFilename error: ", ex.Message));
                return string.Empty;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Appends data to a file, used to write downloaded chunks to file
        /// </summary>
        /// <param name="FilePath">Path to the file being written</param>
        /// <param name="Data">The data to append</param>
        /// <returns></returns>
        protected async Task<Boolean> WriteFileData(String FilePath, byte[] Data)
        {
            Stream s = null;
            try
            {
                // gets existent file to write data
                StorageFile file = await StorageFile.GetFileFromPathAsync(FilePath);
                s = await file.OpenStreamForWriteAsync();
                s.Seek(0, SeekOrigin.End);

                // write bytes of the text to the file
                s.Write(Data, 0, Data.Length - 1);
                s.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::WriteFileData error: ", ex.Message));
                if (s != null) s.Dispose();
                return false;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Deletes a downloaded update file
        /// </summary>
        /// <param name="FilePath">Path to the file being deleted</param>
        /// <returns></returns>
        protected async Task<UpdateResult> Cleanup(String FilePath)
        {
            try
            {
                try
                {
                    // gets existent file to delete it
                    StorageFile file = await StorageFile.GetFileFromPathAsync(FilePath);
                    await file.DeleteAsync();
                }
                catch { return UpdateResult.Error; }
                return UpdateResult.Ok;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::Cleanup error: ", ex.Message));
                return UpdateResult.Error;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Downloads an update file provided a unique device identifier, a license number and the desired file size to download (idempotent operation)
        /// </summary>
        /// <param name="Mid">A Unique device id</param>
        /// <param name="DbLicense">The license number related to the request</param>
        /// <param name="FileSize">The size of the file to download</param>
        /// <returns></returns>
        protected async Task<string> DownloadUpdate(String Mid, String DbLicense, long FileSize)
        {
            string filePath = string.Empty;
            Boolean bError = false;
            try
            {
                // find file and check it: if file exists and has the size we want, it's ok
                StorageFile file = null;
                try
                {
                    filePath = await CreateTempFilename(Mid, DbLicense, false);

                    await LogOperation(string.Format("Verifying file: {0}", filePath));
                    file = await StorageFile.GetFileFromPathAsync(filePath);

                    if (file != null)
                    {
                        Windows.Storage.FileProperties.BasicProperties properties = await file.GetBasicPropertiesAsync();
                        if ((long)properties.Size == FileSize)
                        {
                            await LogOperation("File is already here. Using previously downloaded file.");
                            return filePath;
                        }
                    }
                }
                catch { }

                filePath = await CreateTempFilename(Mid, DbLicense, true);
                // error creating temp file?
                if (CStringUtils.IsEmptyString(filePath))
                {
                    await LogOperation(string.Format("Cannot generate file name for: {0}", DbLicense));
                    return filePath;
                }

                long i = 0;
                // loop and download data in chunks
                m_container.StartProgress(FileSize);

                while (i < FileSize)
                {
                    await LogOperation(string.Format("Getting data ({0} pending)", FileSize - i));
                    // get chunk of data
                    byte[] data = await GetUpdateChunk(Mid, DbLicense, i);
                    if (data == null)
                    {
                        await LogOperation("Error downloading update.");
                        bError = true;
                        break;
                    }
                    // write chunk of data to file
                    await LogOperation("Writing update file.");

                    if (!await WriteFileData(filePath, data))
                    {
                        await LogOperation(string.Format("Error writing to file: {0}", filePath));
                        bError = true;
                        break;
                    }
                    // add length of bytes of data received
                    i += (data.Length - 1);
                    m_container.UpdateProgress(i, filePath);
                }
                m_container.EndProgress(false);
                m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_Downloaded, "Update downloaded..."));

                await LogOperation(string.Format("File: {0} downloaded successfully", filePath));
                file = null;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::DownloadUpdate error: ", ex.Message));
                bError = true;
            }

            // cleanup if any problem
            if (bError && (!CStringUtils.IsEmptyString(filePath)))
            {
                await LogOperation("Error downloading update. Cleaning up...");
                await Cleanup(filePath);
            }

            return filePath;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Checks for an update for a determined licence and performs it
        /// </summary>
        /// <param name="License">License number to check for updates</param>
        /// <returns>The result of the operation</returns>
        protected async Task<UpdateResult> UpdateLicense(string License)
        {
            try
            {
                UpdateResult result = UpdateResult.Ok;

                // check input
                if (CStringUtils.IsEmptyString(License))
                {
                    // error, license must contain information on the app we're going to update
                    await LogOperation("UpdateLicense error. License cannot be empty.");
                    return UpdateResult.Error;
                }

                // if this is a special command, do something special
                if (License.Equals("END.", StringComparison.Ordinal))
                {
                    return UpdateResult.Ok;
                }

                string encrLicense = License;
                //----------------------------------------------
                Boolean AutoRegister = false;

                if (encrLicense.Contains(","))
                {
                    string[] splitLicense = encrLicense.Split(new char[] { ',' });
                    foreach (string setting in splitLicense)
                    {
                        if (setting.StartsWith("autoregister=", StringComparison.OrdinalIgnoreCase)) AutoRegister = true;
                    }
                    // don't forget to re-assing license to the first one to continue operations
                    encrLicense = splitLicense[0];
                }

                //-------------------
                if (encrLicense.Contains("="))
                {
                    // server returns RSA key separated by a '=' sign.. trim that first..
                    string[] splitLicense = encrLicense.Split(new char[] { '=' });
                    await LogOperation(string.Format("Resolving license for: {0}", encrLicense)); 
                    encrLicense = await ResolveLicenseString(splitLicense[0].Trim());

                    await LogOperation(string.Format("Got license code: {0}", encrLicense));
                }

                // remote license was empty... maybe auto register?
                if (CStringUtils.IsEmptyString(encrLicense))
                {
                    if (AutoRegister)
                    {
                        return UpdateResult.Error;
                    }
                    else
                    {
                        await LogOperation(string.Format("Error obtaining license for {0}. Got empty result and cannot register.", License));
                        return UpdateResult.Error;
                    }
                }

                //-------------------
                encrLicense = encrLicense.Replace("\r", string.Empty);
                encrLicense = encrLicense.Replace("\n", string.Empty);

                // invalid license code.. 8 bytes app id + 16 bytes license + 4 bytes mid
                if (encrLicense.Length != 24)
                {
                    await LogOperation(string.Format("Update error. Got invalid license code ({0})", encrLicense));
                    return UpdateResult.Error;
                }

                // decode our license
                string dbLicense = encrLicense.Substring(0, 8);
                string mId = encrLicense.Substring(18, 4);
                string license = encrLicense.Substring(8, 16);

                // get app from singleton container
                IDalvidexAppController app = m_container.GetApplication(dbLicense);
                if (app == null)
                {
                    // no app currently loaded... check if we have a new update
                    if (!await RequestInstall(dbLicense))
                    {
                        await LogOperation(string.Format("Application {0} has no updates and RequestInstall failed.", dbLicense));
                        return UpdateResult.Error;
                    }

                    // RequestInstall succeeded, retry later (hopefully this will restart and have the db file and the license loaded)
                    m_container.AddLicense(dbLicense);
                    return UpdateResult.Retry;
                }

                m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_Updating, "Updating application..."));

                // update for all potential updates available
                Boolean bUpdated = false;
                while (await IsUpdateReady(dbLicense, mId))
                {
                    // a language database is currently loaded.. stop it before updating
                    app.StopReplicator();

                    // an application has a license. Check for updates
                    await LogOperation(string.Format("Update ready for: {0}", dbLicense));
                    string version = await GetUpdateVersion( mId, dbLicense);

                    // if we don't have version, problem in comm so return an error
                    if (CStringUtils.IsEmptyString(version))
                    {
                        await LogOperation(string.Format("Version for update {0} is empty. Possibly comm. error.", dbLicense));
                        return UpdateResult.Error;
                    }

                    await LogOperation(string.Format("Getting update size for version: {0}", version));
                    long fileSize = await GetUpdateSize(mId, dbLicense);
                    if (fileSize <= 0)
                    {
                        await LogOperation(string.Format("Update size for version {0} is incorrect ({1})", version, fileSize));
                        return UpdateResult.Error;
                    }

                    // download file for update to a new temporary location
                    await LogOperation(string.Format("Downloading update: {0}", version));

                    string downloadFile = await DownloadUpdate(mId, dbLicense, fileSize);
                    // check if we actually have package
                    if (CStringUtils.IsEmptyString(downloadFile))
                    {
                        await LogOperation(string.Format("Error downloading file for version: {0}", version));
                        return UpdateResult.Error;
                    }
                    //----------------
                    // file downloaded.. execute contents
                    await LogOperation(string.Format("Executing update: {0} for version: {1}", downloadFile, version));

                    result = await ExecuteUpdate(app, downloadFile);
                    if (result == UpdateResult.Error)
                    {
                        await LogOperation(string.Format("Error executing update: {0}", downloadFile));
                        await Cleanup(downloadFile);
                        return UpdateResult.Error;
                    }
                    //---------------
                    // cleanup dowloaded file
                    await LogOperation("Cleaning up...");
                    await Cleanup(downloadFile);

                    m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_Confirming, "Confirming update..."));
                    await LogOperation(string.Format("COnfirming update: {0} for version: {1}", downloadFile, version));
                    if (!await ConfirmUpdate(mId, dbLicense, version))
                    {
                        await LogOperation(string.Format("Error confirming update for version: {0}", version));
                        return UpdateResult.Error;
                    }
                    m_container.SetUpdateMessage(LoadUpdateMessage(UpdateMsg_Installed, "Update installed."));

                    // if the result is RETRY, break! else continue until there are no updates available
                    if (result == UpdateResult.Retry) return result;
                    bUpdated = true;

                }
                //-------------------
                await LogOperation(string.Format("Update cycle for license: {0} completed.", License));
                app.EndUpdateCycle(bUpdated ? "##REFRESH##" : string.Empty);

                // check if database is present. If not.. flag it so we can retry later..
                if (!m_bNoDatabase) m_bNoDatabase = !app.DatabasePresent;

                // if we updated... restart application
                if (bUpdated)
                {
                    int Timeout = 0;
                    while (Timeout < 60000)
                    {
                        AppRestartFailureReason rsFail = await CoreApplication.RequestRestartAsync("Update end");
                        if ((rsFail == AppRestartFailureReason.NotInForeground) || (rsFail == AppRestartFailureReason.RestartPending))
                        {
                            Timeout += 1000;
                            Sleep(1000);
                        }
                        else
                        {
                            // InvalidUser (or Other) won't change by retrying
                            if (rsFail == AppRestartFailureReason.Other) (app as CDalvidexWrtAppBase).ExitApplication();
                            break;
                        }
                    }
                }

                return UpdateResult.Ok;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), string.Concat("DalvidexUpdateTask::UpdateLicense error: ", ex.Message));
                return UpdateResult.Error;
            }
        }
    }
}
