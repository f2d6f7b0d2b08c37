// Stand-in for IotWeb's HttpResponse (the IotWeb server library, which no package registry serves).
// Own code, written from its callers: the status line and headers the server stand-in writes back.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IotWeb.Common.Http
{
	public class HttpResponse
	{
		public int StatusCode { get; set; } = 200;

		public string StatusText { get; set; } = "OK";

		public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

		internal void WriteHeaders(Stream output)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(StatusText).Append("\r\n");
			foreach (KeyValuePair<string, string> header in Headers)
				sb.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
			sb.Append("\r\n");

			byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
			output.Write(data, 0, data.Length);
			output.Flush();
		}
	}
}
