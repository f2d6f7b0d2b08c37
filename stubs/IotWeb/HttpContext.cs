// Stand-in for IotWeb's HttpContext (the IotWeb server library, which no package registry serves).
// Own code: the connection a request arrived on, as the server stand-in knows it.
using System.Net;

namespace IotWeb.Common.Http
{
	public class HttpContext
	{
		public IPEndPoint RemoteEndPoint { get; internal set; }
	}
}
