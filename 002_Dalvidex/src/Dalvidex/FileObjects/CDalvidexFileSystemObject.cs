/*
 * Gives a script runtime a set of file and folder functions (copy, move, delete, Dir listing,
 * length, modified time, make and remove folder) on top of Windows.Storage, and runs each
 * asynchronous storage call to completion through WaitForTask before returning. Invoke looks the
 * called name up, ignoring case, in a static delegate table and hands the raw parameters to a
 * matching Internal method; names not in the table go to base.Invoke. Each Internal method checks
 * the parameter count, turns the script path into a root-relative form with
 * CheckAndExtractCorrectFilename, then has m_fileUtils make it absolute before touching storage.
 * Dir is stateful: a call with a pattern fills m_lstFiles and returns its first entry, and each
 * later call without a pattern returns the next entry until it returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.UI.Core;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;
using static Dalvidex.DalvidexUtils.CDalvidexThreadingUtils;

namespace Dalvidex.FileObjects
{
    public class CDalvidexFileSystemObject : CDalvidexRuntimeObjectBase
    {
        /// <summary>
        /// Resolves root-relative script paths to absolute ones, checks whether files exist, and
        /// supplies AppRootPath, the folder mkdir starts from.
        /// </summary>
        protected IDalvidexFileUtils m_fileUtils;

        /// <summary>
        /// Names left over from the last Dir call that filled a list; only Dir calls with a
        /// wildcard pattern or the removable-device suffix replace it.
        /// </summary>
        protected string[] m_lstFiles;
        /// <summary>
        /// Index of the next m_lstFiles entry that a Dir call without a pattern returns; it is
        /// reset to 0 whenever the list is refilled.
        /// </summary>
        protected int m_nCurrentFile;
        /// <summary>
        /// Starts true and is cleared for this instance the first time the query-based search
        /// throws NotImplementedException, so later listings skip straight to the plain file
        /// enumeration.
        /// </summary>
        protected bool m_bSearchSupported;

        /// <summary>
        /// Parameter metadata for the script-visible functions, keyed without regard to case and
        /// shared by every instance through FillTypeInfoList.
        /// </summary>
        private static Dictionary<string, CDalvidexVBSTypeInfoHolder> s_types;
        /// <summary>
        /// Maps lower-case function names, including the aliases filecopy and kill, to handlers;
        /// the lookup ignores case, so "CopyFile" from a script matches "copyfile".
        /// </summary>
        private static Dictionary<string, FileSystemFunction> s_delegates;

        public CDalvidexFileSystemObject(ParserLib.IScriptRuntime Runtime, IDalvidexFileUtils FileUtils, CoreDispatcher Dispatcher)
            : base(Runtime, Dispatcher, "FileSystemObject")
        {
            m_fileUtils = FileUtils;
            m_bSearchSupported = true;
        }

        protected override void FillTypeInfoList()
        {
            // Assigns the shared static dictionary itself, so every instance sees the same type
            // information.
            m_typeInfoList = s_types;
        }

        /// <summary>
        /// Calls are dispatched through s_delegates in Invoke, so no per-instance delegate list is
        /// built.
        /// </summary>
        protected override void FillDelegatesList()
        {
            //Not supported
        }

        public override object Invoke(string FunctionName, ParserLib.InvokeType FunctionType, object[] FunctionParams)
        {
            FileSystemFunction fn;
            // A name found in the table never reaches base.Invoke, so these entries take
            // precedence over anything the base class handles with the same name.
            if (s_delegates.TryGetValue(FunctionName, out fn))
                return fn(this, FunctionName, FunctionType, FunctionParams);
            else
                return base.Invoke(FunctionName, FunctionType, FunctionParams);
        }

        /// <summary>
        /// Returns null in every case; an empty path does nothing. The path stays root-relative
        /// because mkdir walks it segment by segment from AppRootPath.
        /// </summary>
        private object InternalMakeDirectory(object[] FunctionParams)
        {
            CheckNullParameters("MkDir", FunctionParams);
            CheckIncorrectParamCount("MkDir", FunctionParams, 1);

            string strPath = CheckAndExtractCorrectFilename(FunctionParams[0]);

            if (strPath.IsEmptyString()) return null;

            mkdir(strPath);

            return null;
        }

        /// <summary>
        /// Resolves the path itself and deletes the folder directly rather than calling rmdir,
        /// which expects a path that is already absolute.
        /// </summary>
        private object InternalRemoveDirectory(object[] FunctionParams)
        {
            CheckNullParameters("RmDir", FunctionParams);
            CheckIncorrectParamCount("RmDir", FunctionParams, 1);

            string strPath = CheckAndExtractCorrectFilename(FunctionParams[0]);
            if (strPath.IsEmptyString()) return null;

            strPath = m_fileUtils.GetAbsolutePath(strPath, true);
            StorageFolder currentFolder = null;
            var getFolderTask = StorageFolder.GetFolderFromPathAsync(strPath).AsTask();
            WaitForTask(getFolderTask);
            currentFolder = getFolderTask.Result;
            Task deleteFolderTask = currentFolder.DeleteAsync(StorageDeleteOption.Default).AsTask();
            WaitForTask(deleteFolderTask);

            return null;
        }

        /// <summary>
        /// Returns the file's last-modified time as a boxed DateTime, or null when the name is
        /// empty.
        /// </summary>
        private object InternalFileDateTime(object[] FunctionParams)
        {
            CheckNullParameters("FileDateTime", FunctionParams);
            CheckIncorrectParamCount("FileDateTile", FunctionParams, 1);

            string strFileName = CheckAndExtractCorrectFilename(FunctionParams[0]);

            if (strFileName.IsEmptyString()) return null;

            strFileName = m_fileUtils.GetAbsolutePath(strFileName, true);

            return fileDateTime(strFileName);
        }

        /// <summary>
        /// Returns the size in bytes as a boxed long, or null when the name is empty.
        /// </summary>
        private object InternalFileLen(object[] FunctionParams)
        {
            CheckNullParameters("FileLen", FunctionParams);
            CheckIncorrectParamCount("FileLen", FunctionParams, 1);

            string strFileName = CheckAndExtractCorrectFilename(FunctionParams[0]);

            if (strFileName.IsEmptyString()) return null;

            strFileName = m_fileUtils.GetAbsolutePath(strFileName, true);

            return fileLen(strFileName);
        }

        /// <summary>
        /// Any exception while listing, and any parameter count other than none or one, gives an
        /// empty string rather than a script error.
        /// </summary>
        private object InternalDir(object[] FunctionParams)
        {
            try
            {
                // With no arguments, or an empty first argument, the call continues the previous
                // listing.
                if (FunctionParams == null)
                {
                    return dir();
                }

                if (FunctionParams.Length == 1)
                {
                    string strPath = CheckAndExtractCorrectFilename(FunctionParams[0]);

                    if (strPath.IsEmptyString())
                    {
                        return dir();
                    }

                    return dir(strPath);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Takes one or two parameters; any other count returns null without deleting anything.
        /// </summary>
        private object InternalDeleteFile(object[] FunctionParams)
        {
            CheckNullParameters("DeleteFile", FunctionParams);

            bool bForce = true;

            switch (FunctionParams.Length)
            {
                case 2:
                    bForce = CNumberUtils.SafeToBool(FunctionParams[1]);
                    break;

                case 1:
                    break;

                default:
                    return null;
            }

            string strPath = CheckAndExtractCorrectFilename(FunctionParams[0]);

            deleteFile(strPath);

            return null;
        }

        /// <summary>
        /// Takes two or three parameters; the optional third, converted with SafeToBool, says
        /// whether an existing destination is overwritten and defaults to true. Other counts raise
        /// a runtime error.
        /// </summary>
        private object InternalMoveFile(object[] FunctionParams)
        {
            CheckNullParameters("MoveFile", FunctionParams);

            bool bForce = true;

            switch (FunctionParams.Length)
            {
                case 3:
                    bForce = CNumberUtils.SafeToBool(FunctionParams[2]);
                    break;

                case 2:
                    break;

                default:
                    throw new Exception("VBS Runtime Error. Invalid number of parameters for 'MoveFile'");
            }

            string strSource = CheckAndExtractCorrectFilename(FunctionParams[0]);
            string strDestination = CheckAndExtractCorrectFilename(FunctionParams[1]);

            moveFile(strSource, strDestination, bForce);

            return null;
        }

        /// <summary>
        /// Same parameter rules as InternalMoveFile, with the third parameter passed on as the
        /// Overwrite flag of copyFile.
        /// </summary>
        private object InternalCopyFile(object[] FunctionParams)
        {
            CheckNullParameters("CopyFile", FunctionParams);

            bool bForce = true;

            switch (FunctionParams.Length)
            {
                case 3:
                    bForce = CNumberUtils.SafeToBool(FunctionParams[2]);
                    break;

                case 2:
                    break;

                default:
                    throw new Exception("VBS Runtime Error. Invalid number of parameters for 'CopyFile'");
            }

            string strSource = CheckAndExtractCorrectFilename(FunctionParams[0]);
            string strDestination = CheckAndExtractCorrectFilename(FunctionParams[1]);

            copyFile(strSource, strDestination, bForce);

            return null;
        }

        /// <summary>
        /// Normalizes a script path to the root-relative form the other methods expect. Empty input
        /// gives null. Forward slashes become backslashes; in a rooted path every occurrence of
        /// AppRootPath is removed, and then one leading backslash is dropped. For example, with
        /// AppRootPath "C:\App", "C:/App/data/x.txt" becomes "C:\App\data\x.txt", then
        /// "\data\x.txt", then "data\x.txt".
        /// </summary>
        private string CheckAndExtractCorrectFilename(object FunctionParameter)
        {
            string strFilename = FunctionParameter.SafeToString();

            if (strFilename.IsEmptyString()) return null;

            strFilename = strFilename.Replace("/", "\\");

            if (Path.IsPathRooted(strFilename))
            {
                strFilename = strFilename.Replace(m_fileUtils.AppRootPath, string.Empty);
            }

            if (strFilename.StartsWith("\\", StringComparison.Ordinal)) strFilename = strFilename.Right(strFilename.Length - 1);

            return strFilename;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, including a missing source folder or
        /// source file, or an existing destination file when Overwrite is false.
        /// </summary>
        private async Task<bool> MoveFileAsync(string FileNameFrom, string FileNameTo, bool Overwrite = true)
        {
            try
            {
                StorageFolder SourceFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(FileNameFrom));
                if(SourceFolder==null)
				{
                    return false;
				}

                StorageFile SourceFile = null;

                try
                {
                    SourceFile = await SourceFolder.GetFileAsync(Path.GetFileName(FileNameFrom));
                }
                catch (FileNotFoundException)
                {
                    return false;
                }

                if (SourceFile == null)
                {
                    return false;
                }

                StorageFolder DestFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(FileNameTo));
				if(DestFolder==null)
				{
                    return false;
				}

                StorageFile DestFile = null;

                // A missing destination only leaves DestFile null, which selects the plain move
                // below instead of a replace.
                try
                {
                    DestFile = await DestFolder.GetFileAsync(Path.GetFileName(FileNameTo));
                }
                catch (FileNotFoundException)
                {
                }

                if(DestFile==null)
                {
                    // MoveAsync into the folder gives the file the destination name.
                    await SourceFile.MoveAsync(DestFolder, Path.GetFileName(FileNameTo));
                }
                else if (Overwrite)
                {
                    await SourceFile.MoveAndReplaceAsync(DestFile);
                }
                else
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same lookup rules as MoveFileAsync: any failure gives false. An existing destination
        /// file is replaced, or gives false when Overwrite is false. Otherwise the copy is created
        /// in the destination folder under the destination name.
        /// </summary>
        internal static async Task<bool> CopyFileAsync(string FileNameFrom, string FileNameTo, bool Overwrite = true)
        {
            try
            {
                StorageFolder SourceFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(FileNameFrom));
                if (SourceFolder == null)
                {
                    return false;
                }

                StorageFile SourceFile = null;

                try
                {
                    SourceFile = await SourceFolder.GetFileAsync(Path.GetFileName(FileNameFrom));
                }
                catch (FileNotFoundException)
                {
                    return false;
                }

                if (SourceFile == null)
                {
                    return false;
                }

                StorageFolder DestFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(FileNameTo));
                if (DestFolder == null)
                {
                    return false;
                }

                StorageFile DestFile = null;

                try
                {
                    DestFile = await DestFolder.GetFileAsync(Path.GetFileName(FileNameTo));
                }
                catch (FileNotFoundException)
                {
                }

                if (DestFile == null)
                {
                    await SourceFile.CopyAsync(DestFolder, Path.GetFileName(FileNameTo));
                }
                else if (Overwrite)
                {
                    await SourceFile.CopyAndReplaceAsync(DestFile);
                }
                else
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both paths are made absolute before the copy; a false result from CopyFileAsync, for any
        /// reason, is reported as a script runtime error.
        /// </summary>
        public void copyFile(string source, string destination, bool Overwrite = true)
        {
            var CopyFileTask = CopyFileAsync(m_fileUtils.GetAbsolutePath(source, true),
                m_fileUtils.GetAbsolutePath(destination, true), Overwrite);
            WaitForTask(CopyFileTask);
            if (!CopyFileTask.Result)
                throw new Exception("VBS Runtime Error. Unable to complete 'CopyFile'");
        }

        /// <summary>
        /// Always copies with Overwrite left at its default of true.
        /// </summary>
        public void fileCopy(string source, string destination)
        {
            this.copyFile(source, destination);
        }

        /// <summary>
        /// Same shape as copyFile: both paths are resolved, the move is waited on, and a false
        /// result becomes a script runtime error.
        /// </summary>
        public void moveFile(string source, string destination, bool Overwrite = true)
        {
            var MoveFileTask = MoveFileAsync(m_fileUtils.GetAbsolutePath(source, true),
                m_fileUtils.GetAbsolutePath(destination, true), Overwrite);
            WaitForTask(MoveFileTask);
            if (!MoveFileTask.Result)
                throw new Exception("VBS Runtime Error. Unable to complete 'MoveFile'");
        }

        /// <summary>
        /// The name is resolved to an absolute path and the file is looked up before it is deleted;
        /// no existence check is made first.
        /// </summary>
        public void deleteFile(string name)
        {
            StorageFile file = null;
            var OperationTask = StorageFile.GetFileFromPathAsync(m_fileUtils.GetAbsolutePath(name, true)).AsTask();
            WaitForTask(OperationTask);
            file = OperationTask.Result;

            var DeleteTask = file.DeleteAsync().AsTask();
            WaitForTask(DeleteTask);
        }

        public void kill(string name)
        {
            deleteFile(name);
        }

        /// <summary>
        /// Returns the next name from the last filled listing, or an empty string once it is
        /// exhausted or when no listing exists. For a three-entry list, successive calls return
        /// entries 0, 1 and 2, and then an empty string.
        /// </summary>
        public string dir()
        {
            if (m_lstFiles == null) return string.Empty;
            if (m_lstFiles.Length == 0) return string.Empty;

            if(m_nCurrentFile > m_lstFiles.Length-1) return string.Empty;

            return m_lstFiles[m_nCurrentFile++];
        }

        public string dir(string path)
        {
            // A path ending in "SYS.REMOVABLE", in any case, lists removable device folders
            // instead of files.
            bool fIsExternal = path.EndsWith("SYS.REMOVABLE", StringComparison.OrdinalIgnoreCase);

            if (fIsExternal)
                return externalDir();

            StorageFolder folder = null;

            path = m_fileUtils.GetAbsolutePath(path, true);

            // Without '*' or '?' the call is an existence test: it returns just the file name when
            // the file exists, and leaves any earlier listing untouched.
            bool wcInPath = path.Contains('*') || path.Contains('?');

            if (!wcInPath)
            {
                bool exists = m_fileUtils.FileExists(path);
                if (exists)
                    return Path.GetFileName(path);
                return string.Empty;
            }

            // Only the last path segment is used as the match pattern; for "data\*.txt" the folder
            // is the resolved data folder and the pattern is "*.txt".
            string directory = Path.GetDirectoryName(path);
            string filename = Path.GetFileName(path);

            var getFolderTask = StorageFolder.GetFolderFromPathAsync(directory).AsTask();
            try
            {
                WaitForTask(getFolderTask);
            }
            catch(FileNotFoundException)
            {
                return string.Empty;
            }
            folder = getFolderTask.Result;

            // Resetting before the list is refilled makes the return below hand out entry 0 and
            // leave the index at 1 for the next Dir call.
            m_nCurrentFile = 0;

            m_lstFiles = GetFilesByMask(folder, filename);

            if(m_lstFiles.Length>0)
            {
                return m_lstFiles[m_nCurrentFile++];
            }

            return System.String.Empty;
        }

        /// <summary>
        /// Fills m_lstFiles with the path of each removable device folder, with a backslash added
        /// at the end where it is missing, and returns the first one. A failed query or no devices
        /// gives an empty string and keeps the old list.
        /// </summary>
        private string externalDir()
        {
            var task = KnownFolders.RemovableDevices.GetFoldersAsync().AsTask();

            try
            {
                WaitForTask(task);
            }
            catch
            {
                return string.Empty;
            }

            var lstFolders = task.Result;

            if (lstFolders.Count == 0) return string.Empty;

            m_lstFiles = new string[lstFolders.Count];
            for (int i = 0; i < lstFolders.Count; i++)
            {
                StorageFolder folder = lstFolders[i];
                string folderName = folder.Path;
                if (!folderName.EndsWith("\\", StringComparison.Ordinal)) folderName += "\\";
                m_lstFiles[i] = folderName;
            }

            m_nCurrentFile = 0;

            return m_lstFiles[m_nCurrentFile++];
        }

        /// <summary>
        /// Tries the query-based search first. The fallback enumerates every file and keeps only
        /// names equal to the argument, ignoring case; a pattern containing wildcards matches
        /// nothing there and logs a debug message for each file.
        /// </summary>
        protected virtual string[] GetFilesByMask(StorageFolder Folder, string FileNameOrMask)
        {
            if(m_bSearchSupported)
            {
                try
                {
                    return GetFilesUsingFolderSearch(Folder, FileNameOrMask);
                }
                catch(NotImplementedException)
                {
                    m_bSearchSupported = false;
                }
            }

            var GetFilesTask = Folder.GetFilesAsync().AsTask();
            WaitForTask(GetFilesTask);
            bool fIsMask = FileNameOrMask.Contains('*') || FileNameOrMask.Contains('?');

            var lstResult = new List<string>();
            foreach(StorageFile file in GetFilesTask.Result)
            {
                if (fIsMask)
                {
                    LoggerManager.DebugLog(GetType(), "Wildcards not supported.");
                }
                else
                {
                    if(FileNameOrMask.Equals(file.Name,StringComparison.OrdinalIgnoreCase))
                    {
                        lstResult.Add(file.Name);
                    }
                }
            }

            return lstResult.ToArray();
        }

        /// <summary>
        /// Runs a shallow, name-ordered file query in this folder only, filtered by the pattern on
        /// the file-name property, and returns just the names, not the paths.
        /// </summary>
        protected virtual string[] GetFilesUsingFolderSearch(StorageFolder Folder, string FileNameOrMask)
        {
            List<string> fileTypeFilter = new List<string>();
            fileTypeFilter.Add("*") ;
            QueryOptions queryOptions = new QueryOptions(CommonFileQuery.OrderByName, fileTypeFilter);
            queryOptions.FolderDepth = FolderDepth.Shallow;
            queryOptions.UserSearchFilter = "System.FileName:~" + FileNameOrMask;

            StorageFileQueryResult queryResult = Folder.CreateFileQueryWithOptions(queryOptions);
            var GetFilesTask = queryResult.GetFilesAsync().AsTask();
            WaitForTask(GetFilesTask);
            var filesList = GetFilesTask.Result;

            List<string> outputList = new List<string>();

            foreach (StorageFile file in filesList)
            {
                outputList.Add(file.Name);
            }

            return outputList.ToArray();
        }

        /// <summary>
        /// Expects an absolute path, since the path is passed to storage unchanged; the size from
        /// the file's basic properties is converted from unsigned to long.
        /// </summary>
        public long fileLen(string filename)
        {
            StorageFile file = null;
            var OperationTask = StorageFile.GetFileFromPathAsync(filename).AsTask();
            WaitForTask(OperationTask);
            file = OperationTask.Result;

            Windows.Storage.FileProperties.BasicProperties properties = null;
            var GetBasicPropertiesTask = file.GetBasicPropertiesAsync().AsTask();
            WaitForTask(GetBasicPropertiesTask);
            properties = GetBasicPropertiesTask.Result;

            return (long)properties.Size;
        }

        public DateTime fileDateTime(string strFilename)
        {
            StorageFile file = null;
            var OperationTask = StorageFile.GetFileFromPathAsync(strFilename).AsTask();
            WaitForTask(OperationTask);
            file = OperationTask.Result;

            Windows.Storage.FileProperties.BasicProperties properties = null;
            var GetBasicPropertiesTask = file.GetBasicPropertiesAsync().AsTask();
            WaitForTask(GetBasicPropertiesTask);
            properties = GetBasicPropertiesTask.Result;

            // DateTimeOffset.DateTime drops the offset, so the result is the stored local clock
            // time with an unspecified Kind.
            DateTime result = properties.DateModified.DateTime;
            return result;
        }

        /// <summary>
        /// Uses the path exactly as given; unlike the script RmDir handler it does not resolve a
        /// relative path first.
        /// </summary>
        public void rmdir(string path)
        {
            StorageFolder folder = null;
            var OperationTask = StorageFolder.GetFolderFromPathAsync(path).AsTask();
            WaitForTask(OperationTask);
            folder = OperationTask.Result;
            var DeleteTask = folder.DeleteAsync(StorageDeleteOption.Default).AsTask();
            WaitForTask(DeleteTask);
        }

        /// <summary>
        /// Creates each missing folder along a root-relative path, starting from AppRootPath, so
        /// existing parts are reused. For "data\cache", data is found or created under the root,
        /// and cache is then found or created inside data.
        /// </summary>
        public void mkdir(string path)
        {
            var arrFolders = path.Split('\\');

            StorageFolder currentFolder = null;
            var getFolderTask = StorageFolder.GetFolderFromPathAsync(m_fileUtils.AppRootPath).AsTask();
            WaitForTask(getFolderTask);
            currentFolder = getFolderTask.Result;

            foreach (string folderName in arrFolders)
            {
                StorageFolder subFolder = null;

                // Any failure to open a segment, not only a missing folder, is treated as absent,
                // and the next step tries to create it.
                try
                {
                    getFolderTask = currentFolder.GetFolderAsync(folderName).AsTask();
                    WaitForTask(getFolderTask);
                    subFolder = getFolderTask.Result;
                }
                catch
                {
                    subFolder = null;
                }

                if (subFolder == null)
                {
                    getFolderTask = currentFolder.CreateFolderAsync(folderName).AsTask();
                    WaitForTask(getFolderTask);
                    currentFolder = getFolderTask.Result;
                }
                else
                {
                    currentFolder = subFolder;
                }
            }
        }

        // ************************************************************************************
        // Function translation tables
        //
        //	Initialize translation tables for functions mapping
        // ************************************************************************************

        //
        // Método de inicialización estático que construye las 
        // listas de información de tipos y funciones de
        // llamada.
        //
        static CDalvidexFileSystemObject()
        {
            // Only five functions get type information here, with a name, a parameter type and a
            // flag for each parameter; the delegate table below serves ten names.
            s_types = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase);

            s_types.Add("CopyFile", new CDalvidexVBSTypeInfoHolder("CopyFile",
                                    ParserLib.RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]
                                    {
                                        new CDalvidexVBSParamInfoHolder("source",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING,false),
                                        new CDalvidexVBSParamInfoHolder("destination",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING,false),
                                        new CDalvidexVBSParamInfoHolder("overwrite",ParserLib.RuntimeParameterType.RTTI_PARAM_BOOLEAN,true)
                                    }));
            s_types.Add("DeleteFile", new CDalvidexVBSTypeInfoHolder("DeleteFile",
                                    ParserLib.RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]
                                    {
                                        new CDalvidexVBSParamInfoHolder("filespec",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING,false),
                                        new CDalvidexVBSParamInfoHolder("force",ParserLib.RuntimeParameterType.RTTI_PARAM_BOOLEAN,true)
                                    }));
            s_types.Add("Kill", new CDalvidexVBSTypeInfoHolder("Kill",
                                    ParserLib.RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]
                                    {
                                        new CDalvidexVBSParamInfoHolder("filespec",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING,false)
                                    }));

            s_types.Add("Dir", new CDalvidexVBSTypeInfoHolder("Dir",
                                    ParserLib.RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]
                                    {
                                        new CDalvidexVBSParamInfoHolder("filespec",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING,true)
                                    }));
            s_types.Add("FileLen", new CDalvidexVBSTypeInfoHolder("FileLen",
                                    ParserLib.RuntimeTypeInfoType.RTTI_FUNCTION, new CDalvidexVBSParamInfoHolder[]
                                    {
                                        new CDalvidexVBSParamInfoHolder("filespec",ParserLib.RuntimeParameterType.RTTI_PARAM_STRING, false)
                                    }));

            s_delegates = new Dictionary<string, FileSystemFunction>(StringComparer.OrdinalIgnoreCase);
            // Each handler receives the instance as a parameter, so one static table serves every
            // object; the function name and invoke type are not passed on.
            s_delegates.Add("copyfile", (ins, f, t, p) => ins.InternalCopyFile(p));
            s_delegates.Add("filecopy", (ins, f, t, p) => ins.InternalCopyFile(p));
            s_delegates.Add("movefile", (ins, f, t, p) => ins.InternalMoveFile(p));
            s_delegates.Add("deletefile", (ins, f, t, p) => ins.InternalDeleteFile(p));
            s_delegates.Add("kill", (ins, f, t, p) => ins.InternalDeleteFile(p));
            s_delegates.Add("dir", (ins, f, t, p) => ins.InternalDir(p));
            s_delegates.Add("filelen", (ins, f, t, p) => ins.InternalFileLen(p));
            s_delegates.Add("filedatetime", (ins, f, t, p) => ins.InternalFileDateTime(p));
            s_delegates.Add("rmdir", (ins, f, t, p) => ins.InternalRemoveDirectory(p));
            s_delegates.Add("mkdir", (ins, f, t, p) => ins.InternalMakeDirectory(p));
        }

        /// <summary>
        /// Handler shape used by s_delegates; the instance is passed in explicitly because the
        /// table is static.
        /// </summary>
        private delegate object FileSystemFunction(CDalvidexFileSystemObject Instance, string FunctionName, ParserLib.InvokeType FunctionType, object[] FunctionParams);

    }
}
