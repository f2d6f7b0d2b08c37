/*
 * Lists the response outcomes the web layer can send; members take default ordinals from zero, not
 * numeric HTTP status codes, so Ok is 1.
 */
namespace IotWeb.Common.Http
{
	public enum HttpResponseCode
	{
		SwitchingProtocols,
		Ok,
		MovedPermanently,
		SeeOther,
		BadRequest,
		Unauthorized,
		Forbidden,
		NotFound,
		MethodNotAllowed,
		LengthRequired,
		RequestEntityTooLarge,
		InternalServerError,
		NotImplemented,
		VersionNotSupported
	}
}
