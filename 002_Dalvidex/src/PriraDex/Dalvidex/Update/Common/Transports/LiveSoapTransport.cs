/*
 * Wraps an asynchronous SOAP update service behind blocking calls. Each do* method runs one async
 * call on the shared m_service client inside Task.Run, blocks on Wait, and returns one field of
 * the response body. Most methods catch failures, log them, and return a fallback value (empty
 * string, false, -1 or null); doMultipleCheckLic lets its exceptions reach the caller. The
 * constructor must finish first: it resolves or creates the Updates folder, then builds the client
 * with a one-minute operation timeout. LogOperation appends lines to a log file in that folder,
 * and doEndUpdateFile is the only method here that calls it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using Windows.Storage;
using PriraDex.Dalvidex.Update.Common.Messages;
using Dalvidex.DalvidexUtils;

namespace PriraDex.Dalvidex.Update.Common.Transports
{
    public class LiveSoapTransport : LiveTransport
    {
        /// <summary>
        /// The client is built from this value in the constructor, so assigning a new address
        /// afterwards does not change where m_service sends its requests.
        /// </summary>
        public string m_strDefaultAddress;

        /// <summary>
        /// Null when GetUpdatesFolder could not find or create the Updates folder; LogOperation
        /// then writes nothing.
        /// </summary>
        protected StorageFolder m_logFolder;
        /// <summary>
        /// One client is shared by every do* method for the lifetime of this object.
        /// </summary>
        protected ServiceSoapClient.ServiceSoapClient m_service;

        public LiveSoapTransport(string m_strDefaultAddress)
        {
            // initialize old logging
            // Log is stored in [APPLICATION_ROOT]/Updates/UpdateLog.txt
            // https://msdn.microsoft.com/en-us/library/windows/apps/mt243259.aspx
            StorageFolder root = ApplicationData.Current.LocalFolder;
            // Blocks the constructor until the folder lookup ends, so m_logFolder is set (or null)
            // before any method can log. An exception from GetFolderAsync other than
            // FileNotFoundException reaches Wait as an AggregateException and aborts construction.
            Task t = Task.Run(async () =>
            {
                m_logFolder = await GetUpdatesFolder(root);
            });
            t.Wait();

            this.m_strDefaultAddress = m_strDefaultAddress;

            // Uses the generated ServiceSoap endpoint configuration but sends requests to the
            // address given to the constructor.
            m_service = new ServiceSoapClient.ServiceSoapClient
                (ServiceSoapClient.ServiceSoapClient.EndpointConfiguration.ServiceSoap, m_strDefaultAddress);

            // set the operation timeout
            m_service.InnerChannel.OperationTimeout = new TimeSpan(0, 1, 0);
        }

        /// <summary>
        /// Returns CheckLic2Result from the service, or an empty string if the call or the wait
        /// throws.
        /// </summary>
        public string doCheckLic2(string sDeviceId, string sDatabase)
        {
            string strResult = sDatabase;

            try
            {
                // Every method uses the same pattern: the lambda writes a captured local, and Wait
                // guarantees that write has happened before the return reads it. A fault inside
                // the lambda is rethrown by Wait and handled by the catch below.
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.CheckLic2Async(sDeviceId, sDatabase);

                    strResult = response.Body.CheckLic2Result;
                });
                transportTask.Wait();

                return strResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::ResolveLicenseString error: " + exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// A successful call returns the body value unchanged, even if it is null. Any exception
        /// returns an empty string instead.
        /// </summary>
        public string doDeviceCancelProvisioningSecureTask(string sDeviceId, string sDatabaseId, string sLicense, string sIdTask)
        {
            string strResult = null;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.DeviceCancelProvisioningTaskAsync(sDatabaseId, sLicense, sIdTask);

                    strResult = response.Body.DeviceCancelProvisioningTaskResult;
                });
                transportTask.Wait();

                return strResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::ResolveLicenseString error: " + exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Same contract as doDeviceCancelProvisioningSecureTask: the raw service string on
        /// success, an empty string on failure.
        /// </summary>
        public string doDeviceIsReadyForProvisioningTask(string sDeviceId, string sDatabaseId, string sLicense, string sIdTask)
        {
            string strResult = null;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.DeviceIsReadyForProvisioningTaskAsync(sDatabaseId, sLicense, sIdTask);

                    strResult = response.Body.DeviceIsReadyForProvisioningTaskResult;
                });
                transportTask.Wait();

                return strResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::ResolveLicenseString error: " + exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes one log line before the call and one after it. If the service call throws, only
        /// the first line is written. A false result means either the server answered false or the
        /// call failed.
        /// </summary>
        public bool doEndUpdateFile(string sDeviceId, string sDatabaseId, string sLicense, string sVersion)
        {
            bool bResult = false;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    // This write is awaited before the request is sent. An error while writing the
                    // line would fault the task, and the service call would never be made.
                    await LogOperation(string.Format("Calling EndUpdateFile for version: {0}", sVersion));

                    var response = await m_service.EndUpdateFileAsync(sDatabaseId, sLicense, sVersion);

                    await LogOperation(string.Format(
                        "EndUpdateFile for version: {0} finished. Result: {1}", 
                        sVersion, response.Body.EndUpdateFileResult));

                    bResult = response.Body.EndUpdateFileResult;
                });
                transportTask.Wait();

                return bResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::ConfirmUpdate error: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 on failure so the caller can tell an error from a real size of 0.
        /// </summary>
        public long doFileSize(string sDeviceId, string sDatabaseId, string sLicense)
        {
            long lResult = 0L;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.FileSizeAsync(sDatabaseId, sLicense);
                    lResult = response.Body.FileSizeResult;
                });
                transportTask.Wait();

                return lResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::GetUpdateSize error: " + exception.Message);
                return -1;
            }
        }

        /// <summary>
        /// The service answers with a string, which is turned into a bool by
        /// CStringUtils.ParseBoolValue with false as its second argument. An exception also yields
        /// false.
        /// </summary>
        public bool doGenerateInstall(string sDeviceId, string sDatabase)
        {
            bool bResult = false;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.GenerateInstallAsync(sDeviceId, sDatabase);
                    bResult = CStringUtils.ParseBoolValue(response.Body.GenerateInstallResult, false);
                });
                transportTask.Wait();

                return bResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::RequestInstall error: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Requests nChunkSize bytes starting at nOffset and returns the byte array from the
        /// service as is. Returns null if the call fails.
        /// </summary>
        public byte[] doGetChunkUpdateFile(string sDeviceId, long nOffset, long nChunkSize, string sDatabaseId, string sLicense)
        {
            byte[] buf = null;
            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.GetChunkUpdateFileAsync(
                        nOffset, nChunkSize, sDatabaseId, sLicense);
                    buf = response.Body.GetChunkUpdateFileResult;
                });
                transportTask.Wait();

                return buf;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::GetUpdateChunk error: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The string result is converted with CNumberUtils.SafeToLong. An exception returns -1,
        /// which callers can tell apart from the initial 0.
        /// </summary>
        public long doGetPendingProvisioning(string sDeviceId, string sDatabaseId, string sLicense)
        {
            long lResult = 0L;

            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.GetPendingProvisioningAsync(sDatabaseId, sLicense);
                    lResult = CNumberUtils.SafeToLong(response.Body.GetPendingProvisioningResult);
                });
                transportTask.Wait();

                return lResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::GetUpdateSize error: " + exception.Message);
                return -1;
            }
        }

        /// <summary>
        /// False covers both "not ready" from the server and any failure of the call.
        /// </summary>
        public bool doIsUpdateReady(string sDeviceId, string sDatabaseId, string sLicense)
        {
            bool bResult = false;
            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.IsUpdateReadyAsync(sDatabaseId, sLicense);
                    bResult = response.Body.IsUpdateReadyResult;
                });
                transportTask.Wait();

                return bResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::IsUpdateReady error: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// No try/catch here: a failed call reaches the caller as an AggregateException from Wait,
        /// not as a fallback value.
        /// </summary>
        public string doMultipleCheckLic(string sDeviceId)
        {
            string strResult = null;

            Task transportTask = Task.Run(async () =>
            {
                var response = await m_service.MultipleCheckLicAsync(sDeviceId);
                strResult = response.Body.MultipleCheckLicResult;
            });
            transportTask.Wait();
            return strResult;
        }

        /// <summary>
        /// The SOAP service has no slot form of MultipleCheckLic: it answers with every licence.
        /// </summary>
        public string doMultipleCheckLic2(string sDeviceId, int nSlot)
        {
            return doMultipleCheckLic(sDeviceId);
        }

        /// <summary>
        /// The service takes its arguments in a different order (code, description, device,
        /// database, license, version) from this method. Keep that mapping when editing either
        /// side.
        /// </summary>
        public bool doSendReportError(string sDeviceId, string sCode, string sDescription,
            string sDatabaseId, string sLicense, string sVersion)
        {
            bool bResult = false;
            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.SendReportErrorAsync(sCode, sDescription,
                        sDeviceId, sDatabaseId, sLicense, sVersion);
                    bResult = response.Body.SendReportErrorResult;
                });
                transportTask.Wait();

                return bResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::SendReportError error: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The description goes first to SendReportLogAsync, ahead of the database id and licence.
        /// False means either a refusal or a failure.
        /// </summary>
        public bool doSendReportLog(string sDeviceId, string sDatabaseId, string sLicense, string sDescription)
        {
            bool bResult = false;
            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.SendReportLogAsync(sDescription, sDatabaseId, sLicense);
                    bResult = response.Body.SendReportLogResult;
                });
                transportTask.Wait();

                return bResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::SendReportLog error: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the version string from the service, or an empty string on failure.
        /// </summary>
        public string doUpdateVersion(string sDeviceId, string sDatabaseId, string sLicense)
        {
            string strResult = null;
            try
            {
                Task transportTask = Task.Run(async () =>
                {
                    var response = await m_service.UpdateVersionAsync(sDatabaseId, sLicense);
                    strResult = response.Body.UpdateVersionResult;
                });
                transportTask.Wait();

                return strResult;
            }
            catch (Exception exception)
            {
                LoggerManager.DebugLog(this.GetType(),
                    "DalvidexUpdateTask::GetUpdateVersion error: " + exception.Message);
                return string.Empty;
            }
        }

        public JObject send(BaseMessage baseMessage)
        {
            return null;
        }

        /// <summary>
        /// Returns the same instance and opens nothing, because the SOAP client already exists from
        /// the constructor.
        /// </summary>
        public LiveTransport start()
        {
            return this;
        }

        public LiveTransport stop()
        {
            return this;
        }

        /// <summary>
        /// Appends one line, a local timestamp in dd-MM-yyyy HH:mm:ss form then " - " and the text,
        /// to updatelog.txt. If there is no folder or the file cannot be opened, it returns
        /// silently.
        /// </summary>
        protected async Task LogOperation(String Operation)
        {
            Stream hFile = null;

            if (null != m_logFolder)
            {
                try
                {
                    // OpenIfExists creates the file on first use and reuses it later. The stream
                    // starts at position 0, so without the seek below each line would overwrite
                    // the start of the file.
                    hFile = await m_logFolder.OpenStreamForWriteAsync("updatelog.txt", CreationCollisionOption.OpenIfExists);
                    if (null == hFile)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return;
                }

                // Write to the end of the file.
                hFile.Seek(0, SeekOrigin.End);
                StreamWriter sw = new StreamWriter(hFile);
                sw.WriteLine(string.Format("{0} - {1}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), Operation));
                // The StreamWriter buffers its text, so it is flushed before hFile is disposed;
                // otherwise the line would be lost. Disposing hFile closes the file and releases
                // it for the next call.
                sw.Flush();
                hFile.Flush();
                hFile.Dispose();
            }
        }

        /// <summary>
        /// Looks up Updates under the given root and, only when that throws FileNotFoundException,
        /// creates the folder. Creation errors are logged and give null; other lookup errors
        /// propagate to the caller.
        /// </summary>
        protected async Task<StorageFolder> GetUpdatesFolder(StorageFolder RootFolder)
        {
            StorageFolder UpdatesFolder = null;

            try
            {
                UpdatesFolder = await RootFolder.GetFolderAsync("Updates");
            }
            // Get the Updates folder or create it if it does not exist
            catch (FileNotFoundException)
            {
                UpdatesFolder = null;
            }

            if (null == UpdatesFolder)
            {
                try
                {
                    // CreateFolderAsync without an option fails if the folder already exists. If
                    // it appears between the lookup and this call, the method logs and returns
                    // null.
                    UpdatesFolder = await RootFolder.CreateFolderAsync("Updates");
                }
                catch (Exception exception)
                {
                    LoggerManager.DebugLog(this.GetType(),
                        string.Format("DalvidexUpdateTask::GetUpdatesFolder cannot create Updates folder ({0})",
                        exception.Message));
                    return null;
                }
            }

            return UpdatesFolder;
        }
    }
}
