using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dalvidex.DalvidexUtils;
using Xunit;

namespace Dalvidex.Tests.Foundation
{
	// SaveFile and ParseFileAsync go through WinRT storage folders, which do not run here; the
	// reading, changing and writing they do is tested on the text.
	public class IniFileHandlerTests
	{
		private static async Task<CDalvidexIniFileHandler> Read(string Text)
		{
			var ini = new CDalvidexIniFileHandler(null);
			Assert.True(await ini.LoadFile("config.ini", new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(Text)))));
			return ini;
		}

		[Fact]
		public async Task ValuesAreReadChangedSavedAndReadAgain()
		{
			var ini = await Read("; device settings\r\nClientType = Mobile\r\nlicense=\r\n[Parametros]\r\nHostName=127.0.0.1\r\n# old\r\nLogLevel=3\r\n");

			Assert.Equal("Mobile", ini.GetValue("clienttype"));
			Assert.Equal("127.0.0.1", ini.GetValue("Parametros", "HostName"));
			Assert.Null(ini.GetValue("HostName"));
			Assert.Null(ini.GetValue("Parametros", "ClientType"));
			Assert.True(ini.SectionExists("parametros"));
			Assert.False(ini.SectionExists("Servers"));

			// As the replicator stores the licence the server sends, and a new key as the app does.
			ini.SetValue("License", "AB12");
			ini.SetValue("DeviceLoadingImage", "splash.png");

			var again = await Read(ini.GetText());
			Assert.Equal("AB12", again.GetValue("License"));
			Assert.Equal("splash.png", again.GetValue("DeviceLoadingImage"));
			Assert.Null(again.GetValue("Parametros", "DeviceLoadingImage"));
			Assert.Equal("3", again.GetValue("Parametros", "LogLevel"));
			Assert.Equal("; device settings\r\nClientType = Mobile\r\nLicense=AB12\r\nDeviceLoadingImage=splash.png\r\n[Parametros]\r\nHostName=127.0.0.1\r\n# old\r\nLogLevel=3\r\n", ini.GetText());
		}
	}
}
