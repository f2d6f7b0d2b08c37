/*
 * Declares a filter with a hook that runs before the request and returns a bool, and a hook that
 * runs after it.
 */
namespace IotWeb.Common.Http
{
	public interface IHttpFilter
	{
		bool Before(HttpRequest request, HttpResponse response, HttpContext context);

		void After(HttpRequest request, HttpResponse response, HttpContext context);
	}
}
