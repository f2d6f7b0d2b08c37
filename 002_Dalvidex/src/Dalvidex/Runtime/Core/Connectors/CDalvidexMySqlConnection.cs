using System;
using MySqlConnector;
using WeldaNex;
using Dalvidex.SqlManage;

namespace Dalvidex.Runtime.Core.Connectors
{
	// -------------------------------------------------------------------
	/// <summary>
	/// <p>Clase CDalvidexMySqlConnection. The MySQL/MariaDB driver over MySqlConnector.</p>
	/// The connection string is the application's: only the keys MySqlConnector knows (Server,
	/// Database, Uid, Pwd, Port, …) reach the server, the others (Provider, Top Allowed, …) stay
	/// Dalvidex settings. Server errors come out as MySqlException.
	/// </summary>
	// -------------------------------------------------------------------
	public class CDalvidexMySqlConnection : DalvidexConnectionBase {
		#region MEMBERS
		protected MySqlConnection m_conn;
		protected long m_nLastInsertedId = -1;
		protected long m_nLastRowsAffected = -1;
		#endregion MEMBERS

		#region PROPERTIES
		public string DbmsName => "mysql";

		public override string Database => GetConnectionParam("database");
		public override string DataSource => GetConnectionParam("server");
		public override string ServerVersion => m_conn?.ServerVersion;
		public override bool AcceptsParsedSentences => true;
		#endregion PROPERTIES

		#region METHODS
		public override bool Open() {
			if (m_state != ConnectionState.Closed)
				return true;
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
			if (m_lstParams != null) {
				foreach (var param in m_lstParams) {
					try {
						builder[param.Key.Trim()] = param.Value;
					} catch (ArgumentException) {
						// Not a MySqlConnector key.
					}
				}
			}
			m_conn = new MySqlConnection(builder.ConnectionString);
			try {
				m_conn.Open();
			} catch (Exception) {
				m_conn.Dispose();
				m_conn = null;
				throw;
			}
			m_state = ConnectionState.Open;
			return true;
		} // Open

		public override bool Open(string ConnectionString) {
			this.ConnectionString = ConnectionString;
			return Open();
		} // Open

		public override void Close() {
			if (m_trans != null) {
				m_trans.Dispose();
				m_trans = null;
			}
			if (m_conn != null) {
				m_conn.Dispose();
				m_conn = null;
			}
			m_state = ConnectionState.Closed;
		} // Close

		private MySqlCommand NewCommand(string Sentence) {
			Open();
			return new MySqlCommand(Sentence, m_conn, (MySqlTransaction)m_trans);
		} // NewCommand

		public override bool Execute(string Sentence) {
			m_nLastInsertedId = m_nLastRowsAffected = -1;
			using (MySqlCommand cmd = NewCommand(Sentence)) {
				m_nLastRowsAffected = cmd.ExecuteNonQuery();
				m_nLastInsertedId = cmd.LastInsertedId;
			}
			return true;
		} // Execute

		public override bool Execute(CSqlParser Sentence) {
			return Execute(Sentence.RegenerateSql());
		} // Execute

		/// <summary>
		/// MaxRows is left to the sentence. With CloseConnection the reader carries this connection
		/// and closes it when it is closed.
		/// </summary>
		public override WeldaNex.DbDataReader CreateDataReader(string Sentence, int MaxRows, bool CloseConnection = false) {
			MySqlCommand cmd = NewCommand(Sentence);
			try {
				CDalvidexMySqlDataReader rs = new CDalvidexMySqlDataReader(cmd.ExecuteReader(), cmd);
				if (CloseConnection)
					rs.Connection = this;
				return rs;
			} catch (Exception) {
				cmd.Dispose();
				throw;
			}
		} // CreateDataReader

		public override long LastInsertedRowId() {
			return m_nLastInsertedId;
		} // LastInsertedRowId

		public override long LastRowsAffected() {
			return m_nLastRowsAffected;
		} // LastRowsAffected

		public override void BeginTrans() {
			Open();
			if (m_trans == null)
				m_trans = m_conn.BeginTransaction();
		} // BeginTrans

		#endregion METHODS
	} // CDalvidexMySqlConnection
} // Dalvidex.Runtime.Core.Connectors
