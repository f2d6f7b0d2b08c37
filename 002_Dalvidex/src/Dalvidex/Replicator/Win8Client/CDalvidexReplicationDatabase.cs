using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using WeldaNex;
using Dalvidex.Interfaces;
using Dalvidex.Replicator;
using Dalvidex.Tasks.Core;
using Dalvidex.DalvidexUtils;
using ParserLib;

namespace Dalvidex.Replicator.Win8Client
{
    #region CDalvidexReplicationDatabase

    public partial class CDalvidexReplicationDatabase : CDalvidexRplTaskBase, IRuntimeObject, IDbConnectionArbiter
    {
        public const string STAT_BYTES_SENT = "DataCounters.BytesSent";
        public const string STAT_BYTES_RECV = "DataCounters.BytesRec";

        #region Member Variables
        // Variables that are not to be persisted
        //
        protected IDalvidexAppController m_app;
        protected CDalvidexIniFileHandler m_config;
        protected int m_nLogLevel;
        protected int m_nConnRefCount = 0;                              // Connection reference counter for this db instance
        private int m_nRetrySleep = 100;                                // Retry sleep grows faster if necessary -- more aggressive
                                                                        // behavior to ensure connection retry

        // Variables that are intended to be persisted to application configuration
        //
        private bool m_bTestRl = true;
        protected List<string> m_lstHosts;

        // Variables that are to be persisted
        //
        protected int m_nHostIndex;
        protected CDalvidexRplClientSession m_session;
        protected string m_strConnString;
        protected string m_strDocPath;
        protected string m_strAgent;
        private string m_strUnknownState = "Unknown";
        protected RepClientTimeouts m_interval;
        protected int m_nDelay;
        protected RplConnectionModes m_connectionMode;
        protected int m_nServerPort;
        private bool m_bKeepConnection = true;
        private object m_connLocker = new object();
        protected int m_nUploadBatchSize;
        protected bool m_bFullDuplex;
        protected int m_nIqueueLimit;
        private int m_nMid = 99999;
        private int m_nDbId = 99;
        private int m_nLastRecordId = -1;
        private int m_nLastRecordDmId = -1;
        protected string m_strRowIdField;
        protected string m_strSqlFieldName;
        protected DalvidexTaskState m_savedState;
        protected bool m_bReplicateFiles;
        protected string m_strLicense;
        protected IDalvidexFileUtils m_fileUtils;
        protected DbConnection m_connection;
        protected bool m_bIsDbFree;
        protected List<CDalvidexRplCommand> m_executingCmds;
        protected Guid m_logon;
        protected bool m_bJavaCrypt;
        protected byte[] m_certificate;
        protected byte[] m_bSessionKeyData;
        protected byte[] m_bServerKeyData;
        protected int m_nBlockVersion;
        protected bool m_bPreparsedSqls;
        protected bool m_bLogonCompleted;
        protected int m_nServerBlockVersion;
        protected bool m_bBatchDownload;
        protected bool m_bBatchDownloadEnable;
        protected bool m_bBatchUpload;
        protected string m_strServerSerial;
        protected string m_strServerDsc;
        protected Dictionary<ReplicationCommandCodes, int> m_lstCommandVersions;
        protected bool m_bFileFields;
        protected bool m_bSupportFHold;
        protected bool m_bFileCompress;
        protected bool m_bRHST;
        protected bool m_bHistorySupport;
        protected bool m_bCanConsolidate;
        protected List<string> m_lstServerCpxMethods;

        // Local variables not intended to be persisted
        //
        private ReplicationErrorCodes m_nLastError;
        private string m_strLastError;
        private int m_nRetries;
        private CDalvidexFieldList m_lstFileFields;
        private CDalvidexFieldList m_lstExcludedFields;
        private bool m_bQueueHasPp;
        private CDalvidexSqlMapper m_mapper;

        // Session counters
        private int m_nRecOpers;
        private int m_nRecBytes;
        private int m_nRecFiles;
        private int m_nSentOpers;
        private int m_nSentBytes;
        private int m_nSentFiles;

        // Total counters
        private int m_nRecOpersTotal;
        private int m_nSentOpersTotal;
        private bool m_bDisabled;

        // Crc table
        uint[] crc32_table;

        // For idle connection cycles the recycle process will be slower
        private bool m_bRecycleIncoming;
        private DateTime m_dtRecycle;

        // Task status to text map
        private Dictionary<DalvidexTaskState, string> m_statusStrings;

        // Current operation configured
        private CDalvidexRplOperBatch m_currentBatch;

        // Support for WinDalvidex console, setting up externals
        //
        private bool m_bExternal;
        private CDalvidexRplClientSession m_consoleSession;
        private DalvidexTaskState m_externalState;
        private string m_strExternalHost;

        // Support for execution cycle depending of Xhost polling cycle
        //
        private bool m_bCycleRunning;

        //
        // Async logging support
        //
        private ConcurrentQueue<string> m_logLines;
        private bool m_bLoggerRunning;
        private AutoResetEvent m_logEvent;
        private object m_lockOwner;

        // DbCertKey - Contains db certificate data to perform scramble operations on Logon command
        //
        private CryptographicKey m_dbCertKey;

        // List of affected tables on this cycle
        //
        private List<string> m_lstAffectedTables;

        private bool m_bUseTls;
        private ResourceLoader m_rsc;
        private string m_strTerminalId;
        private string m_strDatabase;
        protected string m_strSharedKey;
        protected string m_strSharedHash;
        private Certificate m_clientCertificate;
        private Encoding m_encoding;

        private string m_strLastOperId;
        private string m_strLastDmOperId;
        #endregion
        #region Constructors
        public CDalvidexReplicationDatabase(CDalvidexIniFileHandler Config, IDalvidexFileUtils FileUtils, bool CreateDisabled)
        {
            m_bDisabled = CreateDisabled;
            m_config = Config;
            // Checks about the availability of the license for this replication run,
            // the use of the License instead of the encrypted or unencrypted keys
            // overrides the value comming from the Configuration
            //
            if(!CStringUtils.IsEmptyString(m_strLicense = m_config.GetValue("License")))
            {
                // m_strLicense keeps the configured text whatever its length. Only Mid and DbId
                // depend on a successful parse of a 24-character value. An ArgumentException
                // leaves their defaults in place, and any other exception leaves the constructor.
                if(m_strLicense.Length == 24)
                {
                    try
                    {
                        ClientLicenseTools l_tools = new ClientLicenseTools(m_strLicense);
                        m_nMid= l_tools.Mid;
                        m_nDbId = l_tools.DbId;
                    }
                    catch(ArgumentException)
                    {
                        // We do nothing here and not give chance to modify the license
                    }
                }
            }
            m_lstHosts = new List<string>();
            m_interval = RepClientTimeouts.RITIMEOUT_SEC;
            m_nDelay = 60;
            m_connectionMode = RplConnectionModes.RCMODE_DIRECT;
            m_nServerPort = 7757;
            m_nUploadBatchSize= 1;
            m_strRowIdField = "ROWID";
            m_strSqlFieldName = "SQL";
            m_savedState = DalvidexTaskState.Running;
            m_fileUtils = FileUtils;
            m_nBlockVersion = 1;
            m_bIsDbFree = true;
            m_lstCommandVersions = new Dictionary<ReplicationCommandCodes, int>();
            m_lstServerCpxMethods = new List<string>();

            // Initialize recycle seed
            m_dtRecycle = DateTime.Now;
            m_executingCmds = new List<CDalvidexRplCommand>();

            // Set the CRC32 table once
            Init_CRC32_Table();

            // Set up status string strings
            m_statusStrings = new Dictionary<DalvidexTaskState, string>();
            // ResourceLoader.GetForCurrentView needs a thread with a current view, so construction
            // is expected on a UI thread.
            m_rsc = ResourceLoader.GetForCurrentView("PriraDex/Resources");
            String l_strLabel = m_rsc.GetString("Status_InitFailed");
            m_statusStrings[DalvidexTaskState.InitFailed] = l_strLabel;
            l_strLabel = m_rsc.GetString("Status_Initializing");
            m_statusStrings[DalvidexTaskState.Initializing] = l_strLabel;
            l_strLabel = m_rsc.GetString("Status_Paused");
            m_statusStrings[DalvidexTaskState.Paused] = l_strLabel;
            l_strLabel = m_rsc.GetString("Status_Running");
            m_statusStrings[DalvidexTaskState.Running] = l_strLabel;
            l_strLabel = m_rsc.GetString("Status_Stopped");
            m_statusStrings[DalvidexTaskState.Stopped] = l_strLabel;
            m_strUnknownState = m_rsc.GetString("Status_Unknown");

            // Setup for async logging
            //
            m_logLines = new ConcurrentQueue<string>();
            // Starts unsignaled, so the log writer waits until Wakeup sets it.
            m_logEvent = new AutoResetEvent(false);

            // Create the affected tables list
            //
            m_lstAffectedTables = new List<string>();

        }
        #endregion
        #region Public Properties
        public ParserLib.IScriptRuntime Runtime { get; set; }

        public int LogLevel
        {
            get { return(this.m_nLogLevel); }
            set { this.m_nLogLevel = value; }
        }

        public IDalvidexAppController OwnerApp
        {
            get
            {
                return m_app;
            }
            set
            {
                m_app = value;
            }
        }

        public bool KeepConnection
        {
            get
            {
                return m_bKeepConnection;
            }
            set
            {
                m_bKeepConnection = value;
            }
        }

        public string ServerAddress
        {
            get { return(m_bExternal ? m_strExternalHost : GetActiveHost()); }
        }

        public bool External
        {
            get
            {
                return m_bExternal;
            }
            set
            {
                // Setting true creates a new console session every time. Setting false keeps the
                // previous session object.
                if(m_bExternal = value)
                    m_consoleSession = new CDalvidexRplClientSession(this, "localhost", 7777);
            }
        }

        /// <summary>
        /// Returns the delay in milliseconds. The default of 60 with RITIMEOUT_SEC gives 60000. The
        /// product must fit in an int, so m_nDelay must stay at or below 596 for hours and at or
        /// below 35791 for minutes.
        /// </summary>
        public int ActualTimeout
        {
            get
            {
                switch(m_interval)
                {
                    case RepClientTimeouts.RITIMEOUT_MSEC:
                        return(m_nDelay);
                    case RepClientTimeouts.RITIMEOUT_SEC:
                        return(m_nDelay * 1000);
                    case RepClientTimeouts.RITIMEOUT_MIN:
                        return(m_nDelay * 60000);
                    case RepClientTimeouts.RITIMEOUT_HOUR:
                        return(m_nDelay * 3600000);
                    default:
                        return(m_nDelay);
                }
            }
        }
        public virtual bool IsDbFree
        {
            get
            {
                return m_bIsDbFree;
            }
            set { m_bIsDbFree = value; }
        }

        public string License
        {
            get { return(m_strLicense); }
        }

        public int Mid
        {
            get { return(m_nMid); }
        }

        public int DbId
        {
            get { return(m_nDbId); }
        }

        public bool StopCondition
        {
            // True when a pause or stop has been requested, or when the state is anything other
            // than Running.
            get { return(!(!m_bPauseRequested && !m_bStopRequested) || (m_state != DalvidexTaskState.Running)); }
        }

        public bool Disabled
        {
            get
            {
                return(m_bDisabled);
            }
        }
        /// <summary>
        /// Byte and file counters hold the current pass only. Operation counters return the totals
        /// instead.
        /// </summary>
        public int BytesSent
        {
            get { return(m_nSentBytes); }
        }

        public int OpersSent
        {
            get { return(m_nSentOpersTotal); }
        }

        public int FilesSent
        {
            get { return(m_nSentFiles); }
        }

        public int BytesReceived
        {
            get { return(m_nRecBytes); }
        }

        public int OpersReceived
        {
            get { return(m_nRecOpersTotal); }
        }
        public int FilesReceived
        {
            get { return(m_nRecFiles); }
        }

        public string ErrorDescription
        {
            get { return(m_strLastError); }
        }

        public override DalvidexTaskState State
        {
            get
            {
                // In external mode the state reported by the console replaces the local one.
                return(m_bExternal ? m_externalState : m_state);
            }
        }

        public bool Isreplicating
        {
            get
            {
                // Running and doing cycle
                if(m_state != DalvidexTaskState.Running)
                    return(false);
                if(m_bDisabled)
                    return(false);
                return(m_bCycleRunning);
            }
        }

        public CryptographicKey DbCertKey
        {
            get
            {
                return m_dbCertKey;
            }
        }

        public string TerminalId
        {
            get { return m_strTerminalId; }
            set { m_strTerminalId = value; }
        }
        public Certificate ClientCertificate
        {
            get { return m_clientCertificate; }
        }
        #endregion
        #region Generic Helper Methods
        /// <summary>
        /// Implements crc32 calculation per Dalvidex protocol
        /// </summary>
        /// <param name="strData">String containing the data to process</param>
        /// <returns>Calculated CRC32 ready to be written to buffer</returns>
        public UInt32 GetCRC32(string strData)
        {
            // The buffer holds one byte per character of the string.
            byte[] l_data = new byte[strData.Length];
            CStringUtils.CopyAsBytes(strData, l_data, 0);
            return(GetCRC32(l_data));
        }

        public UInt32 GetCRC32(byte[] Data)
        {
            // Reflected CRC-32 with the standard start value and final XOR. The ASCII bytes of
            // "123456789" give 0xCBF43926. Empty input gives 0. A null array or an unbuilt table
            // ends in the catch and also gives 0, so 0 alone does not show success.
            UInt32 l_crc32 = 0xffffffff;
            int l_iLength = Data.Length;
            int l_iTemp = 0;
            try
            {
                while(l_iLength-- > 0)
                    l_crc32 = (UInt32)((l_crc32 >> 8) ^ (crc32_table[ (int)(l_crc32 & 0xff) ^ Data[l_iTemp++]]));
                return(l_crc32 ^ 0xffffffff);
            }
            catch(Exception)
            {
                return(0);
            }
        }
        #endregion
        #region Replication Databases private methods
        /*
         * Setup the crc32 table per the polynomial used in all
         * Dalvidex products for backwards compatibility.
         */
        private void Init_CRC32_Table()
        {
            // The bits are reflected on input and output, so the table equals the usual reflected
            // table for 0xEDB88320. For example, entry 1 is 0x77073096. This table must be built
            // before any GetCRC32 call.
            UInt32 l_poly = 0x04C11DB7;	// polynomial exclusive or pattern -- CRC32 defined by this polynomial

            crc32_table = new UInt32[256];
            /* 256 values representing ASCII character codes. */
            for(int i = 0; i <= 0xFF; i++)
            {
                crc32_table[i] = Reflect((uint)i, 8) << 24;
                for(int j = 0; j < 8; j++)
                {
                    UInt32 l_temp = crc32_table[i] & 0x80000000;
                    crc32_table[i] = (crc32_table[i] << 1) ^ ((l_temp != 0) ? l_poly : 0);
                }
                crc32_table[i] = Reflect(crc32_table[i], 32);
            }
        }

        /// <summary>
        /// Reverses the low ch bits of rf and drops any bits above them, so Reflect(0x01, 8) is
        /// 0x80. With ch 32, 1 &lt;&lt; 31 is negative as an int, but the cast yields 0x80000000.
        /// </summary>
        private UInt32 Reflect(UInt32 rf, Byte ch)
        {
            UInt32 l_value = 0;
            /* Swap bit 0 for bit 7, bit 1 For bit 6, etc. */
            for(int i = 1; i < (ch + 1); i++)
            {
                if((rf & 1) != 0)
                    l_value |= (UInt32)(1 << (ch - i));
                rf >>= 1;
            }
            return l_value;
        }

        /// <summary>
        /// Combines BasePath and RelativePath and throws ArgumentException when the full path
        /// leaves the base. The comparison ignores case. The separator added to the base keeps
        /// "C:\data2\x" from passing as inside "C:\data". A rooted RelativePath replaces the base
        /// in Path.Combine, so it passes only if it already lies under the base. An empty base
        /// resolves against the current directory. The combined, unnormalized string is returned,
        /// so "C:\data" with "sub\..\a.txt" returns "C:\data\sub\..\a.txt".
        /// </summary>
        private static string CombineWithinBase(string BasePath, string RelativePath)
        {
            string l_strCombined = Path.Combine(BasePath, RelativePath);
            string l_strBase = Path.GetFullPath(string.IsNullOrEmpty(BasePath) ? "." : BasePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string l_strFull = Path.GetFullPath(string.IsNullOrEmpty(l_strCombined) ? "." : l_strCombined).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if(!l_strFull.Equals(l_strBase, StringComparison.OrdinalIgnoreCase) &&
                !l_strFull.StartsWith(l_strBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Path {0} is outside of {1}", RelativePath, BasePath));
            return l_strCombined;
        }

        #endregion
        #region MainTask Implementation
        /// <summary>
        /// MainTask is the main control entry for the replication supervision. Implementers
        /// must not forget to call this method at the end of any implementation. MainTask
        /// creates an initial logon into the server to get information about server caps
        /// and afterwards, issues request to handle operations per queue priority and per
        /// type cyclically. On each cycle, the replicator may perform the following:
        ///  - Upload logs from client to server.
        ///  - Download logs to the client from server.
        ///  - Download files to the client from the server, per client request.
        ///  - Notify server on error conditions and quit.
        ///  - Issue confirmations for transaction received per server request.
        /// </summary>
        /// <returns></returns>
        protected override async void MainTask()
        {
            if(m_mapper == null || !m_mapper.IsReady)
            {
                LogOperation("Database Mapper not initialized, stopping replication task", "DalvidexReplicationDatabase::MainTask");
                State = DalvidexTaskState.InitFailed;
                return;
            }
            try
            {
                m_bCycleRunning = false;

                // Reset affected tables list
                m_lstAffectedTables.Clear();

                while(!CheckStop())
                {
                    StartLogger();
                    // Counts from the previous cycle are folded into the totals and statistics at
                    // the start of the next loop. On the first pass they are still 0.
                    if(m_nRecOpers > 0)
                    {
                        m_nRecOpersTotal += m_nRecOpers;
                        m_app.IncreaseStatistic(STAT_BYTES_RECV, m_nRecBytes);
                    }

                    if(m_nSentOpers > 0)
                    {
                        m_app.IncreaseStatistic(STAT_BYTES_SENT, m_nSentBytes);
                        m_nSentOpersTotal += m_nSentOpers;
                        // Show toast notification
                        Windows.Data.Xml.Dom.XmlDocument toastXml;
                        loadTemplate("gemTile", out toastXml);

                        StringBuilder l_strRepOperation = new StringBuilder();
                        l_strRepOperation.Append("Replication for ");
                        l_strRepOperation.Append(m_strLicense);
                        l_strRepOperation.Append(". Opers Sent: ");
                        l_strRepOperation.Append(m_nSentOpers);
                        l_strRepOperation.Append(", Bytes Sent: ");
                        l_strRepOperation.Append(m_nSentBytes);

                        httmlHelper.setTextValue(toastXml, "toast1-text-1", l_strRepOperation.ToString());
                        httmlHelper.setTextValue(toastXml, "toast1-text-2", "");
                        var title = m_app.AppTitle + ":  Details";
                        httmlHelper.setTextValue(toastXml, "toast1-text-3", title);
                        sendNotification(toastXml, notificationPriorityEnum.low, DateTime.Now);
                        LogOperation(l_strRepOperation.ToString(), "DalvidexReplicationDatabase::MainTask");
                    }

                    // Checked after the counters are reported, so a cycle that ended in a stop
                    // still has its traffic recorded.
                    if(State != DalvidexTaskState.Running)
                        break;
                    if(!Disabled)
                    {
                        // A fresh session is created for every cycle and dropped after it.
                        m_session = new CDalvidexRplClientSession(this, GetActiveHost(), GetActivePort());

                        m_app.ReplicationCycleStarted();
                        m_bCycleRunning = true;
                        await RunCycle();
                        if(m_nRecOpers > 0)
                        {
                            // Table names are compared in lower case, so any casing of m_tickets
                            // or ws_sysevents raises the event.
                            int nIndex = m_lstAffectedTables.FindIndex((s) =>
                            {
                                return string.Compare(s.ToLower(), "m_tickets") == 0;
                            });
                            if(nIndex >= 0)
                                AppEvents.Event(AppEventsEnum.AE_NEW_TICKETDATA, null);
                            nIndex = m_lstAffectedTables.FindIndex((s) =>
                            {
                                return string.Compare(s.ToLower(), "ws_sysevents") == 0;
                            });
                            if(nIndex >= 0)
                                AppEvents.Event(AppEventsEnum.AE_NEW_XHOSTEVENT, null);
                        }
                        m_bCycleRunning = false;
                        // The callee gets a copy because the shared list is cleared right away for
                        // the next cycle. The field list passed along is always empty.
                        List<string> l_lstTables = new List<string>(m_lstAffectedTables);
                        List<string> l_lstFields = new List<string>();
                        m_lstAffectedTables.Clear();
                        m_app.ReplicationCycleEnded(l_lstTables, l_lstFields);

                        if(m_session.Session != Guid.Empty)
                        { // Only if in a session, this variable assignment must remain OUTSIDE the monitor boundaries
                            Guid l_sessionToRelease = m_session.Session;
                            Refs.ReleaseRef(ref l_sessionToRelease);
                            m_session.Session = l_sessionToRelease;
                        }

                        m_executingCmds.Clear();
                        m_session = null;

                        bool l_bComplete = false;
                        // With External off, the first pass sets l_bComplete. Otherwise a failed
                        // connect repeats until it succeeds or a stop is requested.
                        while(!CheckStop() && !l_bComplete)
                        {
                            try
                            {
                                if(External)
                                    await (Task)UpdateExternalCounters();
                                l_bComplete = true;
                            }
                            catch(Exception)
                            {
                                // Do nothing at this time
                            }
                        }
                    }
                    // Polls once a second while stopped or disabled. Wakeup then releases both the
                    // task and the log writer.
                    while(CheckStop() || Disabled)
                    {
                        await Task.Delay(1000);
                    }
                    Wakeup();
                    if(Disabled)
                        continue;
                    // A pending batch download skips the timeout so the next cycle starts at once.
                    // The flag is cleared so the skip happens only once per request.
                    if(m_bBatchDownloadEnable)
                    { // The whole cycle must be repeated
                        m_bBatchDownloadEnable = false;
                    }
                    else
                    {
                        // Task.Run with an async delegate unwraps the inner task, so this await
                        // waits the whole ActualTimeout.
                        await Task.Run(() => Task.Delay(ActualTimeout));
                    }
                }
                m_executingCmds.Clear();
                m_session = null;
            }
            catch(Exception ex)
            {
                string l_strError = string.Format("MainTask milestone 2 error:  exception description - {0}", CExceptionUtils.GetExceptionFullText(ex));
                LoggerManager.DebugLog(GetType(), "Input Thread: {0}", l_strError);
                this.LogOperation(l_strError, "DalvidexReplicationDatabase::MainTask");
            }
        }

        /// <summary>
        /// The lock and flag keep at most one log writer task running. The flag is cleared in
        /// finally, so a later call can start a new writer once this one has quit. An empty LogFile
        /// value ends the task at once and leaves the queue untouched.
        /// </summary>
        private void StartLogger()
        {
            lock(m_locker)
            {
                if(!m_bLoggerRunning)
                {
                    m_bLoggerRunning = true;
                    Task.Run(async () =>
                     {
                         try
                         {
                             int l_nProcessed = 0;
                             string l_strFile = m_config.GetValue("LogFile");
                             string l_strLine;
                             bool l_bQuit = CheckStop() || Disabled;
                             if(l_strFile.Length > 0)
                             {
                                 StreamWriter l_writer = null;
                                 do
                                 {
                                     if(l_writer == null)
                                     {
                                         l_writer = await m_fileUtils.OpenOutputStream(l_strFile, FileMode.OpenOrCreate, FileAccess.Write);
                                         if(l_writer != null)
                                         {
                                             l_writer.AutoFlush = true;
                                             // OpenOrCreate does not truncate but starts writing
                                             // at offset 0, so the seek is what makes new lines
                                             // append.
                                             l_writer.BaseStream.Seek(0, SeekOrigin.End);
                                         }
                                     }
                                     while(m_logLines.TryDequeue(out l_strLine))
                                     {
                                         if(l_writer != null)
                                         {
                                             l_nProcessed++;
                                             await l_writer.WriteLineAsync(l_strLine);
                                         }
                                     }
                                     if(l_writer != null)
                                     {
                                         if(l_nProcessed > 0)
                                         {
                                             l_nProcessed = 0;
                                             await l_writer.FlushAsync();
                                         }
                                         // Quit is checked only after the queue has been drained,
                                         // so lines queued before a stop are written before the
                                         // writer closes.
                                         if(l_bQuit)
                                         {
                                             l_writer.Close();
                                             l_writer.Dispose();
                                             break;
                                         }
                                     }
                                     else
                                     {
                                         // With no writer, queued lines are discarded so the queue
                                         // cannot grow without limit.
                                         l_nProcessed = 0;
                                         while(m_logLines.TryDequeue(out l_strLine))
                                             l_nProcessed++;
                                     }
                                     // The blocking wait runs on the thread pool. Each Wakeup
                                     // releases one wait.
                                     await Task.Run(() => { m_logEvent.WaitOne(); });
                                     l_bQuit = CheckStop() || Disabled;
                                 } while(!l_bQuit);
                             }
                         }
                         finally
                         {
                             m_bLoggerRunning = false;
                         }
                     });
                }
            }
        }

        /// <summary>
        /// Also wakes the log writer so it can flush or notice a stop.
        /// </summary>
        protected override void Wakeup()
        {
            base.Wakeup();
            m_logEvent.Set();
        }

        /// <summary>
        /// A failed Connect reaches the caller's retry loop. A failed SendCounters is swallowed.
        /// </summary>
        private async Task UpdateExternalCounters()
        {
            await m_consoleSession.Connect(2);
            try
            {
                await m_consoleSession.SendCounters();
            }
            catch(Exception)
            {
                // Do nothing at this time
            }
        }

        /// <summary>
        /// Unknown keys are ignored. Numbers go through SafeToInt.
        /// </summary>
        private void UpdateParamValue(string ParamName, string ParamValue)
        {
            switch(ParamName)
            {
                case "snd":
                    m_nSentOpers = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "rcv":
                    m_nRecOpers = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "sndb":
                    m_nSentBytes = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "rcvb":
                    m_nRecBytes = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "fs":
                    m_nRecFiles = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "fr":
                    m_nSentFiles = CNumberUtils.SafeToInt(ParamValue);
                    break;
                case "dsc":
                    m_strLastError = ParamValue;
                    break;
                case "host":
                    m_strExternalHost = ParamValue;
                    break;
                case "status":
                    // Any status text other than running or paused is taken as Stopped.
                    if(ParamValue.Equals("running", StringComparison.OrdinalIgnoreCase))
                        m_externalState = DalvidexTaskState.Running;
                    else if(ParamValue.Equals("paused", StringComparison.OrdinalIgnoreCase))
                        m_externalState = DalvidexTaskState.Paused;
                    else
                        m_externalState = DalvidexTaskState.Stopped;
                    break;
            }
        }

        /// <summary>
        /// A cycle runs passes until one moves no bytes either way or a stop is requested.
        /// Operation totals are zeroed once per cycle, and the per-pass counters and m_nRetries are
        /// zeroed on every pass.
        /// </summary>
        private async Task RunCycle()
        {
            m_nRetrySleep = 100;

            // Reset transferred amounts on each cycle
            m_nSentOpersTotal = m_nRecOpersTotal = 0;
            // Runs once per cycle, before any pass, so rows failed earlier can be fetched again in
            // this cycle.
            RecycleReceivedFiles();
            while(!CheckStop())
            {
                m_nRecOpers = m_nRecBytes = m_nRecFiles = 0;
                m_nSentOpers = m_nSentBytes = m_nSentFiles = 0;
                m_nRetries = 0;
                m_bFileCompress = false;
                // Files received in an earlier pass are finished before new traffic is requested.
                await CheckCompletePendingFiles();

                // Stays true when the dispatcher delivers no CTE_TRY_REPLICATION_CYCLE event, and
                // the task is then marked Stopped.
                bool l_bTerminate = true;
                await m_app.DispatchEventAsync(async (o) =>
                {
                    switch(o.Id)
                    {
                        case CDalvidexGenericThreadEvent.CTE_TRY_REPLICATION_CYCLE:
                            l_bTerminate = false;
                            // each one will manage it own retires, criteria is: while there is error
                            // There will be complete or assigned errors
                            // Complete errors will generate a normal abort, rollback included
                            // Assigned errors will depend on the received error,
                            // will send an error notification to server and will abort
                            //
                            bool l_bReplStart;
                            // Each try runs StartReplicationCycle on the thread pool. The loop
                            // ends on success or when MakeRetryDecisions refuses.
                            while(!(l_bReplStart = await Task.Run(() => StartReplicationCycle())) && MakeRetryDecisions())
                            {
                                // Each retry waits between half and one and a half times
                                // m_nRetrySleep, unless m_nRetryPause is set. For a transient
                                // error the value is doubled twice per retry: once in
                                // MakeRetryDecisions before this wait and once right after it.
                                // Starting from 100, the first wait is 100 to 299 ms with the
                                // value at 200, and the value is then 400. The second wait is 400
                                // to 1199 ms with the value at 800, and the value is then 1600.
                                await Task.Delay(m_nRetryPause > 0 ? m_nRetryPause : (m_nRetrySleep/2 + m_rand.Next(m_nRetrySleep)));
                                m_nRetrySleep *= 2;
                            }
                            // if previous attempts to replicate have faile, there is no need to try
                            // to replicate, just move forward and finish the whole batch, then retry
                            // to recycle the batch as a whole
                            //

                            while(l_bReplStart && !(l_bReplStart = await Replicate()) && MakeRetryDecisions())
                            {
                                // The Replicate retries run only if the connection test succeeded.
                                // They use the same backoff value, which is not reset between the
                                // two loops.
                                await Task.Delay(m_nRetryPause > 0 ? m_nRetryPause : (m_nRetrySleep/2 + m_rand.Next(m_nRetrySleep)));
                                m_nRetrySleep *= 2;
                            }

                            // Always runs, whether the cycle succeeded or not, so the connection
                            // is closed and the cycle-end callback fires.
                            TerminateReplicationCycle();

                            // If the batch was not accomplished as a whole,
                            // maybe try to split it in two halfs and try again
                            //
                            if(m_nLastError == ReplicationErrorCodes.RPLR_DATA_CONFLICT)
                            {
                                // Only the post-wait doubling applies to this error, because
                                // MakeRetryDecisions does not double for it. So 100 first passes
                                // 1000 after four retries, at 1600. Errors met on earlier retries
                                // of the same pass can make it pass sooner.
                                if(m_nRetrySleep >= 1000)
                                {   // After various retries, force operation error handling
                                    HandleOperError();
                                }
                            }
                            // In the most restrictive mode, only one operation will be
                            // allowed per batch.
                            if((m_nLastError == ReplicationErrorCodes.RPLR_BATCH_ERROR ||
                                m_nLastError == ReplicationErrorCodes.RPLR_DATA_CONFLICT) &&
                                    m_currentBatch.Count == 1)
                            {   // In this circumstance, the operation must be handled as error
                                // A one-operation batch cannot be reduced any further, so batch
                                // and conflict errors on it go to operation error handling.
                                HandleOperError();
                            }
                            break;
                    }
                }, CDalvidexGenericThreadEvent.CTE_TRY_REPLICATION_CYCLE);
                if(l_bTerminate)
                    State = DalvidexTaskState.Stopped;
                // Continue as far as the amounts are not zero
                // A hold request can also break the cycle
                //
                if(!CheckStop() && m_nRecBytes == 0 && m_nSentBytes == 0)
                    break;
            }
        }

        /// <summary>
        /// Sorts the last error into three groups. Network and lock errors double m_nRetrySleep and
        /// allow a retry while m_nRetries is below 5. Data, file and protocol errors always allow a
        /// retry. License, sequence and capability errors never do. Any code not listed here,
        /// RPLR_NO_ERROR included, allows a retry while m_nRetries is below 3. m_nRetries is zeroed
        /// on each RunCycle pass and is raised only inside Replicate.
        /// </summary>
        private bool MakeRetryDecisions()
        {
            switch(m_nLastError)
            {
                case ReplicationErrorCodes.RPLR_PROXY_INIT:
                case ReplicationErrorCodes.RPLR_NOCONN_AVAIL:
                case ReplicationErrorCodes.RPLR_NO_INTERNET:
                case ReplicationErrorCodes.RPLR_INTERNET_ERROR:
                case ReplicationErrorCodes.RPLR_INPUT_HOLD:
                case ReplicationErrorCodes.RPLR_COMM_ERROR:
                case ReplicationErrorCodes.RPLR_LOCK_ERROR:
                case ReplicationErrorCodes.RPLR_FILE_ACCESS:
                case ReplicationErrorCodes.RPLR_INTERNET_FAIL:
                case ReplicationErrorCodes.RPLR_NET_ERROR:
                    m_nRetrySleep *= 2;
                    return(m_nRetries < 5);
                case ReplicationErrorCodes.RPLR_CNDCHK_ERROR:
                case ReplicationErrorCodes.RPLR_QUEUE_ERROR:
                case ReplicationErrorCodes.RPLR_FILERPL_ERROR:
                case ReplicationErrorCodes.RPLR_DATA_CONFLICT:
                case ReplicationErrorCodes.RPLR_NO_BLOCKS:
                case ReplicationErrorCodes.RPLR_NO_TIMESTAMP:
                case ReplicationErrorCodes.RPLR_LOG_ERROR:
                case ReplicationErrorCodes.RPLR_DATA_ERROR:
                case ReplicationErrorCodes.RPLR_FILE_OBSOLETE:
                case ReplicationErrorCodes.RPLR_BLOCK_ACK:
                case ReplicationErrorCodes.RPLR_FILE_CHANGED:
                case ReplicationErrorCodes.RPLR_RFILE_CREATE:
                case ReplicationErrorCodes.RPLR_FILE_RENAME:
                case ReplicationErrorCodes.RPLR_NO_SESSION:
                case ReplicationErrorCodes.RPLR_CRYPT_ERROR:
                case ReplicationErrorCodes.RPLR_FILE_DECPX:
                case ReplicationErrorCodes.RPLR_FILE_GONE:
                case ReplicationErrorCodes.RPLR_CRC_ERROR:
                case ReplicationErrorCodes.RPLR_FILE_NOTQ:
                case ReplicationErrorCodes.RPLR_BATCH_ERROR:
                case ReplicationErrorCodes.RPLR_ENCODE_ERROR:
                case ReplicationErrorCodes.RPLR_MAP_ERROR:
                case ReplicationErrorCodes.RPLR_GENERAL_ERROR:
                    return(true);
                case ReplicationErrorCodes.RPLR_NO_RECORDS:
                case ReplicationErrorCodes.RPLR_INVALID_SEQ:
                case ReplicationErrorCodes.RPLR_CMD_OBSOLETE:
                case ReplicationErrorCodes.RPLR_INVALID_LIC:
                case ReplicationErrorCodes.RPLR_NOT_SUPPORTED:
                case ReplicationErrorCodes.RPLR_NO_FILERPL:
                case ReplicationErrorCodes.RPLR_NO_FILERPL_CL:
                case ReplicationErrorCodes.RPLR_INVALID_OPER:
                case ReplicationErrorCodes.RPLR_NOT_ALLOWED:
                case ReplicationErrorCodes.RPLR_MISSING_PARAM:
                case ReplicationErrorCodes.RPLR_NO_CPX_METHOD:
                    return(false);
            }
            return(m_nRetries < 3);
        }

        /// <summary>
        /// Opens and closes a connection as a reachability test. Keys are generated only when no
        /// session exists. A null connection or any exception returns false.
        /// </summary>
        protected virtual bool StartReplicationCycle()
        {
            try
            {
                if(m_session == null)
                    GenerateKeys();

                if(GetNewConnection() == null)
                    return(false);
                CloseConnection();
                return(true);
            }
            catch(Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::StartReplicationCycle error: {0}", e.Message);
                LogOperation(string.Format("StartReplicationCycle error: {0}", e.Message), "DalvidexReplicationDatabase::StartReplicationCycle");
                return(false);
            }
        }
        /// <summary>
        /// When the mapper is not ready nothing is closed and ReplicationCycleEnded is not called.
        /// </summary>
        protected virtual void TerminateReplicationCycle()
        {
            if(!m_mapper.IsReady)
                return;
            // Make sure the replication database connection is really closed,
            // in case it has been left non-free or even open
            // It may need to be called several times.
            //
            while(m_connection != null)
                CloseConnection();

            if(!m_bDisabled)
                m_app.ReplicationCycleEnded(m_lstAffectedTables);
        }

        /// <summary>
        /// Replication consists on two different sides, the send side and
        /// the receive side. This method implements methods and resources
        /// for the sending and receiving aspects of the replication.
        /// </summary>
        protected virtual async Task<bool> Replicate()
        {
            bool l_bProceed = StopCondition;

            // Step 1: Process queued operations, each operation dispatched
            // consists on its queue hierarchy itself and client completes the
            // process by checking imediate operations
            //

            // Setup effective recordcount limits based on limits specific to
            // the transport medium being used.

            int nDbRecordCount = 32, l_nDbBytesCount = m_nDbBytesCount, l_nDbOpersCount = m_nDbOpersCount,
                    l_nDbFilesCount = m_nDbFilesCount, l_nDbFileChunkSize = m_nDbFileChunkSize;
            bool l_bRetVal = false;

            try
            {
                // First, release any operation not being processed by this session (Relation between
                // Operation and Session is a possible to expedite operations but not required
                // The Source of Truth for Operation state always is the queue
                //
                await AbortBatchOperations();
                // Second, grab our own operation to process
                //
                if(m_session.LogonRejected)
                    return(false);
                // A new batch is fetched only when the session reports no operation attempt. An
                // empty batch ends Replicate with true, which also ends the retry loop.
                if((int)m_session.Status(RplSessionStatus.RSTATE_OPERATIONATT) == 0)
                {
                    m_currentBatch = await m_app.GetOperationToReplicate();
                    if(m_currentBatch.Count == 0)
                        return(true);
                }
                else
                {
                    m_currentBatch.Clear();
                }
                // Third, proceed with the requested file transmission, if supported by client only
                //
                if(m_bReplicateFiles)
                {
                    await ReceiveFiles();
                    if(m_nLastError != ReplicationErrorCodes.RPLR_GENERAL_ERROR)
                    {
                        // The compressed chunk size replaces the normal one only when chunking is
                        // on, meaning a size above 0.
                        if(l_nDbFileChunkSize > 0 && m_bFileCompress)
                            l_nDbFileChunkSize = m_nSpxFileChunkSize;
                    }
                    else
                        l_bRetVal = false;
                }
                else
                {
                    // CheckCompletePendingFiles returns a bool, so the count here is only 0 or 1.
                    // The first test therefore holds whenever m_nDbFilesCount is 0 or less, or is
                    // 1 and the check succeeded.
                    int l_nFileCount = await CheckCompletePendingFiles() ? 1 : 0;
                    if(l_nFileCount >= m_nDbFilesCount || (l_nFileCount > 0 && m_bReplicateFiles))
                        m_bBatchDownloadEnable = true;
                    if(l_nFileCount > 0 && m_bReplicateFiles)
                        m_nLastError = ReplicationErrorCodes.RPLR_NOT_SUPPORTED;
                }

                // Fourth, check whether any changes has been queued for butch upload
                //
                if(m_currentBatch.Count > 0)
                {
                    if((l_bProceed = await SendBatchOperations(nDbRecordCount, l_nDbBytesCount, l_nDbOpersCount, l_nDbFilesCount, l_nDbFileChunkSize)) == false)
                        return(false);

                    // Any error recorded while sending releases the whole batch back to the queue
                    // before returning.
                    if(m_nLastError != ReplicationErrorCodes.RPLR_NO_ERROR)
                    {
                        await AbortBatchOperations();
                        return(false);
                    }
                }
                // Also, Increment retries, set up error conditions, etc.
                m_nRetries++;
                // Establish basis for verifying the last error variables
                //
                m_strLastError = "";
                m_nLastError = ReplicationErrorCodes.RPLR_NO_ERROR;
                if(l_bProceed)
                {
                    // A pass that neither sent nor received operations returns false with
                    // RPLR_NO_ERROR. That falls to the default branch of MakeRetryDecisions, so
                    // Replicate is called again until m_nRetries reaches 3.
                    if(m_nRecOpers > 0 || m_nSentOpers > 0)
                        l_bRetVal = l_bProceed;
                }
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::Replicate error: {0}", ex.Message);
                m_nLastError = ReplicationErrorCodes.RPLR_GENERAL_ERROR;
                m_strLastError = "Replicate error:  " + ex.Message;
                l_bRetVal = l_bProceed = false;
            }
            // Without a session nothing else gives the batch's operations back, so they are
            // released here.
            if(!l_bProceed && m_session == null)
            { // ABOX-6538, batch loss while processing replication errors, when
                // session is null, the batch lost
                await AbortBatchOperations();
            }
            return(l_bRetVal);
        }

        /// <summary>
        /// The error fields are cleared first, so after the call they describe only this receive.
        /// Replicate reads m_nLastError and ignores the return value.
        /// </summary>
        protected async Task<bool> ReceiveFiles()
        {
            try
            {
                // Establish basis for verifying the last error variables
                //
                m_strLastError = "";
                m_nLastError = ReplicationErrorCodes.RPLR_NO_ERROR;
                await m_session.ReceiveFiles();
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::ReceiveFiles error: {0}", ex.Message);
                LogOperation(string.Format("ReceiveFiles error: {0}", ex.Message), "DalvidexReplicationDatabase::ReceiveFiles");
                m_nLastError = ReplicationErrorCodes.RPLR_GENERAL_ERROR;
                m_strLastError = "ReceiveFiles error:  " + ex.Message;
                return(false);
            }
            return(true);
        }

        /// <summary>
        /// Moves FS_FAILED rows back to FS_PENDING when they have a FILENAME, or a TMPFILE with no
        /// HASH. Other failed rows are left alone. The query repeats until a pass renews nothing.
        /// Each renewed row leaves FS_FAILED, so the repeats end.
        /// </summary>
        private bool RecycleReceivedFiles()
        {
            WeldaNex.DbDataReader l_reader = null;
            try
            {
                string l_strSql;
                String l_strFilename, l_strTmpFile, l_strHash, l_strError;
                bool bRenew, l_bProceed;
                int l_nId;
                do
                {
                    // The enum is converted to its integer so it can be written into the SQL text.
                    l_strSql = string.Format("SELECT * FROM master_replica_files WHERE STATUS={0} ORDER BY ID", Convert.ToInt32(FileStatus.FS_FAILED));
                    
                    if((l_reader = CreateDataHolder(l_strSql, 10)) == null)
                    {
                        if(m_nLogLevel > 0)
                        {
                            l_strError = string.Format("DB:<{0}> Attempt to recover failed files from queue has failed.", m_strLicense);
                            LogOperation(l_strError, "DalvidexReplicationDatabase::RecycleReceivedFiles");
                        }
                        return(false);
                    }
                    bRenew = false;
                    List<int> l_lstRenewed = new List<int>();
                    while(l_reader.HasRows)
                    {
                        l_bProceed = false;
                        l_strFilename = RsReadString(l_reader, "FILENAME");
                        if(CStringUtils.IsEmptyString(l_strFilename))
                        {
                            l_strTmpFile = RsReadString(l_reader, "TMPFILE");
                            if(!CStringUtils.IsEmptyString(l_strTmpFile))
                            {
                                l_strHash = RsReadString(l_reader, "HASH");
                                if(CStringUtils.IsEmptyString(l_strHash))
                                    l_bProceed = true;
                            }
                        }
                        else
                            l_bProceed = true;
                        if(l_bProceed)
                        {
                            l_nId = RsReadInt(l_reader, "ID");
                            l_lstRenewed.Add(l_nId);
                            l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_PENDING), l_nId);
                            // Stops at the first failed update and returns false. Rows already
                            // moved to FS_PENDING stay there.
                            if(!ExecuteSql(l_strSql))
                            {
                                if(m_nLogLevel > 0)
                                {
                                    l_strError = string.Format("DB:<{0}> Attempt to recover failed files from queue has failed.", m_strLicense);
                                    LogOperation(l_strError, "DalvidexReplicationDatabase::RecycleReceivedFiles");
                                }
                                return(false);
                            }
                            bRenew = true;
                        }
                        l_reader.Read();
                    }
                } while(bRenew);
                return(true);
            }
            catch(Exception e)
            {
                if(m_nLogLevel > 0)
                {
                    string l_strError = string.Format("DB:<{0}> Attempt to recover failed files from queue has failed. {1}", m_strLicense, e.Message);
                    LogOperation(l_strError, "DalvidexReplicationDatabase::RecycleReceivedFiles");
                }
                return(false);
            }
        }
        /// <summary>
        /// Check the queue to find whether any file download can be completed
        /// </summary>
        private async Task<bool> CheckCompletePendingFiles()
        {
            // One query returns both the count and the lowest ID of received register-type files.
            // The loop stops at the first CompleteFile that returns false. The method returns
            // false only on an exception, and TxCommit runs either way.
            int l_nCount = 0, l_nFileId;
            string l_strSql;
            bool l_bRetVal = false;
            try
            {
                l_strSql = string.Format("SELECT COUNT(*) AS c, (SELECT ID FROM master_replica_files WHERE STATUS={0} AND MOVE_TYPE={1} ORDER BY ID LIMIT 1) AS ID FROM master_replica_files WHERE STATUS={0} AND MOVE_TYPE={1} ORDER BY ID", Convert.ToInt32(FileStatus.FS_RECEIVED), Convert.ToInt32(FileMoveType.FMOVE_REGISTER));
                l_nCount = CNumberUtils.SafeToInt(GetValueListOnQuery(l_strSql, "ID", "c"));
                if(l_nCount > 0)
                {
                    l_nFileId = CNumberUtils.SafeToInt(GetValueOnQuery(l_strSql, "ID"));
                    do
                    {
                        if(await CompleteFile(l_nFileId))
                            l_nCount--;
                        else
                            break;
                    } while(l_nCount > 0);
                }
                l_bRetVal = true;
            }
            catch(Exception e)
            {
                LogOperation(string.Format("CheckCompletePendingFiles error: {0}", e.Message), "DalvidexReplicationDatabase::CheckCompletePendingFiles");
            }
            finally
            {
                TxCommit();
            }
            return(l_bRetVal);
        }
        /// <summary>
        /// Process the transfer file to destination per provisioning
        /// </summary>
        /// <param name="FileId">Id on the master_replica_files on queue</param>
        /// <returns>true upon success, otherwise false</returns>
        private async Task<bool> CompleteFile(int FileId)
        {
            // File Id must be present
            if(FileId <= 0)
                return(false);
            string l_strSql;
            try
            {
                // Resolve actual file path
                l_strSql = string.Format("SELECT COMPANY_MID, ID, WS_ID, TICKET_ID, QUEUE_ID, TARGET_PATH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, TMPFILE, ACTION_BY, MOVE_TYPE FROM master_replica_files WHERE ID={0} AND STATUS={1}", FileId, Convert.ToInt32(FileStatus.FS_RECEIVED));
                DbDataReader l_reader = CreateDataHolder(l_strSql, 10);
                if(l_reader.HasRows)
                {
                    string l_strFileName = RsReadString(l_reader, "FILENAME");
                    string l_strBranchedFilename = l_strFileName;
                    string l_strTempFile = RsReadString(l_reader, "TMPFILE");
                    string l_strPath = RsReadString(l_reader, "RELATIVE_PATH");
                    string l_strTargetPath = RsReadString(l_reader, "TARGET_PATH");
                    string l_strBackupFile = RsReadString(l_reader, "BACKUP_COPY1");
                    int l_nMoveType = RsReadInt(l_reader, "MOVE_TYPE");

                    // Row states in this method: FS_RECEIVED becomes FS_ACTION_PENDING, then
                    // FS_RENAMED on a name clash, then FS_COMPLETED. A missing compressed source
                    // goes back to FS_PENDING. A failed decompression or any exception goes back
                    // to FS_RECEIVED. A second exception while recording that marks the row
                    // FS_FAILED.
                    l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_ACTION_PENDING), FileId);
                    ExecuteSql(l_strSql);
                    // This is committed before any file is touched. From here on the row no longer
                    // matches the FS_RECEIVED filter used by CheckCompletePendingFiles and by this
                    // method.
                    TxCommit();

                    string l_sourcePath, l_backupPath, l_destPath;
                    CDalvidexFieldList l_lstFields = new CDalvidexFieldList();

                    if(l_nMoveType == Convert.ToInt32(FileMoveType.FMOVE_REGISTER))
                    {
                        // CombineWithinBase throws when a stored name resolves outside
                        // TARGET_PATH. The catch below then sets the row back to FS_RECEIVED.
                        l_sourcePath = CombineWithinBase(l_strTargetPath, l_strPath);
                        l_backupPath = CombineWithinBase(l_strTargetPath, l_strBackupFile);
                        l_destPath = CombineWithinBase(l_strTargetPath, l_strFileName);
                        l_lstFields.Add(new CDalvidexField("IS_FILE", true));
                        // The field name is built from the file name. FILENAME "a.pdf" gives a
                        // field "a.pdf_ID" carrying the queue id.
                        l_lstFields.Add(new CDalvidexField(String.Format("{0}_ID", l_strFileName), FileId));

                        int l_nNameIsBeingUsedAtTmp = 0;
                        int l_nNameIsBeingUsed = 0;
                        // Assert if the requested name is being used by other replications as temporaries
                        // advice, yes, there can be more than one temporary with the same name
                        l_strSql = string.Format("SELECT COUNT(*) AS c FROM master_replica_files WHERE TMPFILE='{0}' AND STATUS <> {1} AND STATUS <> {2}", l_strFileName.Replace("'", "''"), Convert.ToInt32(FileStatus.FS_REENTERED), Convert.ToInt32(FileStatus.FS_STAGED));
                        DbDataReader l_rdr = CreateDataHolder(l_strSql, 1);
                        if(l_rdr != null)
                        {
                            if(l_rdr.HasRows)
                                l_nNameIsBeingUsedAtTmp = RsReadInt(l_rdr, "c");
                            l_rdr.Close();
                        }
                        if(l_nNameIsBeingUsedAtTmp > 0)
                        {
                            // CONCAT, REPLACE and UUID() run on the database server, so the
                            // provider must support them. The result looks like "A_" plus the UUID
                            // with hyphens turned into underscores, then "_" and the stored
                            // FILENAME.
                            l_strSql = string.Format("SELECT CONCAT('A_',REPLACE(UUID(),'-','_'),'_',FILENAME) AS n FROM master_replica_files WHERE ID={0}", FileId);
                            l_rdr = CreateDataHolder(l_strSql, 1);
                            if(l_rdr != null)
                            {
                                if(l_rdr.HasRows)
                                {
                                    l_strBranchedFilename = RsReadString(l_rdr, "n");
                                }
                                l_rdr.Close();
                            }
                            l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0}, TMPFILE='{1}', BACKUP_COPY1='' WHERE ID={2}", Convert.ToInt32(FileStatus.FS_RENAMED), l_strBranchedFilename.Replace("'", "''"), FileId);
                            ExecuteSql(l_strSql);
                            TxCommit();
                        }
                        // If the file has been moved to queue exclusively for registration,
                        // i.e. the repository file, tmpfile and file backup are the same
                        // two variables, repository and temporary file refers to the same
                        // file only changing their path, so, it's the same as moving the
                        // file instead of copying it, the difference is how we handle the
                        // repository file instead of the temporary
                        //
                        if(l_strFileName.Equals(l_strTempFile))
                        {
                            l_strSql = string.Format("SELECT COUNT(*) AS c FROM master_replica_files WHERE BACKUP_COPY1='{0}' AND STATUS <> {1} AND STATUS <> {2}", l_strBackupFile.Replace("'", "''"), Convert.ToInt32(FileStatus.FS_REENTERED), Convert.ToInt32(FileStatus.FS_STAGED));
                            l_rdr = CreateDataHolder(l_strSql, 1);
                            if(l_rdr != null)
                            {
                                if(l_rdr.HasRows)
                                    l_nNameIsBeingUsed = RsReadInt(l_rdr, "c");
                                l_rdr.Close();
                            }
                            if(l_nNameIsBeingUsed > 0)
                            { // If being used, generate an "A_" pseudo-random filename for temporary
                                // Guid.NewGuid() is formatted with its hyphens here. The same id
                                // goes into both BACKUP_COPY1 and TMPFILE.
                                l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0}, BACKUP_COPY1='A_{1}_{2}', TMPFILE='A_{1}_{2}' WHERE ID={3}", Convert.ToInt32(FileStatus.FS_RENAMED), Guid.NewGuid(), l_strFileName.Replace("'", "''"), FileId);
                                ExecuteSql(l_strSql);
                                TxCommit();
                                l_lstFields.Add(new CDalvidexField("BACKUP_COPY1", l_strBranchedFilename));
                            }
                            else
                            { // Use backup filename as filename
                                // FILENAME=BACKUP_COPY1 reads a column assigned earlier in the
                                // same statement. MySQL evaluates single-table UPDATE assignments
                                // left to right, so FILENAME gets the new BACKUP_COPY1 value
                                // rather than the old one.
                                l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0}, BACKUP_COPY1='{1}', TMPFILE='{1}', FILENAME=BACKUP_COPY1 WHERE ID={2}", Convert.ToInt32(FileStatus.FS_RENAMED), l_strFileName.Replace("'", "''"), FileId);
                                ExecuteSql(l_strSql);
                                TxCommit();
                                l_lstFields.Add(new CDalvidexField("BACKUP_COPY1", l_strFileName));
                            }
                        }
                        else
                        {
                            // If temporary name matches a currently not belonging to pending ops, we need to replace it
                            // with another name in order to distinguish from incoming temp name
                            l_strSql = string.Format("SELECT COUNT(*) AS c FROM master_replica_files WHERE TMPFILE='{0}' AND STATUS <> {1} AND STATUS <> {2}", l_strTempFile.Replace("'", "''"), Convert.ToInt32(FileStatus.FS_REENTERED), Convert.ToInt32(FileStatus.FS_STAGED));
                            l_rdr = CreateDataHolder(l_strSql, 1);
                            int l_nCollided = 0;
                            if(l_rdr != null)
                            {
                                if(l_rdr.HasRows)
                                    l_nCollided = RsReadInt(l_rdr, "c");
                                l_rdr.Close();
                            }
                            if(l_nCollided > 0)
                            {
                                l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0}, TMPFILE='A_{1}_{2}' WHERE ID={3}", Convert.ToInt32(FileStatus.FS_RENAMED), Guid.NewGuid(), l_strFileName.Replace("'", "''"), FileId);
                                ExecuteSql(l_strSql);
                                TxCommit();
                            }
                            l_lstFields.Add(new CDalvidexField("BACKUP_COPY1", l_strFileName));
                        }

                        // When compression is on, the file at RELATIVE_PATH is decompressed in
                        // place before the move.
                        if(m_bFileCompress)
                        {
                            l_sourcePath = CombineWithinBase(l_strTargetPath, l_strPath);
                            if(!File.Exists(l_sourcePath))
                            { // No source file, mark for recycle
                                l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_PENDING), FileId);
                                ExecuteSql(l_strSql);
                                TxCommit();
                                return(false);
                            }
                            // Decompress file
                            if(!await m_session.FileProcessorTask.Decompress(l_sourcePath))
                            {
                                // The row returns to FS_RECEIVED so a later
                                // CheckCompletePendingFiles picks it up again.
                                l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_RECEIVED), FileId);
                                ExecuteSql(l_strSql);
                                TxCommit();
                                LogOperation(string.Format("Decompression of file {0} has failed, moving back to receive phase.", l_sourcePath), "DalvidexReplicationDatabase::CompleteFile");
                                return(false);
                            }
                        }
                        l_backupPath = CombineWithinBase(l_strTargetPath, l_strBackupFile);
                        // A file already at the backup path is first copied to a numbered backup
                        // and then moved to the final name. When no file exists there, the row is
                        // still marked FS_COMPLETED.
                        if(await m_fileUtils.FileExists(l_backupPath))
                        {
                            // Make a backup of existing file
                            await BackupFile(l_backupPath, FileId);
                            // rename original to proposed name
                            await MoveFile(l_backupPath, l_destPath);
                        }
                        l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_COMPLETED), FileId);
                        ExecuteSql(l_strSql);
                        TxCommit();
                    }
                    // update files completed
                    if(m_nRecFiles == 0)
                        m_session.AddToCount(RplSessionStatus.RSTATE_FILESCOMPLETED, 0);
                    m_session.NextOperation(RplSessionStatus.RSTATE_FILESCOMPLETED);
                    return(true);
                }
                // Reached only when no FS_RECEIVED row has this id, for example on a second call
                // after the status has moved on. The method then returns false.
                l_reader.Close();
            }
            catch(Exception e)
            {
                string l_strError = string.Format("DalvidexReplication::CompleteFile recovered error: {0} -- {1}", e.ToString(), e.Message);
                // if something went wrong, schedule for next attempt
                try
                {
                    l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_RECEIVED), FileId);
                    ExecuteSql(l_strSql);
                    TxCommit();
                }
                catch(Exception e2)
                {
                    // Only the second error's text is logged when both attempts fail.
                    l_strError = string.Format("DalvidexReplication::CompleteFile recovered error: {0} -- {1}", e2.ToString(), e2.Message);
                    // if something got wrong again, mark for failed, can you imagine that?
                    l_strSql = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_FAILED), FileId);
                    ExecuteSql(l_strSql);
                    TxCommit();
                }
                LogOperation(l_strError, "DalvidexReplicationDatabase::CompleteFile");
            }
            return(false);
        }

        /// <summary>
        /// Moves a file by copying it and then deleting the source, after creating the destination
        /// folder. Empty names or a missing source return true with nothing done. A failed copy
        /// returns false. A failed delete is only logged, so the source may remain next to the
        /// copy.
        /// </summary>
        private async Task<bool> MoveFile(string FileNameFrom, string FileNameTo)
        {
            string l_strFrom = FileNameFrom;
            string l_strTo = FileNameTo;
            string l_strPathTo = Path.GetDirectoryName(l_strTo);


            if(!String.IsNullOrEmpty(l_strFrom) && !String.IsNullOrEmpty(l_strTo) &&
                    await m_fileUtils.FileExists(l_strFrom))
            {
                // Create path to destintion if it does not exist
                await m_fileUtils.CreatePath(l_strPathTo);

                // Copy and try to set original file's date
                string l_strError;
                if(!await m_fileUtils.FileCopy(l_strFrom, l_strTo, out l_strError))
                {
                    LogOperation(l_strError, "DalvidexReplicationDatabase::MoveFile");
                    return(false);
                }
                if(!await m_fileUtils.FileDelete(l_strFrom))
                {
                    LogOperation(string.Format("Original file {0} could not be deleted", l_strFrom), "DalvidexReplicationDatabase::MoveFile");
                }
            }
            return(true);
        }
        private async Task<bool> BackupFile(string Filename, int FileId)
        {
            String l_strSql = "";
            string l_strBackupFilename = "";
            string l_strError;

            try
            {
                if(!String.IsNullOrEmpty(Filename) && (await m_fileUtils.FileExists(Filename)))
                {
                    // The history row is inserted before the copy, so it exists even when the copy
                    // fails.
                    l_strSql = "INSERT INTO master_replica_history_files (ID, WS_ID, TARGET_PATH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, TMPFILE, REGDATE, HASH, MOVE_TYPE, CODE_PAGE, STATUS) " +
                        "SELECT A.ID, A.WS_ID, A.TARGET_PATH, A.RELATIVE_PATH, A.BACKUP_COPY1, A.FILENAME, A.TMPFILE, A.REGDATE, A.HASH, A.MOVE_TYPE, '' CODE_PAGE, 0 STATUS " +
                        "FROM master_replica_files AS A WHERE A.ID=" + Convert.ToString(FileId);
                    ExecuteSql(l_strSql);
                    l_strBackupFilename = await GetBackupFilename(Filename);

                    // Copy and try set original file's date
                    if(!await m_fileUtils.FileCopy(Filename, l_strBackupFilename, out l_strError))
                    {
                        LogOperation(string.Format("Backup of ({0}) to ({1}) failed", Filename, l_strBackupFilename), "DalvidexReplicationDatabase::BackupFile");
                    }
                    // Only the file name part of the backup path is stored, not its folder.
                    l_strSql = "update master_replica_history_files A set A.BACKUP_COPY1='" + Path.GetFileName(l_strBackupFilename).Replace("'", "''") + "' " +
                        "where A.ID = " + Convert.ToString(FileId);
                    ExecuteSql(l_strSql);
                    TxCommit();
                }

                // Returns true if the backup file did not exists, means, without error
                return(!await m_fileUtils.FileExists(l_strBackupFilename));
            }
            catch(Exception e)
            {
                LogOperation(string.Format("Error copying file {0} performing backup: {1}", Filename, e.Message), "DalvidexReplicationDatabase::BackupFile");
                return(false);
            }
        }

        /// <summary>
        /// Candidate names are "&lt;Filename&gt;.1.backup" through "&lt;Filename&gt;.65535.backup".
        /// For "C:\d\a.pdf" the first candidate is "C:\d\a.pdf.1.backup". The first candidate not
        /// removed by the history lookup is returned.
        /// </summary>
        private async Task<string> GetBackupFilename(string Filename)
        {
            List<string> lstAvailableBackupFilenames = new List<string>();
            for(uint i = 1; i <= 65535; ++i)
            {
                lstAvailableBackupFilenames.Add(string.Format("{0}.{1}.backup", Filename, i));
            }

            string l_strSql = "select BACKUP_COPY1 from master_replica_history_files";
            string l_strError = "";
            if(await m_fileUtils.FileExists(Filename))
            {
                DbDataReader rs = CreateDataHolder(l_strSql, 65535);
                if(rs != null && rs.HasRows)
                {
                    try
                    {
                        string SnapFilenameTemp = rs.GetString(0);
                        if(!string.IsNullOrEmpty(SnapFilenameTemp))
                            lstAvailableBackupFilenames.Remove(SnapFilenameTemp);
                    }
                    catch(Exception e)
                    {
                        l_strError = e.Message;
                    }
                    rs.Close();
                }
            }
            else
            {
                // This should never happen files to back up should exist, otherwise it does not need to be backed up
                LoggerManager.DebugLog(GetType(), "The requested file ({0}) to back up does not exists", Filename);
                LogOperation(string.Format("GetBackupName error: file ({0}) to back up does not exists", Filename), "DalvidexReplicationDatabase::GetBackupFilename");
            }

            return(lstAvailableBackupFilenames.Count > 0 ? lstAvailableBackupFilenames.ElementAt(0) : (Filename + ".backup"));
        }

        /// <summary>
        /// Create a new transfer file on queue using the parameters resolved during the send cycle
        /// </summary>
        /// <param name="IdServer">Server id of the files to queue again</param>
        /// <returns>true when the files have been processed, false if none was found</returns>
        private async Task<bool> ResetFileTransfer(int IdServer)
        {
           // For each queue row with this ID_SERVER, a new master_replica_files row is copied from
           // master_replica_sessions_files. The Finally block commits and advances after every
           // row, so one bad row does not stop the rest. It returns false only when nothing
           // matches.
           string l_strSql= String.Format("SELECT * FROM master_replica_files WHERE ID_SERVER={0}", IdServer);
           DbDataReader rs = CreateDataHolder(l_strSql, 1000);
           if( rs == null || !rs.HasRows )
               return(false);

           int l_nId = 0;
           string l_strFilename, l_strTargetPath;
           FileMoveType l_fileMoveType, l_fileTransferType;
           bool l_bRhstForcedMove;
           while( rs.HasRows )
           {
               try
              {
                 l_nId= RsReadInt(rs, "ID");
                 l_strFilename = RsReadString(rs, "RELATIVE_PATH");
                 l_strTargetPath = RsReadString(rs, "TARGET_PATH");
                 // Enum.Parse accepts a member name or a numeric string. Empty or unknown text
                 // throws, and the row is then marked FS_FAILED below.
                 l_fileTransferType = (FileMoveType)Enum.Parse(typeof(FileMoveType), RsReadString(rs, "TRANSFER_TYPE"));
                 l_fileMoveType = (FileMoveType)Enum.Parse(typeof(FileMoveType), RsReadString(rs, "MOVE_TYPE"));
                 l_bRhstForcedMove = RsReadInt(rs, "RHST_FORCED_MOVE") > 0;
                              
                 string l_strAltPath = CombineWithinBase(l_strTargetPath, l_strFilename);
                 // FMOVE_NONE, or a file missing from the target, takes this branch even when a
                 // file exists. A new empty temp file then stands in as the source.
                 if(!String.IsNullOrEmpty(l_strFilename) && ((l_fileMoveType == FileMoveType.FMOVE_NONE) || !(await m_fileUtils.FileExists(l_strAltPath))))
                 {
                    // generate a temp filename to use temporally as reference to move from
                    //
                    string l_strTempFile = m_fileUtils.GetTempFileName(".tmp");
                    // Opening with OpenOrCreate and closing at once creates the empty temp file.
                    var l_file = await m_fileUtils.OpenFile(l_strTempFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    if(l_file != null)
                    {
                        l_file.Close();
                    }

                    if(l_bRhstForcedMove)
                        l_fileMoveType = FileMoveType.FMOVE_UPDATE;

                    l_strSql = String.Format("INSERT INTO master_replica_files(ID_SERVER, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, TMPFILE, MOVE_TYPE, STATUS, CODE_PAGE, IDKEEP) SELECT ID, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, '{0}', {1}, 0,'1252',REGDATE FROM master_replica_sessions_files WHERE ID={2}", l_strTempFile.Replace("'", "''"), (int)l_fileTransferType, l_nId);

                    ExecuteSql(l_strSql);
                 }
                 else
                 {
                    l_strFilename = Path.GetFileName(RsReadString(rs, "FILENAME"));
                     // The existing target is copied to a temp file so the queued transfer has its
                     // own source.
                     string l_strCopyFile = m_fileUtils.GetTempFileName("");
                     if( ! await m_fileUtils.FileCopy(l_strAltPath, l_strCopyFile) )
                    {
                        LoggerManager.DebugLog(GetType(), "DalvidexRplSession::UpdateNewTransferFile error: file {0} copy could not be created at {1}", l_strAltPath, l_strCopyFile);
                        l_strSql = String.Format("INSERT INTO master_replica_files(ID_SERVER, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, TMPFILE, MOVE_TYPE, STATUS, CODE_PAGE, IDKEEP) SELECT ID, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, '{0}', {1}, 0,'1252',REGDATE FROM master_replica_sessions_files WHERE ID={2}", Path.GetFileName(l_strCopyFile).Replace("'", "''"), (int)l_fileMoveType, l_nId);
                       ExecuteSql(l_strSql);
                    }
                    else
                    { // This may be a problem, make sure FILENAME is NULL or blank only if there's a temporal tmpfile.
                        var l_strNewBackupFilename = m_fileUtils.GetCopyFileName(l_strFilename);
                        // .Result blocks the calling thread on each check. The loop relies on
                        // GetCopyFileName returning a different name each call.
                        while(m_fileUtils.FileExists(l_strNewBackupFilename).Result)
                        {
                            l_strNewBackupFilename = m_fileUtils.GetCopyFileName(l_strFilename);
                        } 

                        l_strSql = String.Format("INSERT INTO master_replica_files(ID_SERVER, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, BACKUP_COPY1, FILENAME, TMPFILE, MOVE_TYPE, STATUS, CODE_PAGE, IDKEEP) SELECT ID, WS_ID, TARGET_PATH, HASH, RELATIVE_PATH, '{0}', FILENAME, '{1}', {2}, 0,'1252',REGDATE FROM master_replica_sessions_files WHERE ID={3}", Path.GetFileName(l_strNewBackupFilename).Replace("'", "''"), Path.GetFileName(l_strCopyFile).Replace("'", "''"), (int)l_fileMoveType, l_nId);
                         ExecuteSql(l_strSql);
                    }
                 }
              }
              catch(Exception e)
              {
                 LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::ResetFileTransfer file ID {2} error: {0} --- {1}", e.ToString(), e.Message, l_nId);
                 LogOperation(String.Format("ResetFileTransfer file ID {2} error: {0} --- {1}", e.ToString(), e.Message, l_nId), "DalvidexReplicationDatabase::ResetFileTransfer");
                 // The failure is recorded on the session row, not on the queue row.
                 l_strSql = String.Format("UPDATE master_replica_sessions_files SET STATUS={0} WHERE ID={1}", Convert.ToInt32(FileStatus.FS_FAILED), l_nId);
                 ExecuteSql(l_strSql);
              }
              finally
              {
                 TxCommit();
                 RsNext( ref rs );
              }
           }
           return(true);
        }
        #endregion
    }
    #endregion
}
