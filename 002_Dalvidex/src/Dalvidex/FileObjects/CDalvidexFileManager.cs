/*
 * Exposes file, archive and download operations to scripts. A script call is looked up by name,
 * case-insensitively, in the static delegate table. The delegate casts the handler to this class
 * and calls an Internal wrapper, which checks nulls and argument count, turns the arguments into
 * strings and calls a public method. The public methods resolve script paths through the
 * file-utils interface taken from the runtime at construction. They then run Windows.Storage async
 * work and block the calling thread until it finishes, so each returns a plain bool or int. A
 * downloaded file whose first four bytes match IsCompressedFile's constant is extracted beside it
 * through DecompressFile, the same routine Unzip uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;
using static Dalvidex.DalvidexUtils.CDalvidexThreadingUtils;
using ParserLib;
using ParserLib.Interfaces;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using Windows.Storage.Search;
using Windows.Storage.Pickers;
using System.Net.Http;
using System.Runtime.Serialization.Json;

//zip
using System.IO.Compression;
using Windows.Networking.BackgroundTransfer;
using System.ServiceModel.Channels;

namespace Dalvidex.FileObjects
{
    public partial class CDalvidexFileManager : CDalvidexRuntimeObjectBase
    {
        //---------------------------------------------------------
        #region Class Members
        protected IDalvidexFileUtils m_fileUtils = null;

        /// <summary>
        /// Script-visible signatures, keyed case-insensitively so "download" and "DOWNLOAD" find
        /// the same entry. Each holder lists parameter names with string types and a boolean that
        /// is set only on title and params, the last parameter of their entries. This table is
        /// separate from s_delegates, so a new script function needs an entry in both.
        /// </summary>
        public static Dictionary<String,CDalvidexVBSTypeInfoHolder> s_typeinfolist = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase)
        {
            { "Download", new CDalvidexVBSTypeInfoHolder("Download", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("url", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("destination", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("title", RuntimeParameterType.RTTI_PARAM_STRING, true)})},
            { "AsynchronousDownload", new CDalvidexVBSTypeInfoHolder("AsynchronousDownload", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("url", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("destination", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("title", RuntimeParameterType.RTTI_PARAM_STRING, true)})},
            { "DownloadDatabase", new CDalvidexVBSTypeInfoHolder("DownloadDatabase", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("url", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "FileExists", new CDalvidexVBSTypeInfoHolder("FileExists", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "DirectoryExists", new CDalvidexVBSTypeInfoHolder("DirectoryExists", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "ListFiles", new CDalvidexVBSTypeInfoHolder("ListFiles", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "ListDirectories", new CDalvidexVBSTypeInfoHolder("ListDirectories", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "Rename", new CDalvidexVBSTypeInfoHolder("Rename", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("source", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("dest", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "Copy", new CDalvidexVBSTypeInfoHolder("Copy", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("source", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("dest", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "Delete", new CDalvidexVBSTypeInfoHolder("Delete", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "DeleteDirectory", new CDalvidexVBSTypeInfoHolder("DeleteDirectory", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "Move", new CDalvidexVBSTypeInfoHolder("Move", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("source", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("dest", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "DeleteDatabase", new CDalvidexVBSTypeInfoHolder("DeleteDatabase", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},

            { "Zip", new CDalvidexVBSTypeInfoHolder("Zip", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "Unzip", new CDalvidexVBSTypeInfoHolder("Unzip", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},

            { "OpenFile", new CDalvidexVBSTypeInfoHolder("OpenFile", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false)})},
            { "UploadFile", new CDalvidexVBSTypeInfoHolder("UploadFile", RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("url", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING, false), new CDalvidexVBSParamInfoHolder("params", RuntimeParameterType.RTTI_PARAM_STRING, true)})},
        };
        #endregion
        //---------------------------------------------------------
        #region Constructors
        public CDalvidexFileManager(ParserLib.IScriptRuntime Runtime, Object Dispatcher, String ObjectName) : base(Runtime, Dispatcher, ObjectName)
        {
            // m_fileUtils stays null when the runtime does not implement IDalvidexFileUtils; the
            // public methods below resolve paths through it, so this object needs such a runtime
            // for them to work.
            if (Runtime is IDalvidexFileUtils)
                m_fileUtils = Runtime as IDalvidexFileUtils;
        }

        #endregion
        //---------------------------------------------------------
        #region Private Functions
        private object InternalDownload(object[] FunctionParams)
        {
            // Null arguments are rejected first.
            CheckNullParameters("Download", FunctionParams);
            // Two or three arguments pass the count check; the optional third, title in the type
            // info, is accepted but never read here.
            CheckIncorrectParamCount("Download", FunctionParams, 2, 3);

            String url = CStringUtils.SafeToString(FunctionParams[0]);
            // An empty destination is passed on as is; download then names the file after the last
            // segment of the URL path.
            String destination = CStringUtils.SafeToString(FunctionParams[1]);

            // False covers both a URL without an http or https prefix and any failure inside the
            // download task.
            return download(url, destination);
        }

        private object InternalDownloadDatabase(object[] FunctionParams)
        {
            CheckNullParameters("DownloadDatabase", FunctionParams);
            // Exactly one argument, the URL.
            CheckIncorrectParamCount("DownloadDatabase", FunctionParams, 1);

            String url = CStringUtils.SafeToString(FunctionParams[0]);

            // Returns 0 on success and -1 on failure, mapped from download's bool.
            return downloadDatabase(url);
        }

        private object InternalFileExists(object[] FunctionParams)
        {
            CheckNullParameters("FileExists", FunctionParams);
            CheckIncorrectParamCount("FileExists", FunctionParams, 1);

            String filename = CStringUtils.SafeToString(FunctionParams[0]);

            // An empty name raises a script error carrying the current code line instead of
            // returning -1, so a missing argument is reported differently from a missing file.
            if (CStringUtils.IsEmptyString(filename))
                throw new CDalvidexScriptException("VBS Runtime Error. Invalid filename for FileExists", (int)ScriptError.SE_FILE_DOES_NOT_EXIST, m_runtime.CurrentCodeLine);

            // fileExists returns the int 0 or -1 rather than a bool.
            return fileExists(filename);
        }

        private object InternalCopy(object[] FunctionParams)
        {   
            CheckNullParameters("Copy", FunctionParams);
            // Exactly two arguments, source then destination.
            CheckIncorrectParamCount("Copy", FunctionParams, 2);

            String src = CStringUtils.SafeToString(FunctionParams[0]);
            String dst = CStringUtils.SafeToString(FunctionParams[1]);

            // copy returns false without touching storage when either string is empty.
            return copy(src, dst);
        }

        private object InternalDeleteFile(object[] FunctionParams)
        {
            CheckNullParameters("Delete", FunctionParams);
            CheckIncorrectParamCount("Delete", FunctionParams, 1);

            String filename = CStringUtils.SafeToString(FunctionParams[0]);

            // delete catches every exception, so a missing or locked file gives false rather than
            // a script error.
            return delete(filename);
        }

        private object InternalUnzip(object[] FunctionParams)
        {
            CheckNullParameters("Unzip", FunctionParams);
            CheckIncorrectParamCount("Unzip", FunctionParams, 1);

            String filename = CStringUtils.SafeToString(FunctionParams[0]);
            // Only an empty name raises SE_INVALID_FILE_NAME here; a name that resolves to no
            // existing file reaches unzip and yields false.
            if (CStringUtils.IsEmptyString(filename))
                throw new CDalvidexScriptException("VBS Runtime Error. Missing ZIP file name.", (int)ScriptError.SE_INVALID_FILE_NAME, m_runtime.CurrentCodeLine);

            return unzip(filename);
        }
        #endregion
        //---------------------------------------------------------
        #region Public Functions

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="fileName">Path of the file</param>
        /// <returns>true in case of success</returns>
        public bool delete(string fileName)
        {
            // Empty names return false before any path is resolved.
            if (CStringUtils.IsEmptyString(fileName))
                return false;

            try
            {
                Windows.Storage.StorageFile storageFileObj = null;
                string absolutePath = m_fileUtils.GetAbsolutePath(fileName, true);

                Task<Windows.Storage.StorageFile> getFileTask = Windows.Storage.StorageFile.GetFileFromPathAsync(m_fileUtils.GetAbsolutePath(absolutePath, true)).AsTask();
                // Each storage call is turned into a Task and waited on in turn, so the lookup has
                // finished before DeleteAsync is called on its result.
                WaitForTask(getFileTask);
                storageFileObj = getFileTask.Result;

                Task deleteTask = storageFileObj.DeleteAsync().AsTask();
                WaitForTask(deleteTask);
                return true;

            }
            catch
            {
               // Any exception, including a failed lookup when the file is absent, ends here as
               // false.
               return false;
            }
        }

        public bool copy(string source, string destination)
        {
            if (CStringUtils.IsEmptyString(source))
                return false;

            if (CStringUtils.IsEmptyString(destination))
                return false;

            // Both paths are resolved with true as the second argument, as in delete and
            // fileExists; unzip passes false.
            String sourceFilename = m_fileUtils.GetAbsolutePath(source, true);
            String destinationFilename = m_fileUtils.GetAbsolutePath(destination, true);

            // The copy itself is done by CopyFileAsync in CDalvidexFileSystemObject; this method
            // only resolves paths and blocks on the returned task, whose bool becomes the result.
            Task<bool> copyTask = Dalvidex.FileObjects.CDalvidexFileSystemObject.CopyFileAsync(sourceFilename, destinationFilename);
            CDalvidexThreadingUtils.WaitForTask(copyTask, -1);
            return copyTask.Result;
        }

        /// <summary>
        /// Checks whether file exists or not
        /// </summary>
        /// <param name="fileName">Full path of a file</param> 
        /// <returns>0 if file exists, -1 otherwise</returns>
        public int fileExists(string fileName)
        {
            string sFileName = m_fileUtils.GetAbsolutePath(fileName, true);
            // If the resolved file exists the method returns 0, otherwise -1; InternalFileExists
            // hands this int straight to the script.
            return m_fileUtils.FileExists(sFileName) == true ? 0 : -1;
        }

        /// <summary>
        /// Writes base64 encoded data to a file
        /// </summary>
        /// <param name="base64String">base64 encoded data</param>
        /// <param name="filename">destination file name</param>
        /// <returns>true in case of success</returns>
        public bool toFile(string base64String,string filename)
        {
            bool bResult = false;
            String destFilename = filename;
            // A name containing the ##APP## marker goes through GetAbsolutePath, a relative name
            // is placed by CreateAbsoluteFilesPath, and a rooted path is used unchanged; download
            // applies the same three cases.
            if (destFilename.Contains("##APP##"))
                destFilename = m_fileUtils.GetAbsolutePath(filename, true);
            else if (!System.IO.Path.IsPathRooted(destFilename))
                destFilename = m_fileUtils.CreateAbsoluteFilesPath(filename);

            // The parent folder is opened rather than created, so it must already exist or the
            // write fails and false is returned.
            String strDirectory = System.IO.Path.GetDirectoryName(destFilename);
            String strFilename = System.IO.Path.GetFileName(destFilename);
            // The async work runs on a thread-pool task; bResult is captured by the lambda and set
            // true only after the bytes are written, and the caller reads it after the wait below.
            Task writeTask = Task.Run(async () =>
            {
                try
                {
                    StorageFolder parentFolder = await StorageFolder.GetFolderFromPathAsync(strDirectory);
                    // Invalid base64 makes FromBase64String throw, which is caught below. Decoding
                    // comes before CreateFileAsync, so bad data leaves an existing file with that
                    // name untouched.
                    byte[] bytes = Convert.FromBase64String(base64String);
                    // ReplaceExisting overwrites a file of the same name instead of failing.
                    StorageFile storageFile = await parentFolder.CreateFileAsync(strFilename, CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteBytesAsync(storageFile, bytes);
                    bResult = true;
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the caller just sees false.
                    LoggerManager.DebugLog(this.GetType(), "DalvidexFileManager::download failed: " + ex.Message);
                }
            });
            CDalvidexThreadingUtils.WaitForTask(writeTask, -1);
            return bResult;
        }

        /// <summary>
        /// Unzip file
        /// </summary>
        /// <param name="fileName">Name of the zip file, absolute path</param>
        /// <returns>returns true in case of success</returns>
        public bool unzip(String fileName)
        {
            String sFileName = m_fileUtils.GetAbsolutePath(fileName, false);
            // A name that does not resolve to an existing file returns false before any storage
            // call.
            if (!m_fileUtils.FileExists(sFileName))
                return false;

            // Entries are extracted into the folder that holds the archive, so an archive in
            // folder F is unpacked into F itself.
            string destfolder = Path.GetDirectoryName(sFileName);
            Task<StorageFile> sTask = StorageFile.GetFileFromPathAsync(sFileName).AsTask();
            CDalvidexThreadingUtils.WaitForTask(sTask, -1);
            StorageFile sFile = sTask.Result;
            Task<StorageFolder> dTask = StorageFolder.GetFolderFromPathAsync(destfolder).AsTask();
            CDalvidexThreadingUtils.WaitForTask(dTask, -1);
            StorageFolder dFolder = dTask.Result;
            // DecompressFile gives false only when the archive as a whole cannot be opened or
            // read. Failures on single entries are logged and the result stays true.
            Task<bool> unzipTask = DecompressFile(sFile, dFolder).AsAsyncOperation().AsTask();
            CDalvidexThreadingUtils.WaitForTask(unzipTask, -1);
            return unzipTask.Result;
        }

        /// <summary>
        /// Reads the first four bytes as a little-endian UInt32 through BinaryReader and compares
        /// them with magicNo; download uses the answer to decide whether to extract.
        /// </summary>
        private async Task<bool> IsCompressedFile(StorageFile file)
        {
            Stream stream = await file.OpenStreamForReadAsync();
            try
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    const UInt32 magicNo = 0x04034b50;
                    UInt32 checkBytes = reader.ReadUInt32();
                    return checkBytes == magicNo;
                }
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Opens the archive and walks every entry. Folder entries and any entry with a ".." path
        /// segment are skipped. Subfolders are built for paths containing '/', and each file is
        /// written with ReplaceExisting.
        /// </summary>
        private async Task<bool> DecompressFile(StorageFile file, StorageFolder destfolder)
        {
            try
            {
                using (Stream fs = await file.OpenStreamForReadAsync())
                {
                    Stream memStream = null;
                    //WinRT ZipArchive requires seekable stream
                    if (!fs.CanSeek)
                    {
                        // A non-seekable source is first copied into a MemoryStream sized from
                        // fs.Length, and the archive reads from that copy instead.
                        memStream = new MemoryStream((int)fs.Length);
                        await fs.CopyToAsync(memStream);
                    }
                    using (ZipArchive archive = new ZipArchive(fs.CanSeek ? fs : memStream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry zfile in archive.Entries)
                        {
                            //zipped folders are also ZipArchiveEntries but it's just folder name without path
                            String filename = zfile.Name;
                            // Folder entries have an empty Name and create nothing themselves;
                            // their folders appear when a file inside them is written.
                            if (!CStringUtils.IsEmptyString(filename))
                            {
                                Stream destfs = zfile.Open();
                                try
                                {
                                    StorageFolder parent = destfolder;
                                    // Splitting on both separators catches a ".." segment written
                                    // with either slash; for example "a/../b.txt" splits into a,
                                    // .., b.txt and is skipped. The continue inside try still runs
                                    // the finally, which disposes destfs.
                                    if (zfile.FullName.Split('/', '\\').Contains(".."))
                                    {
                                        LoggerManager.DebugLog(this.GetType(), "Skipping zip entry outside destination folder: " + zfile.FullName);
                                        continue;
                                    }
                                    // Only '/' splits the path here. For "docs/img/logo.png", dirs
                                    // is docs, img, logo.png; CreateDirectoryTreeAsync opens or
                                    // creates docs and img, and logo.png is written in img.
                                    if (zfile.FullName.Contains('/'))
                                    {
                                        string[] dirs = zfile.FullName.Split('/');
                                        StorageFolder folder = await CreateDirectoryTreeAsync(destfolder, dirs);
                                        // A null folder means part of the tree could not be
                                        // created, so this entry is skipped and the loop goes on.
                                        if (folder != null)
                                        {
                                            filename = dirs[dirs.Length - 1];
                                            parent = folder;
                                        }
                                        else
                                            continue;
                                    }

                                    try 
                                    { 
                                        // A file already present at that name is replaced.
                                        StorageFile destFile = await parent.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                                        using (Stream destFileStream = await destFile.OpenStreamForWriteAsync())
                                        {
                                            await destfs.CopyToAsync(destFileStream);
                                            // The flush runs before the using block closes the
                                            // write stream, so the copied bytes are pushed out
                                            // while the stream is still open.
                                            await destFileStream.FlushAsync();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one entry is logged and extraction goes on
                                        // with the next; the overall result is still true.
                                        LoggerManager.DebugLog(this.GetType(), "Error decompressing file: " + zfile.FullName + "\n" + ex.Message);
                                        continue;
                                    }
                                }
                                finally
                                {
                                    destfs.Dispose();
                                }
                            }
                        }
                    }
                    // memStream is released only after the archive's using block has finished
                    // reading from it.
                    if (memStream != null)
                        memStream.Dispose();
                }
                // Reached after every entry has been visited, whether or not each one was written.
                return true;
            }
            catch (Exception)
            {
            }
            // Exceptions outside the per-entry handler, such as opening the file or reading the
            // archive directory, land in the empty catch above and give false.
            return false;
        }

        /// <summary>
        /// Walks every element of Directories except the last, which callers treat as the file
        /// name. For a, b, f.txt under Folder it opens or creates a, then b inside a, and returns
        /// b. A one-element array returns Folder unchanged.
        /// </summary>
        private async Task<StorageFolder> CreateDirectoryTreeAsync(StorageFolder Folder, string[] Directories)
        {
            StorageFolder sf = Folder;
            for (int i = 0; i < (Directories.Length - 1); ++i)
            {
                String path = Directories[i];
                StorageFolder sfChild;
                try
                {
                    // GetFolderAsync throws when the folder is absent; the catch turns that into
                    // null so the folder is created next.
                    sfChild = await sf.GetFolderAsync(path);
                }
                catch
                {
                    sfChild = null;
                }

                if (sfChild == null)
                {
                    try
                    {
                        sfChild = await sf.CreateFolderAsync(path);
                    }
                    catch
                    {
                        // A creation failure gives null for the whole call; folders made in
                        // earlier iterations remain on disk.
                        return null;
                    }
                }

                if (sfChild != null)
                    sf = sfChild;
                else
                    return null;
            }

            return sf;
        }

        public bool download(string sourceUrl, string destinationName)
        {
            // Only http and https prefixes pass, compared case-insensitively; anything else
            // returns false before a Uri is built.
            if (!sourceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !sourceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;

            // This Uri constructor throws on a malformed string, and nothing in this method
            // catches it, so the exception goes to the caller.
            Uri source = new Uri(sourceUrl, UriKind.Absolute);
            String strDirectory;
            String strFilename;
            if (CStringUtils.IsEmptyString(destinationName))
            {
                // For a URL path of /files/data.zip, Segments holds "/", "files/" and "data.zip",
                // so the file is named data.zip.
                destinationName = source.Segments[source.Segments.Length - 1];
            }

            String destFilename = destinationName;
            if (destFilename.Contains("##APP##"))
            {
                destFilename = m_fileUtils.GetAbsolutePath(destinationName, true);
                destinationName = System.IO.Path.GetFileName(destFilename);
            }
            else if (!System.IO.Path.IsPathRooted(destFilename))
                destFilename = m_fileUtils.CreateAbsoluteFilesPath(destinationName);

            // From here the same directory and file-name split as toFile is used, so the target
            // folder must already exist.
            strDirectory = System.IO.Path.GetDirectoryName(destFilename);
            strFilename = System.IO.Path.GetFileName(destFilename);
            bool bResult = false;
            // As in toFile, the storage and network work runs on a thread-pool task and bResult is
            // read only after the wait below.
            Task downloadTask = Task.Run(async () =>
            {
                try
                {
                    StorageFolder directory = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(strDirectory);
                    // The destination file is created empty, or emptied if it exists, before the
                    // transfer starts.
                    StorageFile file = await directory.CreateFileAsync(strFilename, CreationCollisionOption.ReplaceExisting);

                    BackgroundDownloader downloader = new BackgroundDownloader();
                    // BackgroundDownloader writes into the file created above, and awaiting
                    // StartAsync waits until the transfer is done.
                    DownloadOperation download = downloader.CreateDownload(source, file);
                    await download.StartAsync();

                    // When the first four bytes match, the file is extracted into the same
                    // directory and the result is DecompressFile's; otherwise the result is true.
                    // The downloaded archive is left in place after extraction.
                    bResult = await IsCompressedFile(file) ? await DecompressFile(file, directory) : true;
                }
                catch (Exception ex)
                {
                    // Any exception, from folder lookup, transfer or extraction, is logged and
                    // leaves bResult false.
                    LoggerManager.DebugLog(this.GetType(), "DalvidexFileManager::download failed: " + ex.Message);
                }
            });
            // Blocks the calling thread until the task finishes, so bResult holds its final value
            // below.
            CDalvidexThreadingUtils.WaitForTask(downloadTask, -1);
            return bResult;
        }

        public int downloadDatabase(string url)
        {
            // The database file is named after the URL's last segment and placed under
            // DatabasePath.
            String dbPath = m_fileUtils.DatabasePath;
            // This Uri is built before download's prefix check, so a string that is not an
            // absolute URI throws here instead of giving -1.
            System.Uri uri = new System.Uri(url);
            String DB = System.IO.Path.Combine(dbPath, uri.Segments.Last());
            // The combined path goes through download's destination rules like any other name, and
            // the 0 or -1 result follows the same convention as fileExists.
            if (!download(url, DB))
                return -1;

            return 0;
        }

        #endregion
        //---------------------------------------------------------
        #region Add Items for Intellisense
        private static Dictionary<String, CDalvidexRuntimeObjectBase.InternalStaticFunction> s_delegates =
            new Dictionary<string, CDalvidexRuntimeObjectBase.InternalStaticFunction>(StringComparer.OrdinalIgnoreCase)
        {
            { "Download", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDownload(p) },
            { "AsynchronousDownload", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalAsyncDownload(p)},
            { "AsyncDownload", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalAsyncDownload(p)},
            { "DownloadDatabase", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDownloadDatabase(p)},
            { "DeleteDatabase", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDeleteDatabase(p)},
            { "FileExists", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalFileExists(p) },
            { "DirectoryExists", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDirectoryExists(p) },
            { "ListFiles", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalListFiles(p) },
            { "ListDirectories", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalListDirectories(p)},
            { "CreateDirectory", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalCreateDirectory(p)},
            { "Rename", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalRename(p)},
            { "Copy", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalCopy(p) },
            { "Move", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalMove(p) },
            { "Delete", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDeleteFile(p) },
            { "DeleteDirectory", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalDeleteDirectory(p)},
            { "Zip", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalZip(p)},
            { "Unzip", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalUnzip(p)},
            { "OpenFile", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalOpenFile(p)},
            { "UploadFile", (IRuntimeObject h, string n, InvokeType t, object[] p) => (h as CDalvidexFileManager).InternalUploadFile(p)},
        };

        /// <summary>
        /// The base class dispatches through m_staticDelegates. Assigning the static dictionary
        /// means every file manager shares the same case-insensitive table. "AsyncDownload" and
        /// "AsynchronousDownload" both route to InternalAsyncDownload. Each delegate casts its
        /// handler with "as", so it must be given a CDalvidexFileManager.
        /// </summary>
        protected override void FillDelegatesList()
        {
            m_staticDelegates = s_delegates;
        }

        protected override void FillTypeInfoList()
        {
            // The same shared static table backs the type information for every instance, so a
            // change to it affects all of them.
            m_typeInfoList = s_typeinfolist;
        }
        #endregion

    }
}
