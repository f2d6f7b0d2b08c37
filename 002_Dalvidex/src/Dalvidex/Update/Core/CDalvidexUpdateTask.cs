/*
 * Supplies the network steps of an update task by forwarding each base-class hook to a
 * LiveTransport, passing the stored device id with the caller's license and module values.
 * Initialize must succeed first, because it creates the transport that every hook uses. The async
 * overrides contain no await, so each transport call runs synchronously on the caller's thread and
 * returns as an already completed task.
 */
using System;
using System.Threading.Tasks;
using PriraDex.Dalvidex.Update.Common;
using PriraDex.Dalvidex.Update.Common.Transports;
using Dalvidex.Update.Common;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Update.Core
{
    public class CDalvidexUpdateTask : CDalvidexUpdateTaskBase
    {
        protected LiveTransport m_service;
        public CDalvidexUpdateTask(String DeviceId, IDalvidexAppContainer Container) : base(DeviceId, Container) { }
        override protected async Task<Boolean> ConfirmUpdate(String Mid, String DbLicense, String Version)
        {
            Boolean bRet = m_service.doEndUpdateFile(m_strDeviceId, DbLicense, Mid, Version);
            return bRet;
        }
        override protected async Task<byte[]> GetUpdateChunk(String Mid, String DbLicense, Int64 Offset)
        {
            // Each request asks for 16 * 1024 = 16384 bytes starting at Offset, and the caller
            // supplies the offset of the next chunk.
            var GetChunkBlockSize = 16 * 1024;
            var fBuffer = m_service.doGetChunkUpdateFile(m_strDeviceId, Offset, GetChunkBlockSize, DbLicense, Mid);
            return fBuffer;
        }
        override protected async Task<Int64> GetUpdateSize(String Mid, String DbLicense)
        {
            Int64 nSize = m_service.doFileSize(m_strDeviceId, DbLicense, Mid);
            return nSize;
        }
        override protected async Task<String> GetUpdateVersion(String Mid, String DbLicense)
        {
            return m_service.doUpdateVersion(m_strDeviceId, DbLicense, Mid);
        }
        override protected async Task<Boolean> IsUpdateReady(String DbLicense, String Mid)
        {
            return m_service.doIsUpdateReady(m_strDeviceId, DbLicense, Mid);
        }
        override protected async Task<Boolean> RequestInstall(String DbLicense)
        {
            return m_service.doGenerateInstall(m_strDeviceId, DbLicense);
        }
        override protected async Task<String> ResolveLicenseString(String License)
        {
            return m_service.doCheckLic2(m_strDeviceId, License);
        }
        override protected async Task<String> GetLicenseDataAsync(String DeviceId)
        {
            return m_service.doMultipleCheckLic(m_strDeviceId);
        }
        public override Boolean Initialize()
        {
            try
            {
                // Any exception from the base setup or from starting the transport is logged and
                // reported as false, and m_service then keeps its previous value.
                base.Initialize();
                // Kept after base.Initialize because getLiveTransport reads the address and token
                // fields.
                m_service = getLiveTransport();
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexUpdateTask::Initialize error: " + e.Message);
                return false;
            }
        }
        protected override Task SendReportErrorAsync(String sCode, String sDescription, String sIMEI, String gui, String lic, String Version)
        {
            // Unlike the other hooks, this call runs on a thread-pool thread, so the caller can go
            // on while the report is sent. The transport takes the IMEI first, then the code and
            // description.
            return Task.Run(async () =>
            {
                m_service.doSendReportError(sIMEI, sCode, sDescription, gui, lic, Version);
            });
        }
        /// <summary>
        /// A token endpoint selects REST with the token settings, and anything else gets SOAP.
        /// </summary>
        public LiveTransport getLiveTransport()
        {
            // Invalid protocol ? We use the previous wcf or rest: ws(s):// goes as http(s)://
            String strAddress = m_strDefaultAddress;
            if (strAddress.StartsWith("ws", StringComparison.OrdinalIgnoreCase))
                strAddress = "http" + strAddress.Substring(2);

            // start() is called on whichever transport is built, and its result is what gets
            // returned and stored.
            if (!String.IsNullOrEmpty(m_strIdsTokenEndpoint))
                return new RestJsonTransport(
                            strAddress,
                            m_strIdsTokenEndpoint,
                            m_strIdsClientId,
                            m_strIdsClientSecret,
                            m_strIdsScope,
                            m_strIdsGrantType,
                            false
                            ).start();
            else
                return new LiveSoapTransport(strAddress).start();
        }
    };
}
