/*
 * Fetches a file listing with a JSON POST, then downloads every listed file in parallel into a
 * folder under the app's local storage. Progress goes to a DalvidexWebSocketServer when one is
 * given; when sender is null, it goes out as JSON messages over the static SignalRConnection.
 * DownloadFilesAsync posts the request JSON to its url, reads data.files and data.appname from the
 * reply, and hands them to DownloadEachBinaryFilesAsync on a worker task. Both HttpClient fields
 * are static and replaced on each call. EnsureInsideFolder checks the app folder and each file
 * path before anything is created there.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using PriraDex.Dalvidex.DalvidexUtils;

namespace CytaRen
{
    public class TransferCommands
    {
        private static int MAX_TIMEWAIT = 6000;        
        static HttpClient post;
        static HttpClient get;

        /// <summary>
        /// Must be set before any call with a null sender, because every report then goes through
        /// it.
        /// </summary>
        public static Connection SignalRConnection { get; set; }

        /// <summary>
        /// Being async void, callers cannot await it; outcomes reach the client only as status and
        /// state messages.
        /// </summary>
        public static async void DownloadFilesAsync(DalvidexWebSocketServer sender, JObject json)
        {
            // The whole incoming request JSON is sent as the body.
            StringContent strContent = new StringContent(json.ToString(), Encoding.UTF8, "application/json");
            post = new HttpClient();
            // The listing request may take up to 60 seconds before it faults and is reported
            // below.
            post.Timeout = TimeSpan.FromMilliseconds(60000);
            // ContinueWith with an async lambda yields a Task<Task>: the first await gets the
            // inner task and the second waits for the lambda to finish, so errors inside it
            // surface here.
            await await post.PostAsync(json.GetValue("url").ToString(), strContent).ContinueWith(async httpResponseMessage =>
            {
                try
                {
                    // A failed POST is reported below, like a timeout or a bad listing.
                    if (httpResponseMessage.IsFaulted)
                        throw httpResponseMessage.Exception.GetBaseException();

                    if (sender != null)
                        TransferCommands.ReplaceStatus(sender, "Starting file transfer.. ");
                    else
                        await SignalRConnection.Send(new ResultMessage("Starting file transfer.. ").ToJsonString());

                    string r = await httpResponseMessage.Result.Content.ReadAsStringAsync();

                    // A reply that is not JSON or lacks data makes these lines throw, which lands
                    // in the catch below.
                    JObject response = JObject.Parse(r);
                    JArray files = (JArray)response["data"]["files"];
                    string appName = response["data"]["appname"].ToString();

                    // Not awaited: this continuation ends once the downloads are started, and
                    // DownloadEachBinaryFilesAsync sends its own end state.
                    Task.Run(() =>
                    {
                        try
                        {
                            DownloadEachBinaryFilesAsync(sender, json, appName, files, json["urlDF"].ToString());
                        }
                        catch(Exception ex)
                        {
                            if (sender != null)
                                AddStatus(sender, ex);
                            else
                                SignalRConnection.Send(new ResultMessage(ex.Message).ToJsonString());
                        }
                    });
                    
                }
                catch (Exception ex)
                {
                    // No download starts, so the end state is sent here.
                    if (sender != null)
                    {
                        ReplaceStatus(sender, ex);
                        sender.SetCurrentState(StateKeys.DOWNLOAD_FILES, "end");
                    }
                    else
                    {
                        await SignalRConnection.Send(new ResultMessage(ex.Message).ToJsonString());
                        await SignalRConnection.Send(new StateMessage(new Tuple<string, string>(StateKeys.DOWNLOAD_FILES, "end")).ToJsonString());
                    }
                }
            });
        }

        public static async void DownloadEachBinaryFilesAsync(DalvidexWebSocketServer sender, JObject json, string appName, JArray array, string url)
        {
            try {
                get = new HttpClient();

                // appName comes from the server reply, so it is checked before it becomes a folder
                // name.
                EnsureInsideFolder(ApplicationData.Current.LocalFolder.Path, appName);
                StorageFolder fDataDirectory = await ApplicationData.Current.LocalFolder.CreateFolderAsync(appName, CreationCollisionOption.OpenIfExists);

                // These request values are reused unchanged in every file's download query.
                string pid = json["data"]["pid"].ToString();
                string transac = json["token"].ToString();
                string sid = json["id"].ToString();
                string user = json["data"]["u"].ToString();

                // One slot per file. Parallel.For fills each slot once and returns only after all
                // are set, so WaitAll below never sees an empty slot. Task.Run with an async
                // lambda returns a task for the whole lambda, so waiting on it covers the
                // download.
                Task[] tasks = new Task[array.Count];

                Parallel.For(0, array.Count, i =>
                {
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            string filename = array[i]["filename"].ToString();
                            string token = array[i]["token"].ToString();
                            string folder = array[i]["folder"].ToString();

                            // For example, folder "img" and filename "a.png" give "img/a.png"; an
                            // empty folder gives just "a.png".
                            string path = String.IsNullOrEmpty(folder) ? filename : folder + "/" + filename;

                            // A path such as "../x.dat" resolves outside fDataDirectory and throws
                            // before any file is created.
                            EnsureInsideFolder(fDataDirectory.Path, path);

                            StorageFile fDestination;
                            // ReplaceExisting means a second entry with the same path overwrites
                            // the first.
                            if (String.IsNullOrWhiteSpace(folder))
                                fDestination = await fDataDirectory.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                            else
                            {
                                StorageFolder sNewFolder = await fDataDirectory.CreateFolderAsync(folder, CreationCollisionOption.OpenIfExists);
                                fDestination = await sNewFolder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                            }

                            if (sender != null)
                                TransferCommands.ReplaceStatus(sender, "Transferring file " + path);
                            else
                                await SignalRConnection.Send(new ResultMessage("Transferring file " + path).ToJsonString());

                            // The query carries the request id, data.pid, the file's own token,
                            // the request token and data.u, concatenated as-is onto urlDF.
                            await await get.GetAsync(url + "?sid=" + sid + "&pid=" + pid + "&tk=" + token + "&tid=" + transac + "&u=" + user, HttpCompletionOption.ResponseContentRead)
                                .ContinueWith(async httpResponseMessage =>
                                {
                                    // A failed request or an error reply is reported and writes
                                    // nothing into the file.
                                    if (httpResponseMessage.IsFaulted || !httpResponseMessage.Result.IsSuccessStatusCode)
                                    {
                                        // The reported text is either the base exception's message
                                        // or the server's error body.
                                        string m = httpResponseMessage.IsFaulted
                                            ? httpResponseMessage.Exception.GetBaseException().Message
                                            : await httpResponseMessage.Result.Content.ReadAsStringAsync();

                                        if (sender != null)
                                            TransferCommands.ReplaceStatus(sender, m);
                                        else
                                            await SignalRConnection.Send(new ResultMessage(m).ToJsonString());
                                        // The destination file was already created or emptied
                                        // above, so it stays empty here.
                                        return;
                                    }

                                    Stream res = await httpResponseMessage.Result.Content.ReadAsStreamAsync();

                                    // Disposing the response stream here releases the connection
                                    // once the copy ends.
                                    using (Stream fStream = res)
                                    {
                                        using (Stream outStream = await fDestination.OpenStreamForWriteAsync())
                                        {
                                            await fStream.CopyToAsync(outStream);
                                            await outStream.FlushAsync();
                                        }
                                    }

                                });
                        }
                        catch (Exception ex)
                        {
                            if (sender != null)
                                TransferCommands.ReplaceStatus(sender, ex);
                            else
                                await SignalRConnection.Send(new ResultMessage(ex.Message).ToJsonString());

                            // Rethrowing faults this file's task, which is what makes WaitAll
                            // below throw.
                            throw ex;
                        }
                    });
                });

                // If any download throws, WaitAll waits for the rest and then raises an
                // AggregateException, reported below: this method is async void, so nothing
                // above it could catch it.
                Task.WaitAll(tasks);
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps an AggregateException holding a single failure to that
                // failure's message.
                if (sender != null)
                    TransferCommands.ReplaceStatus(sender, ex.GetBaseException());
                else
                    await SignalRConnection.Send(new ResultMessage(ex.GetBaseException().Message).ToJsonString());
            }
            finally
            {
                // Runs after success and failure alike, so "All files transferred." and the end
                // state are always sent, even after errors.
                if (sender != null)
                    TransferCommands.ReplaceStatus(sender, "All files transferred.");
                else
                    await SignalRConnection.Send(new ResultMessage("All files transferred.").ToJsonString());

                if (sender != null)
                    sender.SetCurrentState(StateKeys.DOWNLOAD_FILES, "end");
                else
                {
                    Tuple<string, string> stateData = new Tuple<string, string>(StateKeys.DOWNLOAD_FILES, "end");
                    StateMessage stateMessage = new StateMessage(stateData);
                    await SignalRConnection.Send(stateMessage.ToJsonString());
                }
            }
        }        

        private static void EnsureInsideFolder(string basePath, string relativePath)
        {
            // The trailing separator keeps a sibling such as "Local\App2" from matching a root of
            // "Local\App".
            string root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A null relative path is treated as the base folder itself, whose full path lacks the
            // trailing separator and so fails the check.
            string full = Path.GetFullPath(Path.Combine(basePath, relativePath ?? String.Empty));
            // Case is ignored because Windows paths are case-insensitive.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Path is outside of the target folder: " + relativePath);
        }

        /// <summary>
        /// Forwards to the server's ReplaceStatus.
        /// </summary>
        public static void ReplaceStatus(DalvidexWebSocketServer sender, string sStatus)
        {
            sender.ReplaceStatus(sStatus);
        }

        /// <summary>
        /// Only the exception's Message is sent, not its type or stack.
        /// </summary>
        public static void ReplaceStatus(DalvidexWebSocketServer sender, Exception sStatus)
        {
            sender.ReplaceStatus(sStatus.Message);
        }

        /// <summary>
        /// Forwards to the server's SetCurrentState with the given key and value.
        /// </summary>
        public static void CurrentState(DalvidexWebSocketServer sender, string sStateKey, string sValue)
        {
            sender.SetCurrentState(sStateKey, sValue);
        }
        /// <summary>
        /// Calls the server's AddStatus rather than ReplaceStatus with the exception's Message.
        /// </summary>
        public static void AddStatus(DalvidexWebSocketServer sender, Exception ex)
        {
            sender.AddStatus(ex.Message);
        }        
    }
}
