/*
 * Extends the server contract with a listening port and a settable connection callback.
 */
namespace IotWeb.Common
{
	public interface ISocketServer : IServer
	{
		int Port { get; }

		ConnectionHandler ConnectionRequested { get; set; }
	}
}
