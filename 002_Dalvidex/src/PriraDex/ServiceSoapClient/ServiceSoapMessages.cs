/*
 * Request and response message contracts for the operations of one SOAP service, one pair per
 * operation. Each outer class holds a single Body field. That field's MessageBodyMember name and
 * namespace set the element written directly inside the SOAP body, because IsWrapped = false stops
 * the contract from adding a wrapper of its own. The inner DataContract class supplies that
 * element's children, written in the sequence set by each DataMember Order. Request bodies carry
 * only strings and longs, and each response body carries one result of type string, bool, long or
 * byte[]. No state is shared between the classes.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

// The message contracts of ServiceSoap (SOAP 1.1, document/literal, wrapped): each request wraps its
// body element <Op> and each response <OpResponse> with one <OpResult>, in the service namespace.
// Operations that nothing here calls carry an empty request body.
namespace PriraDex.ServiceSoapClient
{
    [MessageContract(IsWrapped = false)]
    public partial class GetPendingProvisioningRequest
    {
        /// <summary>
        /// The element name and namespace here, not the class or field name, are what go on the
        /// wire. Renaming GetPendingProvisioningRequest or Body leaves the XML unchanged, but
        /// editing Name or Namespace changes the element the service receives.
        /// </summary>
        [MessageBodyMember(Name = "GetPendingProvisioning", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetPendingProvisioningRequestBody Body;

        /// <summary>
        /// Leaves Body null; the serializer then has no body object to write children from.
        /// </summary>
        public GetPendingProvisioningRequest() { }
        /// <summary>
        /// Stores the given body object itself, so later changes to that object before sending
        /// still appear in the message.
        /// </summary>
        public GetPendingProvisioningRequest(GetPendingProvisioningRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetPendingProvisioningRequestBody
    {
        /// <summary>
        /// With no Name on the DataMember, the field name becomes the element name exactly as
        /// spelled and cased, in the DataContract namespace. EmitDefaultValue = false drops a null
        /// string entirely instead of writing a nil element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        /// <summary>
        /// Order places license after database; swapping the two Order values swaps the elements in
        /// the XML the service reads.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetPendingProvisioningResponse
    {
        /// <summary>
        /// A reply's body element must carry this name and namespace for its content to bind to
        /// Body.
        /// </summary>
        [MessageBodyMember(Name = "GetPendingProvisioningResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetPendingProvisioningResponseBody Body;

        /// <summary>
        /// The parameterless form leaves Body null until it is assigned.
        /// </summary>
        public GetPendingProvisioningResponse() { }
        public GetPendingProvisioningResponse(GetPendingProvisioningResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetPendingProvisioningResponseBody
    {
        /// <summary>
        /// The DataContractSerializer runs no field initializers when reading, so this stays null
        /// if the reply omits the element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetPendingProvisioningResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeviceIsReadyForProvisioningTaskRequest
    {
        /// <summary>
        /// Same two leading children as GetPendingProvisioning, with idTask appended as a third.
        /// </summary>
        [MessageBodyMember(Name = "DeviceIsReadyForProvisioningTask", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeviceIsReadyForProvisioningTaskRequestBody Body;

        public DeviceIsReadyForProvisioningTaskRequest() { }
        public DeviceIsReadyForProvisioningTaskRequest(DeviceIsReadyForProvisioningTaskRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeviceIsReadyForProvisioningTaskRequestBody
    {
        /// <summary>
        /// Example: with database set, license null and idTask set, the body holds a database
        /// element then an idTask element. License is simply absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
        /// <summary>
        /// Order 2 keeps idTask last; a new member meant to follow it needs an Order above 2.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)] public string idTask;
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeviceIsReadyForProvisioningTaskResponse
    {
        /// <summary>
        /// This reply pairs with the request above only through this element name.
        /// </summary>
        [MessageBodyMember(Name = "DeviceIsReadyForProvisioningTaskResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeviceIsReadyForProvisioningTaskResponseBody Body;

        public DeviceIsReadyForProvisioningTaskResponse() { }
        public DeviceIsReadyForProvisioningTaskResponse(DeviceIsReadyForProvisioningTaskResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeviceIsReadyForProvisioningTaskResponseBody
    {
        /// <summary>
        /// Read as a string and left null when absent; any parsing of its content happens outside
        /// these classes.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string DeviceIsReadyForProvisioningTaskResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeviceCancelProvisioningTaskRequest
    {
        /// <summary>
        /// The children match DeviceIsReadyForProvisioningTask field for field, so only this
        /// element name tells the two operations apart.
        /// </summary>
        [MessageBodyMember(Name = "DeviceCancelProvisioningTask", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeviceCancelProvisioningTaskRequestBody Body;

        public DeviceCancelProvisioningTaskRequest() { }
        public DeviceCancelProvisioningTaskRequest(DeviceCancelProvisioningTaskRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeviceCancelProvisioningTaskRequestBody
    {
        /// <summary>
        /// database, license and idTask are written in Order 0, 1, 2; any left null are skipped.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
        [DataMember(EmitDefaultValue = false, Order = 2)] public string idTask;
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeviceCancelProvisioningTaskResponse
    {
        /// <summary>
        /// Binds the reply element of the same operation name with the Response suffix.
        /// </summary>
        [MessageBodyMember(Name = "DeviceCancelProvisioningTaskResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeviceCancelProvisioningTaskResponseBody Body;

        public DeviceCancelProvisioningTaskResponse() { }
        public DeviceCancelProvisioningTaskResponse(DeviceCancelProvisioningTaskResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeviceCancelProvisioningTaskResponseBody
    {
        /// <summary>
        /// Null when the reply carries no result element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string DeviceCancelProvisioningTaskResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class VersionDalviDexLiveRequest
    {
        /// <summary>
        /// The body class has no members, so this element is written with no children at all.
        /// </summary>
        [MessageBodyMember(Name = "VersionDalviDexLive", Namespace = "http://www.vendor.example/", Order = 0)]
        public VersionDalviDexLiveRequestBody Body;

        public VersionDalviDexLiveRequest() { }
        /// <summary>
        /// Still needs a body instance, even an empty one, to produce the element.
        /// </summary>
        public VersionDalviDexLiveRequest(VersionDalviDexLiveRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class VersionDalviDexLiveRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class VersionDalviDexLiveResponse
    {
        /// <summary>
        /// The reply is the only carrier of data for this operation, since the request sends
        /// nothing but its element.
        /// </summary>
        [MessageBodyMember(Name = "VersionDalviDexLiveResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public VersionDalviDexLiveResponseBody Body;

        public VersionDalviDexLiveResponse() { }
        public VersionDalviDexLiveResponse(VersionDalviDexLiveResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class VersionDalviDexLiveResponseBody
    {
        /// <summary>
        /// String result, null when absent from the reply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string VersionDalviDexLiveResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetNameAppRequest
    {
        /// <summary>
        /// Another empty request: the outer element alone identifies the operation.
        /// </summary>
        [MessageBodyMember(Name = "GetNameApp", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetNameAppRequestBody Body;

        public GetNameAppRequest() { }
        public GetNameAppRequest(GetNameAppRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetNameAppRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetNameAppResponse
    {
        /// <summary>
        /// Binds the reply element for GetNameApp.
        /// </summary>
        [MessageBodyMember(Name = "GetNameAppResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetNameAppResponseBody Body;

        public GetNameAppResponse() { }
        public GetNameAppResponse(GetNameAppResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetNameAppResponseBody
    {
        /// <summary>
        /// Left null rather than empty when the service omits the element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetNameAppResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GenerateInstallRequest
    {
        /// <summary>
        /// Request element for GenerateInstall; its two children follow in the order below.
        /// </summary>
        [MessageBodyMember(Name = "GenerateInstall", Namespace = "http://www.vendor.example/", Order = 0)]
        public GenerateInstallRequestBody Body;

        public GenerateInstallRequest() { }
        public GenerateInstallRequest(GenerateInstallRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GenerateInstallRequestBody
    {
        /// <summary>
        /// deviceId comes first here, ahead of database, the reverse of the operations that lead
        /// with database. Keeping Order values as shown keeps that sequence.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string deviceId;
        /// <summary>
        /// Order 1 places database second; a null database leaves deviceId as the only child.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)] public string database;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GenerateInstallResponse
    {
        [MessageBodyMember(Name = "GenerateInstallResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GenerateInstallResponseBody Body;

        public GenerateInstallResponse() { }
        public GenerateInstallResponse(GenerateInstallResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GenerateInstallResponseBody
    {
        /// <summary>
        /// String result, null when the reply has no such element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GenerateInstallResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class ValidateLoginRequest
    {
        /// <summary>
        /// Empty body; the request element carries no children.
        /// </summary>
        [MessageBodyMember(Name = "ValidateLogin", Namespace = "http://www.vendor.example/", Order = 0)]
        public ValidateLoginRequestBody Body;

        public ValidateLoginRequest() { }
        public ValidateLoginRequest(ValidateLoginRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class ValidateLoginRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class ValidateLoginResponse
    {
        /// <summary>
        /// Reply element name the result binds under.
        /// </summary>
        [MessageBodyMember(Name = "ValidateLoginResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public ValidateLoginResponseBody Body;

        public ValidateLoginResponse() { }
        public ValidateLoginResponse(ValidateLoginResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class ValidateLoginResponseBody
    {
        /// <summary>
        /// Null when missing from the reply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string ValidateLoginResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class InvalidateReplicatorLicenseRequest
    {
        /// <summary>
        /// Empty body, so the request is only its element in the service namespace.
        /// </summary>
        [MessageBodyMember(Name = "InvalidateReplicatorLicense", Namespace = "http://www.vendor.example/", Order = 0)]
        public InvalidateReplicatorLicenseRequestBody Body;

        public InvalidateReplicatorLicenseRequest() { }
        public InvalidateReplicatorLicenseRequest(InvalidateReplicatorLicenseRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class InvalidateReplicatorLicenseRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class InvalidateReplicatorLicenseResponse
    {
        [MessageBodyMember(Name = "InvalidateReplicatorLicenseResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public InvalidateReplicatorLicenseResponseBody Body;

        public InvalidateReplicatorLicenseResponse() { }
        public InvalidateReplicatorLicenseResponse(InvalidateReplicatorLicenseResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class InvalidateReplicatorLicenseResponseBody
    {
        /// <summary>
        /// Null when the reply omits it.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string InvalidateReplicatorLicenseResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class CheckLicRequest
    {
        /// <summary>
        /// Empty request body; compare CheckLic2, which sends deviceId and database.
        /// </summary>
        [MessageBodyMember(Name = "CheckLic", Namespace = "http://www.vendor.example/", Order = 0)]
        public CheckLicRequestBody Body;

        public CheckLicRequest() { }
        public CheckLicRequest(CheckLicRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class CheckLicRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class CheckLicResponse
    {
        [MessageBodyMember(Name = "CheckLicResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public CheckLicResponseBody Body;

        public CheckLicResponse() { }
        public CheckLicResponse(CheckLicResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class CheckLicResponseBody
    {
        /// <summary>
        /// String result, null when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string CheckLicResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class CheckLic2Request
    {
        /// <summary>
        /// Same children and order as GenerateInstall; only this element name differs.
        /// </summary>
        [MessageBodyMember(Name = "CheckLic2", Namespace = "http://www.vendor.example/", Order = 0)]
        public CheckLic2RequestBody Body;

        public CheckLic2Request() { }
        public CheckLic2Request(CheckLic2RequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class CheckLic2RequestBody
    {
        /// <summary>
        /// Written first; a null deviceId is omitted, leaving database alone under the wrapper.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string deviceId;
        /// <summary>
        /// Order 1 keeps database after deviceId.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)] public string database;
    }

    [MessageContract(IsWrapped = false)]
    public partial class CheckLic2Response
    {
        [MessageBodyMember(Name = "CheckLic2Response", Namespace = "http://www.vendor.example/", Order = 0)]
        public CheckLic2ResponseBody Body;

        public CheckLic2Response() { }
        public CheckLic2Response(CheckLic2ResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class CheckLic2ResponseBody
    {
        /// <summary>
        /// Null when the reply leaves the element out.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string CheckLic2Result;
    }

    [MessageContract(IsWrapped = false)]
    public partial class MultipleCheckLicRequest
    {
        /// <summary>
        /// Request with a single child.
        /// </summary>
        [MessageBodyMember(Name = "MultipleCheckLic", Namespace = "http://www.vendor.example/", Order = 0)]
        public MultipleCheckLicRequestBody Body;

        public MultipleCheckLicRequest() { }
        public MultipleCheckLicRequest(MultipleCheckLicRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class MultipleCheckLicRequestBody
    {
        /// <summary>
        /// The only member, so a null deviceId yields a request element with no children, the same
        /// XML as an empty body class.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string deviceId;
    }

    [MessageContract(IsWrapped = false)]
    public partial class MultipleCheckLicResponse
    {
        [MessageBodyMember(Name = "MultipleCheckLicResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public MultipleCheckLicResponseBody Body;

        public MultipleCheckLicResponse() { }
        public MultipleCheckLicResponse(MultipleCheckLicResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class MultipleCheckLicResponseBody
    {
        /// <summary>
        /// String result; null when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string MultipleCheckLicResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class PutClientIDRequest
    {
        /// <summary>
        /// Empty request body.
        /// </summary>
        [MessageBodyMember(Name = "PutClientID", Namespace = "http://www.vendor.example/", Order = 0)]
        public PutClientIDRequestBody Body;

        public PutClientIDRequest() { }
        public PutClientIDRequest(PutClientIDRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class PutClientIDRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class PutClientIDResponse
    {
        [MessageBodyMember(Name = "PutClientIDResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public PutClientIDResponseBody Body;

        public PutClientIDResponse() { }
        public PutClientIDResponse(PutClientIDResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class PutClientIDResponseBody
    {
        /// <summary>
        /// Null when the reply has no result element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string PutClientIDResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetReplicatorLicenseRequest
    {
        /// <summary>
        /// Empty request body.
        /// </summary>
        [MessageBodyMember(Name = "GetReplicatorLicense", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetReplicatorLicenseRequestBody Body;

        public GetReplicatorLicenseRequest() { }
        public GetReplicatorLicenseRequest(GetReplicatorLicenseRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetReplicatorLicenseRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetReplicatorLicenseResponse
    {
        [MessageBodyMember(Name = "GetReplicatorLicenseResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetReplicatorLicenseResponseBody Body;

        public GetReplicatorLicenseResponse() { }
        public GetReplicatorLicenseResponse(GetReplicatorLicenseResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetReplicatorLicenseResponseBody
    {
        /// <summary>
        /// String result, null when missing.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetReplicatorLicenseResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetFileLicenseRequest
    {
        /// <summary>
        /// Empty request body, written as a bare element.
        /// </summary>
        [MessageBodyMember(Name = "GetFileLicense", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetFileLicenseRequestBody Body;

        public GetFileLicenseRequest() { }
        public GetFileLicenseRequest(GetFileLicenseRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetFileLicenseRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetFileLicenseResponse
    {
        [MessageBodyMember(Name = "GetFileLicenseResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetFileLicenseResponseBody Body;

        public GetFileLicenseResponse() { }
        public GetFileLicenseResponse(GetFileLicenseResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetFileLicenseResponseBody
    {
        /// <summary>
        /// Null when the reply omits it.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetFileLicenseResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class EndUpdateFileRequest
    {
        /// <summary>
        /// Three string children, the last being version.
        /// </summary>
        [MessageBodyMember(Name = "EndUpdateFile", Namespace = "http://www.vendor.example/", Order = 0)]
        public EndUpdateFileRequestBody Body;

        public EndUpdateFileRequest() { }
        public EndUpdateFileRequest(EndUpdateFileRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class EndUpdateFileRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
        /// <summary>
        /// Order 2 places version after database and license; a null version is dropped rather than
        /// sent empty.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)] public string version;
    }

    [MessageContract(IsWrapped = false)]
    public partial class EndUpdateFileResponse
    {
        [MessageBodyMember(Name = "EndUpdateFileResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public EndUpdateFileResponseBody Body;

        public EndUpdateFileResponse() { }
        public EndUpdateFileResponse(EndUpdateFileResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class EndUpdateFileResponseBody
    {
        /// <summary>
        /// IsRequired makes the element mandatory in the reply, so a missing one fails
        /// deserialization instead of reading as false. A false value is still written and read
        /// normally.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public bool EndUpdateFileResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class UpdateVersionRequest
    {
        /// <summary>
        /// Carries database and license in the same order as IsUpdateReady and FileSize.
        /// </summary>
        [MessageBodyMember(Name = "UpdateVersion", Namespace = "http://www.vendor.example/", Order = 0)]
        public UpdateVersionRequestBody Body;

        public UpdateVersionRequest() { }
        public UpdateVersionRequest(UpdateVersionRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class UpdateVersionRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        /// <summary>
        /// Omitted when null, like every string member in this file.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class UpdateVersionResponse
    {
        [MessageBodyMember(Name = "UpdateVersionResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public UpdateVersionResponseBody Body;

        public UpdateVersionResponse() { }
        public UpdateVersionResponse(UpdateVersionResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class UpdateVersionResponseBody
    {
        /// <summary>
        /// Null when absent from the reply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string UpdateVersionResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetChunkUpdateFileRequest
    {
        /// <summary>
        /// The only request here that mixes numeric and string children.
        /// </summary>
        [MessageBodyMember(Name = "GetChunkUpdateFile", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetChunkUpdateFileRequestBody Body;

        public GetChunkUpdateFileRequest() { }
        public GetChunkUpdateFileRequest(GetChunkUpdateFileRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetChunkUpdateFileRequestBody
    {
        /// <summary>
        /// IsRequired leaves EmitDefaultValue at its default of true, so zero is still sent.
        /// Example: offset 0 and size 0 produce an offset element holding 0 then a size element
        /// holding 0.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public long offset;
        /// <summary>
        /// Written second, after offset and before any strings, as an xs:long; any value in the
        /// long range is accepted by the serializer.
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)] public long size;
        /// <summary>
        /// Orders 2 and 3 follow the two longs; nulls here are skipped without affecting the longs.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 3)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetChunkUpdateFileResponse
    {
        /// <summary>
        /// Reply element carrying the byte result.
        /// </summary>
        [MessageBodyMember(Name = "GetChunkUpdateFileResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetChunkUpdateFileResponseBody Body;

        public GetChunkUpdateFileResponse() { }
        public GetChunkUpdateFileResponse(GetChunkUpdateFileResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetChunkUpdateFileResponseBody
    {
        /// <summary>
        /// A byte array is carried as base64 text. For example, the bytes 1, 2, 3 travel as AQID.
        /// The field is null when the element is missing, which is distinct from a zero-length
        /// array.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public byte[] GetChunkUpdateFileResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetUpdateFileRequest
    {
        /// <summary>
        /// Empty request body.
        /// </summary>
        [MessageBodyMember(Name = "GetUpdateFile", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetUpdateFileRequestBody Body;

        public GetUpdateFileRequest() { }
        public GetUpdateFileRequest(GetUpdateFileRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetUpdateFileRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetUpdateFileResponse
    {
        [MessageBodyMember(Name = "GetUpdateFileResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetUpdateFileResponseBody Body;

        public GetUpdateFileResponse() { }
        public GetUpdateFileResponse(GetUpdateFileResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetUpdateFileResponseBody
    {
        /// <summary>
        /// This result arrives as a string, not bytes, unlike GetChunkUpdateFile.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetUpdateFileResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class IsUpdateReadyRequest
    {
        /// <summary>
        /// Same two children, in the same order, as UpdateVersion.
        /// </summary>
        [MessageBodyMember(Name = "IsUpdateReady", Namespace = "http://www.vendor.example/", Order = 0)]
        public IsUpdateReadyRequestBody Body;

        public IsUpdateReadyRequest() { }
        public IsUpdateReadyRequest(IsUpdateReadyRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class IsUpdateReadyRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class IsUpdateReadyResponse
    {
        [MessageBodyMember(Name = "IsUpdateReadyResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public IsUpdateReadyResponseBody Body;

        public IsUpdateReadyResponse() { }
        public IsUpdateReadyResponse(IsUpdateReadyResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class IsUpdateReadyResponseBody
    {
        /// <summary>
        /// Required bool: a reply without this element fails to deserialize rather than yielding
        /// false.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public bool IsUpdateReadyResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeleteUpdateRequest
    {
        /// <summary>
        /// Empty request body.
        /// </summary>
        [MessageBodyMember(Name = "DeleteUpdate", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeleteUpdateRequestBody Body;

        public DeleteUpdateRequest() { }
        public DeleteUpdateRequest(DeleteUpdateRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeleteUpdateRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class DeleteUpdateResponse
    {
        [MessageBodyMember(Name = "DeleteUpdateResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public DeleteUpdateResponseBody Body;

        public DeleteUpdateResponse() { }
        public DeleteUpdateResponse(DeleteUpdateResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class DeleteUpdateResponseBody
    {
        /// <summary>
        /// Null when the reply omits it.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string DeleteUpdateResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class FileSizeRequest
    {
        /// <summary>
        /// Sends database then license.
        /// </summary>
        [MessageBodyMember(Name = "FileSize", Namespace = "http://www.vendor.example/", Order = 0)]
        public FileSizeRequestBody Body;

        public FileSizeRequest() { }
        public FileSizeRequest(FileSizeRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class FileSizeRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class FileSizeResponse
    {
        [MessageBodyMember(Name = "FileSizeResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public FileSizeResponseBody Body;

        public FileSizeResponse() { }
        public FileSizeResponse(FileSizeResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class FileSizeResponseBody
    {
        /// <summary>
        /// Required long, so a reply missing it fails to deserialize instead of reading 0. A 0 that
        /// is present is read as 0.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public long FileSizeResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class SendReportErrorRequest
    {
        /// <summary>
        /// The widest request here, with six optional string children.
        /// </summary>
        [MessageBodyMember(Name = "SendReportError", Namespace = "http://www.vendor.example/", Order = 0)]
        public SendReportErrorRequestBody Body;

        public SendReportErrorRequest() { }
        public SendReportErrorRequest(SendReportErrorRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class SendReportErrorRequestBody
    {
        /// <summary>
        /// Six strings go out in Order 0 to 5: code, description, deviceId, database, license,
        /// version. Example: with only code and version set, the body holds a code element then a
        /// version element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string code;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string description;
        [DataMember(EmitDefaultValue = false, Order = 2)] public string deviceId;
        [DataMember(EmitDefaultValue = false, Order = 3)] public string database;
        [DataMember(EmitDefaultValue = false, Order = 4)] public string license;
        /// <summary>
        /// The last position; a new member placed after it needs an Order of 6 or more.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)] public string version;
    }

    [MessageContract(IsWrapped = false)]
    public partial class SendReportErrorResponse
    {
        [MessageBodyMember(Name = "SendReportErrorResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public SendReportErrorResponseBody Body;

        public SendReportErrorResponse() { }
        public SendReportErrorResponse(SendReportErrorResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class SendReportErrorResponseBody
    {
        /// <summary>
        /// Required bool; its absence from the reply is a deserialization failure, not false.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public bool SendReportErrorResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class SendReportLogRequest
    {
        [MessageBodyMember(Name = "SendReportLog", Namespace = "http://www.vendor.example/", Order = 0)]
        public SendReportLogRequestBody Body;

        public SendReportLogRequest() { }
        public SendReportLogRequest(SendReportLogRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class SendReportLogRequestBody
    {
        /// <summary>
        /// Unlike SendReportError, description here comes first, followed by database and license.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string description;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string database;
        /// <summary>
        /// Order 2 keeps license last.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)] public string license;
    }

    [MessageContract(IsWrapped = false)]
    public partial class SendReportLogResponse
    {
        [MessageBodyMember(Name = "SendReportLogResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public SendReportLogResponseBody Body;

        public SendReportLogResponse() { }
        public SendReportLogResponse(SendReportLogResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class SendReportLogResponseBody
    {
        /// <summary>
        /// Required bool, read the same way as SendReportErrorResult.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public bool SendReportLogResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetAttrRequest
    {
        /// <summary>
        /// Empty request body.
        /// </summary>
        [MessageBodyMember(Name = "GetAttr", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetAttrRequestBody Body;

        public GetAttrRequest() { }
        public GetAttrRequest(GetAttrRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetAttrRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetAttrResponse
    {
        [MessageBodyMember(Name = "GetAttrResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetAttrResponseBody Body;

        public GetAttrResponse() { }
        public GetAttrResponse(GetAttrResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetAttrResponseBody
    {
        /// <summary>
        /// String result, null when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetAttrResult;
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetFileRequest
    {
        /// <summary>
        /// Empty request body, written as a bare element.
        /// </summary>
        [MessageBodyMember(Name = "GetFile", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetFileRequestBody Body;

        public GetFileRequest() { }
        public GetFileRequest(GetFileRequestBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetFileRequestBody
    {
    }

    [MessageContract(IsWrapped = false)]
    public partial class GetFileResponse
    {
        [MessageBodyMember(Name = "GetFileResponse", Namespace = "http://www.vendor.example/", Order = 0)]
        public GetFileResponseBody Body;

        public GetFileResponse() { }
        public GetFileResponse(GetFileResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace = "http://www.vendor.example/")]
    public partial class GetFileResponseBody
    {
        /// <summary>
        /// String result; null when the reply has no such element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string GetFileResult;
    }

}
