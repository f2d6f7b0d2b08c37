using System;
using System.Collections;
using System.Text;
using System.Threading;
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
	/// mouse and keyboard, which fails here (and a failed WinRT start takes the test process down
	/// when it is finalized): the object is made without its constructor, with the containers its
	/// InitializeVariables makes (the lists, dictionaries, sets, the console buffer and the
	/// per-thread error and script context). The host's file utilities are a folder of the test.
	/// </summary>
	internal static class CTestApplication
	{
		public static CDalvidexApplication Create(IDalvidexFileUtils FileUtils)
		{
			Type t = typeof(CDalvidexApplication);
			var app = (CDalvidexApplication)RuntimeHelpers.GetUninitializedObject(t);
			for (Type type = t; type != typeof(object); type = type.BaseType)
			{
				foreach (FieldInfo f in type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
				{
					Type ft = f.FieldType;
					bool container = (typeof(IEnumerable).IsAssignableFrom(ft) && ft != typeof(string)) || ft == typeof(StringBuilder) ||
						(ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(ThreadLocal<>));
					if (container && !ft.IsAbstract && !ft.IsInterface && ft.GetConstructor(Type.EmptyTypes) != null)
						f.SetValue(app, Activator.CreateInstance(ft));
				}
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
