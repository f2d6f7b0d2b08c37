/*
 * Declares the file-access contract: resolving names to absolute paths under several roots,
 * checking existence, opening read, write and image streams, building image URIs and temp names,
 * and reading or creating files and folders. Callers reach it through IDalvidexApp.FileUtils and
 * IDalvidexDataHolder.FileUtils, so they depend on this interface rather than on a concrete class.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Dalvidex.Interfaces
{
    public interface IDalvidexFileUtils
    {
        string GetAbsolutePath(string FileName, bool Translation =true);
        string GetAbsoluteIconPath(string FileName);
        string GetAbsoluteFilesPath(string FileName);
        string CreateAbsoluteFilesPath(string FileName);
        string GetAbsoluteFontsPath(string FileName);
        string GetFontDescription(string FontName);
        bool FileExists(string FileName);
        /// <summary>
        /// Returns a plain Object, so callers must cast it, unlike OpenImageRegularStreamAsync,
        /// which returns a typed IRandomAccessStream.
        /// </summary>
        Task<Object> OpenImageStreamAsync(string FileName);
        Task<IRandomAccessStream> OpenImageRegularStreamAsync(string FileName);
        string AppRootPath { get; }
        string GetAbsoluteWritePath(string FileName);
        Task<Stream> OpenStreamAsync(string FileName);
        Task<Stream> OpenStreamForWriteAsync(string FileName);
        string CreateTempFilename(bool IncludePath, string Extension);
        Task<Uri> GetImageUriAsync(string FileName);
        string DatabasePath { get; }
        Task<Uri> GetImageUriAsync(string FileName, int timeout);
        /// <summary>
        /// The whole file as bytes; FileNotFoundException when it does not exist.
        /// </summary>
        Task<byte[]> GetFileContents(string FileName);
        Task CreateDirIfNotExists(string DirName);
    }
}
