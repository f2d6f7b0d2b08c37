/*
 * Resumes a block-by-block download of one queued file from the replication server into a
 * temporary file, keeping the local master_replica_files row in step with the bytes on disk.
 * ReceiveFile first reads and checks the queue row. It then sends a signature of the file already
 * at the full path, so the server can say the file is already there, in which case the queue entry
 * is cancelled and deleted. Otherwise it opens or creates the temp file, reconciles its size with
 * the BLOCK column and sends an RPLC_BRS request; each block in a reply is CRC-checked, appended,
 * recorded in BLOCK and acknowledged with RPLC_BROK, whose reply carries the next block. When the
 * block count reaches the final count, CompleteFile finishes the file; failures return false,
 * usually after logging when m_nLogLevel is above zero.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.FileProperties;
using ParserLib;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Replicator.Win8Client
{
	public partial class CDalvidexReplicationDatabase : CDalvidexRplTaskBase, IRuntimeObject, IDbConnectionArbiter
	{

#region Receive File Routines

		/// <summary>
		/// Returns true when the server reports the file already present and the row is deleted,
		/// when the row's file is no longer in the server queue and is removed, when the temp file
		/// already holds every block, or when CompleteFile succeeds. Any exception not handled
		/// inside ends in the outer catch and returns false.
		/// </summary>
		public async Task<bool> ReceiveFile(int FileId)
		{
			string v_strMsg;
			try
			{
			CDalvidexRplCommand rp = this.CreateCommand();
			// FileId is an int, so it is formatted straight into the query text.
			string v_strSQL = string.Format("SELECT * FROM master_replica_files WHERE ID={0}", FileId);
			// A null reader means the query itself failed, which is logged. A reader with no rows
			// is handled on the next check.
			WeldaNex.DbDataReader dh = this.CreateDataHolder(v_strSQL, 1);
			if (dh == null)
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Ha fallado la búsqueda en la cola.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			// No queue row for this ID means there is nothing to receive, and false is returned
			// without logging.
			if (!dh.HasRows) return false;

			// The checks below reject rows with an empty temp name, a non-positive block size, a
			// non-positive block count or a non-positive server ID. BlockSize is later used as a
			// divisor and in offsets, and the server ID is sent in every request.
			CDalvidexFileRplItem fileRequest = new CDalvidexFileRplItem(FileId);
			if (!fileRequest.Read(dh))
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Ha fallado la carga de datos de la cola.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			if (CStringUtils.IsEmptyString(fileRequest.TempFilename))
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El nombre del fichero está vacío o no es válido.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			if (fileRequest.BlockSize <= 0)
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El tamaño de bloque no es correcto.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			if (fileRequest.Blocks <= 0)
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El contador de bloques no es válido.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			if (fileRequest.IdServer <= 0)
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El ID en el servidor no tiene un valor correcto ({2})", this.m_strLicense, FileId, fileRequest.IdServer);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}

			// Envía la firma al servidor para saber si es necesario recibir el fichero
			string v_strOriginalFile = fileRequest.FullPath.Replace("/", "\\");
			// The signature is sent only when it is non-empty and contains "##"; any other value
			// skips the existence check and goes straight to the download request.
			string v_strSignature = await this.CreateFileSignature(v_strOriginalFile);

			if (!CStringUtils.IsEmptyString(v_strSignature))
			{
				if (v_strSignature.Contains("##"))
				{
					// Only FS_EXIST short-circuits the download; every other result falls through
					// to the block request below.
					FileExistence v_ftsResult = this.SendFileHash(v_strOriginalFile, v_strSignature);
					if (FileExistence.FS_EXIST == v_ftsResult)
					{
						if (this.m_nLogLevel > 5)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> El fichero ya está recibido. Eliminando de la cola.", this.m_strLicense, FileId);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}
						// The server-side send is cancelled before the local row is deleted, so a
						// failed DELETE returns false after the cancel has already gone out.
						this.CancelFileSend(fileRequest.IdServer);
						v_strSQL = string.Format("DELETE FROM master_replica_files WHERE ID={0}", fileRequest.FileId);
						if (!this.ExecuteSql(v_strSQL))
						{
							if (this.m_nLogLevel > 0)
							{
								v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Ha fallado la eliminación del fichero de la cola.", this.m_strLicense, FileId);
								this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
							}
							return false;
						}
						return true;
					}
				}
			}

			// Se envía la petición al servidor
			rp.Code = ReplicationCommandCodes.RPLC_BRS;

			// Slashes become backslashes so Path.GetDirectoryName and Path.GetFileName split the
			// name as a Windows path.
			string v_strTmpFile = fileRequest.TempFilename.Replace("/", "\\");
			// If the temp file is missing, ResetFileTransfer is called with the server ID and no
			// download is attempted.
			if (!await this.FileExists(v_strTmpFile))
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha fallado la recepción del fichero. No existe el fichero temporal ({2})", this.m_strLicense, FileId, v_strTmpFile);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}

				// Devolvemos el fichero a su estado pendiente
				await this.ResetFileTransfer(fileRequest.IdServer);
				return false;
			}

			// Abre el fichero recibido para continuar con la recepción del fichero
			StorageFolder applicationFolder = null;
			StorageFile currentFile = null;
			Stream tmpFileOut = null;
			Exception exception = null;

            try
            {
				// GetFileAsync throws FileNotFoundException when the file is absent. That
				// exception is swallowed so the file is created instead, which covers it
				// disappearing after the FileExists check.
				applicationFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(v_strTmpFile));
				try
				{
					currentFile = await applicationFolder.GetFileAsync(Path.GetFileName(v_strTmpFile));
				}
				catch (FileNotFoundException) { }

				if (currentFile == null)
					currentFile = await applicationFolder.CreateFileAsync(Path.GetFileName(v_strTmpFile));

				// OpenStreamForWriteAsync positions the stream at the start, so the Seek to the
				// end below makes every later write append after the bytes already received.
				tmpFileOut = await currentFile.OpenStreamForWriteAsync();
				if (tmpFileOut == null)
				{
					if (this.m_nLogLevel > 0)
					{
                        v_strMsg = string.Format("DB:<{0}> FID:<{1}> FNAME:<{2}> Ha fallado la recepción del fichero. No se puede abrir el fichero temporal.",
							this.m_strLicense, FileId, v_strTmpFile);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}
					return false;
				}

				tmpFileOut.Seek(0L, SeekOrigin.End);
			}
			catch (Exception exc)
            {
				// A FileNotFoundException clears currentFile, so the null check after this block
				// resets the transfer. Any other exception is reported as RPLR_FILE_ACCESS and
				// returns false at once.
				exception = exc;
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> FNAME:<{2}> Ha fallado la recepción del fichero. No se puede abrir el fichero temporal. {3}",
						this.m_strLicense, FileId, v_strTmpFile, exception.Message);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}

				if (exception is FileNotFoundException)
					currentFile = null;
				else
				{
					v_strMsg = string.Format("Could not open file '{0}'. Error={1}", fileRequest.TempFilename, exception.Message);
					this.ReportError(v_strMsg, "N/A");
					v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg01");
					v_strMsg = string.Format(v_strMsg, fileRequest.TempFilename, exception.Message);
					this.SetErrorData(ReplicationErrorCodes.RPLR_FILE_ACCESS, v_strMsg);

					return false;
				}
			}

			if (currentFile == null)
			{
				// Liberar el fichero
				await this.ResetFileTransfer(fileRequest.IdServer);
				return false;
			}

			// v_nPos is the byte length the temp file should have if BLOCK is right: block 3 at
			// 4096 bytes per block expects 12288 bytes. When the size matches, the reconciliation
			// is skipped and the stored BLOCK value is used as is.
			int v_nBlock = fileRequest.Block;
			long v_nPos;
			if (v_nBlock > 0)
				v_nPos = (fileRequest.Block * fileRequest.BlockSize);
			else
				v_nPos = 0;

			// Compara el tamaño del fichero temporal con la posición del bloque indicada en la BDD
			BasicProperties fileProperties = await currentFile.GetBasicPropertiesAsync();
			// The size on disk overrides the BLOCK column. If BLOCK says 3 with BlockSize 4096
			// (12288 bytes) but the file holds 10000 bytes, that is 2 full blocks plus 1808 bytes,
			// which count as 3 for the check below. A size of 8192 gives exactly 2.
			if (((long)fileProperties.Size) != v_nPos)
			{
				// Hay diferencia, calcula el número del siguiente bloque
				v_nBlock = ((int)fileProperties.Size / fileRequest.BlockSize);
				// Rounding up makes any partial block count as one more, so the comparison with
				// Blocks below treats a partly written last block as present.
				if ((fileProperties.Size % ((ulong)fileRequest.BlockSize)) != 0)
					v_nBlock++;

				// Once the size accounts for every block, the row is set back to FS_PENDING and
				// the temp file is emptied. The write stream is closed first because it still
				// holds the file that CreateFileAsync with ReplaceExisting recreates.
				if (v_nBlock >= fileRequest.Blocks)
				{
					// Todos los bloques han sido ya transferidos. Se termina este fichero
					tmpFileOut.Dispose();

					v_strSQL = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}",
											 Convert.ToInt32(FileStatus.FS_PENDING),
											 fileRequest.FileId);
					if (!this.ExecuteSql(v_strSQL))
					{
						if (this.m_nLogLevel > 0)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Ha fallado la actualización del estado en la cola.", this.m_strLicense, FileId);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}
						return false;
					}

					// Borra el fichero temporal
					try
					{
						// ReplaceExisting recreates the file with zero length, which is how the
						// temp file is truncated here.
						currentFile = await applicationFolder.CreateFileAsync(Path.GetFileName(v_strTmpFile), CreationCollisionOption.ReplaceExisting);
					}
					catch (Exception exc)
					{
						exception = exc;
						if (this.m_nLogLevel > 0)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. No se puede truncar el fichero temporal. {2}",
								this.m_strLicense, FileId, exception.Message);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}

						// If the truncation fails, the row is marked FS_FAILED. The result of that
						// UPDATE is ignored, since false is returned either way.
						v_strSQL = string.Format("UPDATE master_replica_files SET STATUS={0} WHERE ID={1}",
												 Convert.ToInt32(FileStatus.FS_FAILED),
												 fileRequest.FileId);
                        this.ExecuteSql(v_strSQL);
						return false;
					}

					return true;
				}
				else
				{
					// A partly written block is cut off and asked for again, so the next write
					// starts at its block boundary: 10000 bytes resume at block 2, from byte 8192.
					if ((fileProperties.Size % ((ulong)fileRequest.BlockSize)) != 0)
					{
						// The prefix decrement turns the rounded-up count back into the index of
						// the partial block before it is multiplied. The long cast keeps the byte
						// length from overflowing int on large files. The Seek re-positions the
						// stream at the new end.
						tmpFileOut.SetLength((long)--v_nBlock * fileRequest.BlockSize);
						tmpFileOut.Seek(0L, SeekOrigin.End);
					}

					// Si el bloque coincide con la posición del fichero se sigue transfiriendo los datos
					if (v_nBlock != (fileRequest.Blocks - 1))
					{
						// Actualiza el campo bloque en la BDD
						v_strSQL = string.Format("UPDATE master_replica_files SET BLOCK={0} WHERE ID={1}", v_nBlock, fileRequest.FileId);
						// The reconciled block index is stored so the BLOCK column matches the
						// trimmed file before the server is asked for that block.
						if (!this.ExecuteSql(v_strSQL))
						{
							tmpFileOut.Dispose();
							if (this.m_nLogLevel > 0)
							{
								v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha fallado la recepción del fichero. Error actualizando el número de bloque en la cola.", this.m_strLicense, FileId);
								this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
							}
							return false;
						}
					}
					else
					{
						// Sólo falta el último bloque, se da el fichero por completado
						tmpFileOut.Dispose();
						return await this.CompleteFile(fileRequest.FileId);
					}
				}
			}

			// Envía la petición de fichero al servidor
			rp.SetTextParam("bl", Convert.ToString(v_nBlock));
			// "bl" is the first block wanted and "id" is the server's file ID. "cpx" asks for ZIP
			// compression only when m_bFileCompress is set.
			rp.SetTextParam("id", Convert.ToString(fileRequest.IdServer));

			if (this.m_bFileCompress)
				rp.SetTextParam("cpx", Convert.ToString(Convert.ToInt32(CompressionMethod.FCT_ZIP)));

			// SendCommand reuses rp for the reply, so Result, ResultDescription and the returned
			// parameters are read from the same object afterwards.
			if (!this.SendCommand(rp))
			{
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha fallado la recepción del fichero. Error enviando el comando al servidor.", this.m_strLicense, FileId);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}

				tmpFileOut.Dispose();
				return false;
			}

			// A stop or pause request after the round trip abandons the transfer. The BLOCK column
			// still names the next block, so the size reconciliation above can pick up from there
			// on a later call.
			if (this.m_bStopRequested || this.m_bPauseRequested)
			{
				tmpFileOut.Dispose();
				return false;
			}

			if (rp.Result != ReplicationErrorCodes.RPLR_SUCCESS)
			{
				tmpFileOut.Dispose();

				switch (rp.Result)
				{
					// The server no longer queues this file, so the local row and the temp file
					// are both removed and the call counts as handled.
					case ReplicationErrorCodes.RPLR_FILE_NOTQ:
						if (this.m_nLogLevel > 0)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha fallado la recepción del fichero. El fichero no está en la cola del servidor.", this.m_strLicense, FileId);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}

						// El fichero dejó de estar en la cola, se elimina de la cola local
						v_strSQL = string.Format("DELETE FROM master_replica_files WHERE ID={0}", fileRequest.FileId);
						if (!this.ExecuteSql(v_strSQL))
						{
							if (this.m_nLogLevel > 0)
							{
								v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha fallado la recepción del fichero. Error eliminando el fichero de la cola.", this.m_strLicense, FileId);
								this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
							}
							
							return false;
						}

						this.DeleteFile(v_strTmpFile);
						return true;

                    // The server reports its own temp file gone, so the transfer is reset through
                    // ResetFileTransfer and false is returned.
                    case ReplicationErrorCodes.RPLR_TMPFILE_GONE:
						// El fichero a transferir no existe, se aborta la transferencia y se reenvía el fichero de nuevo
						if (this.m_nLogLevel > 0)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El fichero temporal se ha eliminado.", this.m_strLicense, FileId);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}

						await this.ResetFileTransfer(fileRequest.IdServer);
						return false;

					default:
						if (this.m_nLogLevel > 0)
						{
							v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. ({2}:{3})", this.m_strLicense, FileId, Convert.ToInt32(rp.Result), rp.ResultDescription);
							this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
						}
						return false;
                }
			}
                
#region Recibe el bloque del fichero
			CompressionMethod compressMethod;
			// v_nFinalBlock starts as the stored block count. It is replaced only when block 0 is
			// requested with compression on and the server answers with ZIP, because the
			// compressed data has its own block count taken from "cfs". Writing that count into
			// BLOCKS lets a resumed transfer read it from the row later.
			int v_nFinalBlock = fileRequest.Blocks;
			if (v_nBlock == 0 && this.m_bFileCompress)
			{
				// Verifica la compresión del fichero y actualiza la BDD
				string v_strCmprm = rp.GetTextParam("cpx");
				if (!CStringUtils.IsEmptyString(v_strCmprm))
				{
					compressMethod = (CompressionMethod)Convert.ToInt32(v_strCmprm);
					if ((int)CompressionMethod.FCT_ZIP == (int)compressMethod)
					{
						v_strSQL = rp.GetTextParam("cfs");
						CDalvidexFileRplItem fid = new CDalvidexFileRplItem(fileRequest.FileId);
						string v_strExtra;
						if (fid.ParseFileData(v_strSQL))
						{
							int v_nCompressedBlocks = fid.CompressedBlocks;
							// The leading comma lets the fragment slot into the SET list; when
							// "cfs" does not parse, only COMPRESS is updated and the original
							// block count stays in force.
							v_strExtra = string.Format(",BLOCKS={0}", v_nCompressedBlocks); 
							v_nFinalBlock = v_nCompressedBlocks;
						}
						else
							v_strExtra = string.Empty;

						v_strSQL = string.Format("UPDATE master_replica_files SET COMPRESS={0} {1} WHERE ID={2}",
												 Convert.ToInt32(compressMethod),
												 v_strExtra,
												 fileRequest.FileId);
						if (!this.ExecuteSql(v_strSQL))
						{
							if (this.m_nLogLevel > 0)
							{
								v_strMsg = string.Format("DB:<{0}> FID:<{1}> Ha ocurrido un error recibiendo el fichero. Error actualizando los datos de compresión en la cola.", this.m_strLicense, FileId);
								this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
							}

							tmpFileOut.Dispose();

							v_strMsg = string.Format("Error setting COMPRESS for file {0}.", fileRequest.FileId);
							this.ReportError(v_strMsg, "N/A");
							v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg02");
							v_strMsg = string.Format(v_strMsg, fileRequest.FileId);
							this.SetErrorData(ReplicationErrorCodes.RPLR_DATA_ERROR, v_strMsg);
							return false;
						}
                    }
                }
			}

			// Each pass consumes the data already in rp. The first pass uses the RPLC_BRS reply,
			// and later passes use the reply to the previous RPLC_BROK.
			while (v_nBlock < v_nFinalBlock)
			{
				// Comprueba si se debe parar la replicación
				if (this.StopCondition)
				{
					tmpFileOut.Dispose();
					return false;
				}

				// A non-success reply ends the loop here. RPLR_NO_BLOCKS with the count already
				// reached never gets here, because the while condition ends the loop first.
				if (rp.Result != ReplicationErrorCodes.RPLR_SUCCESS)
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. ({2}:{3})", this.m_strLicense, FileId, Convert.ToInt32(rp.Result), rp.ResultDescription);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}
					return false;
				}

				CDalvidexRplBinParam bin_pkt = rp.GetBinParam("data");
				if (bin_pkt == null)
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Falta el bloque de datos de la respuesta del servidor.", this.m_strLicense, FileId);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}

					v_strMsg = string.Format("Error receiving file {0}. Missing data block.", fileRequest.FileId);
					this.ReportError(v_strMsg, "N/A");
					v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg03");
					v_strMsg = string.Format(v_strMsg, fileRequest.FileId);
					this.SetErrorData(ReplicationErrorCodes.RPLR_DATA_ERROR, v_strMsg);
					return false;
				}

				// Verifica el CRC de los datos recibidos
				string strCRC = string.Format("{0:X8}", this.GetCRC32(bin_pkt.Data));
				if (!strCRC.Equals(rp.GetTextParam("crc"), StringComparison.OrdinalIgnoreCase))
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Error de CRC en el bloque recibido.", this.m_strLicense, FileId);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}

					v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg04");
					this.SetErrorData(ReplicationErrorCodes.RPLR_CRC_ERROR, v_strMsg);
					return false;
				}

				// Escribe el bloque recibido
				try
				{
					// The stream sits at its end, so each block is appended directly after the
					// previous one.
					tmpFileOut.Write(bin_pkt.Data, 0, bin_pkt.Data.Length);
				}
				catch (Exception e)
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Error de escritura en el fichero. {2}",
							this.m_strLicense, FileId, e.Message);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}

					v_strMsg = string.Format("Error receiving file {0}. Error Message:{1}", fileRequest.FileId, e.Message);
					this.ReportError(v_strMsg, "N/A");
					v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg05");
					v_strMsg = string.Format(v_strMsg, fileRequest.FileId, e.Message);
					this.SetErrorData(ReplicationErrorCodes.RPLR_FILE_ACCESS, v_strMsg);
					return false;
				}
                
				// Actualiza los datos en la cola para saber cuales son los datos recibidos
				v_nBlock++;
				// BLOCK is advanced only after the bytes are written. If this update fails after a
				// successful write, the next call's size check recomputes the block from the file
				// length.
				v_strSQL = string.Format("UPDATE master_replica_files SET BLOCK={0} WHERE ID={1}", v_nBlock, fileRequest.FileId);
				if (!this.ExecuteSql(v_strSQL))
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. Ha fallado la actualización de la cola de ficheros.", this.m_strLicense, FileId);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}
					return false;
				}

				// Envía la confirmación del bloque al servidor
				rp.Code = ReplicationCommandCodes.RPLC_BROK;
				// "ack" names the block just written and "bl" the next one wanted: after block 0
				// is written, ack is 0 and bl is 1.
				rp.SetTextParam("ack", Convert.ToString(v_nBlock - 1));
				rp.SetTextParam("bl", Convert.ToString(v_nBlock));
				rp.SetTextParam("id", Convert.ToString(fileRequest.IdServer));

				if (!this.SendCommand(rp))
				{
					tmpFileOut.Dispose();

					if (this.m_nLogLevel > 0)
					{
						v_strMsg = string.Format("DB:<{0}> FID:<{1}> BLK:<{2}> Error recibiendo el fichero. Ha fallado la confirmación del bloque.", this.m_strLicense, FileId, v_nBlock - 1);
						this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
					}
					return false;
				}

				if (this.StopCondition)
				{
					tmpFileOut.Dispose();
					return false;
				}

				if (rp.Result != ReplicationErrorCodes.RPLR_SUCCESS)
				{
					switch (rp.Result)
					{
						// No more blocks while still short of the final count means the file
						// changed at the server, so the transfer is reset with RPLR_FILE_CHANGED.
						// If the count has been reached, the switch falls out and the loop ends
						// normally.
						case ReplicationErrorCodes.RPLR_NO_BLOCKS:
							if (v_nBlock < v_nFinalBlock)
							{
								// Fichero original ha cambiado
								tmpFileOut.Dispose();
								if (this.m_nLogLevel > 0)
								{
									v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. El fichero original ha cambiado en el servidor.", this.m_strLicense, FileId);
									this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
								}

								v_strMsg = string.Format("Received file ({0}) has changed at server.", fileRequest.FileId);
								this.ReportError(v_strMsg, "N/A");
								v_strMsg = this.m_rsc.GetString("RcvFileErrorMsg06");
								v_strMsg = string.Format(v_strMsg, fileRequest.FileId);
								this.SetErrorData(ReplicationErrorCodes.RPLR_FILE_CHANGED, v_strMsg);
								await this.ResetFileTransfer(fileRequest.IdServer);
								return false;
							}
							break;

						default:
							// Any other error code from the acknowledgement is passed on unchanged
							// through SetErrorData and ReportError.
							this.SetErrorData(rp.Result, rp.ResultDescription);
							tmpFileOut.Dispose();
							if (this.m_nLogLevel > 0)
							{
								v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. {2}:{3}", this.m_strLicense, FileId, Convert.ToInt32(rp.Result), rp.ResultDescription);
								this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
							}
							this.ReportError(rp.ResultDescription, "N/A");
							return false;
					}
				}

				bin_pkt = null;
			}
#endregion

			tmpFileOut.Dispose();

			// CompleteFile is called only once the written block count reaches the final count,
			// which also covers a transfer whose starting block was already at that count.
			if (v_nBlock >= v_nFinalBlock)
				return await this.CompleteFile(fileRequest.FileId);
			else
				return false;
			}
			catch (Exception e)
			{
				// Exceptions not caught by the inner handlers, for example from the database,
				// signature or CRC calls, are logged here and turned into false.
				if (this.m_nLogLevel > 0)
				{
					v_strMsg = string.Format("DB:<{0}> FID:<{1}> Error recibiendo el fichero. {2}.", this.m_strLicense, FileId, e.Message);
					this.LogOperation(v_strMsg, "DalvidexReplicationDatabase::ReceiveFile");
				}
				return false;
			}
		}

		#endregion
	}
}
