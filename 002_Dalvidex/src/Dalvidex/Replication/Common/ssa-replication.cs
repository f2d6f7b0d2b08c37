using System.Collections.Generic;
using System.Text;

namespace Dalvidex.Replication.Common
{
    /// <summary>
    /// A result is not a bool: IGNORE 2 and WAIT 3 are also positive, and failures are negative.
    /// Dalvidex.Replicator.Win8Client declares a separate OperCheck with an extra -3, and converting
    /// between the two needs a cast.
    /// </summary>
    public enum OperCheck : int
    {
        RPL_CHECK_FALSE = 0,
        RPL_CHECK_TRUE = 1,
        RPL_CHECK_IGNORE = 2,
        RPL_CHECK_WAIT = 3,
        RPL_CHECK_ERROR = -1,
        RPL_CHECK_NOTIMPL = -2
    };

    /// <summary>
    /// Numbers are protocol codes grouped with gaps, so they must keep their values. RPLC_ALL,
    /// 0x270F or 9999, is a pattern-matching wildcard rather than a command, and RPLC_UNKNOWN is
    /// -1. Shared codes have the same values as the replicator enum, which also adds RPLC_PING,
    /// RPLC_CONSOLE_SETALG and RPLC_MAX_CMD_CODE.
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

        /// <summary>
        /// Batch group starts at 0x1E (30). No member takes 0x19 to 0x1D.
        /// </summary>
        RPLC_RRSB = 0x001E,     // Send the Replication Log as a batch with attachments
        RPLC_RRBOK = 0x001F,    // Batch of replication commands sent out

        /// <summary>
        /// Client management group, 0x28 to 0x31, which is 40 to 49.
        /// </summary>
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

        /// <summary>
        /// 0x64 is 100.
        /// </summary>
        RPLC_IDENT = 0x0064,    // IDENTify server

        /// <summary>
        /// 0xC8 is 200.
        /// </summary>
        RPLC_LUD = 0x00C8,      // Loopback user data (Debugging)

        /// <summary>
        /// 0xFA is 250, and 0xFC below is 252.
        /// </summary>
        RPLC_QRYLIC = 0x00FA,   // Query License for partner

        RPLC_GETCERT = 0x00FC,  // Get certificate data

        /// <summary>
        /// Console group, 0x12D to 0x134, which is 301 to 308.
        /// </summary>
        RPLC_CONSOLE_NODESTATUS = 0x012D,   // Get FCTREGISTRY($NODESTATUS) status list
        RPLC_CONSOLE_NODELIST = 0x012E,     // Get node list
        RPLC_CONSOLE_NODEDATA = 0x012F,     // Get node detailed:
        RPLC_CONSOLE_SETNODEDATA = 0x0130,  // Update node data
        RPLC_CONSOLE_NODESTART = 0x0131,    // Start remote node
        RPLC_CONSOLE_NODESTOP = 0x0132,     // Stop remote node
        RPLC_CONSOLE_NODEPAUSE = 0x0133,    // Pause remote node
        RPLC_CONSOLE_SSERIAL = 0x0134,      // Set Serial

        /// <summary>
        /// 0x191 and 0x192 are 401 and 402.
        /// </summary>
        RPLC_TCONSOLE_LOGON = 0x0191,       // TConsole logon
        RPLC_TCONSOLE_COMMAND = 0x0192,     // TConsole command

        RPLC_ALL = 0x270F,			// Special code for pattern matching
        RPLC_UNKNOWN = -1
    }

    /// <summary>
    /// RPLR_ACK 0 is the only non-error code. The rest fall in bands: 100 to 101 retry or ignore,
    /// 180 to 183 transport, 190 to 191 condition and queue, 200 to 255 replication and file
    /// errors. 255 is the largest, so every code fits in a byte.
    /// </summary>
    public enum ReplicationErrorCodes : int
    {
        RPLR_ACK = 0,       // Acknowldedged, no errors occured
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
        /// <summary>
        /// Numbers 214, 215, 217 and 218 have no member.
        /// </summary>
        RPLR_NOT_SUPPORTED = 216,      // Feature not implemented or not supported by platform
        RPLR_NO_HISTORY = 219,      // Trying to start the Replication with No History created
        /// <summary>
        /// Codes 220 to 226 and 229 share their numbers with the FS_ members 220 to 226 and
        /// FS_CANTCREATE in FileExistence and FileStatus. Compare across these types only through
        /// the int value.
        /// </summary>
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

    /// <summary>
    /// ZIP is 1 here, as in CompressionMethod, but 0 in BatchCompressionType.
    /// </summary>
    public enum RplCompressionTypes : int
    {
        FCT_ZIP = 1
    }

}
