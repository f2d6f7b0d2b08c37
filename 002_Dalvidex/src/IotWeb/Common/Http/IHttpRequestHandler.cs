/*
 * Declares handling of a request for a given URI, with the request, response and context.
 */
namespace IotWeb.Common.Http
{
	public interface IHttpRequestHandler
	{
		void HandleRequest(string uri, HttpRequest request, HttpResponse response, HttpContext context);
	}
}
