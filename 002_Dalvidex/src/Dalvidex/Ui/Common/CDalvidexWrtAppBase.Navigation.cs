/*
 * Manages page navigation and support services for a Windows Runtime client: a page stack, a
 * background maintenance loop, splash-image lookup, sound, screen orientation, edit-page creation
 * and queued refreshes. PushScreen and PopScreen keep the logical stack m_pages and the visual
 * StackPage (m_stkPage) in step. The frame navigates to StackPage on the first push and back on
 * the last pop, and the top page is published to the runtime as "View" and "CurrentView".
 * LoadMaintenanceNodes starts a long-running loop that StopMaintenanceProcess ends through a flag,
 * an event and a cleared task field. CreateEditPage depends on m_dispatcher, which PushScreen
 * fills in when it is still null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ParserLib;
using ParserLib.Interfaces;
using Windows.ApplicationModel.Core;
using Windows.Devices.Input;
using Windows.Devices.Sensors;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Dalvidex.Css;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Base;
using Dalvidex.Ui.Common.Controls;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using static Dalvidex.DalvidexUtils.CStringUtils;
using static Dalvidex.DalvidexUtils.Utils;
using static Dalvidex.DalvidexUtils.LoggerManager;
using static Dalvidex.DalvidexUtils.CDalvidexThreadingUtils;
using Dalvidex.Replicator.Win8Client;

namespace Dalvidex.Ui.Common
{
    ///	<summary>
    ///	 Generic base class for all client types running in Windows RT (I.E. Windows 8 and up)
    ///</summary>
    public abstract partial class CDalvidexWrtAppBase : IDalvidexLocationSource,IDalvidexAppController,IDalvidexFileUtils, IDalvidexObjectFactory,IScriptCompletionObserver, IDisposable
    {
        /// <summary>
        /// m_config is the app's settings file.
        /// </summary>
        protected String[] GetWritableManifest()
        {
            // Returns a one-element array that holds the "ConnString" setting.
            var writableitems = new String[1] { m_config.GetValue("ConnString")};
            return writableitems;
        }
        
        public static Point MakePoint(double x, double y)
        {
            return new Point(x, y);
        }

        /// <summary>
        /// An empty FolderPath, "assets" or ".\assets", in any case, is resolved as a subfolder of
        /// Folder. Any other value is joined to Folder.Path as a path. A missing file surfaces as
        /// FileNotFoundException.
        /// </summary>
        public virtual async Task<StorageFile> GetSplashImageFileAsync(StorageFolder Folder)
        {
            // The image's file name comes from the "Name" setting and is used in both branches.
            var image = m_config.GetValue("Name");
           
                var folderpath = m_config.GetValue("FolderPath");
                // In this branch the folder is treated as a relative path string. The result is
                // built from Folder.Path, a backslash, the folder with a trailing backslash added,
                // and the name with a leading backslash added. For example, FolderPath "img" and
                // Name "logo.png" become the pieces Folder.Path, "\\", "img\\" and "\\logo.png".
                if ((!IsEmptyString(folderpath)) && (!folderpath.Equals("assets", StringComparison.InvariantCultureIgnoreCase)) &&
                    (!folderpath.Equals(".\\assets", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var image1 = image;
                    if (!folderpath.EndsWith("\\")) folderpath += "\\";

                    if (!image1.StartsWith("\\")) image1 = "\\" + image1;
                    return await StorageFile.GetFileFromPathAsync(Folder.Path + "\\" + folderpath + image1);
                }
                else
                {
                    // Only the empty value is rewritten. "ASSETS" or ".\\assets" is passed to
                    // GetFolderAsync exactly as configured.
                    if (IsEmptyString(folderpath)) folderpath = "assets";

                    var assets = await Folder.GetFolderAsync(folderpath);
                    return await assets.GetFileAsync(image);
                }
            
        }

        public Task ShowWaitUi()
        {
            DebugLog(GetType(), "DalvidexWrtAppBase::ShowWaitUi()");
            // Returns null rather than a completed task when no stack page exists, so any caller
            // that awaits the result must check for null. Callers in this class call it without
            // awaiting.
            if (m_stkPage != null) return m_stkPage.ShowWaitUi();
            return null;
        }

        public Task HideWaitUi()
        {
            DebugLog(GetType(), "DalvidexWrtAppBase::HideWaitUi()");
            if (m_stkPage != null) return m_stkPage.HideWaitUi();
            return null;
        }

        protected void ResetAutorotationSettings()
        {
            // Allows all four orientations, which undoes any restriction set earlier by
            // SetFixedOrientation.
            var autoflags = DisplayOrientations.Portrait | DisplayOrientations.PortraitFlipped | DisplayOrientations.Landscape
                            | DisplayOrientations.LandscapeFlipped;
            DisplayInformation.AutoRotationPreferences = autoflags;
        }

        /// <summary>
        /// Stopping is a handshake with MaintenanceTask. The flag ends its loop, Set cuts short its
        /// one-second wait, and this thread polls every 10 ms until the loop clears
        /// m_tskMaintenance and resets the flag. The caller is blocked until then. The flag is
        /// reset here too, so a stop with no loop running does not end the next loop at once.
        /// Clearing the list lets a later LoadMaintenanceNodes rebuild it from scratch.
        /// </summary>
        protected void StopMaintenanceProcess()
        {
            m_bStopMaintenance = true;
            // Set is skipped when no loop is running, because m_evMaintenance may not have been
            // created yet.
            if (m_tskMaintenance != null) m_evMaintenance.Set();

            while (m_tskMaintenance != null) CDalvidexThreadingUtils.Wait(10);
            m_bStopMaintenance = false;
            if (m_lstMaintenances != null) m_lstMaintenances.Clear();
        }

        public virtual void ExitApplication()
        {
            // The shutdown order matters. The runtime and maintenance loop are stopped, and any
            // list filler is allowed to finish, before the app object is torn down. Pages are
            // popped only after that.
            Stop();
            StopMaintenanceProcess();
            CDalvidexObjectListFiller.WaitIfBusy();
            if (m_app != null)
            {
                m_app.TerminateApp();
                // m_app and m_sysInfo are nulled under m_appLocker, so other code that takes the
                // same lock sees both cleared together.
                lock (m_appLocker)
                {
                    m_app = null;
                    m_sysInfo = null;
                }
            }
            // Replaces the CSS cache, so styles cached for the terminated app are not kept.
            m_cssCache = new CDalvidexCssObjectCache();

            var replicator = GetReplicator();
            if (replicator != null)
            {
                // The replicator is detached from the dead runtime and told the database is free.
                // It keeps its connection and is resumed, so it can go on working after the app
                // exits.
                replicator.Runtime = null;
                replicator.IsDbFree = true;
                replicator.KeepConnection = true;
                replicator.Resume();
            }
            
            // Each PopScreen unloads one page. The last pop navigates the frame back and disposes
            // the sound manager and the stack page.
            while (CurrentPage != null)
            {
                PopScreen();
            }
            ResetAutorotationSettings();
            Windows.ApplicationModel.Core.CoreApplication.Exit();
            return;
        }

        protected virtual void LogonDismissed()
        {
            // The user declined to log on, so the app is terminated here without going through
            // ExitApplication.
            DestroyGpio();
            //
            // Client choose NOT to authenticate (and launch the application)
            // Exit app right away!
            //
            m_app.TerminateApp();
            lock (m_appLocker)
            {
                m_app = null;
            }
            var replicator = GetReplicator();
            if (replicator != null) replicator.Runtime=null;
            // Removes the logon page. If the splash screen is now on top, it is popped too.
            PopScreen();
            if (CurrentPage != null)
            {
                if (CurrentPage is CDalvidexSplashScreen) PopScreen();
            }
        }

        /// <summary>
        /// Reads a method string of the form name(arg) and returns the fields to refresh after it
        /// runs. The result is null when the string has no "(", does not end with ")" after
        /// trimming, does not have exactly one parameter, or names no node. It is an empty list
        /// when the node's refresh attribute parses false, with true as the fallback. For example,
        /// "Save(order)" gives nArgStart 4, and Substring(5, 11 - 4 - 2) yields "order".
        /// </summary>
        protected List<String> GetNodeRefreshProps(String sMethod, CDalvidexDataObject Host)
        {
            var refreshProps = (List<String>)null;
            var nArgStart = sMethod.IndexOf("(",StringComparison.Ordinal);
            if (nArgStart == -1) return refreshProps;

            var sMethod1 = sMethod.Trim();
            if (!sMethod1.EndsWith(")", StringComparison.Ordinal)) return refreshProps;

            var sParams=sMethod.Substring(nArgStart+1, sMethod.Length - nArgStart - 2).Trim();
            var paramlist = Host.GetMethodParams(sParams);
            if (paramlist.Count != 1) return refreshProps;

            var Node = Host.GetNode(paramlist[0]);
            if (Node == null) return refreshProps;

            if (!CStringUtils.ParseBoolValue(Node.getAttrValue(DalvidexUtils.Utils.PROP_ATTR_REFRESH), true)) return new List<string>();
            refreshProps = new List<string>();
            var fieldNames = "";
            
            
            // When no refresh-prop attribute is present, the single marker "##ALL##" stands for
            // every field.
            if (CStringUtils.IsEmptyString(fieldNames = Node.getAttrValue(DalvidexUtils.Utils.PROP_ATTR_REFRESH_PROP)))
                refreshProps.Add("##ALL##");
            else
            {
                // The entries are not trimmed, so "a, b" yields "a" and " b".
                refreshProps = fieldNames.Split(',').ToList<String>();
            }
            return refreshProps;
        }

        /// <summary>
        /// The logon page's handler: the logon runs as UserLogon does it.
        /// </summary>
        protected void OnClickedLogon(string UserName, string Password, CDalvidexLogonPage page)
        {
            UserLogon(page, UserName, Password);
        }

        protected void MaintenanceTask()
        {
            // Each pass looks at every maintenance item about once a second. An item that is still
            // running is skipped. Tick(1000) advances the item's timer by one second and returns
            // true when the item is due to execute.
            while (!m_bStopMaintenance) {
                try {
                    foreach (var item in m_lstMaintenances)
                    {
                        if (item.IsRunning) continue;

                        if (item.Tick(1000))
                        {
                            ExecuteMaintenance(item);
                        }
                    }
                }
                catch
                {
                    // A pass that throws waits one extra second before the normal wait, so a
                    // failing pass can pause for up to two seconds. Set on the event still cuts
                    // either wait short.
                    m_evMaintenance.WaitOne(1000);
                }
                m_evMaintenance.WaitOne(1000);
            }
            // Clearing m_tskMaintenance is the signal StopMaintenanceProcess polls for. Resetting
            // the flag lets a later loop start cleanly.
            m_tskMaintenance = null;
            m_bStopMaintenance = false;
        }

        protected void AddMaintenanceTask(XmlNode ActionNode)
        {
            // The list is created lazily. Nodes are appended with no duplicate check, so loading
            // the same nodes twice without a stop adds them twice.
            if (m_lstMaintenances == null)
                m_lstMaintenances = new List<CDalvidexMaintenanceItem>();

            var item = new CDalvidexMaintenanceItem(ActionNode);
            m_lstMaintenances.Add(item);

        }

        protected void LoadMaintenanceNodes()
        {
            // All the work runs on the thread pool, so the method returns before any node is read
            // or the loop has started.
            Task.Run(     () => {
                if (m_app == null) return;
                if (m_app.CurrentCompany == null) return;

                var List = m_app.CurrentCompany.OwnerCollection.GetNode("maintenance");
                if (List == null) return;

                var nodelist = List.SelectNodes("action",new XmlNodeList());
                foreach(XmlNode node in nodelist)
                {
                    var type = node.getAttrValue(DalvidexUtils.Utils.PROP_ATTR_TYPE);
                    // Actions of type "replica" are left out of the maintenance list. The
                    // comparison is ordinal, so "Replica" would be added.
                    if (!type.Equals("replica",StringComparison.Ordinal))
                        AddMaintenanceTask(node);
                }

                // The loop is started only when none is running and at least one action has ever
                // been added. The event is recreated for each new loop before the task starts.
                if ((m_tskMaintenance == null) && (m_lstMaintenances != null))
                {
                    m_evMaintenance = new AutoResetEvent(false);
                    m_tskMaintenance = Task.Factory.StartNew(() =>
                    {
                        MaintenanceTask();
                    }, TaskCreationOptions.LongRunning);
                }
            });

        }

        /// <summary>
        /// The app wizard: the standard menu that appwizard.xml defines.
        /// </summary>
        public void ShowAppwizard()
        {
            ShowStandardMenu();
        }

        protected void OnStandardMenuAppbarButton(string ButtonName)
        {
            // Only "##EXIT##" and "##BACK##" are handled. Any other button name is ignored.
            if (ButtonName.Equals("##EXIT##", StringComparison.Ordinal))
                ExitApplication();
            else if (ButtonName.Equals("##BACK##", StringComparison.Ordinal))
            {
                PopScreen();
            }
        }
        
        /// <summary>
        /// Pops the edit window and then looks at the page it reveals. If that page is an edit view
        /// page with posted actions that run, the method returns true. Otherwise ScriptCompleted(0)
        /// is called on the revealed page's behalf and the method returns false. It also returns
        /// false when no page is left.
        /// </summary>
        protected virtual bool ExitCurrentEditWindow()
        {
            PopScreen();
            var status = true;

            if (CurrentPage != null)
            {
                if (CurrentPage is IDalvidexEditViewPage)
                {
                    var curediPage = CurrentPage as CDalvidexEditPage;
                    if (curediPage.ExecutePostedActions()) status = false;
                }

                if (status)
                {
                    ScriptCompleted(0);
                }
               
            }
            return !status;
        }

        public virtual void PushScreen(Page NewPage)
        {
            // A null page fails the assertion in debug builds and is ignored.
            if (NewPage == null)
            {
                Debug.Assert(false);
                return;
            }
            var OldPage = CurrentPage;
            if (OldPage != null)
            {
                // The outgoing edit page loses focus, and any wait UI is hidden before the new
                // page covers it.
                if (OldPage is CDalvidexEditPage)
                {
                    (OldPage as CDalvidexEditPage).KillFocus();
                }
                HideWaitUi();
            }

            // The page is on m_pages before OnPagePushed fires, so handlers already see it as the
            // current page.
            m_pages.Push(NewPage);

            if (OnPagePushed != null) OnPagePushed(NewPage);

            if (Window.Current != null)
            {
                var frame = Window.Current.Content as Frame;

                
                // On the first push, or after the last pop disposed the stack page, the frame is
                // not showing m_stkPage. It is then navigated to a fresh StackPage, which also
                // supplies a new sound manager.
                if (!frame.Content.Equals(m_stkPage))
                {
                    frame.Navigate(typeof(StackPage));
                    m_stkPage = frame.Content as StackPage;
                    m_stkPage.UiApp = this;
                    m_soundmanager = m_stkPage.CreateSoundManager(this);
                    
                }
            }
            // The dispatcher is captured once, from the first stack page. CreateEditPage relies on
            // it.
            if (m_dispatcher == null) m_dispatcher = m_stkPage.Dispatcher;
            m_stkPage.Push(NewPage);
            if (m_app != null) {
                // Both names point at the new page. A page that is not an IRuntimeObject is
                // registered as null.
                m_app.AddGlobalRuntimeObject("View",NewPage as IRuntimeObject);
                m_app.AddGlobalRuntimeObject("CurrentView", NewPage as IRuntimeObject);
            }
        }

        public virtual void PopScreen()
        {
            try
            {
                // Popping an empty stack does nothing.
                if (m_pages.Count == 0) return;

                StopSound();
                var oldpage = m_pages.Pop();
                // Observers hear about the removal before the page is unloaded.
                if (OnPagePopped != null) OnPagePopped(oldpage);
                if (oldpage is CDalvidexEditPage)
                    (oldpage as CDalvidexEditPage).Unload();
                else if (oldpage is CDalvidexLogonPage)
                    (oldpage as CDalvidexLogonPage).Unload();

                if (m_app != null) {
                    // The globals are cleared first and then set again to the revealed page, if
                    // there is one.
                    m_app.AddGlobalRuntimeObject("View", null);
                    m_app.AddGlobalRuntimeObject("CurrentView", null);
                }
                
                m_stkPage.Pop(oldpage);
                oldpage = null;
                var page = CurrentPage;
                if (page != null)
                {
                    // OnPagePushed fires for the revealed page, so listeners treat it as newly
                    // current.
                    if (OnPagePushed != null) OnPagePushed(page);
                    if (m_app != null) {
                        m_app.AddGlobalRuntimeObject("View", page as IRuntimeObject);
                        m_app.AddGlobalRuntimeObject("CurrentView", page as IRuntimeObject);
                    }
                        
                } else {
                    // With no page left, the frame returns to its previous content. The sound
                    // manager and stack page are disposed, which makes the next PushScreen
                    // navigate again.
                    var frame = Window.Current.Content as Frame;
                    frame.GoBack();
                    if (m_soundmanager != null)
                    {
                        m_soundmanager.Dispose();
                        m_soundmanager = null;
                    }

                    if (m_stkPage != null)
                    {
                        m_stkPage.Dispose();
                        m_stkPage = null;
                    }
                }

                // A revealed edit page relayouts only when a relayout was requested while it was
                // covered. A revealed menu page rebuilds its menus.
                if (page is CDalvidexEditPage)
                {
                    var editPage = page as CDalvidexEditPage;
                    if (editPage.RelayoutPending) editPage.Relayout();
                    editPage.RelayoutPending = false;
                }
                else if (page is CDalvidexStandardMenuBase)
                {
                    var menu = page as CDalvidexStandardMenuBase;
                    menu.RefreshMenus();
                }
                
                
                if (Window.Current != null)
                    Window.Current.Activate();
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed. The stack may then be left partly
                // updated.
                LoggerManager.DebugLog(ex);
            }
        }

        public virtual void StopSound()
        {
            if (m_soundmanager != null)
                m_soundmanager.StopSound();
        }

        public virtual void PlaySound(string FileName, bool Vibrate, int RepeatCount, bool ContinuePlaying)
        {
            if (m_soundmanager != null)
            {
                // "##DEFAULT##" plays the bundled error-beep sound. Nothing plays when no sound
                // manager exists, which is the case before the first push or after the last pop.
                if (!FileName.Equals("##DEFAULT##", StringComparison.Ordinal))
                    m_soundmanager.PlaySound(FileName, RepeatCount, ContinuePlaying);
                else
                    m_soundmanager.PlaySound("ms-appx:///Dalvidex.Ui.Common/Sounds/errorbeeps1.wav", RepeatCount, ContinuePlaying);
            }
        }

        protected void CalculateScreenFactors()
        {
            // A value of -1 means no configured resolution. Only a value that parses to more than
            // zero replaces it, so "0" or text that is not a number leaves -1.
            m_dResolutionHeight = m_dResolutionWidth = -1;
            var val = "";
            if (!IsEmptyString(val = m_app.GetAppProperty(APPNODE_ATTR_RESOLUTION_WIDTH)))
            {
                var i = CNumberUtils.SafeToDouble(val);
                if (i > 0) m_dResolutionWidth = i;
            }
            if (!IsEmptyString(val = m_app.GetAppProperty(APPNODE_ATTR_RESOLUTION_HEIGHT)))
            {
                var i = CNumberUtils.SafeToDouble(val);
                if (i > 0) m_dResolutionHeight = i;
            }
                
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool SetFixedOrientation(String Value)
        {
            // The value is matched in lower case after trimming, so " Portrait " selects portrait.
            var newvalue = Value.ToLower().Trim();
            var bChanged = false;
            var CurrentOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;

            var newOrientation = CurrentOrientation;
            m_bFixedOrientation = false;
            switch (newvalue)
            {
                case "portrait":
                    
                    // Only the portrait case reads the orientation again after changing
                    // preferences, so only this case can report a change. The other cases return
                    // false.
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                    newOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;
                    m_bFixedOrientation = true;
                    break;
                case "landscape":
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                    m_bFixedOrientation = true;
                    break;
                // "both" allows portrait and landscape but not their flipped forms, and it leaves
                // m_bFixedOrientation false. An unknown value changes no preference, clears the
                // fixed flag and returns false.
                case "both":
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait | DisplayOrientations.Landscape;
                    break;
            }
            if (CurrentOrientation != newOrientation) bChanged = true;
            return bChanged;
        }

        protected void PickWindowDismissed(string ActionName, CDalvidexEditPage OwnerPage)
        {
            // Only the back action is handled. It pops the picker and refreshes every field of the
            // revealed edit page, showing the wait UI around the call.
            if (ActionName.Equals("##BACK##",StringComparison.Ordinal))
            {
                PopScreen();
                var page = CurrentPage as CDalvidexEditPage;
                if (page != null)
                {
                    ShowWaitUi();
                    page.RefreshControlsAsync(null);
                    HideWaitUi();
                }
                    
            }
        }

        /// <summary>
        /// The current page must be an edit view page, because its EditObject and PostAction are
        /// used even when the property is read from the control's host.
        /// </summary>
        public void CheckPostOnchanges(CDalvidexUiXamlControl Control, bool UseCurrentPage = true)
        {
            var page = CurrentPage as IDalvidexEditViewPage;
            var onchange=string.Empty;

            // The postonchange property is read for the control's field, either from the current
            // page's edit object or from the control's own host.
            if (UseCurrentPage)
                onchange = page.EditObject.FieldPropertyValue(Control.PropName, DalvidexUtils.Utils.PROP_ATTR_POSTONCHANGE);
            else
            {
                onchange = Control.Host.FieldPropertyValue(Control.PropName, DalvidexUtils.Utils.PROP_ATTR_POSTONCHANGE);
            }
                
            if (IsEmptyString(onchange)) return;

            CDalvidexUiAction action = null;
            var actioncheck = onchange.ToLower();
            // The action type is chosen by the lower-cased prefix: executemethod, refresh or
            // executenode. Any other value posts nothing.
            if (actioncheck.StartsWith("executemethod", StringComparison.Ordinal))
                action = new CDalvidexExecuteMethodAction(page.EditObject, onchange,this);
            else if (actioncheck.StartsWith("refresh", StringComparison.Ordinal))
                action = new CDalvidexRefreshAction(page.EditObject, onchange,this);
            else if (actioncheck.StartsWith("executenode", StringComparison.Ordinal))
                action = new CDalvidexExecuteNodeAction(page.EditObject, onchange, this);

            if (action != null)
            {
                // The action is posted under the original onchange text together with the control
                // that caused it.
                action.SourceControl = Control;
                (page as CDalvidexEditPage).PostAction(onchange,action);
            }
        }

        /// <summary>
        /// Splits Source into "##...##" tokens and whatever text is left. For "##BACK## Save
        /// ##EXIT##", the first pass takes "##BACK##" (0 to 6+2), the next takes "##EXIT##", and
        /// the trimmed remainder "Save" is added last. The result is [##BACK##, ##EXIT##, Save].
        /// </summary>
        protected String[] ExtractActions(String Source)
        {
            var list = new List<String>();
            var nStart = Source.IndexOf("##",StringComparison.Ordinal);
            while (nStart != -1)
            {
                var stop = 0;
                for (; ; )
                {
                    var nEnd = Source.IndexOf("##",nStart+1,StringComparison.Ordinal);
                    // An unmatched "##" ends the scan. It then stays in the remainder that is
                    // added at the end.
                    if (nEnd == -1)
                    {
                        stop = 1;
                        break;
                    } else
                    {
                        var s = Source.Substring(nStart, nEnd - nStart + 2);
                        list.Add(s);
                        // Replace removes every copy of the token, so a repeated token is listed
                        // once.
                        Source=Source.Replace(s, "");
                    }
                    break;
                }
                if (stop == 1) break;
                nStart = Source.IndexOf("##", StringComparison.Ordinal);
            }
            
            Source = Source.Trim();
            if (!IsEmptyString(Source)) list.Add(Source);
            return list.ToArray();
        }

        public virtual void EnsureVisible(string ElementName, string ElementType)
        {
            // Ignored unless the current page is an edit page.
            if (CurrentPage is CDalvidexEditPage)
            {
                (CurrentPage as CDalvidexEditPage).EnsureVisible(ElementName, ElementType);
            }
        }

        public virtual void RefreshControls(List<string> FieldList)
        {
            var editpage = CurrentPage as CDalvidexEditPage;
            // Only an edit page is refreshed. A null list is passed through, and elsewhere in this
            // class null is used to mean every field.
            if (editpage != null)
                editpage.RefreshControlsAsync(FieldList);
        }

        /// <summary>
        /// Merges pending refresh requests into one entry per page under the list lock. A null list
        /// means all fields and wins over any later list. For example, pending ["a"] plus ["a","b"]
        /// becomes ["a","b"], and a later null makes it null. The caller's list object itself is
        /// stored, and later merges add to it.
        /// </summary>
        public void PostRefresh(CDalvidexEditPage EditPage, List<String> FieldList)
        {
            PostRefreshData refreshata = null;
            lock (m_lstRefreshData)
            {
                if ((refreshata = m_lstRefreshData.Find(p => { return p.page.Equals(EditPage);})) == null)
                {
                    refreshata = new PostRefreshData
                    {
                        page = EditPage,
                        fields=FieldList
                    };
                    m_lstRefreshData.Add(refreshata);
                } else
                {
                    if (FieldList == null) refreshata.fields = null;
                    else
                    {
                        if (refreshata.fields == null) refreshata.fields = FieldList;
                        else
                        {
                            foreach (var item in FieldList)
                            {
                                if (!refreshata.fields.Contains(item)) refreshata.fields.Add(item);
                            }
                        }
                    }
                }
            }
        }

        public virtual CDalvidexEditPage CreateEditPage(CDalvidexDataCollection TargetColl,
            CDalvidexDataObject EditObject, Boolean CreateNew)
        {
            // Public form with no layout node. The page is loaded from the collection itself.
            return CreateEditPage((XmlNode)null, TargetColl, EditObject, CreateNew);
        }

        protected virtual CDalvidexEditPage CreateEditPage(XmlNode Node, CDalvidexDataCollection TargetColl,
            CDalvidexDataObject EditObject,Boolean CreateNew)
        {
            CDalvidexEditPage page = null;
            // The page must be built on the UI thread. From another thread, this thread blocks
            // until the dispatcher has run the constructor.
            if (m_dispatcher.HasThreadAccess)
            {
                page = CreateEditPage();
            }
            else
            {
                Task.Run(async () => {
                    await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => {
                        page = CreateEditPage();
                    });
                })
                    .Wait();
            }
                
            try
            {
                if (Node != null)
                {
                    page.LoadContents(Node);
                    // With a layout node, the page takes its collection from the node. If there is
                    // none, no page is returned. A collection marked navigationbutton always edits
                    // an existing item.
                    if ((TargetColl = page.Collection) == null)
                        return null;
                    if (CStringUtils.ParseBoolValue(TargetColl.CollPropertyValue("navigationbutton"),false))
                        CreateNew = false;
                } else
                {
                    page.LoadContents(TargetColl, DalvidexUtils.Utils.MENU_MASK_FULLMASK);
                }
                
                // With no object given and CreateNew false, the collection's current item is
                // looked up again by its id. When no item is found, or CreateNew is true, a new
                // object is created, added, and marked with the NEW variable set to 1.
                if (EditObject == null)
                {
                    if (!CreateNew)
                    {
                        TargetColl.StartBrowse();
                        if (TargetColl.CurrentItem != null)
                        {
                            var id = TargetColl.CurrentItem.GetObjectIdString();
                            TargetColl.EndBrowse();
                            EditObject = TargetColl[id];
                        }
                    }
                    if (EditObject == null)
                    {
                        EditObject = TargetColl.CreateObject();
                        TargetColl.AddItem(EditObject);
                        EditObject.Variables[("NEW")] = 1;
                    }

                }
            }
            catch (Exception ex)
            {
                DebugLog(GetType(), "DalvidexWrtApplication::CreateEditPage failed: {0}", ex.Message);
                // Load or selection failures are logged and rethrown to the caller.
                throw;
            }

            var errorinfo = String.Empty;
            var errorcode = 0;
            // Setting EditObject runs the pre-edit commands. A CDalvidexFailException is recorded
            // and reported after the try. Any other exception is reported on the UI thread with
            // the app's last error.
            try
            {
                //
                //	Execute pre-edit commands
                //
                (page as IDalvidexEditViewPage).EditObject=EditObject;
            }
            catch (CDalvidexFailException ex)
            {
                errorinfo = ex.Message;
                errorcode = ex.Code;
            }
            catch (Exception)
            {
                try
                {
                    Task.Run(async () => {
                        await m_dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
                        {
                            // The app's last error is reported through the page at low priority on
                            // the UI thread, and this thread waits for that to finish.
                            ProcessExecutionResults(null, m_app.Error.Number, m_app.Error.Description, page);
                        });
                    }).Wait();
                } catch (Exception ex)
                {
                    //
                    //	we simply have to abort here; there's a critical node in the screen
                    //	that we didn't have the chance to execute
                    //
                    LaunchMessageBox(ex.Message, m_strName);
                    // If reporting itself fails, a message box is shown, the error is cleared and
                    // no page is returned.
                    m_app.ClearError();
                    return null;
                }
                
            }
            // A fail exception from pre-edit commands is reported here, on the calling thread, and
            // the page is still returned.
            if (errorcode != 0) ProcessExecutionResults((CDalvidexUiXamlControl)null, errorcode, errorinfo, page);

            try
            {
                (page as IDalvidexEditViewPage).ExecuteAfterEdit();
            }
            catch (CDalvidexFailException ex)
            {
                errorinfo = ex.Message;
                errorcode = ex.Code;
                // Reported as a failed pre-edit command is.
                if (errorcode != 0) ProcessExecutionResults((CDalvidexUiXamlControl)null, errorcode, errorinfo, page);
            }
            catch (Exception ex)
            {
                // Any other after-edit exception discards the page after a message box and a
                // cleared error.
                LaunchMessageBox(ex.Message, m_strName);
                m_app.ClearError();
                return null;
            }
            // The page is returned only if the app still exists. It gets the app-bar handler and a
            // queued refresh of all fields.
            if (m_app != null)
            {
                page.OnButtonPressed = this.OnEditPageAppBarButtonClick;
                PostRefresh(page, null);
                return page;
            }
            return null;
        }

        public void ShowSignatureUi(CDalvidexImageControl SourceControl)
        {
            // Both overloads build a signature page for the source control, create its controls
            // and push it.
            var page = new CDalvidexSignPage(this, SourceControl);
            page.CreateControls(null, null);
            PushScreen(page);
        }

        public void ShowSignatureUi(CDalvidexSignControl SourceControl)
        {
            var page = new CDalvidexSignPage(this, SourceControl);
            page.CreateControls(null, null);
            PushScreen(page);
        }
    }
}
