namespace Dalvidex.Replicator.Win8Client
{
    /// <summary>
    /// Acts as a 0 or 1 flag. default(BatchCompression) is BATCH_IS_NOT_COMPRESSED.
    /// </summary>
    public enum BatchCompression : int
    {
        BATCH_IS_COMPRESSED = 1,
        BATCH_IS_NOT_COMPRESSED = 0
    }

    /// <summary>
    /// ZIP is 0 here, unlike CompressionMethod and RplCompressionTypes, where it is 1. Converting
    /// needs a mapping, not a cast, and default 0 means ZIP rather than no compression.
    /// </summary>
    public enum BatchCompressionType : int
    {
        BHO_COMPRESSION_NONE = -1,
        BHO_COMPRESSION_ZIP = 0,
        /// <summary>
        /// The zlib stream the batch carries (RFC 1950 header CM 8, CINFO 7, then RFC 1951 deflate) is
        /// what compression code 0 means, so this is another name for BHO_COMPRESSION_ZIP.
        /// </summary>
        BHO_COMPRESSION_RFC1951_DEFLATE_CM8_CINFO7 = BHO_COMPRESSION_ZIP,
        BHO_COMPRESSION_RESERVED_1 = 1,
        BHO_COMPRESSION_RESERVED_2 = 2,
        BHO_COMPRESSION_RESERVED_3 = 3
    }

    /// <summary>
    /// default(CompressionMethod) is FCT_NONE, and -1 marks an error.
    /// </summary>
    public enum CompressionMethod : int
    {
        FCT_ERROR = -1,
        FCT_NONE = 0,
        FCT_ZIP =1
    };

    /// <summary>
    /// EXIST is 1 and NOT_EXIST is 2 implicitly, so 0 is not a member. From 220 the values run
    /// implicitly to FS_OBSOLETE 226, and FS_CANTCREATE is pinned at 229.
    /// </summary>
    public enum FileExistence:int
    {
        FS_FAILED = -1,
        FS_EXIST = 1,
        FS_NOT_EXIST,

        FS_NO_SUPPORT = 220,
        FS_UNKNOWN_FILE,
        FS_BAD_SEQ,
        FS_BAD_CRC,
        FS_SERVER_ERROR,
        FS_SERVER_ACCESS,
        FS_OBSOLETE,
        FS_CANTCREATE = 229
    }

    /// <summary>
    /// Implicit run: FS_OK 0, READY_TO_GO 1, READY_TO_COME 2, OUTGOING 3, INCOMING 4, FILENOTFOUND
    /// 5, CANNOTCREATE 6, CANNOTOPEN 7, CANNOTREAD 8. Inserting a member before CANNOTREAD
    /// renumbers the rest of the run.
    /// </summary>
    public enum FileStatus : int
    {
        FS_OK = 0,
        FS_READY_TO_GO,
        FS_READY_TO_COME,
        FS_OUTGOING,
        FS_INCOMING,
        FS_FILENOTFOUND,
        FS_CANNOTCREATE,
        FS_CANNOTOPEN,
        FS_CANNOTREAD,

        /// <summary>
        /// Pinned at 9. A member added before it would also get 9, because C# allows duplicate enum
        /// values.
        /// </summary>
        FS_COMPLETE_PENDING = 9,

        /// <summary>
        /// PENDING 200, COMPLETE 201, NOTIFIED 202.
        /// </summary>
        FS_PENDING = 200,
        FS_COMPLETE,
        FS_NOTIFIED,
        FS_DELETE = 203,    // Given up after its retries: the row is to be removed

        /// <summary>
        /// Same numbers as the FileExistence error members: 220 to 226, then 229.
        /// </summary>
        FS_NO_SUPPORT = 220,
        FS_UNKNOWN_FILE,
        FS_BAD_SEQ,
        FS_BAD_CRC,
        FS_SERVER_ERROR,
        FS_SERVER_ACCESS,
        FS_OBSOLETE,
        FS_CANTCREATE = 229,
        /// <summary>
        /// The negative values are all explicit, so their order does not matter. FS_FAILED -1
        /// equals FileExistence.FS_FAILED.
        /// </summary>
        FS_FAILED_UP = -2,
        FS_STOPPED = -3,
        FS_DELAYED = -4,
        FS_UNKNOWN = -5,    // Not read yet
        FS_FAILED = -1
    };

    /// <summary>
    /// Same values as Dalvidex.Replication.Common.OperCheck plus RPL_CHECK_UNKNOWN -3. The two are
    /// distinct types.
    /// </summary>
    public enum OperCheck : int
    {
        RPL_CHECK_FALSE = 0,
        RPL_CHECK_TRUE = 1,
        RPL_CHECK_IGNORE = 2,
        RPL_CHECK_WAIT = 3,
        RPL_CHECK_ERROR = -1,
        RPL_CHECK_NOTIMPL = -2,
        RPL_CHECK_UNKNOWN = -3
    };

    /// <summary>
    /// Selects the unit of a timeout value, from 0 for milliseconds to 3 for hours.
    /// </summary>
    public enum RepClientTimeouts : int
    {
        RITIMEOUT_MSEC = 0,
        RITIMEOUT_SEC = 1,
        RITIMEOUT_MIN = 2,
        RITIMEOUT_HOUR = 3
    };

    /// <summary>
    /// Codes that also exist in Dalvidex.Replication.Common have the same values. Only this enum has
    /// RPLC_PING, RPLC_CONSOLE_SETALG and RPLC_MAX_CMD_CODE.
    /// </summary>
    public enum ReplicationCommandCodes : int
    {
        RPLC_SPRT = 0x0001,     // Server PRoTo version
        RPLC_RPERR = 0x0002,    // RePlication ERRor
        RPLC_SET = 0x0003,      // SET Optional parameters
        RPLC_SID = 0x0004,      // Open session SID
        RPLC_SERIAL = 0x0005,   // SERIAL for next replication
        RPLC_OLS = 0x0006,      // Send Out for Local Server
        RPLC_DTS = 0x0007,      // Node table data sends
        RPLC_RTS = 0x0008,      // Resend Tables
        RPLC_RRS = 0x0009,      // Request for Replication Series
        RPLC_RROK = 0x000A,     // Replication Request OK
        RPLC_RROKEX = 0x000B,   // Same as above with CNodeDef
        RPLC_RRS_OK = RPLC_RROK,        // Confirm a received operation
        RPLC_RRS_OKNEXT = RPLC_RROKEX,  // Confirm a received operation and ask for the next one
        RPLC_RHST = 0x000C,     // Send Results of ReplicationTable
        RPLC_TMR = 0x000D,      // Terminate Replication
        RPLC_FHASH = 0x000E,    // Send file hash table
        RPLC_FTS = 0x000F,      // File Transfer Start
        RPLC_BTS = 0x0010,      // Block Transfer Start
        RPLC_FCAN = 0x0011,     // File Transfer Cancel
        RPLC_FRST = 0x0012,     // File Transfer RestartF
        RPLC_VER = 0x0013,      // Requests protocol version
        RPLC_LOGON = 0x0014,    // Logon on the server
        RPLC_FCON = 0x0015,     // File Transfer Continue
        RPLC_BRS = 0x0016,      // Request for replication blocks
        RPLC_BROK = 0x0017,     // Block Replicaton Request OK
        RPLC_FHOLD = 0x0018,    // Hold File Replication after current block

        RPLC_RRSB = 0x001E,     // Send the Replication Log as a batch with attachments
        RPLC_RRBOK = 0x001F,    // Batch of replication commands sent out

        RPLC_ADDCLI = 0x0028,   // ADD new ClIent
        RPLC_CFMCLI = 0x0029,   // CoNFiM new client
        RPLC_SETPM = 0x002A,    // Set Permission Method 
        RPLC_INVCLI = 0x002B,   // INValiDate CLIent
        RPLC_MGCLI = 0x002C,    // MarGe CLIent data
        RPLC_RVLCLI = 0x002D,   // Revalidate CLIent
        RPLC_RTSB = 0x002E,     // ReSend Table as Batch
        RPLC_GETPM = 0x002F,    // Get Permission Method
        RPLC_SRHST = 0x0030,    // Send Result of Replication Table and ask for batch
        RPLC_QUERY = 0x0031,    // QUERY ISAM possibilities by table, client etc.

        RPLC_IDENT = 0x0064,    // IDENTify server

        RPLC_LUD = 0x00C8,      // Loopback user data (Debugging)

        /// <summary>
        /// 0xFA is 250. PING 0xFB (251) fills the slot between it and GETCERT 0xFC (252).
        /// </summary>
        RPLC_QRYLIC = 0xFA,     // Query License for partner
        RPLC_PING = 0xFB,       // Ping command ?

        RPLC_GETCERT = 0xFC,    // Get certificate data

        RPLC_CONSOLE_NODESTATUS = 0x012D,   // Get FCTREGISTRY($NODESTATUS) status list
        RPLC_CONSOLE_NODELIST = 0x012E,     // Get node list
        RPLC_CONSOLE_NODEDATA = 0x012F,     // Get node detailed:
        RPLC_CONSOLE_SETNODEDATA = 0x0130,  // Update node data
        RPLC_CONSOLE_NODESTART = 0x0131,    // Start remote node
        RPLC_CONSOLE_NODESTOP = 0x0132,     // Stop remote node
        RPLC_CONSOLE_NODEPAUSE = 0x0133,    // Pause remote node
        RPLC_CONSOLE_SSERIAL = 0x0134,      // Set Serial
        /// <summary>
        /// 0x135 is 309.
        /// </summary>
        RPLC_CONSOLE_SETALG = 0x0135,       // Set hash algorithm

        RPLC_TCONSOLE_LOGON = 0x0191,       // TConsole logon
        RPLC_TCONSOLE_COMMAND = 0x0192,     // TConsole command

        /// <summary>
        /// 0x1F4 is 500. Every command code is below it, up to 0x192 (402), except RPLC_ALL at 9999
        /// and RPLC_UNKNOWN at -1.
        /// </summary>
        RPLC_MAX_CMD_CODE = 0x01F4,         // Max valid command code
        RPLC_ALL = 0x270F,      // Special code for pattern matching
        RPLC_UNKNOWN = -1
    }

    /// <summary>
    /// Identical numbers to the Common ReplicationErrorCodes, but a separate type.
    /// </summary>
    public enum ReplicationErrorCodes : int
    {
        RPLR_ACK = 0,       // Acknowldedged, no errors occured
        RPLR_SUCCESS = RPLR_ACK,
        RPLR_NO_ERROR = RPLR_ACK,
        RPLE_NO_ERROR = RPLR_ACK,
        RPLR_RETRY_OPER = 100,    // The BatchCurrentOperation, Try again later
        RPLR_IGNORE_OPERATION = 101,  // The Current operation must be ignored
        RPLR_PROXY_INIT = 180,      // HTTP Module init error
        RPLR_NOCONN_AVAIL = 181,      // No connectin from client available
        RPLR_NO_INTERNET = 182,      // ASPM: no internet connection available
        RPLR_INTERNET_ERROR = 183,      // ASPM: internet error occurred during transmission
        RPLR_CNDCHK_ERROR = 190,      // Error while checking the condition from DESC_RPLREGISTRY
        RPLR_QUEUE_ERROR = 191,      // General Queue Error
        RPLR_FILERPL_ERROR = 200,      // FileReplication Error
        RPLR_DATA_CONFLICT = 201,      // Invalid ReplicationLogTimestamp
        RPLR_NO_RECORDS = 202,      // No Records loaded ?
        RPLR_NO_BLOCKS = 203,      // No Blocks available
        RPLR_NO_TIMESTAMP = 204,      // REPLICATIONDATA sequence has no timestamp, =STX
        RPLR_SQL_ERROR = 205,      // An SQL error occured while replicating
        RPLR_INVALID_SEQ = 206,      // Invalid Sequence
        RPLR_LOG_ERROR = 207,      // Invalid Log found
        RPLR_BAD_FILESTS = 208,      // File status not sent or invalid result received
        RPLR_CMD_OBSOLETE = 209,      // Command is obsolete
        RPLR_INVALID_LIC = 210,      // //Invalid client or server license
        RPLR_INPUT_HOLD = 211,      // Replication on hold
        RPLR_COMM_ERROR = 212,      // Contact Error: The server should try another method
        RPLR_LOCK_ERROR = 213,      // End Of Times for replication performed simultaneously
        RPLR_REP_CANCEL = 214,      // Replication cancelled by the client
        RPLR_NOT_SUPPORTED = 216,      // Feature not implemented or not supported by platform
        RPLR_NO_HISTORY = 219,      // Trying to start the Replication with No History created
        RPLR_DATA_ERROR = 220,      // In xCgiSendCommand or xCgiReceiveCommand: ZLIB error
        RPLR_NO_FILERPL = 221,      // File Replication rejected
        RPLR_NO_FILERPL_CL = 222,      // File Replication rejected Cl(ient) end
        RPLR_INVALID_OPER = 223,      // FileReplication: Opertion {Any client,Server} -> {Any client,Server} not allowed
        RPLR_NOT_ALLOWED = 224,      // File Operation Not permitted: temporary file or so
        RPLR_FILE_ACCESS = 225,      // File access error
        RPLR_FILE_OBSOLETE = 226,      // File message but the current operation needs more concentration on the replication data
        RPLR_BLOCK_ACK = 227,      // Block counter mismatch
        RPLR_FILE_CHANGED = 228,      // File was changed on the way
        RPLR_RFILE_CREATE = 229,      // Error creating temporary file
        RPLR_MISSING_PARAM = 230,      // Missing parameter or values in the request URL
        RPLR_FILE_RENAME = 231,      // An error occurred while renaming tmp to receive filename
        RPLR_TMPFILE_GONE = 232,      // Temporary file has disappeared
        RPLR_NO_SESSION = 233,      // Session has been lost
        RPLR_CRYPT_ERROR = 234,      // Crypt API error
        RPLR_NO_CPX_METHOD = 235,      // Compression di no available
        RPLR_FILE_DECPX = 236,      // File Decompression failed
        RPLR_FILE_GONE = 237,      // Local file has disappeared
        RPLR_INTERNET_FAIL = 238,      // Transmission failed due to network errors
        RPLR_SYNTAX_ERROR = 240,      // Syntax error
        RPLR_CRC_ERROR = 244,      // Checksum error from a file block
        RPLR_FILE_NOTQ = 247,      //  Notification error: a file appeared on the queue unexpectedly
        RPLR_BATCH_ERROR = 248,      // General batch sending error
        RPLR_ENCODE_ERROR = 250,      // Encoding error
        RPLR_NET_ERROR = 251,      // HTTP Network error: timeout or destination unreachable
        RPLR_TYPE_MISMATCH = 253,      // In the REPLICATIONLOG, columns and values types do not correspond
        RPLR_MAP_ERROR = 254,      // The FieldMap is not valid
        RPLR_GENERAL_ERROR = 255
    }

    public enum RplCompressionTypes : int
    {
        FCT_ZIP = 1
    }

    /// <summary>
    /// The default value is RCMODE_DIRECT (0).
    /// </summary>
    public enum RplConnectionModes : int
    {
        RCMODE_DIRECT = 0,
        RCMODE_HTTP = 1,
        RCMODE_HPPTB = 2,
        RCMODE_HTTPSB = 3
    }

    /// <summary>
    /// IQS_DMID is 1 implicitly. Inserting a member between it and IQS_PENDING would move IQS_DMID
    /// to 2, while the explicit 100, 200, 255 and -1 stay fixed.
    /// </summary>
    public enum RplIqueueStatus : int
    {
        IQS_PENDING = 0,        // DMID Unknown: Not ready for processing
        IQS_DMID,               // DMID Known: Ready for processing
        IQS_INPROCESS_DMID = 100,     // Remote Procedure Call on DMID - Dependent SYSACTIVITYMAN
        IQS_INPROCESS_NORMAL = 200,
        IQS_COMPLETE = 255,     // Command processed 
        IQS_FAILED = -1,
    }

    /// <summary>
    /// Values run without gaps from 0 to 7, so a slot array of length 8 covers every key.
    /// </summary>
    public enum RplSessionCryptKey:int
    {
        KEY_LOGON = 0,
        KEY_SESSION = 1,
        KEY_SERVER = 2,
        KEY_LOGON_SALT = 3,

        KEY_DBCERT = 4, // Key for decrypting the data server' certificate

        KEY_SHARED = 5, // Replication session encryption key
        KEY_CLICERT = 6, // Key for encrypting the certificate to be sent 
        KEY_DBCERT_XCLIENT = 7 // Key exchange answered for the client certificate: its private key
    }
}
