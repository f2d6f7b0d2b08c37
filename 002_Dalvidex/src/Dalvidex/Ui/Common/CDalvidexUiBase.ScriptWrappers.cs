/*
 * Exposes the UI's script-callable functions to the scripting runtime. CreateMethodDelegates fills
 * a case-insensitive table that maps script names to wrapper delegates, and Invoke waits for
 * m_bMethodDelegatesReady, looks up the name and runs the delegate. Most wrappers reject a null
 * argument array, check the argument count, convert values with SafeToString or SafeToInt and pass
 * them to a UI method. Many UI calls are queued on m_dispatcher and return without waiting, but
 * ShowMessageBox, ShowMessageDialog and CaptureImage block the calling thread until the UI thread
 * signals an event. Any exception raised inside a delegate reaches the script as a
 * CDalvidexScriptException that carries the runtime's current code line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ParserLib;
using ParserLib.Interfaces;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Notifications;
using Windows.UI.Xaml.Controls;
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    public abstract partial class CDalvidexUiBase : IRuntimeObject, IDisposable
    {
        #region COMUN A TODOS LOS UIS

        #region DELEGADOS METODOS VBS

        /// <summary>
        /// Each delegate receives the script-level name and the raw argument array, and its return
        /// value becomes the script result. Invoke does not read the table until
        /// m_bMethodDelegatesReady is true, and this method does not set that flag.
        /// </summary>
        protected virtual void CreateMethodDelegates()
        {
            try
            {
                // With OrdinalIgnoreCase, mixed-case keys such as "EnsureVisible" or
                // "drawMapRoute" match a script call in any casing. The collection initializer
                // calls Add for each entry, so a duplicate key throws before the assignment, and
                // the catch below then leaves m_delegates as it was.
                m_delegates = new Dictionary<string, LocalFunctionWrapper>(StringComparer.OrdinalIgnoreCase)
                              {
                                  {"EnsureVisible", WrapEnsureVisible},
                                  //CLIENT UTILS
                                  {"msgbox", WrapMessageBox},
                                  {"msgboxex", WrapMessageBox},
                                  {"showcollection", WrapperNotImplemented}, // ShowCollection
                                  {"getinputstring", WrapperNotImplemented}, // GetInputString
                                  {"msgboxwithsound", WrapMessageBoxWithSound},
                                  // MISCELANEO
                                  {"playsoundandvibrate", WrapPlaySoundAndVibrate},
                                  {"stopplaysoundandvibrate", (FunctionName, FunctionParams) => StopPlaySoundAndVibrate()},
                                  {"playsoundvolumen", WrapPlaySoundVolumen},
                                  {"getsoundvolumen", GetPlaySoundVolumen},
                                  {"getmaxsoundvolumen", GetMaxPlaySoundVolumen},
                                  // GPS - GEOLOCATION                  
                                  {"checkgpsstatus", WrapCheckGPSStatus},
                                  {"startgps", WrapStartGPS},
                                  {"stopgps", WrapStopGPS},
                                  // REPLICATION
                                  {"startreplica", (FunctionName, FunctionParams) =>
                                                   {
                                                       // When m_uiapp is null nothing starts, but the
                                                       // script still receives true, so the result cannot
                                                       // tell the two cases apart. The "stopreplica" entry
                                                       // below follows the same pattern.
                                                       if (m_uiapp != null)
                                                       {
                                                           m_uiapp.StartReplicator();
                                                       }

                                                       return true;
                                                   }},
                                  {"stopreplica", (FunctionName, FunctionParams) =>
                                                  {
                                                      if (m_uiapp != null)
                                                      {
                                                          m_uiapp.StopReplicator();
                                                      }

                                                      return true;
                                                  }},

                                  // WIFI
                                  {"startwifi", (FunctionName, FunctionParams) => WifiOn()},
                                  {"stopwifi", (FunctionName, FunctionParams) => WifiOff()},

                                  {"startscanner", WrapperNotImplemented},
                                  {"signdataobject", WrapperNotImplemented},
                                  {"openmenu", OpenMenu},

                                  //NATIVOS     
                                  {"openfile", WrapOpenFile},
                                  {"openurl", WrapOpenUrl},
                                  {"sendmail", WrapSendMail},
                                  {"makephonecall", CreatePhoneCall},
                                  {"showgroup", ShowGroup},
                                  {"togglegroup", ToggleGroup},

                                  {"startprint", StartPrint},
                                  {"endprint", EndPrint},
                                  {"print", Print},
                                  {"printline", PrintLine},
                                  {"printcommand", PrintCommand},
                                  {"linefeed", LineFeed},
                                  {"printbarcode", WrapperNotImplemented},
                                  {"printbidi", WrapperNotImplemented},
                                  {"printimage", WrapperNotImplemented},
                                  {"printpdf", WrapperNotImplemented},
                                  {"executeactionafterdelay", WrapExecuteActionAfterDelay},
                                  {"sharedata", WrapShareData},
                                  {"startcamera", WrapStartCamera},
                                  {"captureimage", WrapCaptureImage},
                                  {"showtoast", WrapShowToast},
                                  {"shownotification", WrapShowNotification},
                                  {"dismissnotification", WrapDismissNotification},
                                  {"refresh", WrapRefresh},
                                  {"startsignature", WrapStartSignature},
                                  // Location Metodos
                                  {"getlastknownlocation", WrapGetLastKnownLocation},
                                  {"getlastknownlocationlatitude", WrapGetLastKnownLocationLatitude},
                                  {"getlastknownlocationlongitude", WrapGetLastKnownLocationLongitude},
                                  {"getlastknownlocationaltitude", WrapGetLastKnownLocationAltitude},
                                  {"getlastknownlocationaccuracy", WrapGetLastKnownLocationAccuracy},
                                  {"drawMapRoute", WrapDrawMapRoute},
                                  // Gestion de controles
                                  {"getview", WrapGetView},
                                  {"getviews", WrapGetViews},
                                  {"RefreshContentRow", WrapRefreshContentRow},
                                  {"RefreshContentSelectedRow", WrapRefreshContentSelectedRow},
                                  {"ShowWaitDialog", (n, p) =>
                                                     {
                                                         // The wait-dialog entries ignore their arguments and
                                                         // return null, so the script receives no value.
                                                         showWaitDialog();
                                                         return null;
                                                     }},
                                  {"HideWaitDialog", (n, p) =>
                                                     {
                                                         hideWaitDialog();
                                                         return null;
                                                     }},
                                  {"UpdateWaitDialog", WrapUpdateWaitDialog},
                                  {"Sleep", WrapSleep}
                              };
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so a failure here leaves the
                // UI running with whatever table m_delegates held before.
                LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::CreateMethodDelegates failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The script passes seconds and sleep receives milliseconds. For example, Sleep(2) gives 2
        /// * 1000 = 2000.
        /// </summary>
        private object WrapSleep(string FunctionName, object[] FunctionParams)
        {
            // The null check comes before the count check, so a call with no argument list reports
            // missing parameters rather than a wrong count.
            CheckNullParameters(FunctionName, FunctionParams);
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int iParam1 = CNumberUtils.SafeToInt(FunctionParams[0]) * 1000;

            sleep(iParam1);

            return null;
        }

        /// <summary>
        /// Takes exactly one argument, the source name, which is converted to a string and passed
        /// to refreshContentSelectedRow.
        /// </summary>
        private object WrapRefreshContentSelectedRow(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string sSourceName = CStringUtils.SafeToString(FunctionParams[0]);
            // Obtener el valor de retorno del metodo
            //----------------------------------------------------------------------------------
            refreshContentSelectedRow(sSourceName);

            return null;
        }

        /// <summary>
        /// Takes exactly two arguments, the source name and a row number. The row goes through
        /// SafeToInt before refreshContentRow receives it.
        /// </summary>
        private object WrapRefreshContentRow(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string sSourceName = CStringUtils.SafeToString(FunctionParams[0]);
            int iRow = CNumberUtils.SafeToInt(FunctionParams[1]);
            // Obtener el valor de retorno del metodo
            //----------------------------------------------------------------------------------
            refreshContentRow(sSourceName, iRow);

            return null;
        }

        /// <summary>
        /// Returns the views as a one-dimensional script array variable so the script can index
        /// them.
        /// </summary>
        private object WrapGetViews(string FunctionName, object[] FunctionParams)
        {
            // With no arguments, dataObject stays null and getViews receives null. With arguments,
            // exactly one CDalvidexDataObject is required.
            var dataObject = null as CDalvidexDataObject;
            if (FunctionParams != null)
            {
                CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
                if (!(FunctionParams[0] is CDalvidexDataObject))
                    throw new CDalvidexFailException(-101, "Type Mismatch for Argument(1). Object expected.");

                dataObject = FunctionParams[0] as CDalvidexDataObject;
            }

            // The result must be a non-null array, because its Length is read directly below.
            var views = getViews(dataObject);

            // The variable named "xrst" has one dimension whose size is the view count. For three
            // views the dimensions are {3}, and the loop assigns views[0..2] at indices 0, 1 and
            // 2.
            CDalvidexVBSVariable xrst = new CDalvidexVBSVariable("xrst", new[] { views.Length }, m_uiapp.DalvidexApp);
            // A single index array is reused, and its only slot is overwritten with the current
            // position before each AssignValue call.
            var indices = new int[1];
            for (int ndx = 0; ndx < views.Length; ndx++)
            {
                indices[0] = ndx;
                xrst.AssignValue(views[ndx], indices);
            }

            return xrst;
        }

        private object WrapGetView(string FunctionName, object[] FunctionParams)
        {
            // Same argument rule as WrapGetViews: no arguments passes null, otherwise a single
            // CDalvidexDataObject is required.
            var dataObject = null as CDalvidexDataObject;

            if (FunctionParams != null)
            {
                CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

                if (!(FunctionParams[0] is CDalvidexDataObject))
                    throw new CDalvidexFailException(-101, "Type Mismatch for Argument(1). Object expected.");

                dataObject = FunctionParams[0] as CDalvidexDataObject;
            }

            // The object from getView goes back to the script unchanged.
            return getView(dataObject);
        }

        /// <summary>
        /// Arguments in order: property name, origin, destination latitude, destination longitude
        /// and destination address.
        /// </summary>
        private object WrapDrawMapRoute(string FunctionName, object[] FunctionParams)
        {
            if (FunctionParams != null)
            {
                CheckIncorrectParamCount(FunctionName, FunctionParams, 5);
            }

            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3, 5);

            // All five values reach drawMapRoute as strings. The coordinates are not parsed or
            // range-checked here.
            var PropName = CStringUtils.SafeToString(FunctionParams[0]);
            var Origin = CStringUtils.SafeToString(FunctionParams[1]);

            //DestinationProp
            var DestLat = CStringUtils.SafeToString(FunctionParams[2]);
            var DestLong = CStringUtils.SafeToString(FunctionParams[3]);
            var DestAddres = CStringUtils.SafeToString(FunctionParams[4]);

            drawMapRoute(PropName, Origin, DestLat, DestLong, DestAddres);
            return null;
        }


        /// <summary>
        /// The location wrappers below ignore their arguments and return the getter's value
        /// unchanged.
        /// </summary>
        private object WrapGetLastKnownLocationLatitude(string FunctionName, object[] FunctionParams)
        {
            return getLastKnownLocationLatitude();
        }

        private object WrapGetLastKnownLocationAltitude(string FunctionName, object[] FunctionParams)
        {
            return getLastKnownLocationAltitude();
        }

        private object WrapGetLastKnownLocationLongitude(string FunctionName, object[] FunctionParams)
        {
            return getLastKnownLocationLongitude();
        }

        private object WrapGetLastKnownLocationAccuracy(string FunctionName, object[] FunctionParams)
        {
            return getLastKnownLocationAccuracy();
        }

        private object WrapGetLastKnownLocation(string FunctionName, object[] FunctionParams)
        {
            return getLastKnownLocation();
        }

        /// <summary>
        /// Takes three to five arguments: source name, width, height, then optional top and bottom
        /// reference strings.
        /// </summary>
        private object WrapStartSignature(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3, 5);
            var sSourceName = CStringUtils.SafeToString(FunctionParams[0]);
            var width = CNumberUtils.SafeToInt(FunctionParams[1]);
            var height = CNumberUtils.SafeToInt(FunctionParams[2]);
            // Optional references that the script leaves out stay null, not empty. With four
            // arguments, refTop is set and refBottom stays null.
            var refTop = (string)null;
            var refBottom = (string)null;
            if (FunctionParams.Length > 3)
                refTop = CStringUtils.SafeToString(FunctionParams[3]);
            if (FunctionParams.Length > 4)
                refBottom = CStringUtils.SafeToString(FunctionParams[4]);

            // The startSignature result goes back to the script unchanged.
            return startSignature(sSourceName, width, height, refTop, refBottom);
        }


        /// <summary>
        /// Refreshes fields on the current page only when that page is a CDalvidexEditPage. On any
        /// other page it returns null and refreshes nothing.
        /// </summary>
        protected object WrapRefresh(string FunctionName, object[] FunctionParams)
        {
            // ffs stays null unless at least one non-empty argument is seen. In that case
            // RefreshControlsAsync receives null instead of an empty list.
            List<string> ffs = null;

            if (m_uiapp.CurrentPage is CDalvidexEditPage)
            {
                if (FunctionParams != null)
                {
                    foreach (var f in FunctionParams)
                    {
                        string aux = CStringUtils.SafeToString(f);

                        // Empty arguments are skipped, and comma lists are split into separate
                        // names. For example, ("A,B", "", "C") produces ["A", "B", "C"].
                        if (!CStringUtils.IsEmptyString(aux))
                        {
                            if (ffs == null)
                                ffs = new List<string>();

                            if (aux.Contains(","))
                            {
                                // Split keeps empty and untrimmed pieces, so "A,,B" adds an empty
                                // name and "A, B" adds " B".
                                var f_list = aux.Split(',');

                                foreach (var v in f_list)
                                    ffs.Add(v);
                            }
                            else
                                ffs.Add(aux);
                        }
                    }
                }

                (m_uiapp.CurrentPage as CDalvidexEditPage).RefreshControlsAsync(ffs);
            }

            // RefreshControlsAsync is not awaited, so the script continues before the refresh
            // finishes.
            return null;
        }

        /// <summary>
        /// Blocks the calling thread until the user answers, then returns the chosen
        /// MessageBoxResult. If anything throws, including a call made on the UI thread, the
        /// exception is logged and None is returned.
        /// </summary>
        protected MessageBoxResult ShowMessageBox(string Message, string Caption, MessageBoxButton Buttons)
        {
            MessageBoxResult r = MessageBoxResult.None;
            
            try
            {
                LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::ShowMessageBox()");
                AutoResetEvent ar = new AutoResetEvent(false);

                // Blocking on the UI thread would stop the dialog from ever being shown, so the
                // call fails at once instead of waiting forever.
                if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
                {
                    throw new Exception("Cant call ShowMessageBox while waiting on CoreWindow.Dispatcher");
                }

                // Wait only covers queueing the RunAsync item, because RunAsync is not awaited.
                // The real wait for the user's answer is ar.WaitOne below.
                Task.Run(async () =>
                {
                    m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        m_uiapp.ShowMessageBox(Message, Caption, Buttons, HandleMsgBox);
                    });
                }).Wait();

                // Returns only after HandleMsgBox runs. If m_uiapp never calls the callback, this
                // thread stays blocked.
                ar.WaitOne();

                // Runs on the UI thread. It stores the answer in the captured r and then sets ar,
                // so r is written before the waiting thread reads it.
                void HandleMsgBox(MessageBoxResult mbr)
                {
                    r = mbr;

                    // termina el "proceso", libera el Wait 
                    ar.Set();

                }
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(ex, GetType().Name);
            }

            return r;
        }

        /// <summary>
        /// Fire-and-forget: returns at once and passes a null first argument. The empty callback
        /// discards whatever result the drawer reports.
        /// </summary>
        protected void ShowGroupDrawer(string GroupID)
        {
            LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::toggleGroup()");
            Task.Run(async () =>
            {
                m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    m_uiapp.ShowGroupDrawer(null, GroupID, HandleMsgBox);
                });
            });

            void HandleMsgBox(MessageResult res)
            {
            }
        }

        /// <summary>
        /// Blocks until the dialog's callback runs, so it must not be called on the UI thread,
        /// where that callback runs. OK maps to 1, Cancel to 2, and any other button leaves the
        /// return value at 0.
        /// </summary>
        protected int ShowMessageDialog(CDalvidexDataObject objPush)
        {
            LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::ShowMessageBoxColl()");
            int iReturn = 0;

            AutoResetEvent ar = new AutoResetEvent(false);

            Task.Run(async () =>
            {
                m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    m_uiapp.ShowMessageDialog(objPush, (res) =>
                    {
                        switch (res.Button)
                        {
                            case MessageResultType.OK:
                                iReturn = 1;
                                break;
                            case MessageResultType.Cancel:
                                iReturn = 2;
                                break;
                        }

                        // The dialog is closed before the waiting thread is released, so the
                        // script resumes with no dialog on screen.
                        m_uiapp.CloseDialog();

                        // iReturn is assigned before Set, so the woken thread sees the final
                        // value. The log line after this point may run after the caller has
                        // already returned.
                        ar.Set();

                        LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::ShowMessageBoxColl() RETURN: {0}", iReturn);
                    });
                });
            });
            ar.WaitOne();

            return iReturn;
        }

        /// <summary>
        /// Maps the script's whole flag value to a button set: 0 and 2 give OK, 1 OKCancel, 3
        /// YesNoCancel, 4 YesNo and 5 Cancel. Any other value keeps the OK default, so a combined
        /// value such as 17 also yields OK.
        /// </summary>
        protected MessageBoxButton ParseMsgBoxButtons(int Flags)
        {
            MessageBoxButton mbr = MessageBoxButton.OK;

            switch (Flags)
            {
                case 0:
                case 2:
                    mbr = MessageBoxButton.OK;
                    break;
                case 1:
                    mbr = MessageBoxButton.OKCancel;
                    break;
                case 3:
                    mbr = MessageBoxButton.YesNoCancel;
                    break;
                case 4:
                    mbr = MessageBoxButton.YesNo;
                    break;
                case 5:
                    mbr = MessageBoxButton.Cancel;
                    break;
            }

            return mbr;
        }

        /// <summary>
        /// Turns the box result into the number the script sees: Cancel is 2, No is 7, Yes is 6,
        /// and OK or any other value, None included, is 1. C# does not depend on the order of the
        /// case labels, so the default sitting in the middle of the switch changes nothing.
        /// </summary>
        protected int ParseMsgBoxResult(MessageBoxResult Result)
        {
            int r = 0;
            switch (Result)
            {
                case MessageBoxResult.Cancel:
                    r = 2;
                    break;
                case MessageBoxResult.No:
                    r = 7;
                    break;
                case MessageBoxResult.OK:
                default:
                    r = 1;
                    break;
                case MessageBoxResult.Yes:
                    r = 6;
                    break;
            }

            return r;
        }

        /// <summary>
        /// Secondary maps to 2, None (no button chosen) to 7, and Primary or anything else to 1. A
        /// dialog closed without a button therefore reads the same as No in ParseMsgBoxResult.
        /// </summary>
        protected int ParseMsgBoxDialogResult(ContentDialogResult Result)
        {
            int r = 0;
            switch (Result)
            {
                case ContentDialogResult.Secondary:
                    r = 2;
                    break;
                case ContentDialogResult.None:
                    r = 7;
                    break;
                case ContentDialogResult.Primary:
                default:
                    r = 1;
                    break;
            }

            return r;
        }

        /// <summary>
        /// Queues the scroll on the UI thread and returns without waiting. The caller has already
        /// lower-cased Type.
        /// </summary>
        protected void DoEnsureVisible(string Name, string Type)
        {
            var t = m_dispatcher.RunAsync(
              CoreDispatcherPriority.Normal,
              () =>
              {
                  m_uiapp.EnsureVisible(Name, Type);
              });
        }

        /// <summary>
        /// The method contains no await, so it returns as soon as the Speak call is queued and
        /// before any sound plays.
        /// </summary>
        protected async void PlaySoundAndVibrateAsync(string FileName, bool Vibrate, int RepeatCount,
                                                      bool ContinuePlaying)
        {
            m_dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                  () =>
                                  {
                                      m_uiapp.Speak(FileName, Vibrate, RepeatCount, ContinuePlaying);
                                  });
        }

        /// <summary>
        /// Returns true as soon as the stop is queued, before the sound has actually stopped.
        /// </summary>
        protected object StopPlaySoundAndVibrate()
        {
            var t = m_dispatcher.RunAsync(
                CoreDispatcherPriority.Normal,
                () =>
                {
                    m_uiapp.StopSound();
                });
            return true;
        }

        /// <summary>
        /// Schedules a node action on the current "This" data object after Delay milliseconds. For
        /// example, 1500 runs it about 1.5 seconds later. It returns 0 once scheduled, or -1 when
        /// "This" is not a CDalvidexDataObject or the timer cannot be created.
        /// </summary>
        protected int ExecuteActionAfterDelay(string NodeName, int Delay)
        {
            // "This" is resolved now and captured by the timer callback, so the action runs on
            // this object even if "This" refers to something else when the timer fires.
            var host = m_runtime.GetNamedItem("This", ItemPurpose.ITEM_PURPOSE_EVAL) as CDalvidexDataObject;

            if (host == null)
                return -1;

            try
            {

                // The timer callback runs on a thread-pool thread, so the action is queued on
                // m_dispatcher to reach the UI thread.
                var TimerDelegate = new TimerElapsedHandler((source) =>
                                                           {
                                                               m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                                               {
                                                                   m_uiapp.ExecuteActionAfterDelay(host, NodeName);
                                                               });
                                                           });
                ThreadPoolTimer DelayTimer = ThreadPoolTimer.CreateTimer(TimerDelegate, TimeSpan.FromMilliseconds(Delay));

                return 0;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::ExecuteActionAfterDelay failed: {0}", ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Queues the share on the UI thread and returns true at once. Note the argument order that
        /// m_uiapp.ShareData expects: Caption, Image, Text, Description, Format, Url.
        /// </summary>
        protected bool ShareData(
            string Text, string Caption, string Image, string Description,
            string Format, string Url)
        {
            m_dispatcher.RunAsync(
                        CoreDispatcherPriority.Normal,
                        () =>
                        {
                            m_uiapp.ShareData(Caption, Image, Text, Description, Format, Url);
                        });

            return true;
        }

        /// <summary>
        /// Fills a share request from the m_uiapp.ShareOps dictionary, and each key is used only
        /// when present.
        /// </summary>
        private async void dtm_DataRequested(
            DataTransferManager sender,
            DataRequestedEventArgs args)
        {
            // Order matters here. The final Title assignment after these blocks replaces any
            // Caption entry, and the Format text is set after the Texto text. The deferral keeps
            // the request open while the image loads.
            DataRequestDeferral deferral = args.Request.GetDeferral();
            var ops = m_uiapp.ShareOps;
            if (ops.ContainsKey("Texto"))
            {
                args.Request.Data.SetText(CStringUtils.SafeToString(ops["Texto"]));
            }
            if (ops.ContainsKey("Caption"))
            {
                args.Request.Data.Properties.Title = CStringUtils.SafeToString(ops["Caption"]);
            }
            if (ops.ContainsKey("Description"))
            {
                args.Request.Data.Properties.Description = CStringUtils.SafeToString(ops["Description"]);
            }
            if (ops.ContainsKey("Format"))
            {
                args.Request.Data.SetText(CStringUtils.SafeToString(ops["Format"]));
            }
            if (ops.ContainsKey("Url"))
            {
                args.Request.Data.SetWebLink(new Uri(CStringUtils.SafeToString(ops["Url"])));
            }
            // If the image file cannot be opened, the error is logged and the share goes ahead
            // without a bitmap.
            if (ops.ContainsKey("Image"))
            {
                try
                {
                    StorageFile f = await StorageFile.GetFileFromPathAsync(CStringUtils.SafeToString(ops["Image"]));
                    args.Request.Data.SetBitmap(
                        RandomAccessStreamReference.CreateFromFile(f));
                }
                catch (Exception eError)
                {
                    LoggerManager.DebugLog(GetType(), "DalvidexUserInterface:dtm_DataRequested(傉rror: {0} {1}傑", eError.HResult, eError.Message);
                }
            }
            // The title always comes from m_uiapp.ShareCaption, whatever the Caption entry held.
            args.Request.Data.Properties.Title = m_uiapp.ShareCaption;
            // Completing the deferral releases the share request, which is then sent with whatever
            // data was set above.
            deferral.Complete();
        }

        #region Legacy Noop Functions
        /// <summary>
        /// Blocks until the UI dispatcher runs one queued item, so it must be called off the UI
        /// thread. It returns only after earlier queued UI work has been processed.
        /// </summary>
        protected virtual void CaptureImage(string PropName, string Frame)
        {
            var evt = new ManualResetEvent(false);

            m_dispatcher.RunAsync(
                CoreDispatcherPriority.Normal,
                () =>
                {
                    evt.Set();
                });

            // The event is disposed only after the wait, because the dispatcher item must be able
            // to call Set first.
            evt.WaitOne();
            evt.Dispose();
            evt = null;
        }

        /// <summary>
        /// A null file is ignored.
        /// </summary>
        protected virtual void SaveImageFile(StorageFile f, string PropName)
        {
            if (f != null)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::StartCamera -> Pic: {0}", f.Path);

                // The capture becomes the attachment of the record on the edit page (its field gets
                // the file name), and the page's field shows it. The save is fire-and-forget.
                CDalvidexEditViewPageBase evp = m_uiapp.CurrentPage as CDalvidexEditViewPageBase;
                // When the current page is not an edit-view page, no document is built and no
                // refresh callback is passed, so SaveImageToDocument receives nulls for both.
                CDalvidexDataDocument doc = (evp == null) ? null : new CDalvidexDataDocument(m_uiapp.DalvidexApp, evp.EditObject, PropName);
                _ = SaveImageToDocument(PropName, doc, f, (evp == null) ? null : new DispatchedHandler(() => evp.RefreshControlsAsync(new List<string> { PropName })));
            }
        }

        /// <summary>
        /// Entry point the runtime uses for script function calls. It blocks until the delegate
        /// table is ready and then dispatches by name.
        /// </summary>
        public object Invoke(string FunctionName, ParserLib.InvokeType FunctionType, object[] FunctionParams)
        {
            try
            {
                LocalFunctionWrapper theDelegate = null;

                // Polls in 1 ms steps with no timeout, so calls made before the table is ready
                // wait here.
                while (!m_bMethodDelegatesReady)
                    CDalvidexThreadingUtils.Wait(1);

                // Lookup is case-insensitive because of the dictionary's comparer. An unknown name
                // throws inside the try, so the catch below wraps it again.
                if (!m_delegates.TryGetValue(FunctionName, out theDelegate))
                    throw new CDalvidexScriptException("Unknown Function/Method/Property: '" + FunctionName + "'.", -1, m_runtime.CurrentCodeLine);

                return theDelegate(FunctionName, FunctionParams);
            }
            catch (Exception ex)
            {
                // Every failure, including an unknown name or a wrong argument count, reaches the
                // script with the prefix glued to the inner message. For example, "foo" gives "VBS
                // Runtime Error.Unknown Function/Method/Property: 'foo'."
                throw new CDalvidexScriptException("VBS Runtime Error." + ex.Message, -1, m_runtime.CurrentCodeLine);
            }
        }

        /// <summary>
        /// Keeps one property manager per lower-cased name. "Name" and "NAME" share a manager, and
        /// only the first call's PropertyParams are stored, because later calls return the cached
        /// manager without updating Parameters.
        /// </summary>
        public object GetPropertyManager(string PropertyName, object[] PropertyParams)
        {
            if (m_propManagers.ContainsKey(PropertyName.ToLower()))
                return m_propManagers[PropertyName.ToLower()];

            // The type-info lookup uses PropertyName as the caller spelled it, not the lower-cased
            // key.
            CDalvidexVBSPropertyManager mgr = new CDalvidexVBSPropertyManager(PropertyName, this, m_runtime,
                                                                      GetTypeInfo(PropertyName));
            mgr.Parameters = PropertyParams;
            m_propManagers.Add(PropertyName.ToLower(), mgr);

            return mgr;
        }

        /// <summary>
        /// Waits, with no timeout, until m_bTypeInfoReady is true. An unknown ElementName returns
        /// null.
        /// </summary>
        public IRuntimeTypeInfo GetTypeInfo(string ElementName)
        {
            while (!m_bTypeInfoReady)
                CDalvidexThreadingUtils.Wait(1);

            IRuntimeTypeInfo TypeInfo;
            m_lstTypeInfoList.TryGetValue(ElementName, out TypeInfo);
            return TypeInfo;
        }

        /// <summary>
        /// Requires an exact count. FunctionParams must not be null, which is why the wrappers call
        /// CheckNullParameters first. Invoke turns the plain Exception into a script error.
        /// </summary>
        protected void CheckIncorrectParamCount(string FunctionName, object[] FunctionParams, int ExpectedCount)
        {
            if (FunctionParams.Length != ExpectedCount)
                throw new Exception("Runtime Error. Invalid number of parameters for '" + FunctionName + "'");
        }

        /// <summary>
        /// The range is inclusive on both ends. For example, (3, 5) accepts three, four or five
        /// arguments.
        /// </summary>
        protected void CheckIncorrectParamCount(string FunctionName, object[] FunctionParams, int MinExpectedCount,
                                                int MaxExpectedCount)
        {
            if (FunctionParams.Length < MinExpectedCount || FunctionParams.Length > MaxExpectedCount)
                throw new Exception("Runtime Error. Invalid number of parameters for '" + FunctionName + "'");
        }

        /// <summary>
        /// Rejects only a missing array. Null elements inside it pass and are handled later by the
        /// SafeTo conversions.
        /// </summary>
        protected void CheckNullParameters(string FunctionName, object[] FunctionParams)
        {
            if (FunctionParams == null)
                throw new Exception("Error de ejecución. Faltan parámetros para '" + FunctionName + "'");
        }

        /// <summary>
        /// The standard dispose pattern. SuppressFinalize is called because the cleanup has already
        /// been done.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing m_evt after disposing it makes a second Dispose call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_evt != null)
                {
                    m_evt.Dispose();
                    m_evt = null;
                }
            }
        }

        #endregion

        #region Wrappers

        /// <summary>
        /// Takes exactly one argument, the toast text.
        /// </summary>
        protected object WrapShowToast(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);

            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string sText = CStringUtils.SafeToString(FunctionParams[0]);

            showToast(sText);

            return null;
        }


        /// <summary>
        /// Reads argument 1 as a boxed int, uses it as an index into the toast history and removes
        /// that toast by its tag. Any failure, such as a short array, a value that is not a boxed
        /// int or an index out of range, is swallowed, and null is returned either way.
        /// </summary>
        private object WrapDismissNotification(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);

            try
            {
                var toast = ToastNotificationManager.History.GetHistory()[(int)FunctionParams[1]];
                ToastNotificationManager.History.Remove(toast.Tag);
            }
            catch (Exception ex)
            { }

            return null;
        }

        /// <summary>
        /// Requires three arguments, but only the third is shown as toast text. For example, ("a",
        /// "b", "Hi") shows "Hi".
        /// </summary>
        private object WrapShowNotification(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);

            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            var message = CStringUtils.SafeToString(FunctionParams[2]);

            showToast(message);

            return null;
        }

        /// <summary>
        /// Takes a property name and a frame. CaptureImage blocks until the UI dispatcher has run,
        /// so this call does not return earlier.
        /// </summary>
        protected object WrapCaptureImage(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string PropName = CStringUtils.SafeToString(FunctionParams[0]);
            string Frame = CStringUtils.SafeToString(FunctionParams[1]);
            CaptureImage(PropName, Frame);
            return null;
        }

        /// <summary>
        /// Takes exactly two arguments, a property name and a type, both passed to StartCamera as
        /// strings.
        /// </summary>
        protected object WrapStartCamera(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string PropName = CStringUtils.SafeToString(FunctionParams[0]);
            string Type = CStringUtils.SafeToString(FunctionParams[1]);
            // Obtener el valor de retorno del metodo
            //----------------------------------------------------------------------------------
            StartCamera(PropName, Type);

            return null;
        }

        /// <summary>
        /// Expects image, title and text, optionally followed by caption, description and URL.
        /// Arguments after the sixth are ignored.
        /// </summary>
        protected object WrapShareData(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);

            // Chequeo de Parametros
            //----------------------------------------------------------------------------------
            if (FunctionParams.Length < 3)
                throw new Exception("Invalid number of arguments for '" + FunctionName + "'");

            var Image = CStringUtils.SafeToString(FunctionParams[0]);
            var Text = CStringUtils.SafeToString(FunctionParams[2]);
            var Caption = string.Empty;
            var Description = string.Empty;

            var Title = CStringUtils.SafeToString(FunctionParams[1]);

            // The title fills in for the caption only when a fourth argument is given and empty.
            // With exactly three arguments the caption stays empty.
            if (FunctionParams.Length > 3)
            {
                Caption = CStringUtils.SafeToString(FunctionParams[3]);

                if (CStringUtils.IsEmptyString(Caption))
                    Caption = Title;
            }

            if (FunctionParams.Length > 4)
            {
                Description = CStringUtils.SafeToString(FunctionParams[4]);
            }
            var Url = string.Empty;
            if (FunctionParams.Length > 5)
                Url = CStringUtils.SafeToString(FunctionParams[5]);

            // Format is always passed as an empty string, and the true from ShareData is returned
            // to the script.
            return ShareData(Text, Caption, Image, Description, string.Empty, Url);
        }

        /// <summary>
        /// Takes a control name and a type. Only the type is lower-cased before DoEnsureVisible
        /// receives it.
        /// </summary>
        protected object WrapEnsureVisible(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);

            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            var sName = CStringUtils.SafeToString(FunctionParams[0]);
            var sType = CStringUtils.SafeToString(FunctionParams[1]).ToLower();

            DoEnsureVisible(sName, sType);
            return null;
        }

        /// <summary>
        /// The print wrappers below take no action and return null to the script.
        /// </summary>
        protected object LineFeed(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        protected object PrintCommand(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        protected object PrintLine(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        protected object Print(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        protected object EndPrint(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        protected object StartPrint(string FunctionName, object[] FunctionParams)
        {
            return null;
        }

        /// <summary>
        /// MakePhoneCall(phone): the app dials the number.
        /// </summary>
        protected object CreatePhoneCall(string FunctionName, object[] FunctionParams)
        {
            // The number is passed to MakePhoneCall as a string without any format check.
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            m_uiapp.MakePhoneCall(CStringUtils.SafeToString(FunctionParams[0]));
            return null;
        }

        /// <summary>
        /// The sound volume as the percentage PlaySoundVolumen sets (0 to 100).
        /// </summary>
        protected object GetPlaySoundVolumen(string FunctionName, object[] FunctionParams)
        {
            // Reports 0 when there is no sound manager.
            if (m_uiapp.SoundManager == null)
                return 0;
            // Scales the manager's volume to a percentage and rounds it. For example, a volume of
            // 0.456 becomes 45.6 and then 46.
            return (int)Math.Round(m_uiapp.SoundManager.Volume * 100.0);
        }

        protected object GetMaxPlaySoundVolumen(string FunctionName, object[] FunctionParams)
        {
            // A fixed 100, matching the percentage scale used by GetPlaySoundVolumen.
            return 100;
        }

        /// <summary>
        /// Turns the device's Wi-Fi radio on or off; false when the app may not, or the device
        /// has none.
        /// </summary>
        protected bool WifiOn()
        {
            return SetWifiState(Windows.Devices.Radios.RadioState.On);
        }

        protected bool WifiOff()
        {
            return SetWifiState(Windows.Devices.Radios.RadioState.Off);
        }

        /// <summary>
        /// Runs the radio calls on a thread-pool task and blocks on Result. Only the first Wi-Fi
        /// radio found is changed, and true means its state change returned Allowed.
        /// </summary>
        private bool SetWifiState(Windows.Devices.Radios.RadioState State)
        {
            try
            {
                return Task.Run(async () =>
                {
                    if (await Windows.Devices.Radios.Radio.RequestAccessAsync() != Windows.Devices.Radios.RadioAccessStatus.Allowed)
                        return false;
                    foreach (Windows.Devices.Radios.Radio radio in await Windows.Devices.Radios.Radio.GetRadiosAsync())
                    {
                        if (radio.Kind == Windows.Devices.Radios.RadioKind.WiFi)
                            return await radio.SetStateAsync(State) == Windows.Devices.Radios.RadioAccessStatus.Allowed;
                    }
                    return false;
                }).Result;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexUserInterface::SetWifiState failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requires at least To, Cc and Subject, with an optional Body. Arguments beyond the fourth
        /// are ignored, and the null-check message always names SendMail.
        /// </summary>
        protected object WrapSendMail(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters("SendMail", FunctionParams);
            if (FunctionParams.Length < 3)
                throw new Exception("VBS Runtime Error. Missing parameters for SendMail");
            string To = CStringUtils.SafeToString(FunctionParams[0]);
            string Cc = CStringUtils.SafeToString(FunctionParams[1]);
            string Subject = CStringUtils.SafeToString(FunctionParams[2]);
            string Body = string.Empty;
            if (FunctionParams.Length > 3)
                Body = CStringUtils.SafeToString(FunctionParams[3]);
            SendMail(To, Cc, Subject, Body);
            return null;
        }

        /// <summary>
        /// Takes exactly one argument, and the OpenUrl result goes back to the script unchanged.
        /// </summary>
        protected object WrapOpenUrl(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            var url = CStringUtils.SafeToString(FunctionParams[0]);
            return OpenUrl(url);
        }

        /// <summary>
        /// Takes exactly one argument, the path, and the OpenFile result goes back to the script
        /// unchanged.
        /// </summary>
        protected object WrapOpenFile(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            var url = CStringUtils.SafeToString(FunctionParams[0]);
            return OpenFile(url);
        }

        #endregion

        #endregion

        #endregion
    }
}
