/*
 * Wraps Windows.Storage file operations (building a nested folder chain, creating a file for
 * writing, opening one for reading, deleting and renaming) as async methods. Each has a
 * synchronous twin that starts the task, blocks on it through CDalvidexThreadingUtils.WaitForTask
 * and then reads its Result. Most failures are turned into return values: read gives null, delete
 * and rename give false, and folder creation logs and gives null. Creating a write stream lets its
 * exceptions reach the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Windows.Storage;
using Windows.UI.Core;

using Dalvidex.DalvidexUtils;

namespace Dalvidex.PlatformUtils
{
  public class CDalvidexFileUtils
  {
    #region CreateDirectoryTree

    public static StorageFolder CreateDirectoryTree(string RootPath, string PathName, CoreDispatcher Dispatcher)
    {
      // Blocks the calling thread until the folder walk finishes; a null result means one segment
      // could not be created.
      var ThreadedTask = CreateDirectoryTreeAsync(RootPath, PathName);

      CDalvidexThreadingUtils.WaitForTask(ThreadedTask, -1);

      return ThreadedTask.Result;
    }

    public static async Task<StorageFolder> CreateDirectoryTreeAsync(string RootPath, string PathName)
    {
      #region remove root-path from path-name

      // Replace removes every occurrence of RootPath, not just a leading one, and compares
      // case-sensitively. For example, RootPath "C:\Data" and PathName "C:\Data\a\b" give "\a\b",
      // and the step below trims it to "a\b".
      var RelativePath = PathName.Replace(RootPath, string.Empty);
      if (RelativePath.StartsWith("\\", StringComparison.Ordinal))
        RelativePath = RelativePath.Substring(1, RelativePath.Length - 1);

      #endregion

      #region create directory-tree

      // With an empty relative path, the root folder itself is returned.
      StorageFolder RootFolder = await StorageFolder.GetFolderFromPathAsync(RootPath);

      if (!CStringUtils.IsEmptyString(RelativePath))
      {
        // Only backslash separates segments; each segment is opened or created in turn below the
        // previous one.
        var FolderList = RelativePath.Split('\\');

        for (var Index = 0; Index < FolderList.Length; Index++)
        {

          #region try to open directory

          StorageFolder NextFolder = null;

          // Only FileNotFoundException is read as "folder missing"; any other error from the
          // lookup propagates.
          try { NextFolder = await RootFolder.GetFolderAsync(FolderList[Index]); }
          catch (FileNotFoundException) { NextFolder = null; }



          #endregion

          #region create directory if there is no one

          if (NextFolder == null)
          {
            try { NextFolder = await RootFolder.CreateFolderAsync(FolderList[Index]); }
            catch (Exception FolderCreateException)
            {
              LoggerManager.DebugLog(typeof(CDalvidexFileUtils), "DalvidexFileUtils::CreateDirectoryTreeAsync cannot create directory: {0} ({1})",
                                     FolderList[Index], FolderCreateException.Message);

              // Folders created for earlier segments stay in place when a later one fails.
              return null;
            }
          }

          #endregion

          RootFolder = NextFolder;
        }
      }

      #endregion

      return RootFolder;
    }

    #endregion

    #region CreateAndOpenFile

    public static async Task<Stream> CreateFileStreamAsync(StorageFolder Folder, string FilePath)
    {
      #region use filename if path is absolute

      var FileFolder = Folder;
      // Only the last path part is used, so a relative "sub\x.txt" creates "x.txt" directly in
      // Folder.
      var FileName = Path.GetFileName(FilePath);

      #region absolute path

      if (Path.IsPathRooted(FilePath))
      {
        // A rooted path ignores Folder, and its directory must already exist.
        FileFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(FilePath));
      }

      #endregion

      #endregion

      // An existing file with the same name is replaced.
      var TargetFile = await FileFolder.CreateFileAsync(FileName, CreationCollisionOption.ReplaceExisting);

      // The caller owns the returned stream and must dispose it.
      var FileStream = await TargetFile.OpenStreamForWriteAsync();

      return FileStream;
    }

    public static Stream CreateFileStream(StorageFolder Folder, string FilePath, CoreDispatcher Dispatcher)
    {
      var ThreadedTask = CreateFileStreamAsync(Folder, FilePath);

      CDalvidexThreadingUtils.WaitForTask(ThreadedTask, -1);

      return ThreadedTask.Result;
    }

    #endregion

    #region OpenFile

    public static async Task<Stream> OpenFileStreamAsync(string FilePath)
    {
      try
      {
        var TargetFile = await StorageFile.GetFileFromPathAsync(FilePath);

        var FileStream = await TargetFile.OpenStreamForReadAsync();

        return FileStream;
      }
      catch { }

      return null;
    }

    public static Stream OpenFileStream(string FilePath, CoreDispatcher Dispatcher)
    {
      var ThreadedTask = OpenFileStreamAsync(FilePath);

      CDalvidexThreadingUtils.WaitForTask(ThreadedTask, -1);

      return ThreadedTask.Result;
    }

    #endregion

    #region DeleteFile

    public static async Task<bool> DeleteFileAsync(string FilePath)
    {
      try
      {
        var TargetFile = await StorageFile.GetFileFromPathAsync(FilePath);

        await TargetFile.DeleteAsync();

        return true;
      }
      catch { }

      return false;
    }

    public static bool DeleteFile(string FilePath, CoreDispatcher Dispatcher)
    {
      var ThreadedTask = DeleteFileAsync(FilePath);

      CDalvidexThreadingUtils.WaitForTask(ThreadedTask, -1);

      return ThreadedTask.Result;
    }

    #endregion

    #region MoveFile

    public static async Task<bool> RenameFileAsync(string SourceName, string DestName)
    {
      try
      {
        var TargetFile = await StorageFile.GetFileFromPathAsync(SourceName);

        // Only DestName's file name is applied, so the file stays in its folder. For example,
        // "C:\a\x.txt" to "D:\b\y.txt" becomes "C:\a\y.txt", replacing any existing y.txt there.
        await TargetFile.RenameAsync(Path.GetFileName(DestName), NameCollisionOption.ReplaceExisting);

        return true;
      }
      catch (Exception) { }

      return false;
    }

    public static bool RenameFile(string SourceName, string DestName, CoreDispatcher Dispatcher)
    {
      var ThreadedTask = RenameFileAsync(SourceName, DestName);

      CDalvidexThreadingUtils.WaitForTask(ThreadedTask, -1);

      return ThreadedTask.Result;
    }

    #endregion
  }
}
