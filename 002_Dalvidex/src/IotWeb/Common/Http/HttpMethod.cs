/*
 * Lists the five HTTP request methods the web layer names: GET, HEAD, POST, PUT and DELETE.
 */
namespace IotWeb.Common.Http
{
	public enum HttpMethod
	{
		Get,
		Head,
		Post,
		Put,
		Delete
	}
}
