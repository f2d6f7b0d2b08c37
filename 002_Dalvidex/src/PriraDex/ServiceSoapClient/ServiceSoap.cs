using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PriraDex.ServiceSoapClient {
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://www.vendor.example/", ConfigurationName="ServiceSoapClient.ServiceSoap")]
    public interface ServiceSoap {
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetPendingProvisioning", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetPendingProvisioningResponse> GetPendingProvisioningAsync(PriraDex.ServiceSoapClient.GetPendingProvisioningRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/DeviceIsReadyForProvisioningTask", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.DeviceIsReadyForProvisioningTaskResponse> DeviceIsReadyForProvisioningTaskAsync(PriraDex.ServiceSoapClient.DeviceIsReadyForProvisioningTaskRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/DeviceCancelProvisioningTask", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.DeviceCancelProvisioningTaskResponse> DeviceCancelProvisioningTaskAsync(PriraDex.ServiceSoapClient.DeviceCancelProvisioningTaskRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/VersionDalviDexLive", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.VersionDalviDexLiveResponse> VersionDalviDexLiveAsync(PriraDex.ServiceSoapClient.VersionDalviDexLiveRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetNameApp", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetNameAppResponse> GetNameAppAsync(PriraDex.ServiceSoapClient.GetNameAppRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GenerateInstall", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GenerateInstallResponse> GenerateInstallAsync(PriraDex.ServiceSoapClient.GenerateInstallRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/ValidateLogin", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.ValidateLoginResponse> ValidateLoginAsync(PriraDex.ServiceSoapClient.ValidateLoginRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/InvalidateReplicatorLicense", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.InvalidateReplicatorLicenseResponse> InvalidateReplicatorLicenseAsync(PriraDex.ServiceSoapClient.InvalidateReplicatorLicenseRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/CheckLic", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.CheckLicResponse> CheckLicAsync(PriraDex.ServiceSoapClient.CheckLicRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/CheckLic2", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.CheckLic2Response> CheckLic2Async(PriraDex.ServiceSoapClient.CheckLic2Request request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/MultipleCheckLic", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.MultipleCheckLicResponse> MultipleCheckLicAsync(PriraDex.ServiceSoapClient.MultipleCheckLicRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/PutClientID", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.PutClientIDResponse> PutClientIDAsync(PriraDex.ServiceSoapClient.PutClientIDRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetReplicatorLicense", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetReplicatorLicenseResponse> GetReplicatorLicenseAsync(PriraDex.ServiceSoapClient.GetReplicatorLicenseRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetFileLicense", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetFileLicenseResponse> GetFileLicenseAsync(PriraDex.ServiceSoapClient.GetFileLicenseRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/EndUpdateFile", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.EndUpdateFileResponse> EndUpdateFileAsync(PriraDex.ServiceSoapClient.EndUpdateFileRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/UpdateVersion", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.UpdateVersionResponse> UpdateVersionAsync(PriraDex.ServiceSoapClient.UpdateVersionRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetChunkUpdateFile", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetChunkUpdateFileResponse> GetChunkUpdateFileAsync(PriraDex.ServiceSoapClient.GetChunkUpdateFileRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetUpdateFile", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetUpdateFileResponse> GetUpdateFileAsync(PriraDex.ServiceSoapClient.GetUpdateFileRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/IsUpdateReady", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.IsUpdateReadyResponse> IsUpdateReadyAsync(PriraDex.ServiceSoapClient.IsUpdateReadyRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/DeleteUpdate", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.DeleteUpdateResponse> DeleteUpdateAsync(PriraDex.ServiceSoapClient.DeleteUpdateRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/FileSize", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.FileSizeResponse> FileSizeAsync(PriraDex.ServiceSoapClient.FileSizeRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/SendReportError", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.SendReportErrorResponse> SendReportErrorAsync(PriraDex.ServiceSoapClient.SendReportErrorRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/SendReportLog", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.SendReportLogResponse> SendReportLogAsync(PriraDex.ServiceSoapClient.SendReportLogRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetAttr", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetAttrResponse> GetAttrAsync(PriraDex.ServiceSoapClient.GetAttrRequest request);
        
        [OperationContractAttribute(Action="http://www.vendor.example/GetFile", ReplyAction="*")]
        System.Threading.Tasks.Task<PriraDex.ServiceSoapClient.GetFileResponse> GetFileAsync(PriraDex.ServiceSoapClient.GetFileRequest request);
    }
}
