/*
 * Moves replication operations between the local database and the server in both directions.
 * Incoming records arrive one at a time through ReceiveOrConfirmRecord, or in batches through
 * ReceiveMultipleRecords. In batch mode ReceiveMultipleRecords loops ReceiveBatch, ExecuteBatch
 * and ConfirmBatch, and ConfirmBatch both acknowledges what was applied and can fetch the next
 * batch. Outgoing records flow through Send, SendRecords and SendSingleRecord: GetNextOperation
 * builds one operation from master_replica_queue, ProcessLine sends it, and CompleteSentOperation
 * deletes the sent queue rows. File fields are tracked in master_replica_files, incoming ones
 * through AddConfirmationFiles and outgoing ones through CheckFileFields and
 * InsertFilenameInQueue. ExecuteBatch and ConfirmBatch share state: ExecuteBatch fills the last-id
 * fields and m_nLastError, ConfirmBatch reports the last-id fields and resets them, and
 * ReceiveMultipleRecords reads m_nLastError to decide whether to retry.
 */
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Windows.Storage;
using Dalvidex.Interfaces;
using Dalvidex.Replication;
using Dalvidex.SqlManage;
using Dalvidex.Tasks.Core;
using Dalvidex.DalvidexUtils;
using ParserLib;
using WeldaNex;

namespace Dalvidex.Replicator.Win8Client
{
    public partial class CDalvidexReplicationDatabase : CDalvidexRplTaskBase, IRuntimeObject, IDbConnectionArbiter
    {
        /// <summary>
        /// Asks the server for a record without confirming a previous one; the null operation makes
        /// ReceiveOrConfirmRecord send RPLC_RRS, so the true flag has no effect here.
        /// </summary>
        private CDalvidexRplOperation ReceiveSingleRecord()
        {
            return ReceiveOrConfirmRecord(null, true);
        }

        /// <summary>
        /// Sends one command that either requests a record (Oper null) or confirms Oper and
        /// optionally requests the next one, then parses the reply into a new operation. Failures
        /// come back as an operation carrying error data; null is returned only when an exception
        /// is caught. An RPLC_RROK reply yields an operation with no OperId and no error.
        /// </summary>
        private CDalvidexRplOperation ReceiveOrConfirmRecord(CDalvidexRplOperation Oper, bool NextRecord)
        {
            string         strMessage;

            try
            {
                CDalvidexRplCommand   cmd;
                // The result object exists before anything is sent, so every early exit, including
                // a transport failure, can carry its error code back to the caller.
                CDalvidexRplOperation oper = new CDalvidexRplOperation(m_strRowIdField);

                cmd = CreateCommand();
                if (Oper == null)
                    cmd.Code = ReplicationCommandCodes.RPLC_RRS;
                else
                {
                    // NextRecord chooses between confirm-and-fetch (RPLC_RRS_OKNEXT) and plain
                    // confirmation (RPLC_RRS_OK); both carry the operation id and row id of the
                    // record that was applied.
                    cmd.Code = (NextRecord) ? ReplicationCommandCodes.RPLC_RRS_OKNEXT : ReplicationCommandCodes.RPLC_RRS_OK;
                    cmd.SetTextParam("oid", Oper.OperId);
                    cmd.SetTextParam("rid", Oper.RowId);
                }
                cmd.SetTextParam("ts", GetTimestampString());
                // When SendCommand fails, the command's Result and ResultDescription are still
                // copied into the operation, so the caller sees the transport error code instead
                // of a null.
                if (!SendCommand(cmd))
                {
                    oper.SetErrorData(cmd.Result, cmd.ResultDescription);
                    return oper;
                }

                // Any reply code other than RPLR_ACK is a refusal by the server and is passed
                // through unchanged.
                if (cmd.Result != ReplicationErrorCodes.RPLR_ACK)
                {
                    oper.SetErrorData(cmd.Result, cmd.ResultDescription);
                    return oper;
                }

                // cmd.Code is read after the reply: RPLC_RROK means the confirmation was accepted
                // and no record data follows, so an empty operation without error is returned.
                if (cmd.Code == ReplicationCommandCodes.RPLC_RROK)
                    return oper;

                // From here on the reply is treated as a record. An empty operation id or
                // unparsable SQL both become RPLR_SYNTAX_ERROR with a localized message from
                // m_rsc; the log line is written only when m_nLogLevel is above zero.
                oper.OperId = cmd.GetTextParam("oid");
                // check basic conditions
                if (CStringUtils.IsEmptyString(oper.OperId))
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> Error en la operación recibida. Se ha recibido una operación simple sin OPERID.", m_strLicense);
                        LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                    }

                    strMessage = m_rsc.GetString("RcvOperErrorMsg01");
                    oper.SetErrorData(ReplicationErrorCodes.RPLR_SYNTAX_ERROR, strMessage);
                    return oper;
                }

                // ParseSqlString validates the "sql" parameter and loads it into the operation in
                // one step; only SQLTYPE_ERROR aborts here.
                if (SqlType.SQLTYPE_ERROR == oper.ParseSqlString(cmd.GetTextParam("sql")))
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> OPERID:<{1}> SQL:<{2}> Error de sintaxis en la operación", m_strLicense, oper.OperId, cmd.GetTextParam("sql"));
                        LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                    }                    

                    strMessage = m_rsc.GetString("RcvOperErrorMsg02");
                    oper.SetErrorData(ReplicationErrorCodes.RPLR_SYNTAX_ERROR, strMessage);
                    return oper;
                }

                // process binary data (in this case: mapping information)
                CDalvidexListBinParam listParam;
                CDalvidexRplBinParam param;

                // The optional "map" binary parameter carries field mappings. When present it must
                // deserialize into oper.Mappings, or the record is rejected with
                // RPLR_ENCODE_ERROR; when absent the record goes on without mappings.
                param = cmd.GetBinParam("map");
                if (param != null)
                {
                    if ((listParam = new CDalvidexListBinParam(param)) == null)
                    {
                        if (m_nLogLevel > 0)
                        {
                            strMessage   = string.Format("DB:<{0}> OPERID:<{1}>  Error procesando la operación recibida. Posiblemente no haya memoria suficiente.", m_strLicense, oper.OperId);
                            LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                        }

                        strMessage = m_rsc.GetString("HstErrorMsg01");
                        oper.SetErrorData(ReplicationErrorCodes.RPLR_GENERAL_ERROR, strMessage);
                        return oper;
                    }

                    if (!listParam.Deserialize(oper.Mappings))
                    {
                        if (m_nLogLevel > 0)
                        {
                            strMessage   = string.Format("DB:<{0}> OPERID:<{1}>  Error procesando la operación recibida. No se pueden interpretar los mapeos",  m_strLicense, oper.OperId);
                            LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                        }

                        strMessage = m_rsc.GetString("MapErrorMsg02");
                        oper.SetErrorData(ReplicationErrorCodes.RPLR_ENCODE_ERROR, strMessage);
                        return oper;
                    }
                }

                //recuperamos el timestamp de la operación
                oper.Timestamp = cmd.GetTextParam("ts");

                // check preprocessing parameters
                strMessage = cmd.GetTextParam("dmidpr");
                // A missing or empty "dmidpr" yields -1, so later code can tell an absent value
                // from one produced by SafeToInt.
                if (CStringUtils.IsEmptyString(strMessage) == false)
                    oper.DmIdPr = CNumberUtils.SafeToInt(strMessage);
                else
                    oper.DmIdPr = -1;

                // When "pmap" is missing, PriorityMap is left at whatever value the operation was
                // constructed with.
                strMessage = cmd.GetTextParam("pmap");
                if (CStringUtils.IsEmptyString(strMessage) == false)
                    oper.PriorityMap = CNumberUtils.SafeToInt(strMessage);

                // check DMID parameter
                strMessage = cmd.GetTextParam("dmid");
                if (!CStringUtils.IsEmptyString(strMessage))
                {
                    // Any nonzero "dmid" marks the operation as a control record; ExecuteBatch
                    // uses IsDmId to choose which last-id pair it updates.
                    if (CNumberUtils.SafeToInt(strMessage) != 0)
                        oper.IsDmId = true;
                }

                // check RECORD ID parameter
                strMessage = cmd.GetTextParam("idserver");
                // RecordId is the server's id for the record; ExecuteBatch keeps it as the last
                // applied id that ConfirmBatch reports back.
                if (!CStringUtils.IsEmptyString(strMessage))
                    oper.RecordId = CNumberUtils.SafeToInt(strMessage);

                // process ready files, if any
                if (m_bFileFields)
                {
                    // Files the server announces as ready are recorded only when this database has
                    // file fields, and a failure to record them fails the whole record with
                    // RPLR_FILERPL_ERROR.
                    param = cmd.GetBinParam("fready");
                    if (param != null)
                    {
                        if (!AddConfirmationFiles(param))
                        {
                            if (m_nLogLevel > 0)
                            {
                                strMessage   = string.Format("DB:<{0}> OPERID:<{1}> Error procesando la operación. Ha ocurrido un error adicionando los archivos pendientes.", m_strLicense, oper.OperId);
                                LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                            }

                            strMessage = m_rsc.GetString("RcvOperErrorMsg03");
                            oper.SetErrorData(ReplicationErrorCodes.RPLR_FILERPL_ERROR, strMessage);
                            return oper;
                        }
                    }
                }
                return oper;

            }
            catch (Exception e)
            {
                // Returning null here differs from every other failure path, which returns an
                // operation with error data; callers must handle both.
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> Error recibiendo un registro simple del servidor. {1}", m_strLicense, e.Message);
                    LogOperation(strMessage, "CRepClientDatabase::ReceiveSingleRecord");
                }
                return null;
            }
        }

        /// <summary>
        /// Deserializes a map of server file id to file description and registers each entry
        /// through AddConfirmationFile with Update false, so ids already present are skipped. It
        /// stops at the first entry that cannot be added and returns false, while rows inserted for
        /// earlier entries stay in the table.
        /// </summary>
        private bool AddConfirmationFiles(CDalvidexRplBinParam param)
        {
            string       strMessage;
            Dictionary<string, string> dct;

            dct = new Dictionary<string, string>();

            if (param == null)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> Ha fallado la preparación de la lista de ficheros a confirmar. Falta el parámetro con la lista de ficheros.", m_strLicense);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFiles");
                }
                return false;
            }

            try
            {
                // The static Deserialize works on the raw bytes of the parameter; a false result
                // means the payload could not be interpreted and nothing has been inserted.
                if (CDalvidexListBinParam.Deserialize(param.Data, dct) == false)
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> Ha fallado la preparación de la lista de ficheros de confirmación. No se puede interpretar el parámetro con la lista de ficheros.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFiles");
                    }
                    return false;
                }

                string strServer, strData;
                foreach (KeyValuePair<string, string> pair in dct)
                {
                    strServer   = pair.Key;
                    strData     = pair.Value;
                    // add the file sending it as 'new'
                    if (AddConfirmationFile(strServer, strData, false) == false)
                    {
                        if (m_nLogLevel > 0)
                        {
                            strMessage   = string.Format("DB:<{0}> FID:<{1}> Ha fallado la adición del fichero a confirmar.", m_strLicense, strServer);
                            LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFiles");
                        }
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> Ha fallado la preparación de la lista de ficheros de confirmación. {1}", m_strLicense, e.Message);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFiles");
                }
                return false;
            }
        }        

        /// <summary>
        /// Records a server file in master_replica_files, keyed by IDSERVER. If a row already
        /// exists, it returns true without change unless Update is set, in which case the row is
        /// rewritten. File data that cannot be parsed still yields a placeholder row when
        /// inserting, but fails when updating.
        /// </summary>
        private bool AddConfirmationFile(string FileServerId, string FileData, bool Update)
        {
            string               strSql, strMessage;
            DbDataReader rs;
            CDalvidexFileRplItem     tmp1 = null;
            bool                 bUpdate = false;
            string               strFileName = string.Empty;
            string               strFileMidf = string.Empty;
            int                  nblocks = 0;

            try
            {
                // FileServerId passes through SafeToInt before it is formatted, so only an integer
                // ends up in the SQL text.
                strSql   = string.Format("SELECT ID FROM master_replica_files WHERE IDSERVER={0}", CNumberUtils.SafeToInt(FileServerId));
                rs       = CreateDataHolder(strSql, 1);
                if (rs == null)
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> FID:<{1}> Error adicionando un fichero a la lista de confirmación.", m_strLicense, FileServerId);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFile");
                    }
                    return false;
                }

                // Existence is judged from HasRows alone; no column of the row is read.
                if (rs.HasRows)
                {
                    if (Update == false)
                        return true;
                    bUpdate = true;
                }

                tmp1 = new CDalvidexFileRplItem(CNumberUtils.SafeToInt(FileServerId));
                if (tmp1.ParseFileData(FileData) == false)
                {
                    if (bUpdate == true)
                        return false; //en el caso de una actualización no permitimos que se añada con datos incorrectos, puesto que no hay entonces un registro válido que utilizar para la descarga.
                    // The placeholder row has status pending, ten retries and the server id, but
                    // no name or block data, so the file can still be tracked by its id.
                    strSql   = string.Format("INSERT INTO master_replica_files (STATUS,MAXRETRY,IDSERVER) VALUES ({0},{1},{2})",
                               Convert.ToInt32(FileStatus.FS_PENDING), 10, CNumberUtils.SafeToInt(FileServerId));
                }
                else
                {
                    // CSqlParser assembles the statement from field/value pairs, so a single code
                    // path produces an INSERT or an UPDATE depending on bUpdate.
                    CSqlParser tmp2 = new CSqlParser(m_strRowIdField);

                    if (bUpdate == false)
                        tmp2.SqlType = SqlType.SQLTYPE_INSERT;
                    else
                        tmp2.SqlType = SqlType.SQLTYPE_UPDATE;

                    // FS_READY_TO_COME with BLOCK 0 marks a download that has not started; BLOCKS,
                    // BLOCKSIZE, FILENAME and MIDF come from the parsed file data.
                    tmp2.SetFieldValue("STATUS", Convert.ToInt32(FileStatus.FS_READY_TO_COME));
                    tmp2.SetFieldStringValue("FILENAME", tmp1.Filename);
                    tmp2.SetFieldValue("BLOCKS", tmp1.Blocks);
                    tmp2.SetFieldValue("BLOCKSIZE", tmp1.BlockSize);
                    tmp2.SetFieldValue("BLOCK", 0);
                    tmp2.SetFieldValue("MAXRETRY", 10);
                    tmp2.SetFieldValue("IDSERVER", CNumberUtils.SafeToInt(FileServerId));
                    tmp2.SetFieldValue("MIDF", tmp1.Midf);
                    // Column COMPRESS is 0 for CompressionMethod.FCT_NONE; any other method is stored
                    // as its integer value.
                    if (tmp1.Compression != CompressionMethod.FCT_NONE)
                        tmp2.SetFieldValue("COMPRESS", Convert.ToInt32(tmp1.Compression));
                    else
                        tmp2.SetFieldValue("COMPRESS", 0);
                    
                    nblocks = tmp1.Blocks;
                    strSql   = tmp2.RegenerateSql();
                }

                // A failed ExecuteSql is logged and returned as false, which makes
                // AddConfirmationFiles stop at this entry.
                if (ExecuteSql(strSql) == true)
                    return true;

                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> FID:<{1}> Error adicionando un fichero a la lista de confirmación.", m_strLicense, FileServerId);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFile");
                }
                return false;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> FID:<{1}> Error adicionando el fichero a la lista de confirmación. {2}", m_strLicense, FileServerId, e.Message);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::AddConfirmationFile");
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the local clock in day/month/four-digit-year order with 24-hour, zero-padded time;
        /// the string is sent as the "ts" parameter of record and batch requests.
        /// </summary>
        private string GetTimestampString()
        {
            return DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Runs the batch receive loop. It returns true when a pause or stop is requested, when
        /// local records are waiting to be sent, or when the server reports no records or input
        /// hold. It returns false on transport failure, an unexpected result code, a failed
        /// execution or a failed confirmation. The batch variable carries over between iterations:
        /// a confirmation that requests the next batch returns it, so no separate ReceiveBatch is
        /// needed.
        /// </summary>
        private bool ReceiveMultipleRecords()
        {
            string         strMessage;
            CDalvidexRplOperBatch       batch = null;

            try
            {
                while (m_state == DalvidexTaskState.Running && m_bStopRequested == false && m_bPauseRequested == false)
                {

                    if (m_bPauseRequested || m_bStopRequested)
                        return true;

                    // Pending outgoing records end the receive loop with success, so the caller
                    // regains control whenever there is local data to send.
                    if (RecordsRemaining() > 0)
                        return true;

                    // A new batch is requested only when none was carried over from the previous
                    // confirmation, or after a retry cleared it.
                    if (batch == null)
                    {
                        if ((batch = ReceiveBatch()) == null)
                        {
                            return false;
                        }
                    }
                    // A stop requested while the batch was arriving returns false without
                    // executing or confirming it.
                    if (m_bStopRequested)
                        return false;
                    // RPLR_NO_RECORDS and RPLR_INPUT_HOLD are normal end conditions: they are
                    // stored through SetErrorData but returned as success. Any other non-ACK code
                    // ends with failure, including the RPLR_RETRY_OPER and RPLR_DATA_ERROR codes
                    // set by ExtractBatch.
                    switch (batch.CmdResult)
                    {
                        case ReplicationErrorCodes.RPLR_ACK:
                            break;
                        case ReplicationErrorCodes.RPLR_NO_RECORDS:
                        case ReplicationErrorCodes.RPLR_INPUT_HOLD:
                            SetErrorData(batch.CmdResult, batch.CmdResultDsc);
                            return true;
                        default:
                            SetErrorData(batch.CmdResult, batch.CmdResultDsc);
                            return false;
                    }

                    // m_currentBatch exposes the batch only while it runs and is cleared before
                    // the result is checked.
                    m_currentBatch = batch;
                    bool bExecuteOk = ExecuteBatch(batch);

                    m_currentBatch = null;

                    if (bExecuteOk == false)
                    {
                        // When an operation asked for a retry, the batch is dropped without
                        // confirmation and a fresh one is requested on the next pass.
                        if (m_nLastError == ReplicationErrorCodes.RPLR_RETRY_OPER)
                        {
                            batch               = null;
                            continue;
                        }
                        else
                            return false;
                    }

                    // The confirmation asks for another batch only when nothing local is waiting;
                    // otherwise it only confirms, and the RecordsRemaining check on the next pass
                    // returns true.
                    bool bNext = true;
                    if (RecordsRemaining() > 0)
                        bNext = false;

                    // A null result means the confirmation could not be sent; an error reply comes
                    // back as a batch and is handled by the switch on the next pass.
                    if ((batch = ConfirmBatch(batch, bNext)) == null)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> Error recibiendo datos del servidor. {1}", m_strLicense, e.Message);
                    LogOperation(strMessage, "CDalvidexReplicationDatabase::ReceiveMultipleRecords");
                }
                return false;
            }
        }

        #region Aux Methods (Batch mode)

        #region Confirm Batch

        /// <summary>
        /// Sends RPLC_RRBOK with the last general and control record ids applied by ExecuteBatch,
        /// and adds the matching operation id only when its record id is positive. For example,
        /// after a batch of only general records, lid is the last RecordId, ldmid is "-1" and ldoid
        /// is omitted. With NextBatch set, the reply is parsed as the next batch.
        /// </summary>
        private CDalvidexRplOperBatch ConfirmBatch(CDalvidexRplOperBatch Batch, bool NextBatch)
        {
            CDalvidexRplCommand cmd = CreateCommand(ReplicationCommandCodes.RPLC_RRBOK);

            //indicamos el último registro general y el último registro de control que se ha procesado correctamente en esta tanda
            cmd.SetTextParam("lid", Convert.ToString(m_nLastRecordId));
            cmd.SetTextParam("ldmid", Convert.ToString(m_nLastRecordDmId));
            if (m_nLastRecordId > 0)
                cmd.SetTextParam("loid", m_strLastOperId);
            if (m_nLastRecordDmId > 0)
                cmd.SetTextParam("ldoid", m_strLastDmOperId);

            if (NextBatch)
                cmd.SetTextParam("nxt", "1");

            if (!SendCommand(cmd))
                return null;

            // The last-id fields are reset only after a successful send, so a confirmation that
            // fails to go out leaves them unchanged.
            m_nLastRecordId = m_nLastRecordDmId = -1;
            m_strLastOperId = m_strLastDmOperId = string.Empty;

            CDalvidexRplOperBatch tmp = new CDalvidexRplOperBatch(m_strRowIdField, m_nBlockVersion);
            // A non-ACK reply becomes a batch carrying the error code, which the CmdResult switch
            // in ReceiveMultipleRecords then handles.
            if (cmd.Result != ReplicationErrorCodes.RPLR_ACK)
            {
                tmp.SetErrorData(cmd.Result, cmd.ResultDescription);
                return tmp;
            }

            // When no further batch was requested, the reply is not parsed and an empty batch is
            // returned.
            if (NextBatch == false)
                return tmp;

            return ExtractBatch(tmp, cmd);
        }

        #endregion

        #region Execute Batch

        /// <summary>
        /// Applies the batch's operations in order through ExecuteIncomingOper. After each success
        /// it stores OperId and RecordId in the general or control pair chosen by IsDmId, for
        /// ConfirmBatch to report. It returns false on a stop request, an exception, or an
        /// operation failing with an error other than RPLR_ACK. The last-id fields then still hold
        /// the last success, and m_nLastError tells the caller whether to retry.
        /// </summary>
        private bool ExecuteBatch(CDalvidexRplOperBatch Batch)
        {
            DbConnection cnn = null;
            try
            {
                // With m_bKeepConnection, one connection is opened for the length of the batch and
                // released in the finally block through CloseConnection.
                if (m_bKeepConnection)
                {
                    LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::ExecuteBatch called with KeepConnection=true");
                    cnn = GetNewConnection();
                    // Failing to get a connection aborts the batch before any operation is
                    // dequeued.
                    if (cnn == null)
                    {
                        return false;
                    }
                }

                // The last-id fields are reset first, so that what ConfirmBatch reports comes only
                // from operations applied from this batch.
                m_nLastRecordId = m_nLastRecordDmId = -1;
                m_strLastOperId = m_strLastDmOperId = string.Empty;
                CDalvidexRplOperation current = Batch.DequeueNext();
                int c = 0;
                while (current != null)
                {
                    ++c;
                    if (m_bStopRequested)
                        return false;
                    // m_nLastError is set to RPLR_ACK before each operation so that a failure
                    // which leaves it unchanged can be recognized afterwards.
                    m_nLastError    = ReplicationErrorCodes.RPLR_ACK;
                    if (ExecuteIncomingOper(current, false) == false)
                    {
                        // A failure that leaves m_nLastError at RPLR_ACK counts as an operation
                        // already applied earlier: it is skipped and the last-id fields are not
                        // updated. Any other error, such as RPLR_RETRY_OPER, ends the batch.
                        if (m_bStopRequested)
                            return false;
                        //consultamos cuál ha sido el error de la última operación
                        if (m_nLastError == ReplicationErrorCodes.RPLR_ACK)
                        {
                            //la operación ya se ha podido procesar antes, no creemos error
                            current = Batch.DequeueNext();
                            continue;
                        }
                        //si nos ha pedido reintentarlo, hemos de volver a recibir el lote
                        return false;
                    }

                    // General and control records are tracked separately, and only the last of
                    // each kind is kept by the end of the loop.
                    if (current.IsDmId)
                    {
                        m_strLastDmOperId   = current.OperId;
                        m_nLastRecordDmId   = current.RecordId;
                    }
                    else
                    {
                        m_strLastOperId     = current.OperId;
                        m_nLastRecordId     = current.RecordId;
                    }
                    
                    current = Batch.DequeueNext();
                    c       = 0;
                }
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexReplicationDatabase::ExecuteBatch failed: {0}", e.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns on stop; cnn stays null when
                // KeepConnection is off.
                CloseConnection(ref cnn);

            }
        }

        #endregion

        #region Receive Batch

        /// <summary>
        /// Requests a batch with RPLC_RRSB and a timestamp. Transport and non-ACK failures come
        /// back as a batch carrying the error code rather than as null.
        /// </summary>
        private CDalvidexRplOperBatch ReceiveBatch()
        {
            CDalvidexRplOperBatch Batch = new CDalvidexRplOperBatch(m_strRowIdField, m_nBlockVersion);
            CDalvidexRplCommand cmd = CreateCommand(ReplicationCommandCodes.RPLC_RRSB);

            cmd.SetTextParam("ts", GetTimestampString());
            if (!SendCommand(cmd))
            {
                Batch.SetErrorData(cmd.Result, cmd.ResultDescription);
                return Batch;
            }

            if (cmd.Result != ReplicationErrorCodes.RPLR_ACK)
            {
                Batch.SetErrorData(cmd.Result, cmd.ResultDescription);
                return Batch;
            }

            return ExtractBatch(Batch, cmd);
        }

        /// <summary>
        /// Reads the "data" binary parameter into Batch through a BinaryReader over a memory
        /// stream. A missing parameter becomes RPLR_RETRY_OPER and a parse failure becomes
        /// RPLR_DATA_ERROR, and both then follow the non-ACK path in ReceiveMultipleRecords.
        /// </summary>
        private CDalvidexRplOperBatch ExtractBatch(CDalvidexRplOperBatch Batch, CDalvidexRplCommand Command)
        {
            // extract data
            CDalvidexRplBinParam param = Command.GetBinParam("data");

            if (param == null)
            {

                Batch.SetErrorData(ReplicationErrorCodes.RPLR_RETRY_OPER, "Missing parameter DATA.");
                return Batch;
            }
            // decode parameters
            BinaryReader rdr = new BinaryReader(new MemoryStream(param.Data));

            if (!Batch.Read(rdr))
            {

                Batch.SetErrorData(ReplicationErrorCodes.RPLR_DATA_ERROR, "Error parsing record batch.");
                return Batch;
            }

            return Batch;
        }

        #endregion

        #endregion

        #region Send Code

        /// <summary>
        /// Entry point for sending. It refuses when stopping or not running, returns true when
        /// RecordsRemaining is zero and false when it is negative. After a failed send it waits one
        /// second, unless StopCondition holds, before returning false.
        /// </summary>
        private bool Send()
        {
            if (m_bStopRequested || m_state != DalvidexTaskState.Running)
                return false;

            int cnt = RecordsRemaining();
            if (cnt < 0) return false;
            if (cnt == 0) return true;

            LoggerManager.DebugLog(GetType(), "[{0}] Sending data...", m_strLicense);
            if (SendRecords() == false)
            {
                if (!StopCondition)
                    Sleep(1000);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs on when not online, then sends records one at a time until none remain, a stop or
        /// pause is requested, the state leaves Running, or a send fails. The result is that of the
        /// last SendSingleRecord, or true if none was attempted.
        /// </summary>
        protected virtual bool SendRecords()
        {
            if (IsOnline() == false)
            {
                if (!Logon())
                    return false;
            }

            bool bOk = true;

            while (!m_bStopRequested && !m_bPauseRequested && m_state == DalvidexTaskState.Running)
            {
                if (!(0 < RecordsRemaining()))
                {
                    break;
                }

                if (!(bOk = SendSingleRecord()))
                {
                    break;
                }
            }

            return bOk;
        }

        /// <summary>
        /// Sends the next record from master_replica_queue and
        /// processes the related file upload request, if any.
        /// </summary>
        private bool SendSingleRecord()
        {
            try
            {
                int i = 0;
                // GetNextOperation receives 0, which is handed to BuildNextOperationQuery as the
                // last id.
                CDalvidexRplOperation op = GetNextOperation(i);
                if (op == null)
                {
                    if (m_nLogLevel > 0)
                    {
                        var strMessage   = string.Format("DB:<{0}> Error intentando enviar una operación. Ha fallado la obtención de la siguiente operación a enviar.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::SendSingleRecord");
                    }
                    return false;
                }

                // RPLR_RETRY_OPER, RPLR_NO_RECORDS and RPLR_INPUT_HOLD count as success without
                // sending anything, so SendRecords keeps looping while RecordsRemaining is
                // positive; RPLR_MAP_ERROR ends the loop. Other codes fall through to the SqlType
                // check.
                switch (op.CmdResult)
                {
                    case ReplicationErrorCodes.RPLR_RETRY_OPER:
                    case ReplicationErrorCodes.RPLR_NO_RECORDS:
                    case ReplicationErrorCodes.RPLR_INPUT_HOLD:
                        return true;
                    case ReplicationErrorCodes.RPLR_MAP_ERROR:
                        return false;
                }

                // Statements that failed to parse or have an unknown type are rejected before
                // anything is sent.
                if (op.SqlType == SqlType.SQLTYPE_ERROR || op.SqlType == SqlType.SQLTYPE_UNKNOWN)
                {
                    SetErrorData(ReplicationErrorCodes.RPLR_SYNTAX_ERROR, "Error de sintaxis en la operación a enviar.");
                    if (m_nLogLevel > 0)
                    {
                        var strMessage   = string.Format("DB:<{0}> Error intentando enviar una operación. Error de sintaxis en la siguiente operación a enviar.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::SendSingleRecord");
                    }
                    return false;
                }
                //si se ha encontrado una operación y además se ha encontrado en este ID, terminamos de procesarlo
                if (!ProcessLine(op))
                {
                    if (m_nLogLevel > 0)
                    {
                        var strMessage   = string.Format("DB:<{0}> Error enviando una operación. Ha fallado el envío.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::SendSingleRecord");
                    }
                    return false;
                }

                // Queue rows are removed only after the server has acknowledged the operation, so
                // a failed send leaves the row in the queue to be read again.
                if (!CompleteSentOperation(op))
                {
                    if (m_nLogLevel > 0)
                    {
                        var strMessage   = string.Format("DB:<{0}> Error enviando una operación. Ha fallado la actualización de datos posterior.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::SendSingleRecord");
                    }
                    return false;
                }

                // Both counters count only operations that were acknowledged and removed from the
                // queue.
                m_nSentOpers++;
                m_nSentOpersTotal++;
                return true;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    var strMessage   = string.Format("DB:<{0}> Error intentando enviar una operación. {1}", m_strLicense, e.Message);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::SendSingleRecord");
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes every queue row whose ID is at or below the sent operation's RecordId; for
        /// RecordId 42, every row with ID 42 or less is removed, not only row 42. Failures are
        /// logged only above log level 5.
        /// </summary>
        private bool CompleteSentOperation(CDalvidexRplOperation Operation)
        {

            //mandamos borrar todos los registros <= al último id
            string strQuery = "DELETE FROM master_replica_queue WHERE ID <=" + CStringUtils.SafeToString(Operation.RecordId);
            if (!ExecuteSql(strQuery))
            {
                if (m_nLogLevel > 5)
                    LogOperation(string.Format("DB:<{0}> OID:<{1}> Error deleting operation from queue once sent.", m_strLicense, Operation.OperId), "DalvidexReplicationDatabase::CompleteSentOperation");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires the mapper and normalizes the SQL; for INSERT and UPDATE it also regenerates
        /// mappings and queues file fields. It then sends RPLC_RTS with the statement, its CRC,
        /// operation id, timestamp and serialized mappings. With m_bPreparsedSqls the parsed form
        /// goes out as Base64 instead of SQL text.
        /// </summary>
        private bool ProcessLine(CDalvidexRplOperation Operation)
        {
            CDalvidexRplCommand cmd;
            string strMessage;

            if (m_mapper == null)
            {
                strMessage   = string.Format("DB:<{0}> OPER:<{1}> Error procesando el envío de una operación al servidor. No hay datos para resolver los mepeos.", m_strLicense, Operation.OperId);
                LogOperation(strMessage, "CRepClientDatabase::ProcessLine");
                return false;
            }

            Operation.NormalizeSqlSentence();

            string strSql;

            if (Operation.SqlType == SqlType.SQLTYPE_INSERT || Operation.SqlType == SqlType.SQLTYPE_UPDATE)
            {
                if (!GenerateMappings(Operation))
                {
                    strMessage   = string.Format("DB:<{0}> OPER:<{1}> Error enviando una operación al servidor. Ha fallado generación de los mapeos.", m_strLicense, Operation.OperId);
                    LogOperation(strMessage, "CRepClientDatabase::ProcessLine");
                    return false;
                }

                // check if there are files to send
                if (CheckFileFields(Operation) == false)
                    return false;
            }

            if (m_bPreparsedSqls)
                strSql = Convert.ToBase64String(Operation.Parser.Serialize());
            else
                strSql = Operation.RegenerateSql();

            cmd = CreateCommand(ReplicationCommandCodes.RPLC_RTS);
            cmd.SetTextParam("sql", strSql);
            // The CRC32 is taken over exactly the string sent as "sql" and formatted as eight
            // uppercase hex digits; a value of 0x1A2B becomes "00001A2B".
            strMessage = string.Format("{0:X08}", GetCRC32(strSql));
            cmd.SetTextParam("crc", strMessage);
            cmd.SetTextParam("oid", Operation.OperId);
            cmd.SetTextParam("ts", Operation.Timestamp);

            byte[] data;

            // A null serialization aborts before anything is sent.
            if ((data = CDalvidexListBinParam.Serialize(Operation.Mappings)) == null)
            {
                return false;
            }

            cmd.SetBinParam("map", data);

            bool bResult = SendCommand(cmd);
            if (!bResult)
                return false;

            if (cmd.Result != ReplicationErrorCodes.RPLR_ACK)
            {
                // An RPLR_NO_SESSION reply also logs off, dropping the session before false is
                // returned.
                if (cmd.Result == ReplicationErrorCodes.RPLR_NO_SESSION)
                    Logoff();
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// For tables with file fields, queues each file-valued field of the statement as an
        /// outgoing file. Empty values and the literal NULL are skipped. Surrounding quotes are
        /// stripped and the value is joined to m_strDocPath with a backslash, so 'a.pdf' under
        /// C:\docs becomes C:\docs\a.pdf. Any queue failure or exception fails the send.
        /// </summary>
        private bool CheckFileFields(CDalvidexRplOperation Operation)
        {
            // step 1. determine if there are FILE type fields
            // involved in this operation
            try
            {
                if (m_bFileFields == false)
                    return true;

                // are there any file fields in this table?
                string strTable;
                if (m_lstFileFields.TableExists(strTable = Operation.TableName) == false)
                    return true;

                string strField, strNew;
                foreach (KeyValuePair<string, string> pair in Operation.Parser.Fields)
                {
                    strField   = pair.Key;
                    strNew     = pair.Value;
                    // field is a possible file field?
                    if (m_lstFileFields.FieldExists(strTable, strField) == false)
                        continue;

                    if (CStringUtils.IsEmptyString(strNew))
                        continue;

                    if (strNew.Equals("NULL", StringComparison.Ordinal))
                        continue;

                    // Only a value that both starts and ends with a single quote is unwrapped; a
                    // value without quotes is used unchanged.
                    if (strNew.StartsWith("'", StringComparison.Ordinal) && strNew.EndsWith("'", StringComparison.Ordinal))
                    {
                        strNew   = strNew.Substring(1, strNew.Length - 2);
                    }
                    // add this file to the pending files list
                    strNew = m_strDocPath + "\\" + strNew;
                    if (InsertFilenameInQueue(strNew) == false)
                    {
                        if (m_nLogLevel > 0)
                        {
                            var strMessage   = string.Format("DB:<{0}> Error comprobando los campos de fichero. Ha fallado la inserción de un fichero en la cola.", m_strLicense);
                            LogOperation(strMessage, "CDalvidexRepClientDatabase::CheckFileFields");
                        }
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    var strMessage   = string.Format("DB:<{0}> Error comprobando los campos de fichero. {1}.", m_strLicense, e.Message);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::CheckFileFields");
                }
                return false;
            }
        }

        /// <summary>
        /// If a row with the same name already waits in FS_READY_TO_GO, the file is not added again
        /// and the result is true. Otherwise a row with that status, ten retries and the default
        /// block size is inserted.
        /// </summary>
        private bool InsertFilenameInQueue(string FileName)
        {
            string       strQuery, strMessage;
            DbDataReader rs = null;

            // Backslashes become forward slashes and single quotes are doubled for the SQL
            // literal, so C:\docs\o'k.pdf is written as 'C:/docs/o''k.pdf' and stored as
            // C:/docs/o'k.pdf.
            string strNormal = FileName.Replace("\\", "/");
            string strEscaped = strNormal.Replace("'", "''");

            strQuery   = string.Format("SELECT * FROM master_replica_files WHERE FILENAME='{0}' AND STATUS={1}",
                          strEscaped, Convert.ToInt32(FileStatus.FS_READY_TO_GO));
            try
            {
                rs = CreateDataHolder(strQuery, 1);
                if (rs == null)
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> Ha fallado la inserción de un fichero en la cola.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::InsertFilenameInQueue");
                    }
                    return false;
                }

                if (rs.HasRows)
                    return true;

                strQuery   = string.Format("INSERT INTO master_replica_files (FILENAME,STATUS,MAXRETRY,BLOCKSIZE) VALUES ('{0}',{1},{2},{3})",
                             strEscaped, Convert.ToInt32(FileStatus.FS_READY_TO_GO), 10, CDalvidexFileRplItem.DEFAULT_BLOCKSIZE);

                if (ExecuteSql(strQuery) == false)
                {
                    if (m_nLogLevel > 0)
                    {
                        strMessage   = string.Format("DB:<{0}> Ha fallado la inserción de un fichero en la cola.", m_strLicense);
                        LogOperation(strMessage, "CDalvidexRepClientDatabase::InsertFilenameInQueue");
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> LIC:<{1}> Ha fallado la inserción de un fichero en la cola. {2}", m_strLicense, m_strLicense, e.Message);
                    LogOperation(strMessage, "CDalvidexRepClientDatabase::InsertFilenameInQueue");
                }
                return false;
            }
        }
        #region Aux. Methods

        /// <summary>
        /// Builds the next operation to send in stages. It gets the queue id from
        /// BuildNextOperationQuery and reads that queue row. It then checks the operation id,
        /// checks the hold state through IsFreeOperation, parses the statement, optionally
        /// consolidates it, and generates mappings. Problems with the queue contents come back as
        /// an operation with error data. Null means a read failed, the row was gone by the second
        /// query, consolidation returned -1, or an exception occurred.
        /// </summary>
        private CDalvidexRplOperation GetNextOperation(int LastId)
        {
            string strQuery, strMessage;
            DbDataReader rs = null;

            try
            {
                strQuery = BuildNextOperationQuery(LastId);

                CDalvidexRplOperation Operation;

                try
                {
                    rs = CreateDataHolder(strQuery, 1);
                    if (rs == null)
                    {
                        if (m_nLogLevel > 0)
                            LogOperation(string.Format("DB:<{0}> Error getting next operation to send.", m_strLicense), "CRepClientDatabase::GetNextOperation");
                        return null;
                    }

                    Operation = new CDalvidexRplOperation(m_strRowIdField);

                    // An empty result and an ID of 0 both mean there is nothing to send.
                    if (rs.HasRows == false)
                    {
                        Operation.SetErrorData(ReplicationErrorCodes.RPLR_NO_RECORDS, null);
                        return Operation;
                    }

                    if (RsReadInt(rs, "ID") == 0)
                    {
                        Operation.SetErrorData(ReplicationErrorCodes.RPLR_NO_RECORDS, null);
                        return Operation;
                    }

                    // LastId is also copied to RecordId, which CompleteSentOperation uses as the
                    // upper bound of its delete.
                    Operation.LastId = RsReadInt(rs, "ID");
                }
                finally
                {
                    // Each reader is disposed in its own finally block, so the second query never
                    // runs while the first reader is open.
                    if (rs != null)
                        rs.Dispose();
                    rs = null;
                }

                Operation.RecordId = Operation.LastId;

                strQuery = "SELECT * FROM master_replica_queue WHERE ID=" + CStringUtils.SafeToString(Operation.LastId);
                string strRowId;
                bool bPreparsed = false;

                try
                {
                    rs = CreateDataHolder(strQuery, 1);
                    if (rs == null)
                    {
                        if (m_nLogLevel > 0)
                        {
                            strMessage   = string.Format("DB:<{0}> LASTID:<{1}> Error obteniendo la siguiente operación para formar un lote de datos.", m_strLicense, Operation.LastId);
                            LogOperation(strMessage, "CRepClientDatabase::GetNextOperation");
                        }
                        return null;
                    }

                    if (rs.HasRows == false)
                    {
                        if (m_nLogLevel > 0)
                        {
                            strMessage   = string.Format("DB:<{0}> ID:<{1}> Error obteniendo la siguiente operación del lote a enviar. No hay registro en cola con el ID especificado.", m_strLicense, Operation.LastId);
                            LogOperation(strMessage, "CRepClientDatabase::GetNextOperation");
                        }
                        return null;
                    }

                    strRowId = RsReadString(rs, m_strRowIdField);
                    strQuery = RsReadString(rs, m_strSqlFieldName);
                    // PP is read only when m_bQueueHasPp is set; a nonzero value means the SQL
                    // column holds a Base64 serialized parser rather than SQL text.
                    if (m_bQueueHasPp)
                    {
                        if (RsReadInt(rs, "PP") != 0)
                            bPreparsed = true;
                    }

                    Operation.OperId = RsReadString(rs, "OPERID");
                    Operation.Timestamp = RsReadString(rs, "TIMESTAMP");
                }
                finally
                {
                    if (rs != null)
                        rs.Dispose();
                    rs = null;
                }
                // check basic conditions
                if (CStringUtils.IsEmptyString(Operation.OperId))
                {
                    // if OPER_ID is empty we cannot process this operation
                    string strTemp = "OPERID cannot be empty.";
                    ReportError(strTemp, "N/A");
                    strTemp = m_rsc.GetString("OperIdErrorMsg01");
                    Operation.SetErrorData(ReplicationErrorCodes.RPLR_TYPE_MISMATCH, strTemp);
                    return Operation;

                }

                int status = 0;
                // Any positive status from IsFreeOperation for this row id holds the operation
                // with RPLR_INPUT_HOLD, which SendSingleRecord treats as success without sending.
                if ((status = IsFreeOperation(strRowId)) > 0)
                {
                    Operation.SetErrorData(ReplicationErrorCodes.RPLR_INPUT_HOLD, null);
                    return Operation;
                }



                // start processing this operation
                if (bPreparsed)
                    Operation.Parser.Deserialize(Convert.FromBase64String(strQuery));
                else
                    Operation.ParseSqlString(strQuery);
                // Both load paths fill the same parser, so this SqlType check covers deserialized
                // and freshly parsed statements alike.
                if (Operation.SqlType == SqlType.SQLTYPE_ERROR)
                {
                    // sintax error in operation queue
                    strRowId = "Syntax Error in operation queue.";
                    ReportError(strRowId, strQuery);
                    strRowId = m_rsc.GetString("QueErrorMsg01");
                    Operation.SetErrorData(ReplicationErrorCodes.RPLR_SYNTAX_ERROR, strRowId);
                    return Operation;
                }


                // Result codes of ConsolidateOperation: 0 continues, 1 defers with
                // RPLR_RETRY_OPER, 2 means the statement changed and is reparsed from its own
                // regenerated SQL, and -1 returns null; any other value continues like 0.
                if (m_bCanConsolidate == true)
                {
                    switch (ConsolidateOperation(Operation))
                    {
                        case 0:      // continuar proceso
                            break;
                        case 1:      // reintentarlo después 
                            Operation.SetErrorData(ReplicationErrorCodes.RPLR_RETRY_OPER, null);
                            return Operation;
                        case 2:      // cambió la SQL de la operación, analizar de nuevo
                            Operation.ParseSqlString(Operation.RegenerateSql());
                            break;
                        case -1:     // hubo un error
                            return null;
                    }
                }

                // get all the field mappings needed
                // for this operation
                Operation.NormalizeSqlSentence();

                // A mapping failure also sets the database's own error data, so the RPLR_MAP_ERROR
                // is still visible after SendSingleRecord returns false.
                if (!GenerateMappings(Operation))
                {
                    strRowId = "Error generating field mappings for queue operation.";
                    ReportError(strRowId, Operation.RegenerateSql());
                    strRowId = m_rsc.GetString("MapErrorMsg03");
                    Operation.SetErrorData(ReplicationErrorCodes.RPLR_MAP_ERROR, strRowId);
                    SetErrorData(Operation.CmdResult, strRowId);
                    return Operation;
                }


                return Operation;
            }
            catch (Exception e)
            {
                if (m_nLogLevel > 0)
                {
                    strMessage   = string.Format("DB:<{0}> Error obteniendo la siguiente operación a enviar. {1}", m_strLicense, e.Message);
                    LogOperation(strMessage, "CRepClientDatabase::GetNextOperation");
                }
                return null;
            }
        }
        #endregion



        #endregion



    }
}
