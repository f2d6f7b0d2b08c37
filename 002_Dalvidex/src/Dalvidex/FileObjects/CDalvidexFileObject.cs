/*
 * Gives the script runtime a single-file handle with Basic-style file functions. It can open a
 * file for reading or for writing, read lines, byte counts or comma-separated fields, write text,
 * and report length, position, end of file and creation date, or delete the file. Script calls
 * arrive by lowercase name through the delegate table, pass argument checks in the Internal*
 * wrappers and end in the public lowercase methods. These methods share one StorageFile, an input
 * stream, an output stream and a StreamReader that is created on first use. Every storage call is
 * asynchronous and is waited on with WaitForTask, so each script call blocks until the file system
 * answers.
 */
using System;
using System.IO;
using System.Text;
using ParserLib;
using Windows.UI.Core;
using Windows.Storage;
using Windows.Storage.FileProperties;
using System.Threading.Tasks;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;
using static Dalvidex.DalvidexUtils.CDalvidexThreadingUtils;

namespace Dalvidex.FileObjects
{
    /// <summary>
    /// One instance wraps the file opened last; reopening through the script releases the previous
    /// streams first.
    /// </summary>
    public class CDalvidexFileObject
    : CDalvidexRuntimeObjectBase
    , IDisposable
    {
        public CDalvidexFileObject(IScriptRuntime Runtime, IDalvidexFileUtils FileUtils, CoreDispatcher Dispatcher)
        : base(Runtime, Dispatcher, "FileObject")
        {
            m_fileUtils = FileUtils;
        }

        protected override void FillDelegatesList()
        {
            // Keys are lowercase script names; each lambda drops its middle argument and passes
            // only the function name and the parameters to the wrapper.
            m_delegates["datecreated"]      = (f, t, p) => InternalDateCreated(f, p);
            m_delegates["open"]             = (f, t, p) => InternalOpenFile(f, p);
            m_delegates["lineprint"]        = (f, t, p) => InternalLinePrint(f, p);
            m_delegates["put"]              = (f, t, p) => InternalPut(f, p);
            m_delegates["writefields"]      = (f, t, p) => InternalWriteFields(f, p);
            m_delegates["lineinputstring"]  = (f, t, p) => InternalLineInputString(f, p);
            m_delegates["input"]            = (f, t, p) => InternalInput(f, p);
            m_delegates["inputb"]           = (f, t, p) => InternalInputB(f, p);
            m_delegates["inputfields"]      = (f, t, p) => Internalinputfields(f, p);
            m_delegates["close"]            = (f, t, p) => InternalCloseFile(f, p);
            m_delegates["delete"]           = (f, t, p) => InternalDeleteFile(f, p);
            m_delegates["datelastaccessed"] = (f, t, p) => InternalDateCreated(f, p);
            m_delegates["eof"]              = (f, t, p) => InternalEOF(f, p);
            m_delegates["loc"]              = (f, t, p) => InternalLOC(f, p);
            m_delegates["lof"]              = (f, t, p) => InternalLOF(f, p);
        }

        protected override void FillTypeInfoList()
        {
            // Only some functions get type info: put, writefields, input, inputb, inputfields,
            // datecreated and datelastaccessed have delegates but no entry here. Entries are keyed
            // by the lowercased name, like the delegates.
            CDalvidexVBSTypeInfoHolder l_Type = null;

            l_Type = new CDalvidexVBSTypeInfoHolder("Open", RuntimeTypeInfoType.RTTI_FUNCTION);
            l_Type.AddParam("file", RuntimeParameterType.RTTI_PARAM_STRING, false);
            l_Type.AddParam("mode", RuntimeParameterType.RTTI_PARAM_INT, false);
            // The flag is true only for access, matching InternalOpenFile, which accepts two or
            // three parameters.
            l_Type.AddParam("access", RuntimeParameterType.RTTI_PARAM_INT, true);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("LinePrint", RuntimeTypeInfoType.RTTI_FUNCTION);
            l_Type.AddParam("data", RuntimeParameterType.RTTI_PARAM_STRING, false);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("LineInputString", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("Close", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("Delete", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("EOF", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("LOC", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;

            l_Type = new CDalvidexVBSTypeInfoHolder("LOF", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[l_Type.Name.ToLower()] = l_Type;
        }

     #region Built-in Functions
        
    private object InternalLOF(string FunctionName, object[] FunctionParams)
    {
        return lof();
    }
    //***************************************************************************************
    private object InternalLOC(string FunctionName, object[] FunctionParams)
    {
        return loc();
    }
    //***************************************************************************************
    private ulong InternalLength()
    {
        // Blocks on the storage properties call and returns the Size it reports. Callers must make
        // sure m_file is set first.
        BasicProperties l_props = null;
        Task<BasicProperties> task = m_file.GetBasicPropertiesAsync().AsTask();

        WaitForTask(task);

        l_props = task.Result;
        return l_props.Size;
    }
    //***************************************************************************************
    private object InternalEOF(string FunctionName, object[] FunctionParams)
    {
        return eof();
    }
    //***************************************************************************************
    private object InternalDeleteFile(string FunctionName, object[] FunctionParams)
    {
        delete();
        return null;
    }
    //***************************************************************************************
    private object InternalCloseFile(string FunctionName, object[] FunctionParams)
    {
        return close();
    }
    //***************************************************************************************
    private object Internalinputfields(string FunctionName, object[] FunctionParams)
    {
        return inputFields();
    }
    //***************************************************************************************
    private object InternalInputB(string FunctionName, object[] FunctionParams)
    {
        CheckNullParameters(FunctionName, FunctionParams);
        CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

        // The count is not range-checked here; a negative value fails when inputb allocates its
        // buffer.
        int size = FunctionParams[0].SafeToInt();

        return inputb(size);
    }
    //***************************************************************************************
    private object InternalInput(string FunctionName, object[] FunctionParams)
    {
        CheckNullParameters(FunctionName, FunctionParams);
        CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

        int size = FunctionParams[0].SafeToInt();

        return input(size);
    }
    //***************************************************************************************
    private object InternalLineInputString(string FunctionName, object[] FunctionParams)
    {
        return lineInputString();
    }
    //***************************************************************************************
    private object InternalWriteFields(string FunctionName, object[] FunctionParams)
    {
        CheckNullParameters(FunctionName, FunctionParams);
        CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

        // An array of strings is written as several fields, while any other value becomes one
        // field after SafeToString. Either way writeFields sees a string array.
        if (FunctionParams[0] is string[])
        {
            string[] args = FunctionParams[0] as string[];

            writeFields(args);
        }
        else
        {
            string tmp = FunctionParams[0].SafeToString();

            writeFields(new string[]{tmp});
        }
        return null;
    }
    //***************************************************************************************
    private object InternalPut(string FunctionName, object[] FunctionParams)
    {
        CheckNullParameters(FunctionName, FunctionParams);
        CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

        string data = FunctionParams[0].SafeToString();

        put(data);
        return null;
    }
    //***************************************************************************************
    private object InternalLinePrint(string FunctionName, object[] FunctionParams)
    {
        CheckNullParameters(FunctionName, FunctionParams);
        CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

        string data = FunctionParams[0].SafeToString();

        linePrint(data);
        return null;
    }
    //***************************************************************************************
    private object InternalOpenFile(string FunctionName, object[] FunctionParams)
    {
        // Releases any streams, the reader and the file from an earlier open before validation, so
        // a failed open still leaves the object closed.
        CloseStreams();

        CheckNullParameters(FunctionName, FunctionParams);

        // Two parameters are required, file name and mode; a third, access, is optional.
        if (FunctionParams.Length < 2)
            throw new Exception(string.Format("VBS Runtime Error. Invalid number of parameters for '{0}'", FunctionName));

        string filename = CheckAndExtractCorrectFilename(FunctionParams[0]);
        int openType    = FunctionParams[1].SafeToInt();
        int openMode    = 0;

        // The third argument is read but never passed on; only filename and openType reach open.
        if (FunctionParams.Length > 2)
            openMode = FunctionParams[2].SafeToInt();

        // The relative name from CheckAndExtractCorrectFilename is turned into an absolute path by
        // the file utilities before open runs.
        string PathName = m_fileUtils.GetAbsolutePath(filename, true);

        open(PathName, openType);
        return null;
    }
    //***************************************************************************************
    private Stream OpenFileForInput(string PathName)
    {
        StorageFile file = null;
        // Resolves the existing file by absolute path and then opens it for reading. Each step
        // blocks, and a missing file surfaces as the exception from the storage call.
        Task<StorageFile> task = StorageFile.GetFileFromPathAsync(PathName).AsTask();

        WaitForTask(task);

        file = task.Result;
        Task<Stream> task2 = file.OpenStreamForReadAsync();
        WaitForTask(task2);

        // Records the file for later date, length and delete queries, and resets the end-of-file
        // flag for the new stream.
        m_file   = file;
        m_bEof   = false;
        return task2.Result;
    }
    //***************************************************************************************
    private Stream OpenFileForOutput(string PathName)
    {
        // Splits the path so the parent folder can be resolved and the file created inside it. The
        // folder must already exist.
        string foldername = Path.GetDirectoryName(PathName);
        string filename   = Path.GetFileName(PathName);

        StorageFolder folder = null;
        Task<StorageFolder> task = StorageFolder.GetFolderFromPathAsync(foldername).AsTask();

        WaitForTask(task);

        folder = task.Result;
        // ReplaceExisting means opening for output always starts from an empty file, overwriting
        // any previous content.
        Task<StorageFile> task2 = folder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting).AsTask();

        WaitForTask(task2);

        StorageFile file = task2.Result;
        Task<Stream> task3 = file.OpenStreamForWriteAsync();

        WaitForTask(task3);

        m_file   = file;
        m_bEof   = false;
        return task3.Result;
    }
    //***************************************************************************************
    private string CheckAndExtractCorrectFilename(object FunctionParameter)
    {
        // Normalises a script-supplied name to a path relative to the app root. An empty name
        // yields null rather than an exception.
        string filename = FunctionParameter.SafeToString();

        if (filename.IsEmptyString())
            return null;

        // Forward slashes become backslashes so later checks and the split below see one separator
        // style.
        filename = filename.Replace("/", "\\");

        if (Path.IsPathRooted(filename))
        {
            // Every occurrence of AppRootPath is removed. A rooted path is accepted only if what
            // remains is no longer rooted, for example "C:\App\data\x.txt" with root "C:\App\"
            // becomes "data\x.txt". Any other rooted path throws.
            filename = filename.Replace(m_fileUtils.AppRootPath, string.Empty);

            if (Path.IsPathRooted(filename))
                throw new Exception("VBS Runtime Error. Invalid path.");
        }

        if(filename.StartsWith("\\",StringComparison.Ordinal))
            filename = filename.Right(filename.Length - 1);

        foreach (string segment in filename.Split('\\'))
        {
            // A segment made only of dots and spaces is rejected when it contains a dot, unless it
            // is exactly ".". So ".." and ". ." throw while "a.txt" and an empty segment pass.
            if (segment != "." && segment.IndexOf('.') >= 0 && segment.Trim(' ', '.').Length == 0)
                throw new Exception("VBS Runtime Error. Invalid path.");
        }

        return filename;
    }
    //***************************************************************************************
    private void CloseStreams()
    {
        // Releases the reader, both streams and the file reference together and nulls them, so
        // each check for "not open" starts from a clean state.
        if (m_reader != null) m_reader.Dispose();
        if (m_input  != null) m_input.Dispose();
        if (m_output != null) m_output.Dispose();

        m_reader = null;
        m_input  = null;
        m_output = null;
        m_file   = null;
    }
    //***************************************************************************************
    private object InternalDateCreated(string FunctionName, object[] FunctionParams)
    {
        return dateCreated();
    }
    //***************************************************************************************
    protected override void Dispose(bool disposing)
    {
        // The base class is disposed first; the stream cleanup below runs only for an explicit
        // Dispose, not from a finalizer.
        base.Dispose(disposing);

        if (disposing)
        {
            if (m_reader != null) m_reader.Dispose();
                                  m_reader = null;
            CloseStreams();
        }
    }
    //***************************************************************************************
        #endregion Built-in Functions

        #region VBS Methods
        public DateTime dateCreated()
        {
            if (m_file == null)
                throw new Exception("Runtime Error. File is not Open.");

            BasicProperties props = null;
            // The basic properties carry only the modification time; the creation time is the
            // file's own DateCreated.
            Task<BasicProperties> task   = m_file.GetBasicPropertiesAsync().AsTask();

            WaitForTask(task);

            props = task.Result;

            // DateCreated is a DateTimeOffset; taking .DateTime drops the offset and keeps the
            // clock time as stored.
            DateTime dTime = m_file.DateCreated.DateTime;

            return dTime;
        }
        //***************************************************************************************
        public void open (string filename, int opentype)
        {
            // Mode 2 opens for writing by creating or replacing the file. Any other value, such as
            // 1 or 0, opens an existing file for reading.
            if (opentype == 2)
                m_output = OpenFileForOutput(filename);
            else
                m_input  = OpenFileForInput(filename);
        }
        //***************************************************************************************
        public void linePrint(string line)
        {
            if (m_output == null)
                throw new Exception("Runtime Error. File is not Open.");

            // Each line is UTF-8 encoded with a single "\n" appended; no "\r" is written.
            Byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");

            m_output.Write(bytes, 0, bytes.Length);
        }
        //***************************************************************************************
        private void put(string data)
        {
            if (m_output == null)
                throw new Exception("Runtime Error. File is not Open.");

            // Same as linePrint but with no line terminator, so successive puts run together in
            // the file.
            Byte[] bytes = Encoding.UTF8.GetBytes(data);

            m_output.Write(bytes, 0, bytes.Length);
        }
        //***************************************************************************************
        public void writeFields(string[] args)
        {
            if (m_output == null)
                throw new Exception("VBS Runtime Error. File is not Open.");

            // Every field gets a trailing comma, the last one included, and no line break is
            // written. ["a","b"] produces "a,b," on the current line.
            foreach(string arg in args)
            {
                Byte[] bytes = Encoding.UTF8.GetBytes(arg + ",");

                m_output.Write(bytes, 0, bytes.Length);
            }
        }
        //***************************************************************************************
        public string lineInputString()
        {
            if (m_input == null)
                throw new Exception("Runtime Error. File is not Open.");

            // The reader wraps m_input on first use and is reused afterwards. Because StreamReader
            // reads ahead in blocks, m_input.Position moves past the text returned so far.
            if (m_reader == null)
                m_reader = new StreamReader(m_input);

            string str = m_reader.ReadLine();
            // The end flag turns true only when a read comes back null. A script therefore sees
            // eof as true only after one read past the last line, which returns an empty string.
            m_bEof     = str == null;

            return str == null ? string.Empty : str;
        }
        //***************************************************************************************
        public string input(int size)
        {
            if (m_input == null)
                throw new Exception("Runtime Error. File is not Open.");

            byte[] buffer = new byte[size];

            // Read may return fewer bytes than asked, so only the count actually read is decoded.
            // At end of stream this yields an empty string. m_bEof is not updated here.
            int read = m_input.Read(buffer, 0, size);

            return Encoding.UTF8.GetString(buffer, 0, read);
        }
        //***************************************************************************************
        public byte[] inputb(int size)
        {
            if (m_input == null)
                throw new Exception("Runtime Error. File is not Open.");

            byte[] buffer = new byte[size];

            // The buffer is returned at its requested length whatever Read returned, so any unread
            // tail stays zero-filled.
            m_input.Read(buffer, 0, size);

            return buffer;
        }
        //***************************************************************************************
        public string[] inputFields()
        {
            if (m_input == null)
                throw new Exception("Runtime Error. File is not Open.");
            
            if (m_reader == null)
                m_reader = new StreamReader(m_input);

            string str = m_reader.ReadLine();
            m_bEof     = str == null;

            // Fields are split on every comma, so "a,b," from writeFields reads back as "a", "b"
            // and "". At end of file a single empty field is returned.
            return str == null ? new string[]{string.Empty} : str.Split(',');
        }
        //***************************************************************************************
        public bool close()
        {
            // Only the streams and the file reference are released here; m_reader is left as it
            // is. The method always reports true.
            if (m_input  != null) m_input.Dispose();
            if (m_output != null) m_output.Dispose();

            m_input = m_output = null;
            m_file= null;
            return true;
        }
        //***************************************************************************************
        public void delete()
        {
            if (m_file == null)
                throw new Exception("Runtime Error. File is not Open.");

            // Deletes through the storage API and blocks until done. m_file stays set afterwards.
            Task task = m_file.DeleteAsync().AsTask();

            WaitForTask(task);
        }
        //***************************************************************************************
        public DateTime dateLastAccessed()
        {
            // Returns the same value as dateCreated and shares its requirement that a file is
            // open.
            return dateCreated();
        }
        //***************************************************************************************
        public bool eof()
        {
            // Valid only for a file opened for reading; a file opened for output throws here.
            if (m_input == null)
                throw new Exception("Runtime Error. File is not Open.");

            return m_bEof;
        }
        //***************************************************************************************
        public long loc()
        {
            if (m_input == null && m_output == null)
                throw new Exception("Runtime Error. File is no Open.");

            // For input this is the stream position in bytes. For output it is the size the
            // storage properties report, not the position in the stream.
            if (m_input  != null) return m_input.Position;
            if (m_output != null) return (long)InternalLength();
            
            return -1L;
        }
        //***************************************************************************************
        public long lof()
        {
            if (m_file == null)
                throw new Exception("Runtime Error. File is not Open.");

            // The length comes from the storage properties, so it works in either mode as long as
            // a file is open.
            return (long)InternalLength();
        }
        #endregion VBS Methods

        #region Attributes
        /// <summary>
        /// Resolves script file names to absolute paths and supplies the app root used to check
        /// rooted names.
        /// </summary>
        private          IDalvidexFileUtils m_fileUtils;
        /// <summary>
        /// Set by either open helper and cleared by close and CloseStreams; date, delete and lof
        /// depend on it.
        /// </summary>
        private          StorageFile m_file;
        /// <summary>
        /// When opened through the script only one of m_input and m_output is set, because
        /// InternalOpenFile clears both first.
        /// </summary>
        private          Stream      m_input;
        private          Stream      m_output;
        /// <summary>
        /// Reset on each open and set only by the line and field readers when they reach the end.
        /// </summary>
        private          bool        m_bEof;
        /// <summary>
        /// Wraps m_input for line-based reads; CloseStreams and Dispose release it, while close
        /// leaves it set.
        /// </summary>
        private          StreamReader m_reader;
        #endregion Attributes
    }
}
