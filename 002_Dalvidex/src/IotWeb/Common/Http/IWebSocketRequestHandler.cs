/*
 * Declares a web socket handler that first decides whether to accept a URI and protocol, then
 * receives the connected socket.
 */
namespace IotWeb.Common.Http
{
	public interface IWebSocketRequestHandler
	{
		bool WillAcceptRequest(string uri, string protocol);

		void Connected(WebSocket socket);
	}
}
