using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core;
using Windows.Storage.Streams;

namespace Dalvidex.Tests.Runtime
{
	/// <summary>
	/// The application object as the runtime tests need it. Its constructor asks WinRT for the
	/// mouse and keyboard, which fails here: the object is made without it, InitializeVariables
	/// runs up to that call, and the containers it sets after it are made here. The host's file
	/// utilities are a folder of the test.
	/// </summary>
	internal static class CTestApplication
	{
		private static readonly string[] s_afterDeviceMacros =
		{
			"m_lstCachedScripts", "m_globalItems", "m_lstEvaluatedAttributes", "m_lstGlobalScriptValues",
			"m_lstReadFiles", "m_classNames"
		};

		public static CDalvidexApplication Create(IDalvidexFileUtils FileUtils)
		{
			Type t = typeof(CDalvidexApplication);
			var app = (CDalvidexApplication)RuntimeHelpers.GetUninitializedObject(t);
			try
			{
				t.GetMethod("InitializeVariables", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
			}
			catch (TargetInvocationException e) when (e.InnerException is DllNotFoundException)
			{
			}
			foreach (string name in s_afterDeviceMacros)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
				f.SetValue(app, Activator.CreateInstance(f.FieldType));
			}
			t.GetField("m_fileUtils", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, FileUtils);
			return app;
		}

		public static T Field<T>(CDalvidexApplication App, string Name)
		{
			return (T)typeof(CDalvidexApplication).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
		}
	}

	/// <summary>
	/// The host's file utilities over a folder: names are taken from it, and a file that is not
	/// there opens as null.
	/// </summary>
	internal class CTestFileUtils : IDalvidexFileUtils
	{
		private readonly string m_strRoot;
		public CTestFileUtils(string Root) { m_strRoot = Root; }

		public string GetAbsolutePath(string FileName, bool Translation = true)
		{
			string name = FileName.Replace('\\', '/');
			return Path.IsPathRooted(name) ? name : Path.Combine(m_strRoot, name);
		}
		public string GetAbsoluteWritePath(string FileName) { return GetAbsolutePath(FileName); }
		public bool FileExists(string FileName) { return File.Exists(GetAbsolutePath(FileName)); }
		public Task<Stream> OpenStreamAsync(string FileName)
		{
			string path = GetAbsolutePath(FileName);
			return Task.FromResult<Stream>(File.Exists(path) ? File.OpenRead(path) : null);
		}
		public Task<byte[]> GetFileContents(string FileName) { return File.ReadAllBytesAsync(GetAbsolutePath(FileName)); }
		public Task CreateDirIfNotExists(string DirName) { Directory.CreateDirectory(GetAbsolutePath(DirName)); return Task.CompletedTask; }
		public string AppRootPath { get { return m_strRoot; } }
		public string DatabasePath { get { return m_strRoot; } }
		public string GetAbsoluteIconPath(string FileName) { throw new NotSupportedException(); }
		public string GetAbsoluteFilesPath(string FileName) { throw new NotSupportedException(); }
		public string CreateAbsoluteFilesPath(string FileName) { throw new NotSupportedException(); }
		public string GetAbsoluteFontsPath(string FileName) { throw new NotSupportedException(); }
		public string GetFontDescription(string FontName) { throw new NotSupportedException(); }
		public Task<object> OpenImageStreamAsync(string FileName) { throw new NotSupportedException(); }
		public Task<IRandomAccessStream> OpenImageRegularStreamAsync(string FileName) { throw new NotSupportedException(); }
		public Task<Stream> OpenStreamForWriteAsync(string FileName) { throw new NotSupportedException(); }
		public string CreateTempFilename(bool IncludePath, string Extension) { throw new NotSupportedException(); }
		public Task<Uri> GetImageUriAsync(string FileName) { throw new NotSupportedException(); }
		public Task<Uri> GetImageUriAsync(string FileName, int timeout) { throw new NotSupportedException(); }
	}
}
