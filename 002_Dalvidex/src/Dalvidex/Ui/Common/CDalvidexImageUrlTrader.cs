using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// Keeps a local copy of the images an app shows from the web: each URL is downloaded once
	/// into the app's image cache folder and served from there afterwards.
	/// </summary>
	public class CDalvidexImageUrlTrader
	{
		protected string m_strCacheFolder;
		protected HttpClient m_client;

		public CDalvidexImageUrlTrader(string AppFolder)
		{
			m_strCacheFolder = Path.Combine(ApplicationData.Current.LocalFolder.Path, AppFolder ?? string.Empty, "imagecache");
			Directory.CreateDirectory(m_strCacheFolder);
			m_client = new HttpClient();
		}

		public string CacheFolder
		{
			get { return m_strCacheFolder; }
		}

		/// <summary>
		/// The local file for Url, downloaded first when missing. Timeout is in milliseconds, -1
		/// waits without limit; a download that fails or takes longer leaves the web address.
		/// </summary>
		public Uri GetImageUrl(string Url, int Timeout)
		{
			string strLocal = GetCacheFilename(Url);
			if (File.Exists(strLocal))
				return new Uri(strLocal);

			Task<bool> download = DownloadAsync(Url, strLocal);
			if (download.Wait(Timeout) && download.Result)
				return new Uri(strLocal);

			return new Uri(Url, UriKind.Absolute);
		}

		protected string GetCacheFilename(string Url)
		{
			byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Url));
			string strExt = Path.GetExtension(new Uri(Url, UriKind.Absolute).AbsolutePath);
			return Path.Combine(m_strCacheFolder, Convert.ToHexString(hash) + strExt);
		}

		protected async Task<bool> DownloadAsync(string Url, string LocalFile)
		{
			try
			{
				byte[] data = await m_client.GetByteArrayAsync(Url);
				string strPart = LocalFile + ".part";
				await File.WriteAllBytesAsync(strPart, data);
				File.Move(strPart, LocalFile, true);
				return true;
			}
			catch (Exception e)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexImageUrlTrader::Download {0} failed: {1}", Url, e.Message);
				return false;
			}
		}
	}
}
