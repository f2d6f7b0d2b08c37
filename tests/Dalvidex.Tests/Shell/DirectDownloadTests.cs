using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CytaRen;
using Newtonsoft.Json.Linq;
using PriraDex.Dalvidex.DalvidexUtils;
using Xunit;

namespace Dalvidex.Tests.Shell
{
	[Collection("WebSocketServer")]
	public class DirectDownloadTests : IDisposable
	{
		private readonly HttpListener m_http = new HttpListener();
		private readonly DalvidexWebSocketServer m_server;
		private readonly ClientWebSocket m_client = new ClientWebSocket();
		private readonly CancellationTokenSource m_timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
		private readonly string m_strBase;
		private readonly List<string> m_lstRequests = new List<string>();
		private string m_strListBody;

		private static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public DirectDownloadTests()
		{
			// The download site: POST /list names the app and its files, GET /file serves one.
			m_strBase = "http://127.0.0.1:" + FreePort() + "/";
			m_http.Prefixes.Add(m_strBase);
			m_http.Start();
			Task.Run(Serve);

			int port = FreePort();
			m_server = new DalvidexWebSocketServer(port);
			WebSocketHandler handler = new WebSocketHandler(m_server);
			m_server.AddWebSocketRequestHandler("/", handler.WillAcceptRequest, handler.Connected);
			m_server.DownloadFiles = TransferCommands.DownloadFilesAsync;
			m_server.Start();
			m_client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), m_timeout.Token).Wait();
		}

		private async Task Serve()
		{
			while (m_http.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = await m_http.GetContextAsync(); }
				catch (Exception) { return; }

				lock (m_lstRequests)
					m_lstRequests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
				string reply = "file body";
				if (ctx.Request.HttpMethod == "POST")
				{
					m_strListBody = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					reply = "{\"data\":{\"appname\":\"Demo\",\"files\":[{\"filename\":\"a.txt\",\"token\":\"T9\",\"folder\":\"\"}]}}";
				}
				byte[] data = Encoding.UTF8.GetBytes(reply);
				ctx.Response.OutputStream.Write(data, 0, data.Length);
				ctx.Response.Close();
			}
		}

		public void Dispose()
		{
			m_client.Dispose();
			m_server.Stop();
			m_http.Close();
		}

		private async Task<JObject> Receive()
		{
			byte[] buffer = new byte[8192];
			StringBuilder text = new StringBuilder();
			WebSocketReceiveResult result;
			do
			{
				result = await m_client.ReceiveAsync(new ArraySegment<byte>(buffer), m_timeout.Token);
				text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
			} while (!result.EndOfMessage);
			return JObject.Parse(text.ToString());
		}

		[Fact]
		public async Task DirectDownloadPostsTheRequestAndReportsUntilTheEnd()
		{
			Assert.Equal("server_hello", (string)(await Receive())["command"]);

			JObject request = new JObject
			{
				["command"] = "directdownload",
				["url"] = m_strBase + "list",
				["urlDF"] = m_strBase + "file",
				["id"] = "S1",
				["token"] = "T1",
				["data"] = new JObject { ["pid"] = "P1", ["u"] = "U1" }
			};
			await m_client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request.ToString())), WebSocketMessageType.Text, true, m_timeout.Token);

			List<string> statuses = new List<string>();
			List<string> states = new List<string>();
			while (!states.Contains("end"))
			{
				JObject frame = await Receive();
				if (frame["state"] != null)
					states.Add((string)frame["state"][StateKeys.DOWNLOAD_FILES]);
				else
					statuses.Add((string)frame["status"]);
			}

			// The whole request goes to the list address.
			Assert.True(JToken.DeepEquals(request, JObject.Parse(m_strListBody)));
			Assert.Equal("POST /list", m_lstRequests[0]);
			Assert.Equal(new[] { "start", "end" }, states);
			Assert.Contains("Starting file transfer.. ", statuses);
			Assert.Equal("All files transferred.", statuses[statuses.Count - 1]);

			// The app folder is WinRT storage, absent here: the failure is reported, not thrown,
			// and no file is fetched into a folder that does not exist.
			string failure = statuses[statuses.Count - 2];
			Assert.False(string.IsNullOrEmpty(failure));
			Assert.DoesNotContain(failure, new[] { "Starting file transfer.. ", "Downloading files..." });
			Assert.Single(m_lstRequests);
		}
	}
}
