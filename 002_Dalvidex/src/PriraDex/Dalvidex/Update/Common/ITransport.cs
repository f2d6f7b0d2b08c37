/*
 * Declares the transport kinds and the LiveTransport contract. The contract has a generic send
 * that takes a BaseMessage and returns a JObject, and start and stop calls that return a
 * LiveTransport, so calls can be chained. The remaining calls cover licence checks, install
 * generation, chunked file download, provisioning tasks and report sending. Most of them take a
 * device id, a database id and a licence string.
 */
using Newtonsoft.Json.Linq;
using PriraDex.Dalvidex.Update.Common.Messages;

namespace PriraDex.Dalvidex.Update.Common
{
    /// <summary>
    /// SOAP has the value 0, so a default-initialised TransportType field holds SOAP.
    /// </summary>
    public enum TransportType
    {
        SOAP = 0,
        WEBSOCKET = 1,
        REST_JSON = 2
    }

    public interface LiveTransport
    {
        JObject send(BaseMessage baseMessage);
        LiveTransport start();
        LiveTransport stop();
        string doCheckLic2(string sDeviceId, string sDatabase);
        string doMultipleCheckLic(string sDeviceId);
        string doMultipleCheckLic2(string sDeviceId, int nSlot);
        bool doGenerateInstall(string sDeviceId, string sDatabase);
        bool doEndUpdateFile(string sDeviceId, string sDatabaseId, string sLicense, string sVersion);
        long doFileSize(string sDeviceId, string sDatabaseId, string sLicense);
        /// <summary>
        /// The offset and chunk size are longs, the same type that doFileSize returns.
        /// </summary>
        byte[] doGetChunkUpdateFile(string sDeviceId, long nOffset, long nChunkSize, string sDatabaseId, string sLicense);
        string doDeviceCancelProvisioningSecureTask(string sDeviceId, string sDatabaseId, string sLicense, string sIdTask);
        string doDeviceIsReadyForProvisioningTask(string sDeviceId, string sDatabaseId, string sLicense, string sIdTask);
        long doGetPendingProvisioning(string sDeviceId, string sDatabaseId, string sLicense);
        bool doIsUpdateReady(string sDeviceId, string sDatabaseId, string sLicense);
        bool doSendReportLog(string sDeviceId, string sDatabaseId, string sLicense, string sDescription);
        bool doSendReportError(string sDeviceId, string sCode, string sDescription, string sDatabaseId, string sLicense, string sVersion);
        string doUpdateVersion(string sDeviceId, string sDatabaseId, string sLicense);
    }
}
