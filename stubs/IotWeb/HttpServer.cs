// Stand-in for IotWeb's HttpServer (the IotWeb server library, which no package registry serves).
// Own code, written from its callers (DalvidexWebSocketServer, MainPage): listens on a TCP port,
// reads each request's head and upgrades the ones a registered web socket handler accepts
// (RFC 6455 handshake); any other request is answered 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using IotWeb.Common.Http;

namespace IotWeb.Server
{
	public class HttpServer
	{
		private const string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		private readonly Dictionary<string, Tuple<Func<string, string, bool>, Action<WebSocket>>> m_webSocketHandlers =
			new Dictionary<string, Tuple<Func<string, string, bool>, Action<WebSocket>>>();
		private TcpListener m_listener;

		public int Port { get; private set; }

		public bool Running { get; private set; }

		public HttpServer(int port)
		{
			Port = port;
		}

		/// <summary>
		/// Registers a web socket handler for the requests whose path starts with uri: willAccept
		/// decides on (path, protocol), connected gets each upgraded socket.
		/// </summary>
		public void AddWebSocketRequestHandler(string uri, Func<string, string, bool> willAccept, Action<WebSocket> connected)
		{
			lock (m_webSocketHandlers)
				m_webSocketHandlers[uri] = Tuple.Create(willAccept, connected);
		}

		public void Start()
		{
			if (Running)
				return;

			m_listener = new TcpListener(IPAddress.Any, Port);
			m_listener.Start();
			Running = true;
			Task.Run(AcceptLoop);
		}

		public void Stop()
		{
			if (!Running)
				return;

			Running = false;
			m_listener.Stop();
		}

		private async Task AcceptLoop()
		{
			while (Running)
			{
				TcpClient client;
				try
				{
					client = await m_listener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => HandleClient(client));
			}
		}

		private void HandleClient(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			try
			{
				HttpRequest request = ReadRequest(stream);
				HttpResponse response = new HttpResponse();
				Action<WebSocket> connected = FindWebSocketHandler(request);

				if (connected == null)
				{
					response.StatusCode = 404;
					response.StatusText = "Not Found";
					response.Headers["Content-Length"] = "0";
					response.Headers["Connection"] = "close";
					response.WriteHeaders(stream);
					client.Dispose();
					return;
				}

				string key = request.Headers["Sec-WebSocket-Key"].Trim();
				byte[] hash = SHA1.HashData(Encoding.ASCII.GetBytes(key + WEBSOCKET_GUID));
				response.StatusCode = 101;
				response.StatusText = "Switching Protocols";
				response.Headers["Upgrade"] = "websocket";
				response.Headers["Connection"] = "Upgrade";
				response.Headers["Sec-WebSocket-Accept"] = Convert.ToBase64String(hash);
				response.WriteHeaders(stream);

				WebSocket socket = new WebSocket(stream);
				connected(socket);
				socket.Run();
			}
			catch (Exception)
			{
				client.Dispose();
			}
		}

		private Action<WebSocket> FindWebSocketHandler(HttpRequest request)
		{
			string upgrade;
			if (!request.Headers.TryGetValue("Upgrade", out upgrade) ||
				!string.Equals(upgrade.Trim(), "websocket", StringComparison.OrdinalIgnoreCase) ||
				!request.Headers.ContainsKey("Sec-WebSocket-Key"))
				return null;

			string protocol;
			request.Headers.TryGetValue("Sec-WebSocket-Protocol", out protocol);

			lock (m_webSocketHandlers)
			{
				foreach (KeyValuePair<string, Tuple<Func<string, string, bool>, Action<WebSocket>>> entry in m_webSocketHandlers)
				{
					if (request.URI.StartsWith(entry.Key, StringComparison.Ordinal) && entry.Value.Item1(request.URI, protocol))
						return entry.Value.Item2;
				}
			}
			return null;
		}

		private static HttpRequest ReadRequest(Stream stream)
		{
			HttpRequest request = new HttpRequest();
			string[] requestLine = ReadLine(stream).Split(' ');
			if (requestLine.Length < 3)
				throw new InvalidDataException("Bad request line.");

			request.Method = requestLine[0];
			request.URI = requestLine[1];

			string line;
			while ((line = ReadLine(stream)).Length > 0)
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
					request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			return request;
		}

		private static string ReadLine(Stream stream)
		{
			StringBuilder sb = new StringBuilder();
			while (true)
			{
				int b = stream.ReadByte();
				if (b < 0)
					throw new EndOfStreamException();
				if (b == '\n')
					break;
				if (b != '\r')
					sb.Append((char)b);
				if (sb.Length > 8192)
					throw new InvalidDataException("Request line too long.");
			}
			return sb.ToString();
		}
	}
}
