/*
 * Runs the client side of a replication task against a server and a local database. The
 * constructor reads the license and configuration defaults, fills the CRC32 table and localized
 * status labels, and prepares the log queue. The properties expose counters, errors and state,
 * either local or reported by an external console session through UpdateParamValue.
 * StartReplicationCycle probes a connection at the start of a cycle, and TerminateReplicationCycle
 * closes it and hands the affected tables to the owner app. ReceiveFiles records its outcome in
 * m_nLastError, which MakeRetryDecisions reads to decide on a retry. Wakeup signals the event that
 * the StartLogger task waits on before it drains m_logLines into the log file.
 */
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
        /// <summary>
        /// Public names for the sent and received byte counters, so all code that publishes or
        /// reads them uses the same text.
        /// </summary>
        public const string STAT_BYTES_SENT = "DataCounters.BytesSent";
        public const string STAT_BYTES_RECV = "DataCounters.BytesRec";

        #region Member Variables
        // Variables that are not to be persisted
        //
        protected IDalvidexAppController m_app;
        /// <summary>
        /// Configuration source: the constructor reads "License" from it, and the logger task reads
        /// "LogFile" from it.
        /// </summary>
        protected CDalvidexIniFileHandler m_config;
        protected int m_nLogLevel;
        protected int m_nConnRefCount = 0;                              // Connection reference counter for this db instance
        private int m_nRetrySleep = 100;                                // Retry sleep grows faster if necessary -- more aggressive
                                                                        // behavior to ensure connection retry

        // Variables that are intended to be persisted to application configuration
        //
        private bool m_bTestRl = true;
        /// <summary>
        /// Candidate server hosts, filled from outside the constructor, which only creates the
        /// empty list; when not External, ServerAddress reports the host chosen by GetActiveHost.
        /// </summary>
        protected List<string> m_lstHosts;

        // Variables that are to be persisted
        //
        protected int m_nHostIndex;
        protected CDalvidexRplClientSession m_session;
        protected string m_strConnString;
        protected string m_strDocPath;
        protected string m_strAgent;
        /// <summary>
        /// Replaced in the constructor by the localized "Status_Unknown" resource string.
        /// </summary>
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
        /// <summary>
        /// m_nMid and m_nDbId keep these defaults unless a 24-character license is parsed
        /// successfully in the constructor.
        /// </summary>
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
        /// <summary>
        /// Paired with m_nLastError; ReceiveFiles clears both before each receive,
        /// UpdateParamValue's "dsc" parameter overwrites the text, and ErrorDescription returns it.
        /// </summary>
        private string m_strLastError;
        /// <summary>
        /// Compared by MakeRetryDecisions against 5 for network-type errors and against 3 for codes
        /// it does not list.
        /// </summary>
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
        /// <summary>
        /// Running totals returned by OpersSent and OpersReceived, unlike the per-session counters
        /// above.
        /// </summary>
        private int m_nSentOpersTotal;
        private bool m_bDisabled;

        // Crc table
        uint[] crc32_table;

        // For idle connection cycles the recycle process will be slower
        private bool m_bRecycleIncoming;
        /// <summary>
        /// Seeded with the construction time in the constructor.
        /// </summary>
        private DateTime m_dtRecycle;

        // Task status to text map
        private Dictionary<DalvidexTaskState, string> m_statusStrings;

        // Current operation configured
        private CDalvidexRplOperBatch m_currentBatch;

        // Support for WinDalvidex console, setting up externals
        //
        private bool m_bExternal;
        /// <summary>
        /// Created by the External setter each time it is set to true; it targets localhost on port
        /// 7777.
        /// </summary>
        private CDalvidexRplClientSession m_consoleSession;
        /// <summary>
        /// Set by the "status" parameter in UpdateParamValue; State returns this value instead of
        /// m_state while External is true.
        /// </summary>
        private DalvidexTaskState m_externalState;
        private string m_strExternalHost;

        // Support for execution cycle depending of Xhost polling cycle
        //
        private bool m_bCycleRunning;

        //
        // Async logging support
        //
        private ConcurrentQueue<string> m_logLines;
        /// <summary>
        /// Guarded by m_locker in StartLogger so that only one writer task runs; the task's finally
        /// block clears it so a later call can start a new one.
        /// </summary>
        private bool m_bLoggerRunning;
        /// <summary>
        /// Auto-reset: each Set releases one wait of the logger task and then resets, so lines
        /// queued without a later Set wait until the next one.
        /// </summary>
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

        // Script runtime: the delegates and type infos are built when Runtime is set
        private ParserLib.IScriptRuntime m_runtime;
        private Dictionary<string, RuntimeFunctionCall> m_delegates;
        private Dictionary<string, ParserLib.IRuntimeTypeInfo> m_types;
        #endregion
        #region Constructors
        /// <summary>
        /// Sets the license-derived ids first, then the protocol defaults, the CRC table, the
        /// status labels and the logging primitives; CreateDisabled is stored as-is and is what
        /// Disabled reports.
        /// </summary>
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
                // The assignment inside the condition stores the configured text in m_strLicense
                // even when it is not parsed, so License returns it whatever its length.
                if(m_strLicense.Length == 24)
                {
                    try
                    {
                        // If ClientLicenseTools rejects the text with ArgumentException, Mid and
                        // DbId stay at 99999 and 99, while m_strLicense keeps the rejected value.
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
            // With seconds as the unit and a delay of 60, ActualTimeout returns 60000 until other
            // code changes these fields.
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
            // Five task states get localized labels here; the unknown-state text is also replaced
            // with its localized form.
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
            // Starts unsignaled, so the logger task blocks after its first drain until Wakeup sets
            // it.
            m_logEvent = new AutoResetEvent(false);

            // Create the affected tables list
            //
            m_lstAffectedTables = new List<string>();

        }
        #endregion
        #region Public Properties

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
            // An external console supplies its host through the "host" parameter of
            // UpdateParamValue; otherwise the locally active host is reported.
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
                // The assignment is the condition: setting true builds a fresh console session
                // each time, and setting false leaves any earlier session object in place.
                if(m_bExternal = value)
                    m_consoleSession = new CDalvidexRplClientSession(this, "localhost", 7777);
            }
        }

        /// <summary>
        /// Converts m_nDelay to milliseconds using m_interval; for example, a delay of 60 with
        /// RITIMEOUT_MIN gives 60 * 60000 = 3600000, and an unrecognized unit is treated as
        /// milliseconds.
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
            // True when a pause or stop has been requested, or when the task is in any state other
            // than Running; it is the same as m_bPauseRequested || m_bStopRequested || m_state !=
            // Running.
            get { return(!(!m_bPauseRequested && !m_bStopRequested) || (m_state != DalvidexTaskState.Running)); }
        }

        public bool Disabled
        {
            get
            {
                return(m_bDisabled);
            }
        }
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
                // While External is true, callers see the console-reported state and not the local
                // task state.
                return(m_bExternal ? m_externalState : m_state);
            }
        }

        /// <summary>
        /// Uses m_state directly, not State, so an external console's status has no effect; the
        /// result is true only while running, enabled and inside a cycle.
        /// </summary>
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
            // The buffer has one byte slot per character, and CopyAsBytes fills it before the byte
            // overload computes the checksum.
            byte[] l_data = new byte[strData.Length];
            CStringUtils.CopyAsBytes(strData, l_data, 0);
            return(GetCRC32(l_data));
        }

        /// <summary>
        /// Table-driven reflected CRC32: the register starts at all ones, the low byte XOR each
        /// data byte indexes the table, and the register shifts right by 8. The result is inverted,
        /// so an empty array gives 0xffffffff ^ 0xffffffff = 0.
        /// </summary>
        public UInt32 GetCRC32(byte[] Data)
        {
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
                // Any exception in the loop yields 0, the same value an empty input produces.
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
            // The polynomial is written most-significant-bit first; the reflection in the loop
            // below adapts it to the right-shifting loop in GetCRC32.
            UInt32 l_poly = 0x04C11DB7;	// polynomial exclusive or pattern -- CRC32 defined by this polynomial

            crc32_table = new UInt32[256];
            /* 256 values representing ASCII character codes. */
            for(int i = 0; i <= 0xFF; i++)
            {
                // Each index is bit-reversed into the top byte and shifted eight times
                // most-significant-bit first, then the whole entry is reversed, producing the
                // table the reflected algorithm in GetCRC32 expects.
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
        /// Reverses the lowest ch bits of rf and drops the higher ones; for example Reflect(0x01,
        /// 8) = 0x80 and Reflect(0x03, 8) = 0xC0.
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
        /// Combines RelativePath with BasePath and throws ArgumentException unless the resolved
        /// result is BasePath itself or lies below it; an empty base resolves to the current
        /// directory.
        /// </summary>
        private static string CombineWithinBase(string BasePath, string RelativePath)
        {
            string l_strCombined = Path.Combine(BasePath, RelativePath);
            // Trailing separators are trimmed from both sides, so "C:\data\" and "C:\data" compare
            // as equal.
            string l_strBase = Path.GetFullPath(string.IsNullOrEmpty(BasePath) ? "." : BasePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string l_strFull = Path.GetFullPath(string.IsNullOrEmpty(l_strCombined) ? "." : l_strCombined).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator added before StartsWith stops "C:\database" from passing for base
            // "C:\data"; with relative "..\x" the full path is "C:\x", which matches neither test,
            // so the method throws.
            if(!l_strFull.Equals(l_strBase, StringComparison.OrdinalIgnoreCase) &&
                !l_strFull.StartsWith(l_strBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Path {0} is outside of {1}", RelativePath, BasePath));
            // Returns the combined string, not the normalized full path, so ".." segments that
            // stay inside the base are kept in the result.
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
        /// Run starts it on a worker thread; the state machine RunTask sets m_bRunning.
        /// </summary>
        protected override void MainTask()
        {
            // Every call runs the RunTask state machine; any override must still reach this
            // method.
            RunTask();
        }

        /// <summary>
        /// Starts at most one background writer that drains m_logLines to the configured log file
        /// and sleeps on m_logEvent between drains.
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
                             // The quit flag is sampled before the first pass, so a task started
                             // during a stop writes the pending lines once and then closes the
                             // file.
                             bool l_bQuit = m_bStopRequested || Disabled;
                             // With an empty LogFile setting the task does nothing, and the
                             // finally block clears the running flag at once.
                             if(l_strFile.Length > 0)
                             {
                                 StreamWriter l_writer = null;
                                 do
                                 {
                                     // Opening is retried on every pass while the writer is null,
                                     // so a file that could not be opened earlier is tried again
                                     // after each wake.
                                     if(l_writer == null)
                                     {
                                         Stream l_stream = await m_fileUtils.OpenStreamForWriteAsync(l_strFile);
                                         l_writer = l_stream == null ? null : new StreamWriter(l_stream);
                                         if(l_writer != null)
                                         {
                                             l_writer.AutoFlush = true;
                                             // The write stream does not truncate but starts writing
                                             // at offset 0, so the seek is what makes new lines
                                             // append.
                                             l_writer.BaseStream.Seek(0, SeekOrigin.End);
                                         }
                                     }
                                     // Drains everything queued so far; lines enqueued during the
                                     // drain are written in the same pass if they arrive before
                                     // TryDequeue returns false.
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
                                         // Flushes only when at least one line was written in this
                                         // pass, then resets the count for the next pass.
                                         if(l_nProcessed > 0)
                                         {
                                             l_nProcessed = 0;
                                             await l_writer.FlushAsync();
                                         }
                                         if(l_bQuit)
                                         {
                                             l_writer.Close();
                                             l_writer.Dispose();
                                             break;
                                         }
                                     }
                                     else
                                     {
                                         // Without a writer, queued lines are dequeued and
                                         // discarded, so the queue does not keep growing while the
                                         // file cannot be opened.
                                         l_nProcessed = 0;
                                         while(m_logLines.TryDequeue(out l_strLine))
                                             l_nProcessed++;
                                     }
                                     // Blocks a thread-pool thread until Wakeup sets the event.
                                     await Task.Run(() => { m_logEvent.WaitOne(); });
                                     // Re-read after every wake; once it is true the do-while loop
                                     // ends.
                                     l_bQuit = m_bStopRequested || Disabled;
                                 } while(!l_bQuit);
                             }
                         }
                         finally
                         {
                             // Runs on every exit, including exceptions from opening or writing,
                             // so StartLogger can start a new writer later.
                             m_bLoggerRunning = false;
                         }
                     });
                }
            }
        }

        protected override void Wakeup()
        {
            base.Wakeup();
            // Base wakeup runs first, then the log event is set so the writer task drains whatever
            // has been queued.
            m_logEvent.Set();
        }


        /// <summary>
        /// Applies one name/value pair reported by the external console; names it does not
        /// recognize are ignored. Note that "fs" feeds m_nRecFiles and "fr" feeds m_nSentFiles.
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
                    // Matching is case-insensitive; any value other than running or paused,
                    // including an empty one, maps to Stopped.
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
        /// Decides from m_nLastError and m_nRetries whether another attempt is made.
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
                    // Network-type errors double the retry sleep on each decision, for example
                    // 100, 200, 400 ms, and allow a retry while fewer than five retries have
                    // happened.
                    m_nRetrySleep *= 2;
                    return(m_nRetries < 5);
                // These data and protocol errors always allow a retry, whatever the retry count.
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
                // These license, support and parameter errors never allow a retry.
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
            // Any code not listed above, including RPLR_NO_ERROR, allows a retry while fewer than
            // three retries have happened.
            return(m_nRetries < 3);
        }

        protected virtual bool StartReplicationCycle()
        {
            try
            {
                // Keys are generated only when no session exists yet, so later cycles reuse the
                // existing session's keys.
                if(m_session == null)
                    GenerateKeys();

                // Opening a connection only tests that the database can be reached; it is closed
                // again at once, and a null result fails the cycle start.
                if(GetNewConnection() == null)
                    return(false);
                CloseConnection();
                return(true);
            }
            catch(Exception e)
            {
                // Any exception is logged twice, to the debug log and to the operation log, and is
                // reported as a failed start instead of being thrown.
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::StartReplicationCycle error: {0}", e.Message);
                LogOperation(string.Format("StartReplicationCycle error: {0}", e.Message), "DalvidexReplicationDatabase::StartReplicationCycle");
                return(false);
            }
        }
        protected virtual void TerminateReplicationCycle()
        {
            // When the mapper is not ready, the method returns before closing the connection or
            // notifying the app.
            if(!m_mapper.IsReady)
                return;
            // Make sure the replication database connection is really closed,
            // in case it has been left non-free or even open
            // It may need to be called several times.
            //
            while(m_connection != null)
                CloseConnection();

            // The callee gets a copy, as the list is cleared for the next cycle.
            List<string> lstTables;
            // The snapshot and the clear happen under the list's own lock, so tables added by
            // other threads fall into either this cycle or the next one, never into both or
            // neither.
            lock (m_lstAffectedTables)
            {
                lstTables = new List<string>(m_lstAffectedTables);
                m_lstAffectedTables.Clear();
            }
            // A disabled instance still closes the connection and clears the list, but the app is
            // not told that the cycle ended.
            if(!m_bDisabled)
                m_app.ReplicationCycleEnded(lstTables);
        }


        /// <summary>
        /// The error fields are cleared first, so after the call they describe only this receive.
        /// ProcessIncomingFiles confirms, receives, completes and recycles the queued files.
        /// </summary>
        protected async Task<bool> ReceiveFiles()
        {
            try
            {
                // Establish basis for verifying the last error variables
                //
                m_strLastError = "";
                m_nLastError = ReplicationErrorCodes.RPLR_NO_ERROR;
                return(await ProcessIncomingFiles());
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::ReceiveFiles error: {0}", ex.Message);
                LogOperation(string.Format("ReceiveFiles error: {0}", ex.Message), "DalvidexReplicationDatabase::ReceiveFiles");
                // An exception is reported as RPLR_GENERAL_ERROR, which MakeRetryDecisions always
                // treats as retryable.
                m_nLastError = ReplicationErrorCodes.RPLR_GENERAL_ERROR;
                m_strLastError = "ReceiveFiles error:  " + ex.Message;
                return(false);
            }
        }

        /// <summary>
        /// Moves failed entries in master_replica_files back to pending, and repeats the query
        /// until a pass finds no eligible row; it returns false on any query, update or exception
        /// failure.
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
                    // The query is repeated on every pass; rows switched to pending no longer
                    // match it, so each renewed row drops out of the next pass.
                    l_strSql = string.Format("SELECT * FROM master_replica_files WHERE STATUS={0} ORDER BY ID", Convert.ToInt32(FileStatus.FS_FAILED));
                    
                    // A null result ends the method with false; the message is logged only when
                    // the log level is above zero.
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
                        // A row is eligible if it has a FILENAME, or if it has no FILENAME but has
                        // a TMPFILE and no HASH; any other row stays failed and does not trigger
                        // another pass.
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
                            // A failed update stops the whole recycle with false, while rows
                            // updated before it stay pending.
                            if(!ExecuteSql(l_strSql))
                            {
                                if(m_nLogLevel > 0)
                                {
                                    l_strError = string.Format("DB:<{0}> Attempt to recover failed files from queue has failed.", m_strLicense);
                                    LogOperation(l_strError, "DalvidexReplicationDatabase::RecycleReceivedFiles");
                                }
                                return(false);
                            }
                            // Any renewal forces a fresh query after the current result set has
                            // been read through.
                            bRenew = true;
                        }
                        // Advances to the next row; the loop ends when HasRows reports no more
                        // rows.
                        l_reader.Read();
                    }
                } while(bRenew);
                // Reached only after a pass that renewed nothing, so no eligible failed rows
                // remained at that point.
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
        #endregion
    }
    #endregion
}
