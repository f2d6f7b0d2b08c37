using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Dalvidex.Runtime.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalvidex.Tests.Runtime
{
	/// <summary>
	/// The app definition loaded the way the host loads it (LoadDalvidexApp over the host's file
	/// utilities), then its collections and objects as the runtime builds them.
	/// </summary>
	public class ApplicationLoadTests : IDisposable
	{
		private readonly string m_strDir;

		public ApplicationLoadTests()
		{
			m_strDir = Path.Combine(Path.GetTempPath(), "dalvidex-app-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_strDir);
		}

		public void Dispose()
		{
			SqliteConnection.ClearAllPools();
			Directory.Delete(m_strDir, true);
		}

		private void Write(string Name, string Text) { File.WriteAllText(Path.Combine(m_strDir, Name), Text); }

		private CDalvidexApplication Load(string Colls)
		{
			Write("mappings.xml",
				"<xone><collprops>" + Colls + "</collprops>" +
				"<file><app name='mapped' connstring='app.db'/></file></xone>");
			Write("app.xml", "<app name='Demo' version='2.5'/>");
			CDalvidexApplication app = CTestApplication.Create(new CTestFileUtils(m_strDir));
			Assert.True(app.LoadDalvidexApp("mappings.xml", "utf-8").Result);
			return app;
		}

		private CDalvidexUser User(string HashType, string Pwd)
		{
			CDalvidexApplication app = Load(
				"<coll name='Usuarios' sql='SELECT * FROM usuarios' idfieldname='ID' progid='AsGestion.CasUser'>" +
				"<prop name='LOGIN' type='T'/><prop name='PWD' type='T' hash-type='" + HashType + "'/></coll>");
			var user = (CDalvidexUser)app.GetSysCollection("Usuarios").CreateObject(false);
			user["PWD"] = Pwd;
			return user;
		}

		[Fact]
		public void AppDefinitionLoadsWithItsConnectionAndUserCollection()
		{
			CDalvidexApplication app = Load(
				"<coll name='Usuarios' sql='SELECT * FROM usuarios' idfieldname='ID' progid='AsGestion.CasUser'>" +
				"<prop name='LOGIN' type='T'/></coll>");

			// app.xml, read after the mappings, names the app and its version
			Assert.Equal("Demo", app.ApplicationName);
			Assert.Equal("2.5", app.GetGlobalMacro("##VERSION##"));
			// the app node's connection string is the main connection, on SQLite
			Assert.Equal("sqlite", app.GetConnection().DbmsTag);
			// the user collection makes user objects, which validate credentials
			Assert.IsType<CDalvidexUser>(app.GetSysCollection("Usuarios").CreateObject(false));
			Assert.Null(app.GetCollection("Missing"));
			// an app folder without its signed file list (checksum.xml) fails the integrity check
			Assert.False(app.InitIntegrityChecking().Result);
		}

		[Fact]
		public void PlainPasswordsMustMatchExactly()
		{
			CDalvidexUser user = User("", "secret");
			Assert.True(user.ValidateUserCredentials(new object[] { "secret" }));
			Assert.False(user.ValidateUserCredentials(new object[] { "Secret" }));
			Assert.False(user.ValidateUserCredentials(new object[] { "" }));

			CDalvidexUser noPwd = User("", "");
			Assert.True(noPwd.ValidateUserCredentials(new object[] { "" }));
			Assert.False(noPwd.ValidateUserCredentials(new object[] { "x" }));
		}

		[Fact]
		public void BcryptPasswordsAreVerifiedAgainstTheirHash()
		{
			CDalvidexUser user = User("bcrypt", BCrypt.Net.BCrypt.HashPassword("secret"));
			Assert.True(user.ValidateUserCredentials(new object[] { "secret" }));
			Assert.False(user.ValidateUserCredentials(new object[] { "secreT" }));

			// a stored value that is no hash refuses every password, its own text included
			CDalvidexUser broken = User("bcrypt", "not a hash");
			Assert.False(broken.ValidateUserCredentials(new object[] { "not a hash" }));
		}

		[Fact]
		public void GroupFormulasFollowTheFieldsTheyRead()
		{
			CDalvidexApplication app = Load(
				"<coll name='Lines' sql='SELECT * FROM lines' idfieldname='ID'>" +
				"<group id='1' disablevisible='[QTY] &gt; 5 and [PRICE] &lt; 100'>" +
				"<prop name='QTY' type='N' group='1'/><prop name='PRICE' type='N' group='1'/></group>" +
				"<group id='2' disablevisible='[QTY] + [PRICE] * 2 &gt; 20'><prop name='NAME' type='T' group='2'/></group>" +
				"<group id='3' disablevisible=\"[NAME] = 'Ana'\"><prop name='DAY' type='TD' group='3'/></group></coll>");
			CDalvidexDataObject line = app.GetCollection("Lines").CreateObject(false);
			// the group's formula, registered by the view layout, is evaluated on each object
			CDalvidexEvalData formula = line.Formulas["[QTY] > 5 and [PRICE] < 100"];
			CDalvidexEvalData sum = line.Formulas["[QTY] + [PRICE] * 2 > 20"];
			CDalvidexEvalData name = line.Formulas["[NAME] = 'Ana'"];

			// multiplication binds first: 10 + 5 * 2 is 20, not 30
			line["QTY"] = 10;
			line["PRICE"] = 5;
			Assert.False(sum.BoolValue);
			// texts compare whole
			line["NAME"] = "Eva";
			Assert.False(name.BoolValue);
			line["NAME"] = "Ana";
			Assert.True(name.BoolValue);
			// a date field is stored as yyyymmdd and reads back as dd/mm/yyyy
			line["DAY"] = "1/2/2024";
			Assert.Equal("01/02/2024", line["DAY"]);

			line["PRICE"] = 20;
			line["QTY"] = 7;
			Assert.True(formula.BoolValue);
			line["PRICE"] = 150;
			Assert.False(formula.BoolValue);
			line["PRICE"] = 99;
			line["QTY"] = 5;
			Assert.False(formula.BoolValue);
		}

		[Fact]
		public void ActionScriptsReachTheObjectAndItsCollection()
		{
			CDalvidexApplication app = Load(
				"<coll name='Lines' sql='SELECT * FROM lines' idfieldname='ID'>" +
				"<prop name='QTY' type='N'/><prop name='TOTAL' type='N'/>" +
				"<calc><action name='runscript'><script language='VBScript'>" +
				"This.Item(\"TOTAL\") = This.Item(\"QTY\") * This.OwnerCollection.PropertyCount\n" +
				"If This.Item(\"TOTAL\") &gt; 10 Then This.Variables(\"size\") = \"big\"\n" +
				"This.Variables(\"secs\") = Timer" +
				"</script></action></calc>" +
				"<wrong><action name='runscript'><script language='VBScript'>This.Nothing = 1</script></action></wrong></coll>");
			CDalvidexDataObject line = app.GetCollection("Lines").CreateObject(false);
			line["QTY"] = 7;

			Assert.True(line.ExecuteNode("calc"));
			Assert.Equal(14L, Convert.ToInt64(line["TOTAL"]));
			Assert.Equal("big", line.Variables["size"]);
			// Timer gives the seconds since midnight
			Assert.InRange(Convert.ToDouble(line.Variables["secs"]), 0, 86400);
			// a member the object does not have fails the script
			Assert.ThrowsAny<Exception>(() => line.ExecuteNode("wrong"));
		}

		[Fact]
		public void CollectionsBrowseTheirRowsIntoObjects()
		{
			using (var conn = new SqliteConnection("Data Source=" + Path.Combine(m_strDir, "app.db")))
			{
				conn.Open();
				var cmd = conn.CreateCommand();
				cmd.CommandText = "CREATE TABLE lines (ID INTEGER PRIMARY KEY, NAME TEXT, QTY INTEGER); " +
					"INSERT INTO lines (NAME, QTY) VALUES ('bolt', 3), ('nut', 9), ('washer', 5)";
				cmd.ExecuteNonQuery();
			}
			CDalvidexApplication app = Load(
				"<coll name='Lines' sql='SELECT * FROM lines' idfieldname='ID' sort='QTY DESC'>" +
				"<prop name='NAME' type='T'/><prop name='QTY' type='N'/></coll>" +
				"<coll name='Sums' sql='SELECT MIN(ID) AS ID, NAME, SUM(QTY) AS QTY FROM lines WHERE QTY &gt; 3 GROUP BY NAME' idfieldname='ID'>" +
				"<prop name='NAME' type='T'/></coll>");
			CDalvidexDataCollection lines = app.GetCollection("Lines");

			// rows come in the collection's sort order, each as a data object
			Assert.Equal(new[] { "nut", "washer", "bolt" }, Browse(lines));
			// a filter narrows the browse
			lines.Filter = "QTY > 4";
			Assert.Equal(new[] { "nut", "washer" }, Browse(lines));
			// on a grouped query the filter joins HAVING and the query's own WHERE stays
			CDalvidexDataCollection sums = app.GetCollection("Sums");
			sums.Filter = "NAME <> 'nut'";
			Assert.Equal(new[] { "washer" }, Browse(sums));
		}

		private static List<string> Browse(CDalvidexDataCollection Coll)
		{
			var names = new List<string>();
			Assert.True(Coll.StartBrowse());
			for (; Coll.CurrentItem != null; Coll.MoveNext())
				names.Add((string)Coll.CurrentItem["NAME"]);
			Coll.EndBrowse();
			return names;
		}

		private static CDalvidexCssParser Css(string Text)
		{
			CDalvidexCssParser parser = new CDalvidexCssParser();
			Assert.True(parser.LoadFile(new MemoryStream(Encoding.UTF8.GetBytes(Text)), Encoding.UTF8));
			return parser;
		}

		[Fact]
		public void ApplicationFindsRulesByClassThroughExtendsAndVisualConditions()
		{
			CDalvidexApplication app = CTestApplication.Create(null);
			CTestApplication.Field<List<CDalvidexCssParser>>(app, "m_lstCssList").Add(Css(
				".base { fontsize: 14 } .money { extends: base; align: right } prop.money:N { forecolor: red }"));
			CTestApplication.Field<Dictionary<string, List<CDalvidexCssParser>>>(app, "m_lstConditionCssList")["tablet"] =
				new List<CDalvidexCssParser> { Css(".money { align: center }") };

			// the class lacks the attribute: its "extends" names the rule that has it
			Assert.Equal("14", app.FindStylesheetByClassName(".", "money", string.Empty, "fontsize").GetRuleValue("fontsize"));
			Assert.Equal("right", app.FindStylesheetByClassName(".money", "align").GetRuleValue("align"));
			// a class list is tried last class first, with the node prefix and type suffix
			Assert.Equal("red", app.FindStylesheetByClassName("prop.", "big money", ":N", "forecolor").GetRuleValue("forecolor"));
			Assert.Null(app.FindStylesheetByClassName(".money", "bgcolor"));

			// under the "tablet" condition its stylesheet wins, and what it lacks comes from the base
			app.SetVisualConditions("winrt:tablet", true);
			Assert.Equal("center", app.FindStylesheetByClassName(".money", "align").GetRuleValue("align"));
			Assert.Equal("14", app.FindStylesheetByClassName(".money", "fontsize").GetRuleValue("fontsize"));
		}

		[Fact]
		public void UsersReportTheirCredentialValidationMember()
		{
			CDalvidexApplication app = CTestApplication.Create(null);
			Assert.Equal("ValidateUserCredentials", app.GetTypeInfo("CDalvidexUser", "validateusercredentials")?.Name);
			Assert.Null(app.GetTypeInfo("CDalvidexDataObject", "ValidateUserCredentials"));
		}

		[Fact]
		public void RunningLoggerStops()
		{
			CDalvidexApplication app = CTestApplication.Create(null);
			typeof(CDalvidexApplication).GetField("m_locker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, new object());
			typeof(CDalvidexApplication).GetMethod("StartLogger", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
			Assert.True(Task.Run(app.StopLogger).Wait(10000));
		}
	}
}
