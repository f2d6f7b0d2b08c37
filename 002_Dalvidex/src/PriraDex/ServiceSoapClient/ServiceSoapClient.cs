/*
 * Calls the ServiceSoap contract over SOAP 1.1 through WCF's ClientBase. The constructor chooses a
 * BasicHttpBinding from the endpoint name and address, then binds the client to that address. Each
 * Async method copies its arguments into a request body, wraps it in the request type, and returns
 * the channel's task for the reply. The client holds no state of its own beyond what ClientBase
 * keeps for its channel.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace PriraDex.ServiceSoapClient
{
    /// <summary>
    /// WCF client of the update/licence service (ServiceSoap) over SOAP 1.1 (BasicHttpBinding).
    /// The flattened overloads build the request body from their arguments.
    /// </summary>
    public partial class ServiceSoapClient : ClientBase<ServiceSoap>
    {
        /// <summary>
        /// The only endpoint name; any other value makes GetBindingForEndpoint throw before a
        /// channel exists.
        /// </summary>
        public enum EndpointConfiguration
        {
            ServiceSoap
        }

        /// <summary>
        /// The same address string both selects the security mode in GetBindingForEndpoint and
        /// becomes the EndpointAddress, so the scheme in it decides both.
        /// </summary>
        public ServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
            : base(GetBindingForEndpoint(endpointConfiguration, remoteAddress), new EndpointAddress(remoteAddress))
        {
        }

        private static Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration, string remoteAddress)
        {
            if (endpointConfiguration != EndpointConfiguration.ServiceSoap)
            {
                throw new InvalidOperationException(string.Format("Could not find endpoint with name '{0}'.", endpointConfiguration));
            }
            BasicHttpBinding binding = new BasicHttpBinding();
            // Buffer, message size and reader quotas are raised to their maxima, so large replies
            // such as update file chunks are not refused by BasicHttpBinding's defaults.
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            // Cookies the service sets are kept by this client and sent back on its later calls.
            binding.AllowCookies = true;
            // An https service address needs transport security; http goes in the clear.
            if (remoteAddress.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                // Only the prefix "https", ignoring case, is checked. Transport mode secures the
                // HTTP connection with TLS and adds no SOAP message security.
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            return binding;
        }

        /// <summary>
        /// Every method below follows this shape. The field names set on each body give the SOAP
        /// element names, so arguments must be passed in each method's own order.
        /// </summary>
        public Task<GetPendingProvisioningResponse> GetPendingProvisioningAsync(string database, string license)
        {
            GetPendingProvisioningRequestBody body = new GetPendingProvisioningRequestBody();
            body.database = database; body.license = license;
            return base.Channel.GetPendingProvisioningAsync(new GetPendingProvisioningRequest(body));
        }

        public Task<DeviceIsReadyForProvisioningTaskResponse> DeviceIsReadyForProvisioningTaskAsync(string database, string license, string idTask)
        {
            DeviceIsReadyForProvisioningTaskRequestBody body = new DeviceIsReadyForProvisioningTaskRequestBody();
            body.database = database; body.license = license; body.idTask = idTask;
            return base.Channel.DeviceIsReadyForProvisioningTaskAsync(new DeviceIsReadyForProvisioningTaskRequest(body));
        }

        public Task<DeviceCancelProvisioningTaskResponse> DeviceCancelProvisioningTaskAsync(string database, string license, string idTask)
        {
            DeviceCancelProvisioningTaskRequestBody body = new DeviceCancelProvisioningTaskRequestBody();
            body.database = database; body.license = license; body.idTask = idTask;
            return base.Channel.DeviceCancelProvisioningTaskAsync(new DeviceCancelProvisioningTaskRequest(body));
        }

        /// <summary>
        /// Unlike most calls here, this one takes deviceId first and database second, and sends no
        /// license.
        /// </summary>
        public Task<GenerateInstallResponse> GenerateInstallAsync(string deviceId, string database)
        {
            GenerateInstallRequestBody body = new GenerateInstallRequestBody();
            body.deviceId = deviceId; body.database = database;
            return base.Channel.GenerateInstallAsync(new GenerateInstallRequest(body));
        }

        public Task<CheckLic2Response> CheckLic2Async(string deviceId, string database)
        {
            CheckLic2RequestBody body = new CheckLic2RequestBody();
            body.deviceId = deviceId; body.database = database;
            return base.Channel.CheckLic2Async(new CheckLic2Request(body));
        }

        /// <summary>
        /// Sends only the device id, without database or license.
        /// </summary>
        public Task<MultipleCheckLicResponse> MultipleCheckLicAsync(string deviceId)
        {
            MultipleCheckLicRequestBody body = new MultipleCheckLicRequestBody();
            body.deviceId = deviceId;
            return base.Channel.MultipleCheckLicAsync(new MultipleCheckLicRequest(body));
        }

        public Task<EndUpdateFileResponse> EndUpdateFileAsync(string database, string license, string version)
        {
            EndUpdateFileRequestBody body = new EndUpdateFileRequestBody();
            body.database = database; body.license = license; body.version = version;
            return base.Channel.EndUpdateFileAsync(new EndUpdateFileRequest(body));
        }

        public Task<UpdateVersionResponse> UpdateVersionAsync(string database, string license)
        {
            UpdateVersionRequestBody body = new UpdateVersionRequestBody();
            body.database = database; body.license = license;
            return base.Channel.UpdateVersionAsync(new UpdateVersionRequest(body));
        }

        /// <summary>
        /// Offset and size are sent as given; this method does no splitting or range checking
        /// itself.
        /// </summary>
        public Task<GetChunkUpdateFileResponse> GetChunkUpdateFileAsync(long offset, long size, string database, string license)
        {
            GetChunkUpdateFileRequestBody body = new GetChunkUpdateFileRequestBody();
            body.offset = offset; body.size = size; body.database = database; body.license = license;
            return base.Channel.GetChunkUpdateFileAsync(new GetChunkUpdateFileRequest(body));
        }

        public Task<IsUpdateReadyResponse> IsUpdateReadyAsync(string database, string license)
        {
            IsUpdateReadyRequestBody body = new IsUpdateReadyRequestBody();
            body.database = database; body.license = license;
            return base.Channel.IsUpdateReadyAsync(new IsUpdateReadyRequest(body));
        }

        public Task<FileSizeResponse> FileSizeAsync(string database, string license)
        {
            FileSizeRequestBody body = new FileSizeRequestBody();
            body.database = database; body.license = license;
            return base.Channel.FileSizeAsync(new FileSizeRequest(body));
        }

        /// <summary>
        /// Six string arguments in a row; swapping any two still compiles, so callers must keep
        /// this order.
        /// </summary>
        public Task<SendReportErrorResponse> SendReportErrorAsync(string code, string description, string deviceId, string database, string license, string version)
        {
            SendReportErrorRequestBody body = new SendReportErrorRequestBody();
            body.code = code; body.description = description; body.deviceId = deviceId; body.database = database; body.license = license; body.version = version;
            return base.Channel.SendReportErrorAsync(new SendReportErrorRequest(body));
        }

        /// <summary>
        /// Unlike SendReportErrorAsync, this call sends no code, deviceId or version.
        /// </summary>
        public Task<SendReportLogResponse> SendReportLogAsync(string description, string database, string license)
        {
            SendReportLogRequestBody body = new SendReportLogRequestBody();
            body.description = description; body.database = database; body.license = license;
            return base.Channel.SendReportLogAsync(new SendReportLogRequest(body));
        }
    }
}
