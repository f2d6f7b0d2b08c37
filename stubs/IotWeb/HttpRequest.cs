// Stand-in for IotWeb's HttpRequest (the IotWeb server library, which no package registry serves).
// Own code, written from its callers: the request line and headers the server stand-in reads.
using System.Collections.Generic;

namespace IotWeb.Common.Http
{
	public class HttpRequest
	{
		public string Method { get; internal set; }

		public string URI { get; internal set; }

		public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
	}
}
