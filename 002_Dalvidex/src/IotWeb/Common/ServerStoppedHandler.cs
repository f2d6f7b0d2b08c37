/*
 * Defines the callback raised with the server that has stopped.
 */
namespace IotWeb.Common
{
	public delegate void ServerStoppedHandler(IServer server);
}
