/*
 * Script-callable methods of the UI base class, in two styles. The Wrap* methods, ShowGroup and
 * ToggleGroup take a function name and an object[] of arguments, check them with
 * CheckNullParameters and CheckIncorrectParamCount, convert each slot with SafeToString, SafeToInt
 * or CStringUtils.ParseBoolValue, and pass the typed values on. The lowercase public methods take
 * typed arguments and mostly forward to the same helpers or to m_uiapp. UI work goes through
 * m_dispatcher, either awaited via RunOnMainUiThreadAsync or queued with RunAsync and not awaited,
 * in which case the method returns before the UI changes. m_uiapp, m_dispatcher, m_canvas and
 * m_flyout are the shared state, and aim builds the method delegates and then the type
 * information, setting a ready flag after each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvidex.DalvidexUtils;
using ParserLib;
using Windows.UI.Core;
using Dalvidex.Runtime.Core;
using Windows.UI.Popups;
using System.Threading.Tasks;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;
using Windows.System;

namespace Dalvidex.Ui.Common
{
    public abstract partial class CDalvidexUiBase : IRuntimeObject, IDisposable
    {
        /// <summary>
        /// Runs m_uiapp.OpenFile on the main UI thread and waits for it, so the caller gets that
        /// call's result as an object.
        /// </summary>
        protected virtual async Task<object> OpenFile(string File)
        {
            return await m_dispatcher.RunOnMainUiThreadAsync(async ()=>await m_uiapp.OpenFile(File));
        }

        /// <summary>
        /// Takes exactly three arguments: collection name, mask and mode. The RunAsync operation is
        /// kept in a discard variable and not awaited, so null comes back before the menu opens.
        /// </summary>
        protected object OpenMenu(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);

            string strCollName = FunctionParams[0].SafeToString();
            int mask = FunctionParams[1].SafeToInt();
            int mode = FunctionParams[2].SafeToInt();

            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                m_uiapp.OpenMenu(strCollName, mask, mode);
            });
            return null;            
        }

        /// <summary>
        /// Reads and checks no arguments; StartGPS gets the fixed value 10, the same value startGps
        /// passes.
        /// </summary>
        protected object WrapStartGPS(string FunctionName, object[] FunctionParams)
        {
            return m_uiapp.StartGPS(10);
        }


        protected object WrapCheckGPSStatus(string FunctionName, object[] FunctionParams)
        {
            return m_uiapp.CheckGPSStatus();
        }

        protected object WrapStopGPS(string FunctionName, object[] FunctionParams)
        {
            return m_uiapp.StopGPS();
        }

        /// <summary>
        /// Takes one argument, converted to int. playSoundVolumen is async void, so this returns
        /// null before the volume call finishes.
        /// </summary>
        protected object WrapPlaySoundVolumen(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

            int iValue = FunctionParams[0].SafeToInt();
            playSoundVolumen(iValue);

            return null;
        }

        /// <summary>
        /// Takes three or four arguments: sound, vibrate flag, repeat count and an optional
        /// continue flag. Both flags go through ParseBoolValue with false as the fallback, so a
        /// missing fourth argument or an unparsable flag means false.
        /// </summary>
        protected object WrapPlaySoundAndVibrate(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3, 4);

            bool bContinue = false;

            if (FunctionParams.Length > 3)
                bContinue = CStringUtils.ParseBoolValue(FunctionParams[3].SafeToString(), false);

            string sound    = FunctionParams[0].SafeToString();
            bool vibrate    = CStringUtils.ParseBoolValue(FunctionParams[1].SafeToString(), false);
            int repeat      = FunctionParams[2].SafeToInt();

            // Not awaited, so true is returned whatever the playback later does.
            PlaySoundAndVibrateAsync(sound, vibrate, repeat, bContinue);
            return true;
        }

        /// <summary>
        /// Needs all six arguments, but only the fourth changes the behavior. It triggers
        /// MessageBeep(0) when it equals "##DEFAULT##" exactly, since the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        protected object WrapMessageBoxWithSound(string FunctionName, object[] FunctionParams)
        {
            
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);

            string Message         = FunctionParams[0].SafeToString();
            string Caption         = FunctionParams[1].SafeToString();
            int Flags              = FunctionParams[2].SafeToInt();
            string vibName         = FunctionParams[3].SafeToString();
            string strSound        = FunctionParams[4].SafeToString();
            int iSoundOnOrOff      = FunctionParams[5].SafeToInt();
            
            if (vibName.Equals("##DEFAULT##", StringComparison.Ordinal))
                MessageBeep(0);
            
            // A fresh three-element array is built so WrapMessageBox's own count check of 3
            // passes.
            return WrapMessageBox(FunctionName, new object[] { Message, Caption, Flags });
        }

        /// <summary>
        /// Flags become a MessageBoxButton through ParseMsgBoxButtons, and the MessageBoxResult is
        /// mapped back to an int through ParseMsgBoxResult. The boxed int is the return value;
        /// msgBox(string, string, int) follows the same path with typed arguments.
        /// </summary>
        protected object WrapMessageBox(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);

            string Message = FunctionParams[0].SafeToString();
            string Caption = FunctionParams[1].SafeToString();
            int Flags = FunctionParams[2].SafeToInt();

            MessageBoxButton button = ParseMsgBoxButtons(Flags);
            MessageBoxResult r = ShowMessageBox(Message, Caption, button);

            int res = ParseMsgBoxResult(r);

            return res;
        }

        /// <summary>
        /// FunctionParams is not inspected. The return value is the MessageBoxResult of an OK box
        /// that names the function.
        /// </summary>
        protected object WrapperNotImplemented(string FunctionName, object[] FunctionParams)
        {
            return ShowMessageBox("'" + FunctionName + "' not implemented in this version.", "DalvidexRT",
                MessageBoxButton.OK);
        }

        /// <summary>
        /// Takes exactly two arguments: node and delay.
        /// </summary>
        protected object WrapExecuteActionAfterDelay(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);

            string Node     = FunctionParams[0].SafeToString();
            // The delay is multiplied by 1000 here, while executeActionAfterDelay passes its delay
            // unchanged. A script value of 3 reaches ExecuteActionAfterDelay as 3000.
            int Delay       = FunctionParams[1].SafeToInt() * 1000;

            return ExecuteActionAfterDelay(Node, Delay);
        }

        /// <summary>
        /// Takes a message and an int value. updateWaitDialog is async void, so null is returned
        /// before the dialog changes.
        /// </summary>
        protected object WrapUpdateWaitDialog(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);

            string message = FunctionParams[0].SafeToString();
            int value = FunctionParams[1].SafeToInt();

            updateWaitDialog(message, value);

            return null;
        }
        
        
        #region Aux
        /// <summary>
        /// Takes one to five arguments. Missing slots default to an empty string for an animation
        /// and 0 for a time. With three arguments ("g", "fade", 300), the out animation is "" and
        /// its time is 0.
        /// </summary>
        protected async Task<object> ShowGroup(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // GroupId, then the optional in and out animations with their durations, as the type
            // information declares them.
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1, 5);

            string GroupID          = FunctionParams[0].SafeToString();
            string strAnimationIn   = (FunctionParams.Length > 1) ? FunctionParams[1].SafeToString() : string.Empty;
            int iTimeIn             = (FunctionParams.Length > 2) ? FunctionParams[2].SafeToInt() : 0;
            string strAnimationOut  = (FunctionParams.Length > 3) ? FunctionParams[3].SafeToString() : string.Empty;
            int iTimeOut            = (FunctionParams.Length > 4) ? FunctionParams[4].SafeToInt() : 0;

            await m_dispatcher.RunOnMainUiThreadAsync(() =>
            {
                // Only a single argument selects the overload without animations. Any longer call
                // uses the animated overload with the defaults filled in.
                if (FunctionParams.Length == 1)
                    m_uiapp.ShowGroup(GroupID, m_canvas, m_flyout);
                else
                    m_uiapp.ShowGroup(GroupID, strAnimationIn, iTimeIn, strAnimationOut, iTimeOut, m_canvas, m_flyout);
            });

            // Null is returned only after the UI-thread work has finished, unlike showGroup, which
            // queues the work and returns at once.
            return null;
        }

        /// <summary>
        /// Takes exactly one group id and waits for m_uiapp.Toggle on the UI thread. The
        /// script-facing toggleGroup goes through ShowGroupDrawer instead.
        /// </summary>
        protected async Task<object> ToggleGroup(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);

            string GroupID = FunctionParams[0].SafeToString();

            await m_dispatcher.RunOnMainUiThreadAsync(() =>
            {
                m_uiapp.Toggle(GroupID);
            });

            return null;
        }


        #endregion








        #region Methods

        

        public void ensureVisible(string name, string type)
        {
            DoEnsureVisible(name, type);
        }

        public int msgBox(string message, string caption, int flags)
        {
            MessageBoxButton button = ParseMsgBoxButtons(flags);

            MessageBoxResult r = ShowMessageBox(message, caption, button);

            int iRes = ParseMsgBoxResult(r);

            return iRes;
        }

        public void toggleGroup(string group)
        {
            ShowGroupDrawer(group);
        }
        
        /// <summary>
        /// id is a position in the list returned by ToastNotificationManager.History.GetHistory.
        /// The toast found there is removed by its Tag.
        /// </summary>
        public void dismissNotification(int id)
        {
            try
            {
                var list = ToastNotificationManager.History.GetHistory();
                // An id at or past the list count does nothing. A negative id passes this test but
                // fails on the indexer below. That exception, like any other here, is swallowed,
                // so the caller gets no signal.
                if (list.Count > id)
                {
                    ToastNotification target = ToastNotificationManager.History.GetHistory()[id];
                    ToastNotificationManager.History.Remove(target.Tag);
                }
            }
            catch (Exception)
            {
            }
        }		
		
        public int msgBox(object valueBox)
        {
            // Any argument that is not a CDalvidexDataObject reaches ShowMessageDialog as null.
            CDalvidexDataObject other = valueBox as CDalvidexDataObject;
            // The int comes from ShowMessageDialog unchanged.
            int iRes = ShowMessageDialog(other);

            return iRes;
        }

        /// <summary>
        /// Same box and result as msgBox(message, caption, flags).
        /// </summary>
        public int msgBoxEx(string message, string caption, int flags)
        {
            return msgBox(message, caption, flags);
        }

        /// <summary>
        /// Shows the same box as msgBox(message, caption, flags). No sound is played on this path,
        /// unlike WrapMessageBoxWithSound, which may beep.
        /// </summary>
        public int msgBoxWithSound(string message, string caption, int flags, string sound, string vibrate, int repeat)
        {
            return msgBox(message, caption, flags);
        }

        /// <summary>
        /// PlaySoundAndVibrateAsync is not awaited, so true is returned before playback ends. The
        /// three-argument overload passes continuous = false.
        /// </summary>
        public bool playSoundAndVibrate(string sound, bool vibrate, int repeat, bool continuous)
        {
            PlaySoundAndVibrateAsync(sound, vibrate, repeat, continuous);
            return true;
        }

        public bool playSoundAndVibrate(string sound, bool vibrate, int repeat)
        {
            return playSoundAndVibrate(sound, vibrate, repeat, false);
        }
        
        public bool stopPlaySoundAndVibrate()
        {
            StopPlaySoundAndVibrate();
            return true;
        }

        /// <summary>
        /// Uses the same fixed argument 10 as WrapStartGPS.
        /// </summary>
        public bool startGps()
        {
            return m_uiapp.StartGPS(10);
        }

        public int checkGPSStatus()
        {
            return m_uiapp.CheckGPSStatus();
        }

        public bool stopGps()
        {
            return m_uiapp.StopGPS();
        }
        
        /// <summary>
        /// With no m_uiapp the replicator call is skipped, and true is still returned. stopReplica
        /// behaves the same way.
        /// </summary>
        public bool startReplica()
        {
            if (m_uiapp != null)
            {
                m_uiapp.StartReplicator();
            }            
            return true;
        }

        public bool stopReplica()
        {

            if (m_uiapp != null)
            {
                m_uiapp.StopReplicator();
            }

            return true;
        }
        
		public bool startWifi()
        {
            return WifiOn();
        }
        public bool stopWifi()
        {
            return WifiOff();
        }


        /// <summary>
        /// Same as OpenMenu but without argument checks. The queued UI work is not awaited.
        /// </summary>
        public void openMenu(string coll, int mask, int mode)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                m_uiapp.OpenMenu(coll, mask, mode);
            });
        }

        /// <summary>
        /// The Uri is built inside the dispatched callback. A malformed url throws there rather
        /// than in openUrl, and the bool from LaunchUriAsync is discarded.
        /// </summary>
        public void openUrl(string url)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                var uri = new Uri(url);
                await Launcher.LaunchUriAsync(uri);
            });
        }

        public void sendMail(string address, string ccaddress, string subject, string body)
        {
            SendMail(address, ccaddress, subject, body);
        }

        /// <summary>
        /// Sends an empty body.
        /// </summary>
        public void sendMail(string address, string ccaddress, string subject)
        {
            SendMail(address, ccaddress, subject, string.Empty);
        }

        /// <summary>
        /// Queues the ShowGroup call without awaiting it, so this returns before the group is
        /// shown.
        /// </summary>
        public void showGroup(string group)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                m_uiapp.ShowGroup(group, m_canvas, m_flyout);
            });
        }

		public void showGroup(string group, string animationIn, int timeIn, string animationOut, int timeOut)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                m_uiapp.ShowGroup(group, animationIn, timeIn, animationOut, timeOut, m_canvas, m_flyout);
            });
        }

        /// <summary>
        /// delay is passed unchanged, with no seconds-to-milliseconds scaling like
        /// WrapExecuteActionAfterDelay does.
        /// </summary>
        public int executeActionAfterDelay(string node, int delay)
        {
            return ExecuteActionAfterDelay(node, delay);
        }

        public bool shareData(string text, string caption, string image, string description, string format, string url)
        {
            return ShareData(text, caption, image, description, format, url);
        }

        /// <summary>
        /// The shorter shareData overloads pass string.Empty for each trailing argument they omit.
        /// </summary>
        public bool shareData(string text, string caption, string image, string description, string format)
        {
            return ShareData(text, caption, image, description, format, string.Empty);
        }

        public bool shareData(string text, string caption, string image, string description)
        {
            return ShareData(text, caption, image, description, string.Empty, string.Empty);
        }

        public bool shareData(string text, string caption, string image)
        {
            return ShareData(text, caption, image, string.Empty, string.Empty, string.Empty);
        }
        
        public void startCamera(string prop, string type)
        {
            StartCamera(prop, type);
        }

        public bool saveDrawing(string prop, string filename)
        {
            return SaveDrawing(prop, filename);
        }
      

        public bool clearDrawing(string prop)
        {
            return ClearDrawing(prop);
        }
        



        public void captureImage(string prop, string frame)
        {
            CaptureImage(prop, frame);
        }

        /// <summary>
        /// Builds and shows the toast inside queued UI work, so showToast returns before it
        /// appears.
        /// </summary>
        public void showToast(string Message)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                XmlDocument toastDoc = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText01);
                // A message without '\n' keeps the ToastText01 template and fills only its first
                // text element.
                if (!Message.Contains("\n"))
                {
                    var title = toastDoc.GetElementsByTagName("text");
                    title[0].AppendChild(toastDoc.CreateTextNode(Message));

                }
                else
                {

                    string[] lines = Message.Split('\n');
                    // lines.Length is at least 2 here, because Message contains '\n'. Two lines
                    // select ToastText03; three or more fall through to ToastText04.
                    switch (lines.Length)
                    {
                        case 2:
                            toastDoc = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText03);
                            break;
                        case 3:
                        case 4:
                        default:
                            toastDoc = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText04);
                            break;
                    }
                    var toastTextElements = toastDoc.GetElementsByTagName("text");

                    // Line i goes into text element i in template order. "Title\nBody" puts
                    // "Title" in the first element and "Body" in the second.
                    for (int i = 0; i < toastTextElements.Length; i++)
                        toastTextElements[i].AppendChild(toastDoc.CreateTextNode(lines[i]));

                }

                ToastNotification toast = new ToastNotification(toastDoc);
                // Each toast gets a tag of its own, so a new one never replaces one in history.
                // dismissNotification finds a toast by its history position and removes it by
                // that tag.
                toast.Tag = Guid.NewGuid().ToString("N");
                ToastNotificationManager.CreateToastNotifier().Show(toast);
            });
        }

        /// <summary>
        /// Does nothing unless the current page is a CDalvidexEditPage.
        /// </summary>
        public void refresh(params string[] controls)
        {

            if (m_uiapp.CurrentPage == null)
                return;

            if (!(m_uiapp.CurrentPage is CDalvidexEditPage))
                return;

            List<string> list = null;

            // With no arguments, list stays null. One string is split on commas without trimming,
            // so "a, b" gives "a" and " b". Several strings are used as they are, without
            // splitting.
            if (controls.Length > 0)
            {
                if (controls.Length == 1)
                    list = controls[0].Split(',').ToList();
                else
                    list = controls.ToList();
            }

            (m_uiapp.CurrentPage as CDalvidexEditPage).RefreshControlsAsync(list);
        }

        /// <summary>
        /// Queues the signature start on the UI thread and returns null before it begins.
        /// </summary>
        public object startSignature(string PropName, int Width, int Height, string ImgBak, string Orientation)
        {
            var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                m_uiapp.StartSignature(PropName, Width, Height, ImgBak, Orientation);
            });
            return null;
        }

        public object getLastKnownLocationAccuracy()
        {
            return m_uiapp.Accuracy;
        }

        public object getLastKnownLocationAltitude()
        {
            return m_uiapp.Altitude;
        }

        public object getLastKnownLocationLongitude()
        {
            return m_uiapp.Longitude;
        }

        private object getLastKnownLocationLatitude()
        {
            return m_uiapp.Latitude;
        }

        /// <summary>
        /// Joins latitude and longitude with a comma, latitude first, each formatted by
        /// SafeToString.
        /// </summary>
        private object getLastKnownLocation()
        {
            return m_uiapp.Latitude.SafeToString() + "," + m_uiapp.Longitude.SafeToString();
        }

        /// <summary>
        /// async void, so callers cannot wait for the route. Each string is converted with
        /// SafeToDouble and passed in the order target latitude, target longitude, origin latitude,
        /// origin longitude.
        /// </summary>
        public async void drawMapRoute(string contentName, string latitudTarget, string longitudTarget, string latitudOrigen, string longitudOrigen)
        {
            await m_uiapp.DrawMapRoute(contentName, latitudTarget.SafeToDouble(), longitudTarget.SafeToDouble(), latitudOrigen.SafeToDouble(), longitudOrigen.SafeToDouble());
        }
        #endregion

        #region HelperMethods
        public object getView(CDalvidexDataObject obj)
        {
            return m_uiapp.GetEditWindow(obj);
        }

        public object[] getViews(CDalvidexDataObject obj)
        {
            return m_uiapp.GetEditWindows(obj);
        }

        /// <summary>
        /// async void, so WrapPlaySoundVolumen and other callers continue before the volume call
        /// completes. The refresh and wait-dialog methods below behave the same way.
        /// </summary>
        public async void playSoundVolumen(int percent)
        {
            await m_uiapp.PlaySoundVolumen(percent);
        }


        public async void refreshContentSelectedRow(string cnt)
        {
            await m_uiapp.RefreshContentSelectedRow(cnt);
        }

        public async void refreshContentRow(string cnt, int idx)
        {
            await m_uiapp.RefreshContentRow(cnt, idx);
        }

        public async void showWaitDialog()
        {
            await m_uiapp.ShowWaitDialog();
        }

        public async void showWaitDialog(string message)
        {
            await m_uiapp.ShowWaitDialog(message);
        }

        public async void hideWaitDialog()
        {
            await m_uiapp.HideWaitDialog();
        }

        private async void updateWaitDialog(string message, int value)
        {
            await m_uiapp.UpdateWaitDialogMessage(message, value);
        }


        /// <summary>
        /// Passes delay to CDalvidexThreadingUtils.Wait without scaling.
        /// </summary>
        private void sleep(int delay)
        {
            CDalvidexThreadingUtils.Wait(delay);
        }
        
        
        /// <summary>
        /// Method delegates are built before type information. Each ready flag is set only after
        /// its builder returns, so a builder that throws leaves its flag unset.
        /// </summary>
        private void aim()
        {
            CreateMethodDelegates();
            m_bMethodDelegatesReady = true;
            CreateTypeInfoData();
            m_bTypeInfoReady = true;
        }

        #endregion
    }
}
