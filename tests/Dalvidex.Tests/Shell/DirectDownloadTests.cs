using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using CytaRen;
using Newtonsoft.Json.Linq;
using PriraDex.Dalvidex.DalvidexUtils;
using Xunit;

namespace Dalvidex.Tests.Shell
{
	[Collection("WebSocketServer")]
	public class DirectDownloadTests : WebSocketClientTestBase
	{
		private readonly Data.TestHttpServer m_http;
		private readonly List<string> m_lstRequests = new List<string>();
		private string m_strListBody;

		public DirectDownloadTests() : base(Server => Server.DownloadFiles = TransferCommands.DownloadFilesAsync)
		{
			// The download site: POST /list names the app and its files, GET /file serves one.
			m_http = new Data.TestHttpServer((rq, body) =>
			{
				lock (m_lstRequests)
					m_lstRequests.Add(rq.HttpMethod + " " + rq.Url.PathAndQuery);
				if (rq.HttpMethod != "POST")
					return (200, "file body");
				m_strListBody = body;
				return (200, "{\"data\":{\"appname\":\"Demo\",\"files\":[{\"filename\":\"a.txt\",\"token\":\"T9\",\"folder\":\"\"}]}}");
			}, "");
		}

		public override void Dispose()
		{
			base.Dispose();
			m_http.Dispose();
		}

		[Fact]
		public async Task DirectDownloadPostsTheRequestAndReportsUntilTheEnd()
		{
			Assert.Equal("server_hello", (string)(await Receive())["command"]);

			JObject request = new JObject
			{
				["command"] = "directdownload",
				["url"] = m_http.Url + "list",
				["urlDF"] = m_http.Url + "file",
				["id"] = "S1",
				["token"] = "T1",
				["data"] = new JObject { ["pid"] = "P1", ["u"] = "U1" }
			};
			List<string> statuses = new List<string>();
			List<string> states = new List<string>();
			async Task Transfer()
			{
				statuses.Clear();
				states.Clear();
				await m_client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request.ToString())), WebSocketMessageType.Text, true, m_timeout.Token);
				while (!states.Contains("end"))
				{
					JObject frame = await Receive();
					if (frame["state"] != null)
						states.Add((string)frame["state"][StateKeys.DOWNLOAD_FILES]);
					else
						statuses.Add((string)frame["status"]);
				}
			}
			await Transfer();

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

			// A list address that refuses the connection is reported, and the transfer ends.
			var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			request["url"] = "http://127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port + "/list";
			closed.Stop();
			await Transfer();
			Assert.Equal(new[] { "start", "end" }, states);
			Assert.DoesNotContain("Starting file transfer.. ", statuses);
			Assert.Single(m_lstRequests);
		}
	}
}
