using System;
using Dalvidex.Runtime.Core.Connectors;
using WeldaNex;
using Xunit;

namespace Dalvidex.Tests.Data
{
	/// <summary>
	/// The JSON connection against a server on 127.0.0.1.
	/// </summary>
	// The connections share one process-wide session table: the HTTP connection tests run one at a time.
	[Collection("HttpSessions")]
	public class JsonConnectionTests
	{
		private static (int, string) Reply(string Body)
		{
			if (Body.StartsWith("SELECT", StringComparison.Ordinal))
				return (200, "[{\"ID\":1,\"NAME\":\"Ana\"},{\"ID\":2,\"NAME\":\"Luis\"}]");
			if (Body.StartsWith("BAD", StringComparison.Ordinal))
				return (200, "{\"error\":\"no such table\"}");
			if (Body.StartsWith("DOWN", StringComparison.Ordinal))
				return (500, "down");
			return (200, "{\"recordsaffected\":2}");
		}

		[Fact]
		public void PostsSqlReadsRowsAndReportsAffectedRecords()
		{
			using (var server = new TestHttpServer((rq, body) => Reply(body)))
			using (var conn = new CDalvidexJsonConnection())
			{
				// OData mode used to send the sentence back and forth between the two overloads.
				conn.Open("Data Source=" + server.Url + ";odataformat=true");
				using (DbDataReader rs = conn.CreateDataReader("SELECT * FROM clients WHERE ID > 0", -1))
				{
					Assert.Equal("POST", server.LastMethod);
					Assert.True(rs.Read());
					Assert.Equal("Ana", rs.GetString("NAME"));
					Assert.True(rs.Read());
					Assert.False(rs.Read());
				}
				Assert.True(conn.Execute("UPDATE clients SET A = 1"));
				Assert.Equal("UPDATE clients SET A = 1\0", server.LastBody);
				Assert.Equal(2, conn.LastRowsAffected());

				// An error reply fails the statement, and the next one is sent alone.
				Assert.False(conn.Execute("BAD"));
				Assert.Equal(-1, conn.LastRowsAffected());
				Assert.Throws<Exception>(() => conn.CreateDataReader("BAD", -1));
				// So does a reply with an error status.
				Assert.False(conn.Execute("DOWN"));

				// Nested transactions send one batch, at the outer commit.
				conn.BeginTrans();
				conn.BeginTrans();
				conn.Execute("UPDATE clients SET A = 2");
				Assert.Null(conn.Commit());
				conn.Execute("UPDATE clients SET A = 3");
				conn.Commit();
				Assert.Equal("UPDATE clients SET A = 2\0UPDATE clients SET A = 3\0", server.LastBody);
			}
		}

		[Fact]
		public void GetPutsTheSentenceInTheQueryString()
		{
			using (var server = new TestHttpServer((rq, body) => Reply(Uri.UnescapeDataString(rq.Url.Query.TrimStart('?')))))
			using (var conn = new CDalvidexJsonConnection())
			{
				conn.Open("Data Source=" + server.Url + ";method=GET");
				using (DbDataReader rs = conn.CreateDataReader("SELECT 1", -1))
					Assert.True(rs.Read());
				Assert.Equal("GET", server.LastMethod);
				Assert.Equal("?SELECT 1", server.LastQuery);
			}
		}
	}
}
