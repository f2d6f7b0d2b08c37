/*
 * Defines the callback a socket server raises with itself, the host name and the client stream.
 */
using System.IO;

namespace IotWeb.Common
{
	public delegate void ConnectionHandler(ISocketServer sender, string hostname, Stream client);
}
