using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Windows.Storage;

using WeldaNex = Dalvidex.DbTools.Win8.WeldaNex;
using Dalvidex.DbTools.Win8;

using ParserLib;
using Dalvidex.Tasks.Core;
using Dalvidex.DalvidexUtils;


namespace Dalvidex.Replicator.Win8Client
{
	public partial class CDalvidexReplicationDatabase : CDalvidexRplTaskBase, IRuntimeObject, Dalvidex.Interfaces.IDbConnectionArbiter
	{
		#region FILES RELATED METHODS

		/// <summary>
		/// Marca un fichero como pendiente.
		/// </summary>
		/// <param name="FileId">Identificador del fichero a marca como pendiente.</param>
		/// <returns>Devuelve true si no ha habido problemas.</returns>
		private bool SetFileCompletePending(int FileId)
		{
			CDalvidexRplCommand cmd;
			WeldaNex.DbDataReader dr = null;
			string sql, host, msg, fixedName;
			bool res = true;
			int status, maxRetry;			/* status: status in local queue */
			int msgId;
			int compress = 0;

			try
			{
				cmd = CreateCommand();
				
				/* check if file is available */
				sql = String.Format("SELECT * FROM master_replica_files WHERE ID={0}", FileId);
				if ((dr = CreateDataHolder(sql, 1)) == null)
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error marcando el fichero como pendiente. Ha fallado la verificación de la cola.", 
							m_strLicense, FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::SetFileCompletePending");
					}
					return false;
				}

				msgId = RsReadInt(dr, "MIDF");
				status = RsReadInt(dr, "STATUS");
				maxRetry = RsReadInt(dr, "MAXRETRY");
				if (m_bFileCompress) 
					compress = RsReadInt(dr, "COMPRESS");
				int serverId = RsReadInt(dr, "IDSERVER");

				fixedName = RsReadString(dr, "TMPFILE");

				// Only FS_INCOMING rows may become FS_COMPLETE_PENDING. Any other status returns
				// false without contacting the server.
				FileStatus statusNow = (FileStatus)status;
				FileStatus statusNew;

				if (statusNow != FileStatus.FS_INCOMING) 
					return false;	/* Solo se puede marcar como pendiente los ficheros entrantes */

				statusNew = FileStatus.FS_COMPLETE_PENDING;

				if (CStringUtils.IsEmptyString(fixedName)) 
				{
					msg = String.Format("Temp filename for '{0}' is null or empty.", FileId);
					ReportError(msg, "N/A");

					String fileErrorMsg = m_rsc.GetString("RstFileErrorMsg");
					msg = String.Format(fileErrorMsg, FileId);
					SetErrorData(ReplicationErrorCodes.RPLR_TYPE_MISMATCH, msg);
					return false;
				}

				// FHOLD is sent only when the server supports it. It carries the server-side id
				// (IDSERVER), not the local ID.
				if (m_bSupportFHold) 
				{
					cmd.Code = ReplicationCommandCodes.RPLC_FHOLD;
					host = GetActiveHost();
					if (CStringUtils.IsEmptyString(host))
					{
						if (m_nLogLevel > 0)
						{
							msg = String.Format("DB:<{0}> FID:<{1}> Error marcando el fichero como pendiente. EL host activo no es válido.", 
								m_strLicense, FileId);
							LogOperation(msg, "DalvidexReplicationDatabase::SetFileCompletePending");
						}
						return false;
					}

					cmd.SetTextParam("id", Convert.ToString(serverId));
					cmd.SetTextParam("ts", GetTimestampString());
					res = SendCommand(cmd);

					if (m_bStopRequested || m_bPauseRequested) 
						return false;

				}

				if (res)
				{
					if (cmd.Result == ReplicationErrorCodes.RPLR_ACK) 
					{
						// Moving to pending resets MAXRETRY to 10 for this row.
						sql = String.Format("UPDATE master_replica_files SET STATUS={0},MAXRETRY=10 WHERE ID={1}", 
							Convert.ToInt32(statusNew), FileId);
						if (!ExecuteSql(sql))
						{
							if (m_nLogLevel > 0)
							{
								msg = String.Format("DB:<{0}> FID:<{1}> Error marcando el fichero como pendiente. Ha fallado la actualización de la cola.", 
									m_strLicense, FileId);
								LogOperation(msg, "DalvidexReplicationDatabase::SetFileCompletePending");
							}
							return false;
						}
                        return true;
					} 
					else if (cmd.Result == ReplicationErrorCodes.RPLR_FILE_NOTQ)
					{
						// si el servidor no tiene este fichero, borrar el fichero y eliminar el registro
						DeleteFile(fixedName);

						// When the server no longer queues the file, the local copy and the queue
						// row are both removed. The method still returns false in that case.
						sql = String.Format("DELETE FROM master_replica_files WHERE ID={0}", FileId);
						if (!ExecuteSql(sql))
						{
							if (m_nLogLevel > 0)
							{
								msg = String.Format("DB:<{0}> FID:<{1}> No se puede marcar el fichero como pendiente. Ha fallado la eliminación del fichero de la cola.", 
									m_strLicense, FileId);
								LogOperation(msg, "DalvidexReplicationDatabase::SetFileCompletePending");
							}
							return false;
						}
					}
				}

				// Reached after an RPLR_FILE_NOTQ cleanup or any other server result, so true
				// means only that the row was marked pending.
				return false;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FID:<{1}> Error marcando el fichero como pendiente. {2}", m_strLicense, FileId, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::SetFileCompletePending");
				}
				return false;
			}
		}


		/// <summary>
		/// Obtiene la firma de un fichero.
		/// </summary>
		/// <param name="Filename">Ruta del fichero a firmar.</param>
		/// <returns>Devuleve un String con la firma o null si hay error.</returns>
		private async Task<String> CreateFileSignature(String Filename)
		{
			string sig;
			byte[] hashVal;

            CDalvidexCrypto cypher = CDalvidexCrypto.Create(m_strLicense);
            hashVal = await cypher.CreateFileHashAsync(Filename);

			if (hashVal == null) 
				return null;

			// Signature format is the bare file name, a comma, then the Base64 hash, e.g.
			// "a.txt,<base64>". A null hash gives null.
			sig = Path.GetFileName(Filename) + "," + Convert.ToBase64String(hashVal);

			return sig;
		}


		/// <summary>
		/// Determina si el fichero está disponible en local.
		/// </summary>
		/// <param name="Filename">El nombre del fichero.</param>
		/// <returns>Devuelve true si el fichero existe o false en caso de error.</returns>
		private async Task<Boolean> FileExists(String Filename)
		{
			try
			{
				// Rooted paths are reported as present without checking. Relative names are looked
				// up in the documents folder, and any exception from the lookup counts as missing.
				if (Path.IsPathRooted(Filename))
					return true;

            StorageFile retVal = await m_core.GetDocumentsFolder().GetFileAsync(Filename);
				return true;
        }
            catch
			{
				return false;
			}
		}


		/// <summary>
		/// Recibe los ficheros que ha notificado el servidor.
		/// </summary>
		/// <param name="Status">El estado de los ficheros a recibir.</param>
		/// <returns>Devuelve true si no ha habido problemas.</returns>
		private async Task<Boolean> ReceiveFiles(FileStatus Status)
		{
			String sql, msg;
			WeldaNex.DbDataReader dr = null;
			int msgId, fileId, size;
			String delayText, unitsText, filename;

			sql = String.Format("SELECT ID,MIDF,FILENAME,DELAY_TYPE,DELAY,SIZE,STATUS FROM master_replica_files WHERE STATUS={0}", (int)Status);
			if ((dr = CreateDataHolder(sql, 1)) == null)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FST:<{1}> Error recibiendo los ficheros pendientes. Ha fallado la verificación de la cola.", m_strLicense, Status.ToString());
					LogOperation(msg, "DalvidexReplicationDatabase::ReceiveFiles");
				}
				return false;
			}

			// Rows are received one at a time. The first failure, or a stop, pause or state
			// change, ends the loop with false.
			while (dr.Read())
			{
				if (m_state != DalvidexTaskState.Running || m_bStopRequested || m_bPauseRequested) 
					return false;			// terminate this operation

				msgId = RsReadInt(dr, "MIDF");
				fileId = RsReadInt(dr, "ID");
				filename = RsReadString(dr, "FILENAME");
				size = RsReadInt(dr, "SIZE");
				delayText = RsReadString(dr, "DELAY_TYPE");
				unitsText = RsReadString(dr, "DELAY");
				// The Status parameter is overwritten with each row's own status. It is used here
				// only for the log line.
				Status = (FileStatus)RsReadInt(dr, "STATUS");

				msg = String.Format("Receiving file ID:{0} NAME:{1} STATUS:{2}", fileId, filename, Status.ToString());
				System.Diagnostics.Debug.WriteLine(msg);

				// do not repeat this error in case of mutiple transfer attempts
				if (m_nLastError == ReplicationErrorCodes.RPLR_DISK_ACCESS)
					return false;

				if (!(await ReceiveFile(fileId)))
					return false;
			}

			return true;
		}


		/// <summary>
		/// Recibe un fichero.
		/// </summary>
		/// <param name="FileId">Identificador del fichero a recibir.</param>
		/// <returns>Devuleve true si el fichero se ha recibido completamente.</returns>
		private async Task<Boolean> ReceiveFile(int FileId)
		{
			CDalvidexRplCommand cmd;
			int res;
			String msg;

			// The order is reset, blocks, then FEND. The queue row becomes FS_COMPLETE only after
			// the server answers FEND with result 0.
			if (m_nLogLevel > 2)
			{
				msg = String.Format("Starting receive of file ID:{0}.", FileId);
                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), msg);
			}

			// reset the file transfer before any try on the server
			if (!this.ResetFileSend(FileId)) 
				return false;

			// Every path through the body returns, so the loop body runs at most once. Any result
			// from ReceiveFileBlock other than FS_OK ends with false.
			while ((res = await ReceiveFileBlock(FileId)) == (int)FileStatus.FS_OK)
			{
                if (m_bStopRequested || m_bPauseRequested)
                    return false;

                if (m_nLogLevel > 2)
                {
                    msg = String.Format("Finalizando.... file ID:{0}.", FileId);
                    Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), msg);
                }

                // prepara el comando FEND
                cmd = CreateCommand(ReplicationCommandCodes.RPLC_FEND);
				if (cmd == null) 
					return false;

				if (!ConfigureCommand(cmd))
					return false;

				// ActivateFile runs before FEND is sent. If FEND is not delivered or is refused,
				// the file is already activated but its queue status is not changed to complete.
				cmd.SetTextParam("id", Convert.ToString(FileId));
				cmd.SetTextParam("ts", GetTimestampString());

				// activar el nuevo fichero
				if (!ActivateFile(FileId))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error recibiendo el envío del fichero. Ha fallado la activación del fichero.", 
							m_strLicense, FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::ReceiveFile");
					}
                    return false;
				}

                // envía el comando FEND
                if (!SendCommand(cmd))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error recibiendo el envío del fichero. Ha fallado el envío del comando al servidor.", 
							m_strLicense, FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::ReceiveFile");
					}
                    return false;
				}

                // comprueba el resultado del comando
                if ((int)cmd.Result != 0)
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error recibiendo el envío del fichero, {2}:{3}.", new object[] {
							m_strLicense, FileId, Convert.ToInt32(cmd.Result), cmd.ResultDescription });
						LogOperation(msg, "DalvidexReplicationDatabase::ReceiveFile");
					}
                    return false;
				}

                // registra el fichero como completado
				if (!SetFileComplete(FileId, (int)FileStatus.FS_COMPLETE))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error recibiendo el envío del fichero. Actualización de la cola.", 
							m_strLicense, FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::ReceiveFile");
					}
                    return false;
				}
				return true;
			}
            if (m_nLogLevel > 2)
            {
                msg = String.Format("Estado incorrecto en Receive.... file ID:{0} RESULT:{1}.", FileId,res);
                Dalvidex.DalvidexUtils.LoggerManager.DebugLog(GetType(), msg);
            }
            return false;
		}


		/// <summary>
		/// Cancela la recepción de un fichero especificado.
		/// </summary>
		/// <param name="FileId">Identificador del fichero cuya recepción se quiere cancelar.</param>
		/// <returns>Devuelve true si la petición se ha enviado al servidor.</returns>
		private Boolean CancelFileSend(int FileId)
		{
			CDalvidexRplCommand cmd;
			String host;
			String msg;

			try
			{
				// prepara el comando FCAN
				cmd = CreateCommand(ReplicationCommandCodes.RPLC_FCAN);

				host = GetActiveHost();
				if (CStringUtils.IsEmptyString(host))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FID:<{1}> Error cancelando la recepción del fichero. No hay host activo.", m_strLicense, FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::CancelFileSend");
					}
					return false;
				}

				cmd.SetTextParam("id", Convert.ToString(FileId));
				cmd.SetTextParam("ts", GetTimestampString());

				if (SendCommand(cmd))
				{
					if (cmd.Result == ReplicationErrorCodes.RPLR_ACK) 
					{
						// Rows are deleted by IDSERVER, so FileId here is the server-side id. Any
						// result other than RPLR_ACK leaves the queue untouched and returns false.
						String sql = String.Format("DELETE FROM master_replica_files WHERE IDSERVER={0}", FileId);

						if (!ExecuteSql(sql))
						{
							msg = String.Format("Error cancelando el envío del archivo IDSERVER={0}. Error borrando el archivo de la cola.", FileId);
							LogOperation(msg, "DalvidexReplicationDatabase::CancelFileSend");
							return false;
						}

						return true;
					}
				}

				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FID:<{1}> Error cancelando la recepción del fichero. Ha fallado el envío del comando al servidor.", m_strLicense, FileId);
					LogOperation(msg, "DalvidexReplicationDatabase::CancelFileSend");
				}
				return false;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FID:<{1}> Error cancelando la recepción del fichero. {2}.", m_strLicense, FileId, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::CancelFileSend");
				}
				return false;
			}
		}


		/// <summary>
		/// Comprueba si el nombre del fichero está formado por un nombre completo y fija el path
		/// por defecto del nombre si es distinto.
		/// </summary>
		/// <param name="Filename">Filename to fix.</param>
		/// <returns>Devuelve el nombre al que se le ha arreglado el path.</returns>
		private String FixFilename(String Filename)
		{
			String newName;

			// Every name is placed under m_strDocPath. "C:\x\a.txt" becomes m_strDocPath\a.txt,
			// losing its directory, while "sub\a.txt" becomes m_strDocPath\sub\a.txt.
			if (Path.IsPathRooted(Filename))
				newName = Path.Combine(m_strDocPath, Path.GetFileName(Filename));
			else
				newName = Path.Combine(m_strDocPath, Filename);

			return newName;
		}


		/// <summary>
		/// Confirma los ficheros pendientes de confirmación en OrigFwd.
		/// Esta petición se repite n veces hasta que el receptor ha confirmado los ficheros.
		/// </summary>
		private async Task<Boolean> ConfirmPendingFiles()
		{
			WeldaNex.DbDataReader reader;
			CDalvidexRplCommand cmd;
			String sql, host, opc;
			String fileList, msg = null;
			String siteId;
			List<int> lstIds = new List<int>();

			sql = "SELECT IDFILE,FILENAME FROM confirm_pending";
			if ((reader = CreateDataHolder(sql, 1)) == null)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error confirmando recepción de ficheros. No se pueden recuperar los ficheros pendientes.", m_strLicense);
					LogOperation(msg, "DalvidexReplicationDatabase::ConfirmPendingFiles");
				}
				return false;
			}

			fileList = "";
			while (reader.Read())
			{
				sql = RsReadString(reader, "FILENAME");
				// Names are joined with a CRLF after each one, e.g. "a.txt\r\nb.txt\r\n". The ids
				// are kept in the same order for RemovePendingConfirm.
				fileList += sql + "\r\n";
				lstIds.Add(CNumberUtils.SafeToInt(((IDataRecord)reader)["IDFILE"]));
			}
			reader.Close();

			// With no pending rows, the server is not contacted and the method succeeds.
			if (CStringUtils.IsEmptyString(fileList))
				return true;

			cmd = CreateCommand(ReplicationCommandCodes.RPLC_FCONF);
			if (cmd == null)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error confirmando recepción de ficheros. No se puede crear el comando de confirmación.", m_strLicense);
					LogOperation(msg, "DalvidexReplicationDatabase::ConfirmPendingFiles");
				}

				return false;
			}

			host = GetActiveHost();
			if (CStringUtils.IsEmptyString(host))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error confirmando recepción de ficheros. No hay host activo.", m_strLicense);
					LogOperation(msg, "DalvidexReplicationDatabase::ConfirmPendingFiles");
				}
				return false;
			}

			cmd.SetTextParam("ids", fileList);

			siteId = GetSettingValue("syncSiteId");
			cmd.SetTextParam(CDalvidexRplCommand.COMMAND_ARG_SITEID, siteId);

			opc = "confirm";
			cmd.SetTextParam(CDalvidexRplCommand.COMMAND_ARG_REQUESTOPTION, opc);

			// The same FCONF command is resent after each delay until RPLR_ACK. A stop, pause or
			// state change ends the retries with false, and the pending rows stay.
			while (m_state == DalvidexTaskState.Running && !m_bStopRequested && !m_bPauseRequested)
			{
				if (SendCommand(cmd)) 
				{
					if (cmd.Result == ReplicationErrorCodes.RPLR_ACK) 
					{
						if (!RemovePendingConfirm(lstIds, msg))
							return false;

						return true;
					}
				}

				await m_delayTask.ExecuteAsync(null);
            }

			return false;
		}


		/// <summary>
		/// Actualiza el estado del fichero.
		/// </summary>
		/// <param name="ServerId">Identificador del servidor del fichero a actualizar.</param>
		/// <param name="Status">Nuevo estado del fichero.</param>
		/// <returns>Devuleve true si no ha habido problemas.</returns>
		private Boolean SetFileStatus(int ServerId, FileStatus Status)
		{
			int iStatus = Convert.ToInt32(Status);
			// Matches on IDSERVER, so every row with that server id is updated. DELAY is reset to
			// 10 along with the new status.
			String sql = String.Format("UPDATE master_replica_files SET STATUS={0},DELAY=10 WHERE IDSERVER={1}", iStatus, ServerId);

			if (!ExecuteSql(sql))
			{
				if (m_nLogLevel > 0)
				{
					String msg = String.Format("DB:<{0}> FSID:<{1}> Error cambiando el estado del fichero.", m_strLicense, ServerId);
					LogOperation(msg, "DalvidexReplicationDatabase::SetFileStatus");
				}
				return false;
			}
			return true;
		}


		/// <summary>
		/// Obtiene las peticiones de confirmación de registros.
		/// </summary>
		/// <param name="Command">Comando a añadir las peteciones recuperadas.</param>
		private async Task<Boolean> AddConfirmationRequests(CDalvidexRplCommand Command)
		{
			WeldaNex.DbDataReader reader;
			int msgId;
			int count = 0;
			String sql, date;
			String msg;

			sql = String.Format("SELECT REQUESTDATE,ID FROM confirm_requests"); 
			if ((reader = CreateDataHolder(sql, 1)) == null)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error al añadir las confirmaciones. No se pueden recuperar los datos de la cola.", m_strLicense);
					LogOperation(msg, "DalvidexReplicationDatabase::AddConfirmationRequests");
				}
				return false;
			}

			while (reader.Read())
			{
				// Columns are read by position, REQUESTDATE at 0 and ID at 1. The SELECT column
				// order must stay as written. A non-string date is passed on as null.
				date = ((IDataRecord)reader)[0] as String;
				msgId = CNumberUtils.SafeToInt(((IDataRecord)reader)[1]);
				Command.AddConfirmationRecord(date, msgId);
				++count;
			}

            // Requests are only copied into the command. The confirm_requests rows are not removed
            // here.
            return true;
		}


		/// <summary>
		/// Sends the files in the queue to the servers.
		/// </summary>
		protected async Task<Boolean> SendFiles()
		{
			return await SendFilesByStatus(FileStatus.FS_AVAILABLE);
		}


		/// <summary>
		/// Sends the files in the queue to the servers.
		/// </summary>
		/// <param name="Status">File status to send</param>
		/// <returns>Devuleve true si no ha habido problemas.</returns>
		private async Task<Boolean> SendFilesByStatus(FileStatus Status)
		{
			WeldaNex.DbDataReader dr;
			int[] file_ids;
			String sql, host;
			int count, i;

			sql = String.Format("select count(ID) AS COUNT from master_replica_files where DIRECTION='M' and STATUS={0}", 
				Convert.ToInt32(Status));
			if ((dr = CreateDataHolder(sql, 1)) == null)
				return false;

			// The count is read first to size the id array. Only the ID column of the second query
			// is used.
			dr.Read();
			count = CNumberUtils.SafeToInt(((IDataRecord)dr)[0]);
			dr.Close();

			if (count == 0) 
				return true;

			host = GetActiveHost();
			if (CStringUtils.IsEmptyString(host))
				return false;

			file_ids = new int[count];
			sql = String.Format("select ID,IDSERVER from master_replica_files where DIRECTION='M' and STATUS={0}", Convert.ToInt32(Status));

			if ((dr = CreateDataHolder(sql, 1)) == null)
				return false;
    			// At most count ids are read, so rows that appear between the two queries wait for
    			// the next call.
    			for (i = 0; i < count && dr.Read(); ++i)
					file_ids[i] = CNumberUtils.SafeToInt(((IDataRecord)dr)[0]);
			dr.Close();

			// Files are sent in query order. The first failure ends the batch with false.
			for (i = 0; i < count && m_state == DalvidexTaskState.Running && !m_bStopRequested && !m_bPauseRequested; ++i)
			{
				if (!(await SendFile(file_ids[i])))
				{
                    return false;
				}
            }

            // A stop or pause gives false even when every file already went out.
            if (m_bStopRequested || m_bPauseRequested) 
				return false;

			return true;
		}


		/// <summary>
		/// Envía un fichero al servidor remoto.
		/// </summary>
		/// <param name="FileId">Identificador del fichero a enviar.</param>
		/// <returns>Devuelve true si no ha habido problemas.</returns>
		private async Task<Boolean> SendFile(int FileId)
		{
			CDalvidexRplCommand cmd;
			int seqOfFile;					/* en que orden de bloques fue aceptado */
			int fileId, filesTotal;
			int res;
			String sql;

			// prepara el comando FSTART
			cmd = CreateCommand(ReplicationCommandCodes.RPLC_FSTART);
            cmd.SetTextParam("id", Convert.ToString(FileId));
			cmd.SetTextParam("ts", GetTimestampString());

			// anuncia el fichero
			res = await SendOutgoingFileRequest(cmd);
			// A 0 from SendOutgoingFileRequest means the announcement failed. The row is kept for
			// a later attempt.
			if (res == 0) 
				return false;

			// transfiere los bloques del fichero
			res = await TransferOutgoingFile(FileId);

			if (m_bStopRequested || m_bPauseRequested)
				return false;

			// A transfer result of 0 returns true and leaves the queue row in place.
			if (res != 0)
			{
				seqOfFile = 0;
				if (!this.GetFieldSettings(FileId, out fileId, out seqOfFile, out filesTotal))
				{
					LogOperation("Fallo al obtener el grupo de registros.", "CDalvidexReplicationClient::SendFiles");
					return false;
				}

				// The row is removed by the IDSERVER from GetFieldSettings, not by the local
				// FileId.
				sql = String.Format("DELETE FROM master_replica_files WHERE IDSERVER={0}", fileId);
				if (!ExecuteSql(sql)) 
					return false;
			}

			return true;
		}


		/// <summary>
		/// Envía un bloque de un fichero al servidor.
		/// </summary>
		/// <param name="Source">Stream de datos del fichero abierto.</param>
		/// <param name="FileItem">Objeto que contiene la información del fichero.</param>
		/// <param name="BlockSize">Tamaño del bloque a escribir.</param>
		/// <returns>Devuelve FS_OK si el envío es satisfactorio o un indicador de error en caso contrario.</returns>
		private FileStatus SendFileBlock(System.IO.Stream Source, CDalvidexFileRplItem FileItem, int BlockSize)
		{
			CDalvidexRplCommand cmd;
			byte[] buffer;
			String crcText, text;
			String host, msg;
			int nBytes;
			UInt32 crcValue;
			Boolean bRes;

			try
			{
				cmd = CreateCommand(ReplicationCommandCodes.RPLC_BTS);

				host = GetActiveHost();
				if (CStringUtils.IsEmptyString(host)) {
					if (m_nLogLevel > 0)
					{
						msg = string.Format("DB:<{0}> FIL:<{1}> Error enviando el bloque del fichero al servidor. No hay host activo.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::SendFileBlock");
					}
					return FileStatus.FS_FAILED;
				}

				buffer = new byte[BlockSize];
				// Any read shorter than BlockSize fails with FS_CANNOTREAD. The caller must
				// therefore pass the exact remaining length for the last block, not the nominal
				// block size.
				if ((nBytes = Source.Read(buffer, 0, BlockSize)) <= 0 || nBytes != BlockSize)
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error enviando el bloque del fichero al servidor. Error de lectura.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::SendFileBlock");
					}
					return FileStatus.FS_CANNOTREAD;
				}

				crcValue = GetCRC32(buffer);
				// The CRC is sent as eight uppercase hex digits with leading zeros, e.g. 0x1A2B
				// becomes "00001A2B".
				crcText = String.Format("{0:X8}", crcValue);

				// Block numbering comes from FileItem.Block. This method never advances it.
				cmd.SetTextParam("block", Convert.ToString(FileItem.Block));
				cmd.SetTextParam("blocks", Convert.ToString(FileItem.Blocks));
				cmd.SetTextParam("blocksize", Convert.ToString(BlockSize));
				cmd.SetTextParam("crc", crcText);
				cmd.SetTextParam("id", Convert.ToString(FileItem.IdServer));
				cmd.SetTextParam("ts", GetTimestampString());
				cmd.SetBinParam("data", buffer);

				bRes = SendCommand(cmd);

				if (bRes) 
				{
					switch (cmd.Result)
					{
					case ReplicationErrorCodes.RPLR_ACK:
						break;
					// The server's expected block number is stored in FileItem.ExpectedBlock so
					// the caller can reposition. The result is cast straight to FileStatus, so
					// both enums share these numeric values.
					case ReplicationErrorCodes.RPLR_INVALID_SEQ:
						text = cmd.GetTextParam("block");
						FileItem.ExpectedBlock = CNumberUtils.SafeToInt(text);
						return (FileStatus)cmd.Result;
					// A CRC mismatch is reported as a plain FS_FAILED, the same as a transport
					// failure.
					case ReplicationErrorCodes.RPLR_CRC_ERROR:
						return FileStatus.FS_FAILED;
					default:
						return (FileStatus)cmd.Result;
					}
				}
				else
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error enviando el bloque del fichero al servidor. {2}:{3}",
							new object[] { m_strLicense, FileItem.FileId, Convert.ToInt32(cmd.Result), cmd.ResultDescription });
						LogOperation(msg, "DalvidexReplicationDatabase::SendFileBlock");
					}
					return FileStatus.FS_FAILED;
				}

				return FileStatus.FS_OK;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error enviando el bloque del fichero al servidor. {2}.",
						m_strLicense, FileItem.FileId, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileBlock");
				}
				return FileStatus.FS_FAILED;
			}
		}


		/// <summary>
		/// Reinicia el envío un fichero al servidor.
		/// </summary>
		/// <param name="FileItem">Objeto que mantiene la información del fichero para su transferencia.</param>
		/// <returns>Devuleve true si no ha habido problemas.</returns>
		private bool ResetFileSend(CDalvidexFileRplItem FileItem)
		{
			CDalvidexRplCommand cmd;
			Boolean bRes;
			String host;
			String msg;

			try
			{
				// Builds and sends an FRST for the whole file with its block count and server id.
				// Success requires both a delivered command and a result code of 0.
				cmd = CreateCommand();
				if (cmd == null) {
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error reiniciando el envío del fichero. No se puede crear el comando de datos. Posiblemente falta memoria.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::ResetFileSend");
					}
					return false;
				}

				// prepara el comando RESET
				cmd.Code = ReplicationCommandCodes.RPLC_FCAN;

				host = GetActiveHost();
				if (CStringUtils.IsEmptyString(host))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error reiniciando el envío del fichero. No hay host activo.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::ResetFileSend");
					}
					return false;
				}

				// The FCAN code set above is replaced here, so only FRST is ever sent.
				cmd.Code = ReplicationCommandCodes.RPLC_FRST;
				cmd.SetTextParam("blocks", Convert.ToString(FileItem.Blocks));
				cmd.SetTextParam("id", Convert.ToString(FileItem.IdServer));
				cmd.SetTextParam("ts", GetTimestampString());

				// envía el comando RESET
				if ((bRes = SendCommand(cmd)))
				{
					if ((int)cmd.Result != 0)
					{
						if (m_nLogLevel > 0)
						{
							msg = String.Format("DB:<{0}> FIL:<{1}> Error reiniciando el envío del fichero.  {2}:{3}",
								new object[] { m_strLicense, FileItem.FileId, Convert.ToInt32(cmd.Result), cmd.ResultDescription });
							LogOperation(msg, "DalvidexReplicationDatabase::ResetFileSend");
						}
						return false;
					}

					return true;
				} 
				
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error reiniciando el envío del fichero. Error enviando el comando al servidor.",
						m_strLicense, FileItem.FileId);
					LogOperation(msg, "DalvidexReplicationDatabase::ResetFileSend");
				}
				return false;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error reiniciando el envío del fichero. {2}.",
						m_strLicense, FileItem.FileId, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::ResetFileSend");
				}
				return false;
			}
		}


		/// <summary>
		/// Inicia el envío de un fichero.
		/// </summary>
		/// <param name="FileItem">Objeto que contieen la información del fichero.</param>
		/// <returns>Devuelve un entero positivo con la secuencia a usar para la confirmación de registros.
		/// 0 si el fichero ya ha sido recibido por el servidor y negativo en caso de error</returns>
		private async Task<int> StartFileSend(CDalvidexFileRplItem FileItem)
		{
			// Returns -1 on any failure, 0 when a known signature made the transfer unnecessary,
			// the "blocks" value from an RPLR_ACK reply, or Int32.MaxValue when the server answers
			// RPLR_FILE_ALREADY_RX. An RPLR_ACK reply without "blocks" also gives -1.
			CDalvidexRplCommand cmd;
			CDalvidexRplParam param;
			WeldaNex.DbDataReader reader;
			String sql, signHex, value;
			Boolean res;
			String host;
			String msg;
            CDalvidexCrypto cypher;
            byte[] hashValue;

            try
			{
				cmd = CreateCommand(ReplicationCommandCodes.RPLC_FOPENW);
				if (cmd == null) 
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error al iniciar el envío del fichero. No se puede crear el comando de envío. Posiblemente falta memoria.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
					return -1;
				}

				host = GetActiveHost();
				if (CStringUtils.IsEmptyString(host))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error al iniciar el envío del fichero. No hay host activo.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
					return -1;
				}

				sql = String.Format("SELECT * FROM master_replica_files WHERE ID={0}", FileItem.FileId);
				if ((reader = CreateDataHolder(sql, 1)) == null)
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error al iniciar el envío del fichero. Fallo al acceder a la cola.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
					return -1;
				}

				reader.Read();
				FileItem.Dir = RsReadString(reader, "DIRECTION");
				FileItem.Filename = RsReadString(reader, "FILENAME");
				FileItem.FilenameTmp = RsReadString(reader, "TMPFILE");
				FileItem.Status = RsReadInt(reader, "STATUS");

				FileItem.ReceiverId = RsReadString(reader, "DEST_SITEID");
				FileItem.ReceiverName = RsReadString(reader, "DEST_NAME");


				// SOPORTAR UN HINT DE DONDE OBTENER LA FIRMA
				#region READ SIGNATURE FROM HINTS

				sql = String.Format("SELECT HINTS FROM master_replica_files WHERE ID={0}", FileItem.FileId);
				if ((reader = CreateDataHolder(sql, 1)) == null)
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}>. Error al iniciar el envío del fichero. Fallo al recuperar la firma del fichero.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
					return -1;
				}

				reader.Read();
				sql = RsReadString(reader, "HINTS");
				reader.Close();

				// An empty HINTS column is only logged. The send continues without a "sign"
				// parameter.
				if (CStringUtils.IsEmptyString(sql))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}>. Error al iniciar el envío del fichero. Falta(?) la firma del fichero.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
				}
				else
				{
					const String sigKey = "SGN=";
					const Char sep = '\t';
					Int32 hIdx, keyIdx;
					String key;
					value = null;

					// HINTS holds tab-separated entries. Only the text after "SGN=" and up to the
					// next tab, or the end, is read. For "X=1\tSGN=a.txt,abc b.txt,def\tY=2" the
					// value is "a.txt,abc b.txt,def".
					if (0 <= (keyIdx = sql.IndexOf(sigKey)))
					{
						if (0 <= (hIdx = sql.IndexOf(sep, keyIdx + sigKey.Length)))
							value = sql.Substring(keyIdx + sigKey.Length, hIdx - keyIdx - sigKey.Length);
						else
							value = sql.Substring(keyIdx + sigKey.Length);

						// Each pass takes the text before the first comma as a file name. When it
						// matches the file being sent, ignoring case, the rest of the value goes
						// into "sign". Otherwise everything up to the next space is skipped. In
						// the example, "b.txt" matches on the second pass and "sign" becomes
						// "def". With no match, no "sign" parameter is added.
						while ((keyIdx = value.IndexOf(',')) >= 0)
						{
							key = value.Substring(0, keyIdx);
							value = value.Substring(keyIdx + 1);

							sql = Path.GetFileName(FileItem.Filename);
							if (sql.Equals(key, StringComparison.OrdinalIgnoreCase))
							{
								cmd.SetTextParam("sign", value);
								break;
							}

							if ((hIdx = value.IndexOf(' ')) >= 0)
								value = value.Substring(hIdx + 1);
						}
					}
				}

				#endregion


				// si la firma coincide con una ya conocida no es necesario enviar el fichero
					// verificar firma
					cypher = CDalvidexCrypto.Create(m_strLicense);
                    hashValue = await cypher.CreateFileHashAsync(FileItem.Filename);
                    // The local hash is computed from FileItem.Filename as stored in the queue
                    // row. When it is empty, the signature shortcut is skipped and the file is
                    // announced normally.
                    signHex = cypher!=null ? CStringUtils.SerializeBinary(hashValue) : null;

					if (!CStringUtils.IsEmptyString(signHex)) 
					{
						// The signature shortcut is used only when the row has no DEST_SITEID.
						// With a specific receiver, the file always goes through FOPENW.
						if (!CStringUtils.IsEmptyString(FileItem.ReceiverId)) 
						{
							msg = String.Format("DB:<{0}> Solicitar firma del fichero. No se admite un destino específico.", m_strLicense);
							LogOperation(msg, "CDalvidexReplicationClient::GetFileSignature");
						}
						else 
						{
							// si existe la firma en el receptor no es necesario enviar ;)
							res = SetFileSignature(FileItem.FileId, signHex);
							if (res) 
							{
								if (res) 
								{
									// remove the entry
									sql = String.Format("DELETE FROM master_replica_files WHERE ID={0}", FileItem.FileId);
									res = ExecuteSql(sql);

									return 0; // off!!
								}	
							}
						}
					}

					// el fichero no existe en el receptor; enviar el fichero mediante la secuencia de envío
					msg = String.Format("El fichero {0} no existe en el receptor o el receptor forzó el reenvío.", FileItem.Filename);
					LogOperation(msg, "CDalvidexReplicationClient::SendFile");


					// si la firma no está registrada, prepara el comando con la firma adjunta
					param = new CDalvidexRplParam();

				// prepara el comando con el nombre temporal
				param.Name = "file";
				// Only the file name, without its directory, is sent in the "file" parameter.
				msg = Path.GetFileName(FileItem.Filename);
                param.Text = msg;

				if (!cmd.AddParam(param))
				{
					if (m_nLogLevel > 0)
					{
						msg = String.Format("DB:<{0}> FIL:<{1}> Error al iniciar el envío del fichero. No se ha podido añadir el parámetro al comando de envío. Posiblemente falta de memoria.",
							m_strLicense, FileItem.FileId);
						LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
					}
					return -1;
				}

				cmd.SetTextParam("id", Convert.ToString(FileItem.IdServer));
				cmd.SetTextParam("ts", GetTimestampString());

				if (SendCommand(cmd))
				{
					switch(cmd.Result)
					{
					case ReplicationErrorCodes.RPLR_ACK:
						if ((value = cmd.GetTextParam("blocks")) != null)
							return CNumberUtils.SafeToInt(value);
						break;
					case ReplicationErrorCodes.RPLR_FILE_ALREADY_RX:
						// Int32.MaxValue tells the caller the server already holds this file. It
						// is kept apart from 0, which means the signature matched and the queue
						// row was deleted, and from -1, which means an error.
						return 0x7fffffff; /* BIG INTEGER */
					}
				}

				return -1;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al iniciar el envío del fichero. {2}.",
						m_strLicense, FileItem.FileId, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::StartFileSend");
				}
				return -1;
			}
			
		}


		/// <summary>
		/// Borra un fichero.
		/// </summary>
		/// <param name="FileName">Nombre del fichero a borrar.</param>
		private async void DeleteFile(String FileName)
		{
			// This is async void, so callers cannot await it. The file deletion may still be
			// running when they continue with the queue update.
			if (Path.IsPathRooted(FileName))
			{
				// create whole path by using user documents
                string docPath = Path.Combine(m_strDocPath, Path.GetFileName(FileName));
				Dalvidex.FileSystem.Win8.CDalvidexFileData fileData = new Dalvidex.FileSystem.Win8.CDalvidexFileData();

				if (await fileData.FileExistsAsync(docPath))
                    fileData.DeleteFileAsync(docPath);
			} 

			// Rooted names also go to DeleteDataFile unchanged, after the documents-folder copy
			// with the same file name is checked.
			m_core.DeleteDataFile(FileName);
		}


		/// <summary>
		/// Envía el hash del fichero al servidor.
		/// </summary>
		/// <param name="Filename">El nombre del fichero.</param>
		/// <param name="FileHash">Hash del fichero a enviar.</param>
		/// <returns>Identificador de control</returns>
		private FileExistence SendFileHash(String Filename, String FileHash)
		{
			CDalvidexRplCommand cmd;
			CDalvidexRplBinParam param;
			String name, strMap;
			String msg;
			String host = GetActiveHost();

			if (CStringUtils.IsEmptyString(host)) 
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. No hay host activo.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			// prepara el comando FHASH
			cmd = CreateCommand(ReplicationCommandCodes.RPLC_FHASH);
			
			// obtiene el nombre del fichero
			if (Path.IsPathRooted(Filename))
				name = Path.GetFileName(Filename);
			else
				name = Filename;

			// prepara HASHMAP
			Dictionary<String, String> hashMap = new Dictionary<String, String>();
			// The map holds a single entry keyed by the bare file name. The server's reply is read
			// back into the same dictionary under that key.
			hashMap[name] = FileHash;

			// prepara el hashmap
			if (!cmd.SetBinParam("map", hashMap))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. Error preparando la lista de ficheros. Posiblemente falta de memoria.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			// envía el comando FHASH      
			if (!SendCommand(cmd))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. Ha fallado el envío del comando al servidor.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			if ((int)cmd.Result != 0)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. {2}:{3}.",
						new object[] { m_strLicense, Filename, Convert.ToInt32(cmd.Result), cmd.ResultDescription});
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			// inspecciona los resultados
            if ((param = cmd.GetBinParam("map")) == null)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. No se ha recibido el parámetro MAP.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			if (!CDalvidexListBinParam.Deserialize((byte[])param.Data, hashMap))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. No se puede interpretar el parámetro MAP.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			if (!hashMap.ContainsKey(name))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. La lista de confirmación no contiene este fichero.",
						m_strLicense, Filename);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			strMap = ((Object)hashMap[name]).ToString();
			// These two markers in the reply are server-side errors, not existence codes.
			if (strMap.Equals("##F##", StringComparison.Ordinal) || strMap.Equals("##NO##", StringComparison.Ordinal))
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> FIL:<{1}> Error al enviar el hash del fichero. El servidor ha devuelto un error ({2}).",
						m_strLicense, Filename, strMap);
					LogOperation(msg, "DalvidexReplicationDatabase::SendFileHash");
				}
				return FileExistence.FS_FAILED;
			}

			// Any other reply is taken as the numeric value of a FileExistence member.
			return (FileExistence)Convert.ToInt32(strMap);
		}
		#endregion


		#region RECEIVE METHODS

		/// <summary>
		/// Recibe los registros especificados por los comandos SENDxxx.
		/// </summary>
		/// <returns>Devuelve true si los registros se han recibido sin problemas.</returns>
		protected Boolean Receive()
		{
			String msg;
			try
			{
                DalvidexUtils.LoggerManager.DebugLog(GetType(),String.Format("[{0}] Receiving data...",m_strLicense));
				if (!IsOnline())
				{
					if (!Logon())
						return false;
				}

				// m_bBatchDownload chooses between batch and one-by-one reception after ensuring a
				// logon.
				if (m_bBatchDownload)
					return ReceiveMultipleRecords();

				return ReceiveSingleRecords();
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error recibiendo registros del servidor. {1}", m_strLicense, e.Message);
					LogOperation(msg, "DalvidexReplicationDatabase::Receive");
				}
				return false;
			}
		}


		/// <summary>
		/// Recibe los registros de la cola de recepción de forma individual según 
		/// los comandos SENDxxx activos.
		/// </summary>
		/// <returns>Devuelve true o false si ha habido error.</returns>
		private Boolean ReceiveSingleRecords()
		{
			String msg;
			WeldaNex.DbConnection conn = null;
			CDalvidexRplOperation oper = null;

			try
			{
				while (m_state == DalvidexTaskState.Running && !m_bStopRequested && !m_bPauseRequested)
				{
					if (m_bPauseRequested || m_bStopRequested) return true;
					// Records still waiting locally are handled before asking the server for more,
					// and this returns true.
					if (RecordsRemaining() > 0) return true;

					if (oper == null)
					{
						// si no hay ningún registro pendiente de confirmar, espera a recibir la notificación
						if ((oper = ReceiveSingleRecord()) == null)
						{
                            CloseConnection(ref conn);
							return false;
						}
					}

					// RPLR_NO_RECORDS ends the loop as success, and any other non-RPLR_ACK result
					// ends it as failure. Both store the server's code and text with SetErrorData.
					switch (oper.CmdResult)
					{
					case ReplicationErrorCodes.RPLR_ACK:
						break;
					case ReplicationErrorCodes.RPLR_NO_RECORDS:
						SetErrorData(oper.CmdResult, oper.CmdResultDsc);
                        CloseConnection(ref conn);
						return true;
					default:
						SetErrorData(oper.CmdResult, oper.CmdResultDsc);
                        CloseConnection(ref conn);
						return false;
					}

					if (!ExecuteIncomingOper(oper, false))
					{
						// On RPLR_RETRY_OPER the operation is dropped unconfirmed and a fresh one
						// is requested. Any other failure ends reception.
						if (m_nLastError != ReplicationErrorCodes.RPLR_RETRY_OPER)
							return false;

						oper = null;
						continue;
					}

					// The confirmation returns the next operation, which the next pass handles
					// without a separate receive. A null result ends reception with false.
					if ((oper = ConfirmSingleRecord(oper)) == null)
						return false;
				}
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> Error recibiendo datos del servidor. {1}", m_strLicense, e.Message);
					LogOperation(msg, "CDalvidexReplicationDatabase::ReceiveSingleRecords");
				}
				return false;
			}
			return true;
		}


		/// <summary>
		/// Obtiene una confirmación de un registro empleando el comando CONF en 
		/// la misma comunicación o en línea independiente.
		/// </summary>
		/// <param name="oper">Información de la último operación.</param>
		/// <returns>Devuelve la siguiente operación o null si ha habido error.</returns>
		private CDalvidexRplOperation ConfirmSingleRecord(CDalvidexRplOperation oper)
		{
			Boolean bRequest = true;
			CDalvidexRplOperation newOper = null;
			String msg;

			try
			{
				// bRequest is false when stopping, pausing, leaving the running state, or with
				// local records still pending. It is passed to ReceiveOrConfirmRecord.
				if (!(m_state == DalvidexTaskState.Running && !m_bStopRequested) || m_bPauseRequested)
					bRequest = false;
				else
				{
					if (RecordsRemaining() > 0) bRequest = false;
				}

				// Obtener el siguiente registro a enviar en la misma conexión
				if ((newOper = ReceiveOrConfirmRecord(oper, bRequest)) == null)
					return null;

				return newOper;
			}
			catch (Exception e)
			{
				if (m_nLogLevel > 0)
				{
					msg = String.Format("DB:<{0}> OPERID:<{1}> Error confirmando la operación. {2}", m_strLicense, oper.OperId, e.Message);
					LogOperation(msg, "CDalvidexRepClientDatabase::ConfirmSingleRecord");
				}
				return null;
			}
		}

		#endregion
	}
}
