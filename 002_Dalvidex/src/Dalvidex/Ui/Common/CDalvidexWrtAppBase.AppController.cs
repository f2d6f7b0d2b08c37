/*
 * Turns user actions in the UI into work on the data layer, and then updates the page stack. The
 * work includes signature capture, button clicks, method and node execution, macros embedded in
 * messages, value-change refreshes, logon, entry-point selection and app-bar commands. Slow calls
 * to the data layer run in Task.Run. Their continuations read m_app.Error, show any failure and
 * call m_app.ClearError, and then marshal page refreshes onto m_dispatcher. Pages are shown with
 * PushScreen and removed with PopScreen, and CurrentPage and m_pages.Count say where the user is.
 * Methods that build a page call CreateControls after pushing it, on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Devices.Geolocation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.FileProperties;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;

using Dalvidex.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Ui.Common.Controls;
using Dalvidex.Xml;
using ParserLib;
using ParserLib.Interfaces;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.Replicator.Win8Client;
using Windows.UI.Xaml.Input;
using Windows.Foundation.Collections;

namespace Dalvidex.Ui.Common
{
    public abstract partial class CDalvidexWrtAppBase : IDalvidexLocationSource, IDalvidexAppController, IDalvidexFileUtils, IDalvidexObjectFactory, IScriptCompletionObserver, IDisposable
    {
        #region IDalvidexAppController
        /// <summary>
        /// Acts only when the current page is an edit/view page and the named property resolves to
        /// a XAML control on its inner page. Otherwise it returns without showing anything. ImgBak
        /// and Orientation are not used here.
        /// </summary>
        public void     StartSignature(String PropName, Int32 Width, Int32 Height, String ImgBak, string Orientation)
        {
            if (CurrentPage == null) return;
            if (!(CurrentPage is CDalvidexEditViewPageBase)) return;
            CDalvidexEditViewPageBase page = CurrentPage as CDalvidexEditViewPageBase;

            // The control is looked up on the edit/view page's inner CurrentPage, not on the outer
            // page.
            CDalvidexUiXamlControl control = (page.CurrentPage.GetControl(PropName) as CDalvidexUiXamlControl);
            if (control == null) return;
            CDalvidexSignPage sign = new CDalvidexSignPage(this, control);
            sign.DesiredWidth = Width;
            sign.DesiredHeight = Height;
            // The sign page's controls are built with the desired size already set, and only then
            // is the page pushed onto the stack.
            sign.CreateControls(null, null);
            PushScreen(sign);
        }
        public void SignatureWindowDismissed(String Command, CDalvidexUiXamlControl Control)
        {
            // The sign page's "##ACCEPT##" keeps the captured signature and "##CANCEL##" clears
            // it; the sign page closes either way.
            if ((Control == null) || (Command == null)) return;
            // A null control or command is ignored before this call, so the captured value is
            // never touched for an incomplete dismissal.
            SetCaptureSignature(Command, Control);
        }
        
        /// <summary>
        /// The route is chosen by a case-insensitive prefix of Method. A method that runs ends in
        /// ProcessResults, which reports errors and refreshes the page.
        /// </summary>
        public void     ExecuteMethodForObject(CDalvidexUiXamlControl Control, String PropName, CDalvidexDataObject Host, String Method, Boolean IsGroup = false)
        {
            // The page and the stack depth are captured before any background work. ProcessResults
            // compares them later to tell whether the user pushed another page while the method
            // was running.
            Page current = CurrentPage;
            Int32 nDepth = m_pages.Count;
            if (CStringUtils.IsEmptyString(Method)) return;

            // Trimming first lets a method string with leading blanks still match its prefix.
            Method = Method.Trim();
            String strFailCodes = String.Empty;
            Int32 nFailCode = 0;

            if (Method.StartsWith(Utils.METHOD_START_NAVIGATOR, StringComparison.OrdinalIgnoreCase))
            {
            }
            else if (Method.StartsWith(Utils.METHOD_EXECUTENODE, StringComparison.OrdinalIgnoreCase))
            {
                // The node runs on a thread-pool thread. If the captured page is not a
                // CDalvidexEditPage, nothing runs, but the continuation still calls
                // ProcessResults.
                Task.Run(() =>
                {
                    CDalvidexEditPage page = current as CDalvidexEditPage;
                    if (page != null)
                    {
                        // ShowWaitUi is called from the background thread here.
                        ShowWaitUi();
                        // "executenode(name)": the object's node of that name runs.
                        Host.ExecuteNode(Method.Substring(Utils.METHOD_EXECUTENODE.Length).Trim().Trim('(', ')').Trim(), null);
                    }
                }).ContinueWith((t) =>
                {
                    // The node reports failure through m_app.Error rather than by throwing. The
                    // number and description are copied into the captured locals before
                    // ProcessResults clears the error.
                    if (m_app != null)
                    {
                        if (m_app.Error.Number != 0)
                        {
                            strFailCodes = m_app.Error.Description;
                            nFailCode = m_app.Error.Number;
                        }
                        else
                            nFailCode = 0;
                    }
                    else
                        nFailCode = 0;

                    // Runs on the continuation's thread. ProcessResults itself marshals the
                    // refresh onto the dispatcher.
                    ProcessResults(current, nDepth, Control, Host, Method, nFailCode, strFailCodes);
                });
            }
            else if (Method.StartsWith(Utils.METHOD_FIREEVENT, StringComparison.OrdinalIgnoreCase))
            {
                Int32 nindexFirst = Method.IndexOf("(", StringComparison.Ordinal);
                Int32 nindexLast = Method.IndexOf(")", StringComparison.Ordinal);

                if (nindexFirst > Utils.METHOD_FIREEVENT.Length)
                {
                    if (nindexFirst < nindexLast)
                    {
                        String strEvent = Method.Substring(nindexFirst + 1, nindexLast - nindexFirst - 1);
                        if (!CStringUtils.IsEmptyString(strEvent))
                        {
                        }
                    }
                }
            }
            else
            {
                // Any method without a recognised prefix runs through Host.ExecuteMethod, given
                // the property name that triggered it.
                Task.Run(() =>
                {
                    CDalvidexEditPage page = current as CDalvidexEditPage;
                    if (page != null)
                    {
                        ShowWaitUi();
                        Host.ExecuteMethod(Method, PropName);
                    }
                }).ContinueWith(async (t) =>
                {
                    // Same error capture as the node branch: a zero or missing error leaves
                    // nFailCode at 0, so ProcessResults treats the call as successful.
                    if (m_app != null)
                    {
                        if (m_app.Error.Number != 0)
                        {
                            strFailCodes = m_app.Error.Description;
                            nFailCode = m_app.Error.Number;
                        }
                        else
                            nFailCode = 0;
                    }
                    else
                        nFailCode = 0;
                    ProcessResults(current, nDepth, Control, Host, Method, nFailCode, strFailCodes);
                });
            }
        }
        /// <summary>
        /// A control without a property name is ignored entirely, with no event, no method and no
        /// activity report.
        /// </summary>
        public void     OnButtonClick(CDalvidexUiXamlControl Control)
        {
            String strProp = Control.PropName;
            if (CStringUtils.IsEmptyString(strProp)) return;

            CDalvidexDataObject host = Control.Host;
            if (CurrentPage is CDalvidexEditViewPageBase)
            {
                // Hosts that are message boxes stop here. Their buttons run no onclick handler, no
                // method and no activity report.
                if (host.IsMsgBox) return;
                (CurrentPage as CDalvidexEditViewPageBase).HandleEvent(strProp, "onclick", new CDalvidexEventArgsBase(m_app, m_dispatcher, "e")
                {
                    ObjItem = host,
                    Target = strProp
                });
            }
            // Method execution
            String strMethod = host.FieldPropertyValue(strProp, Utils.PROP_ATTR_METHOD);
            // A method attribute takes priority. The onchange "refresh(...)" list is used only
            // when the property has no method.
            if (!CStringUtils.IsEmptyString(strMethod))
                ExecuteMethodForObject(Control, strProp, host, strMethod);            
            else
            {
                // refresh buttons
                String strOnChange = host.FieldPropertyValue(strProp, Utils.PROP_ATTR_ONCHANGE);
                if (!CStringUtils.IsEmptyString(strOnChange))
                {
                    // "refresh" may appear anywhere in the onchange text and is matched in any
                    // case. The "(" is then searched for from that position.
                    Int32 nindex0 = strOnChange.IndexOf("refresh", StringComparison.OrdinalIgnoreCase);
                    if (nindex0 >= 0)
                    {
                        Int32 nindex1 = -1;
                        if (-1 != (nindex1 = strOnChange.IndexOf("(", nindex0, StringComparison.Ordinal)))
                        {
                            // Drops the final character, which is taken to be the closing
                            // parenthesis. For "refresh(a,b)" (length 12, "(" at 7) this gives
                            // Substring(8, 3) = "a,b".
                            String strArgs = strOnChange.Substring(nindex1 + 1, strOnChange.Length - nindex1 - 2).Trim();
                            // Items are not trimmed, so "a, b" yields "a" and " b".
                            List<String> fields = strArgs.Split(',').ToList();
                            if (CurrentPage is CDalvidexEditPage)
                                (CurrentPage as CDalvidexEditPage).RefreshControlsAsync(fields);
                        }
                    }
                }
            }
            // Every click that gets past the property-name check, except on message-box hosts, is
            // reported to the application as activity.
            if (Application.Current is CDalvidexXamlWinRtApplication)
            {
                (Application.Current as CDalvidexXamlWinRtApplication).ActivityDetected();
            }
        }
        /// <summary>
        /// Each action extracted from the message is handled in order. Known "##" macros act,
        /// unknown "##" tokens are ignored, and any other text is shown in a message box titled
        /// with the application name. The result is the exit flag from the last ##EXIT## action, or
        /// false when there is none.
        /// </summary>
        protected Boolean   ProcessMacros(String MessageText, Page SenderPage = null)
        {
            String[] actions = ExtractActions(MessageText);
            Boolean bExited = false;

            foreach (String act in actions)
            {
                switch (act)
                {
                    case "##LOGIN_START##":     // Custom login action in the login form, depends on the constants declared there "##LOGIN_USERCOLL##, ##LOGIN_NEWUSER##", etc.
                                                ProcessCustomLogon(SenderPage);
                                                continue;
                    case "##EXITAPP##":
                                                ExitApplication();
                                                continue;
                    case "##EXIT##":
                                                // Whether the page is the entry point must be read
                                                // before ExitCurrentEditWindow, because CurrentPage
                                                // changes once the window closes.
                                                Boolean bhome = false;
                                                if (CurrentPage is CDalvidexEditViewPageBase)
                                                {
                                                    if ((CurrentPage as CDalvidexEditViewPageBase).IsEntryPoint)
                                                        bhome = true;
                                                }
                                                // Each ##EXIT## overwrites bExited, so only the last
                                                // one decides the return value.
                                                bExited = ExitCurrentEditWindow();
                                                if (CurrentPage != null)
                                                {
                                                        // If closing the edit window uncovers the splash
                                                        // screen, there is nothing left to show, so the
                                                        // application exits.
                                                        if (CurrentPage is CDalvidexSplashScreen)
                                                            ExitApplication();
                                                }
                                                // Closing the entry-point page also exits the
                                                // application.
                                                if (bhome)
                                                    ExitApplication();
                        continue;
                }
                // Only actions not handled by the switch reach this point, because every handled
                // case ends with continue.
                if (!act.StartsWith("##", StringComparison.Ordinal))
                {
                    // Actions to the message box
                    LaunchMessageBox(act, m_app.ApplicationName);
                }
            }
            return bExited;
        }
        /// <summary>
        /// Refreshes the controls named in the changed property's onchange list. A non-zero error
        /// is handed to ProcessExecutionResults first, and when that returns true no refresh is
        /// done here.
        /// </summary>
        public void     OnValueChange(CDalvidexUiXamlControl Control, Int32 ErrorCode = 0, String ErrorDescription = null)
        {
            Boolean bRefreshDone = false;
            if (ErrorCode != 0)
            {
                bRefreshDone = ProcessExecutionResults(Control, ErrorCode, ErrorDescription);
            }

            Page currentPage = CurrentPage;
            if (currentPage is IDalvidexEditViewPage)
            {
                if (!bRefreshDone)
                {
                    CDalvidexEditPage page = currentPage as CDalvidexEditPage;
                    String strPropName = Control.PropName;
                    CDalvidexDataObject host = Control.Host;

                    String strOnChange = host.FieldPropertyValue(strPropName, Utils.PROP_ATTR_ONCHANGE);
                    List<String> fields = null;
                    Boolean bFound = false;
                    // Any non-empty onchange value requests a refresh. If it has no "(" the field
                    // list stays null.
                    if (!CStringUtils.IsEmptyString(strOnChange))
                    {
                        Int32 nindex1 = -1;
                        if (-1 != (nindex1 = strOnChange.IndexOf("(", StringComparison.Ordinal)))
                        {
                            // As in OnButtonClick, the last character is dropped as the closing
                            // parenthesis. The argument text is then parsed by the host's
                            // GetMethodParams rather than split on commas.
                            String strArgs = strOnChange.Substring(nindex1 + 1, strOnChange.Length - nindex1 - 2).Trim();
                            fields = host.GetMethodParams(strArgs);
                        }
                        bFound = true;
                    }

                    //------- For Link Resolver
                    if (Control.LinkResolver != null)
                    {
                        // A control linked through a resolver also triggers the onchange of the
                        // property it links to.
                        strPropName = Control.LinkResolver.LinkedTo;
                        if (!CStringUtils.IsEmptyString(strPropName))
                        {
                            strOnChange = host.FieldPropertyValue(strPropName, Utils.PROP_ATTR_ONCHANGE);
                            if (!CStringUtils.IsEmptyString(strOnChange))
                            {
                                Int32 nindex1 = -1;
                                if (-1 != (nindex1 = strOnChange.IndexOf("(", StringComparison.Ordinal)))
                                {
                                    String strArgs = strOnChange.Substring(nindex1 + 1, strOnChange.Length - nindex1 - 2).Trim();
                                    List<String> fds = host.GetMethodParams(strArgs);
                                    // The linked property's fields are merged into the list, and a
                                    // name that is already present is not added again.
                                    if (fields == null)
                                        fields = new List<String>();
                                    foreach (String temp in fds)
                                    {
                                        if (!fields.Contains(temp))
                                            fields.Add(temp);
                                    }
                                }
                                bFound = true;
                            }
                        }
                    }

                    // A single refresh covers both the control's own fields and the linked
                    // property's fields.
                    if (bFound)
                        page.RefreshControlsAsync(fields);
                }
            }
        }
        /// <summary>
        /// Reports the outcome of a method and decides whether to refresh. GetNodeRefreshProps
        /// returning null means a refresh with a null list. An empty list means no refresh. A
        /// non-empty list refreshes only when ProcessExecutionResults returned false.
        /// </summary>
        protected void  ProcessResults(Page CurPage, Int32 Depth, CDalvidexUiXamlControl Control, CDalvidexDataObject Host, String Method, Int32 FailCode, String FailCodes)
        {
            List<String> lstRefreshProps = null;
            Boolean bRefresh = false;
            Boolean bFailed = ProcessExecutionResults(Control, FailCode, FailCodes);
            // The error is cleared after it has been reported, so the next call does not read a
            // stale number.
            if (m_app != null)
                m_app.ClearError();

            if ((lstRefreshProps = GetNodeRefreshProps(Method, Host)) != null)
            {
                if (lstRefreshProps.Count == 0)
                    bRefresh = false;
                else
                    bRefresh = !bFailed;
            }
            else
                bRefresh = true;

            CDalvidexEditPage p = null;
            if (CurrentPage != null)
            {
                if (CurrentPage is CDalvidexEditPage)
                {
                    p = CurrentPage as CDalvidexEditPage;
                    HideWaitUi();
                    if (bRefresh)
                    {
                        // Suppose the method started at depth 2 and a page was pushed, making the
                        // depth 3. The new top page is then skipped. If the user went back
                        // instead, the depth is at most 2 and the page now showing is refreshed.
                        if (!CurPage.Equals(CurrentPage))
                        {
                            if (Depth < m_pages.Count) // was the method in a previous window, do not refresh on this current one....
                                bRefresh = false;
                        }
                        if (bRefresh)
                        {
                            // ProcessResults is usually reached from a task continuation, so the
                            // refresh is queued on the dispatcher unless this is already the UI
                            // thread.
                            if (m_dispatcher.HasThreadAccess)
                                p.RefreshControlsAsync(lstRefreshProps);
                            else
                            {
                                var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                {
                                    p.RefreshControlsAsync(lstRefreshProps);
                                });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows an edit page for NewObj within its owner collection.
        /// </summary>
        protected void  ShowPushObjectPage(CDalvidexUiXamlControl Control, CDalvidexDataObject NewObj)
        {
            ShowWaitUi();

            CDalvidexEditPage page = CreateEditPage(NewObj.OwnerCollection, NewObj, false);
            System.Diagnostics.Debug.Assert(page != null);
            if (page == null) return;

            // IsPushExit is used up here: the current edit window is closed before the new page is
            // pushed, so the new page replaces it. Otherwise any pending onchange of the
            // triggering control is posted first.
            if (m_app.IsPushExit)
            {
                m_app.IsPushExit = false;
                Boolean bok = ExitCurrentEditWindow();
            }
            else
            {
                if (Control != null)
                    CheckPostOnchanges(Control, true);
            }

            PushScreen(page);
            // CreateControls runs directly on the UI thread. From any other thread it is queued
            // on the dispatcher.
            if (m_dispatcher.HasThreadAccess)
                page.CreateControls();
            else
            {
                var ignored = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    page.CreateControls();
                });
            }
            HideWaitUi();
        }
        /// <summary>
        /// Logs on with the user and password held in the page object's "##LOGIN_...##" variables.
        /// SenderPage falls back to CurrentPage.
        /// </summary>
        protected void  ProcessCustomLogon(Page SenderPage = null)
        {
            Page page = SenderPage;
            if (page == null)
                page = CurrentPage;

            if (page is IDalvidexEditViewPage)
            {
                IDalvidexEditViewPage ieated = page as IDalvidexEditViewPage;
                CDalvidexDataObject data = ieated.EditObject;

                String login    = CStringUtils.SafeToString(data.Variables["##LOGIN_USERCOLL##"]);
                String userid   = CStringUtils.SafeToString(data.Variables["##LOGIN_NEWUSER##"]);
                String password = CStringUtils.SafeToString(data.Variables["##LOGIN_NEWPASS##"]);

                if (CStringUtils.IsEmptyString(login))
                    login = "Usuarios"; // Hardcoded

                // Each value is comma-separated, and the usable part is the second item. For
                // example, "id,u1" gives the user "u1". A user value with fewer than two items
                // stops the logon.
                String[] user = CStringUtils.SafeSplit(userid, ',');
                String[] pass = password.Split(',');

                if ((user == null) || (pass == null)) return;
                if (user.Length < 2) return;
                userid = user[1];

                // A password value with a single item, for example "x", logs on with a null
                // password.
                if (pass.Length == 1) password = null; else password = pass[1];
                Boolean bok = false;

                // An exception from LogonUser shows its message and returns without running the
                // "login-fail" node.
                try
                {
                    bok = m_app.LogonUser(userid, password);
                }
                catch (Exception ex)
                {
                    bok = false;
                    LaunchMessageBox(ex.Message, m_strName);
                    return;
                }

                if ( bok )
                {
                    // The last successful user is stored under the license name plus ".LastUser".
                    // GetLastUserForLicense and CreateLogonUi read it back from the same key.
                    ApplicationDataContainer m_appData = Windows.Storage.ApplicationData.Current.LocalSettings;
                    m_appData.Values[m_strLicense + ".LastUser"] = userid;
                    
                    // After a successful logon, the "login-ok" node runs, the logon page is popped
                    // and the entry point is shown.
                    ExecuteThreadedNode(data, "login-ok");
                    PopScreen();
                    ShowEntryPoint();
                }
                else
                {
                    // On failure, the "login-fail" node runs and the error is cleared, so the
                    // logon page stays and can be used again.
                    ExecuteThreadedNode(data, "login-fail");
                    m_app.ClearError();
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the page for a menu item. A collection whose view mode is "calendar" gets a
        /// calendar page with mask 0. A failed collection lookup shows its message and returns
        /// null. Everything else, including an unknown collection, gets a standard list page loaded
        /// from the menu item.
        /// </summary>
        protected CDalvidexEditPage CreateListViewPage(XmlNode Item)
        {
            XmlNode collnode = Item.SelectSingleNode(Utils.COLL_COLL);
            if (collnode != null)
            {
                string CollName = collnode.getAttrValue(Utils.PROP_ATTR_NAME);
                if (!CStringUtils.IsEmptyString(CollName))
                {
                    CDalvidexDataCollection TargetCollection = null;
                    try
                    {
                        TargetCollection = m_app.GetCollection(CollName);
                    }
                    catch (Exception exrpg)
                    {
                        LaunchMessageBox(exrpg.Message, m_app.Name);
                        return null;
                    }
                    if (TargetCollection != null)
                    {
                        String strMode = TargetCollection.CollPropertyValue(Utils.PROP_ATTR_VIEWMODE);
                        if (!CStringUtils.IsEmptyString(strMode))
                        {
                            switch (strMode)
                            {
                                case "calendar":
                                    return CreateCalendarViewPage(Item, TargetCollection, 0);
                                default:
                                    break;
                            }
                        }
                    }
                }
            }

            CDalvidexEditPage page = CreateListViewPage();

            page.LoadContents(Item);
            page.OnButtonPressed = OnEditPageAppBarButtonClick;
            return page;
        }
        /// <summary>
        /// The mode attribute chooses the page: "0", or no mode, opens a list view, and any other
        /// value opens an edit page built from the menu item.
        /// </summary>
        protected virtual void OnStandardMenuItemClick(XmlNode Item)
        {
            XmlNode collnode = Item.SelectSingleNode(Utils.COLL_COLL);
            if (collnode == null) return;

            String strMode = collnode.getAttrValue("mode");
            if (CStringUtils.IsEmptyString(strMode))
                strMode = "0";

            CDalvidexEditPage page;
            Dictionary<String, Object> Variables = new Dictionary<String, Object>();
            CDalvidexDataObject datapush = null;

            if (strMode.Equals("0", StringComparison.Ordinal))
            {
                if ((page = CreateListViewPage(Item)) == null)
                    return;
            }
            else
            {
                // The stack depth is compared before and after the edit page is created. A deeper
                // stack means creation pushed a value, and if that value is a data object it gets
                // its own edit page.
                Int32 nCount = m_app.StackDepth;
                if ((page = CreateEditPage(Item, null, null, true)) == null)
                    return;
                if (m_app.StackDepth > nCount)
                {
                    // something returned, may b an empty object from edit page for init variables
                    object objpush = m_app.PopValue();
                    if (objpush is CDalvidexDataObject)
                    {
                        datapush = objpush as CDalvidexDataObject;
                    }
                }
            }

            PushScreen(page);
            // The menu page is pushed and built before the pushed object's page, so the object
            // page ends up on top.
            page.CreateControls();
            if (datapush != null)
            {
                if ((page = CreateEditPage(datapush.OwnerCollection, datapush, false)) == null)
                    return;
                // IsPushExit removes the menu page, so the object's page replaces it instead of
                // stacking above it.
                if (m_app.IsPushExit)
                {
                    PopScreen();
                    m_app.IsPushExit = false;
                }
                PushScreen(page);
                page.CreateControls();
            }
        }
        /// <summary>
        /// messageBoxResult marks a dialog as open. A second call while it is set shows nothing,
        /// and it is reset to null after the dialog closes. The check, the dialog and the reset
        /// all run on the UI thread.
        /// </summary>
        public void ShowMessageBoxColl(CDalvidexDataObject objPush)
        {
            _ = m_dispatcher.RunOnMainUiThreadAsync(async () =>
            {
                if (messageBoxResult == null)
                {
                    var msgbox = CreateMessageBoxColl(objPush);
                    messageBoxResult = msgbox;

                    if (m_dispatcher.HasThreadAccess)
                    {
                        await msgbox.ShowAsync();
                    }
                    else
                    {
                        await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                        {
                            await msgbox.ShowAsync();
                        });
                    }

                    messageBoxResult = null;
                }
                return true;
            });
        }
        /// <summary>
        /// Returns the dialog that ShowMessageBoxColl currently has open, or null when none is
        /// showing.
        /// </summary>
        public ContentDialog GetShowMessageBoxColl()
        {
            return messageBoxResult;
        }

        public virtual async void OpenMenu(String CollName, Int32 Mask, Int32 Mode)
        {
            // The app wizard's entry for the collection opens as a tap on it in the standard menu
            // does. Mask and Mode are not used here.
            XmlDocument document = await m_app.LoadXmlFile("appwizard.xml", null);
            // A missing app wizard document or a collection with no menu entry leaves the screen
            // unchanged.
            XmlNode item = (document == null) ? null : FindMenuItem(document.getRootNode(), CollName);
            if (item == null) return;

            if (m_dispatcher.HasThreadAccess)
                OnStandardMenuItemClick(item);
            else
                await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => OnStandardMenuItemClick(item));
        }

        /// <summary>
        /// The first menu entry, at any depth, whose collection is named CollName.
        /// </summary>
        private XmlNode FindMenuItem(XmlNode Parent, String CollName)
        {
            if (Parent == null) return null;
            // The search is depth-first and checks each child before that child's descendants. An
            // earlier sibling's subtree is therefore searched before later siblings. Names are
            // compared case-insensitively.
            foreach (XmlNode child in Parent.ChildNodes)
            {
                XmlNode collnode = child.SelectSingleNode(Utils.COLL_COLL);
                if (collnode != null && String.Equals(collnode.getAttrValue(Utils.PROP_ATTR_NAME), CollName, StringComparison.OrdinalIgnoreCase))
                    return child;
                XmlNode found = FindMenuItem(child, CollName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// With a null Item the page loads straight from the collection and mask. Otherwise it
        /// loads from the menu item, and the mask is used only by the calendar page.
        /// </summary>
        protected virtual CDalvidexEditPage CreateListViewPage(XmlNode Item, CDalvidexDataCollection TargetCollection, Int32 Mask)
        {
            String strMode = TargetCollection.CollPropertyValue(Utils.PROP_ATTR_VIEWMODE);
            if (!CStringUtils.IsEmptyString(strMode))
            {
                switch (strMode)
                {
                    case "calendar":
                        return CreateCalendarViewPage(Item, TargetCollection, Mask);
                    default:
                        break;
                }
            }

            CDalvidexEditPage page = CreateListViewPage();

            if (Item != null)
            {
                page.LoadContents(Item);
            }
            else
                page.LoadContents(TargetCollection, Mask);
            page.OnButtonPressed = OnEditPageAppBarButtonClick;
            return page;
        }
        /// <summary>
        /// Opens the collection as a list with mask 1 and marks it as the entry point. ##HOME## and
        /// the ##EXIT## macro use this mark to exit the application instead of going back.
        /// </summary>
        public async void ShowCustomEntryPoint(CDalvidexDataCollection EntryPoint)
        {

            CDalvidexEditPage qpage = CreateListViewPage(null, EntryPoint, 1);

            if (qpage is IDalvidexEditViewPage evp)
                evp.IsEntryPoint = true;
            PushScreen(qpage);
            if (m_dispatcher.HasThreadAccess)
                qpage.CreateControls(null, null);
            else
            {
                await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    qpage.CreateControls(null, null);
                });
            }

            // The wait UI is hidden here after the entry page is built, which ends waits started
            // by the logon or selection flows.
            HideWaitUi();


        }
        /// <summary>
        /// This is the handler for the AppBar Buttons placed in an edit page. These buttons are defined in the actionbar-NODE of the APPWIZARD
        /// </summary>
        /// <param name="ActionName">The Action defined for the button</param>
        /// <param name="OwnerPage">The page that have the button on the lower Command bar</param>
        protected virtual void OnEditPageAppBarButtonClick(String ActionName, CDalvidexEditPage OwnerPage)
        {
            // Unknown action names do nothing.
            switch (ActionName)
            {
                case "##EXIT##":
                    ExitApplication();
                    break;
                case "##BACK##":
                    // After going back, the uncovered edit page is refreshed with a null field
                    // list, and the wait UI is hidden.
                    PopScreen();
                    if (CurrentPage is CDalvidexEditPage)
                    {
                        CDalvidexEditPage p = CurrentPage as CDalvidexEditPage;
                        p.RefreshControlsAsync(null);
                    }
                    HideWaitUi();
                    break;
                case "##HOME##":
                    if (CurrentPage is IDalvidexEditViewPage)
                    {
                        IDalvidexEditViewPage ep = CurrentPage as IDalvidexEditViewPage;
                        // Home on the entry page exits. Home on any other edit/view page puts
                        // m_root back into the root frame and restores the autorotation settings.
                        if (ep.IsEntryPoint)
                            ExitApplication();
                        else
                        {
                            Frame rootFrame = Window.Current.Content as Frame;
                            rootFrame.Content = m_root;
                            ResetAutorotationSettings();
                            Window.Current.Activate();
                        }
                    }
                    // In single-application mode, Home also stops the framework and exits,
                    // whatever page is showing.
                    if (m_framework.IsSingleApplication)
                    {
                        m_framework.Stop();
                        Application.Current.Exit();
                    }
                    break;
                case "##SAVE##":
                    IDalvidexEditViewPage saveIEep = OwnerPage as IDalvidexEditViewPage;
                    if (saveIEep != null)
                    {
                        if (saveIEep.EditObject != null)
                        {
                            // A save that throws is logged and treated as failed. A message box
                            // appears only if m_app.Error carries a number. The error is cleared
                            // in every case.
                            Boolean bSaved = true;
                            try
                            {
                                bSaved = saveIEep.EditObject.Save();
                            }
                            catch (Exception exset)
                            {
                                LoggerManager.DebugLog(GetType(), String.Format("DalvidexDataObject::Save() failed ({0})", exset.Message));
                                bSaved = false;
                            }
                            if (!bSaved)
                            {
                                if (m_app.Error.Number != 0)
                                {
                                    LaunchMessageBox(m_app.Error.Description, "ERROR");
                                }
                            }
                            m_app.ClearError();
                        }
                    }
                    break;
                case "##ADD##":
                    CDalvidexMultipleItemViewPage addpage = OwnerPage as CDalvidexMultipleItemViewPage;
                    if (addpage != null)
                    {
                        CDalvidexDataCollection pagecoll = addpage.Collection;
                        // A new object is edited in the page's collection. The collection's edit
                        // mask, when present, is converted with SafeToInt, so "3" gives 3.
                        CDalvidexEditPage newpage = CreateEditPage(pagecoll, null, true);
                        String strMask = pagecoll.CollPropertyValue(Utils.COLL_EDITMASK);
                        if (!CStringUtils.IsEmptyString(strMask))
                            newpage.EditMask = CNumberUtils.SafeToInt(strMask);
                        PushScreen(newpage);
                        newpage.CreateControls();
                    }
                    break;
                case "##EDIT##":
                    CDalvidexMultipleItemViewPage editpage = OwnerPage as CDalvidexMultipleItemViewPage;
                    if (editpage != null)
                    {
                        CDalvidexDataCollection editcoll = editpage.Collection;
                        CDalvidexDataObject pageedit = editpage.SelectedItem;
                        // Edit needs a selected item. With no selection the button does nothing.
                        if (pageedit != null)
                        {
                            CDalvidexEditPage editnewpage = CreateEditPage(editcoll, pageedit, false);
                            String strEditMask = editcoll.CollPropertyValue(Utils.COLL_EDITMASK);
                            if (!CStringUtils.IsEmptyString(strEditMask))
                                editnewpage.EditMask = CNumberUtils.SafeToInt(strEditMask);
                            PushScreen(editnewpage);
                            editnewpage.CreateControls();
                        }
                    }
                    break;
                case "##DELETE##":
                    CDalvidexMultipleItemViewPage delpage = OwnerPage as CDalvidexMultipleItemViewPage;
                    if (delpage != null)
                    {
                        // Removal runs on the dispatcher. The page's controls are rebuilt only
                        // when RemoveSelectedItems reports that something was removed.
                        var action = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                        {
                            if (delpage.RemoveSelectedItems())
                            {
                                //Refresh the screen to prevents elements within the set without clicking on "back.
                                delpage.CreateControls();
                            }
                        });


                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a SQL LIKE prefix filter on the linked field, or on the source field when there
        /// is no linked field. Quotes are doubled: the hint "O'B" on field Name gives "Name LIKE
        /// 'O''B%'". A null hint gives "Name LIKE '%'".
        /// </summary>
        private String BuildSearchHint(CDalvidexLinkResolverItem Item, String SearchHint)
        {
            StringBuilder sb = new StringBuilder();
            String strField = Item.LinkedField;
            if (CStringUtils.IsEmptyString(strField))
                strField = Item.SourceField;
            sb.Append(strField).Append(" LIKE '").Append(SearchHint?.Replace("'", "''")).Append("%'");
            return sb.ToString();
        }
        protected virtual String GetLastUserForLicense(String License)
        {
            ApplicationDataContainer m_appData = Windows.Storage.ApplicationData.Current.LocalSettings;
            // The key is built from m_strLicense. A missing value gives an empty string.
            object obj = m_appData.Values[m_strLicense + ".LastUser"];
            if (obj != null)
                return CStringUtils.SafeToString(obj);
            return String.Empty;
        }
        /// <summary>
        /// The class name comes from the collection's class attribute, with CDalvidexLogonPage as
        /// the default.
        /// </summary>
        protected async Task<Boolean> CreateLogonUi(CDalvidexDataCollection LogonColl)
        {
            String strClassName = LogonColl.CollPropertyValue(Utils.PROP_ATTR_CLASS);
            if (String.IsNullOrEmpty(strClassName))
                strClassName = "Dalvidex.Ui.Common.CDalvidexLogonPage";

            Page page = CreateUserPage(strClassName, LogonColl);
            // The page is pushed on the UI thread before the remembered user is placed into the
            // logon collection's variables, as LaunchLogon places it.
            await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                PushScreen(page);
            });

            ApplicationDataContainer m_appData = Windows.Storage.ApplicationData.Current.LocalSettings;
            object obj = m_appData.Values[m_strLicense + ".LastUser"];

            // A stored value that is not a string becomes null in the variable.
            LogonColl.Variables["##LOGIN_LASTUSER##"] = obj as String;


            if (page is CDalvidexEditViewPageBase)
            {
                CDalvidexEditViewPageBase edpage = page as CDalvidexEditViewPageBase;
                // Controls are built only for edit/view pages. Other user pages are pushed as they
                // are.
                if (m_dispatcher.HasThreadAccess)
                    edpage.CreateControls();
                else
                {
                    await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        edpage.CreateControls();
                    });
                }
            }
            // The logon page is showing.
            return true;
        }
        /// <summary>
        /// The entry point attribute on the app node is read first. Without it, a child element of
        /// the same name is used: its first child of type "Link" is picked, or else its first
        /// child. A missing name or unknown collection falls back to the app wizard.
        /// </summary>
        protected virtual void ShowEntryPoint()
        {
            String strEntryPoint = m_app.AppNode.getAttrValue(Utils.APPNODE_ATTR_ENTRY_POINT);
            if (CStringUtils.IsEmptyString(strEntryPoint))
            {
                XmlNode entryptNode = m_app.AppNode.SelectSingleNode(Utils.APPNODE_ATTR_ENTRY_POINT);
                if (entryptNode != null)
                {
                    XmlNode lkNode = entryptNode.ChildNodes.FirstOrDefault(n => n.getAttrValue("type").Equals("Link"));
                    if (lkNode == null)
                        lkNode = entryptNode.ChildNodes[0];
                    strEntryPoint = lkNode.getAttrValue(Utils.PROP_ATTR_NAME);
                }

                if (CStringUtils.IsEmptyString(strEntryPoint))
                    ShowAppwizard();
                else
                {
                    CDalvidexDataCollection EntryPoint = m_app.GetCollection(strEntryPoint);
                    if (EntryPoint == null)
                        ShowAppwizard();
                    else
                        ShowCustomEntryPoint(EntryPoint);
                }
            }
            else
            {
                CDalvidexDataCollection EntryPoint = m_app.GetCollection(strEntryPoint);
                if (EntryPoint == null)
                    ShowAppwizard();
                else
                    ShowCustomEntryPoint(EntryPoint);
            }
            // Maintenance nodes load after whichever entry screen was chosen.
            LoadMaintenanceNodes();
        }
        protected virtual void CheckDatabasePresent()
        {
            try
            {
                // With no configuration the flag keeps its previous value.
                if (m_config == null) return;

                String SqlConn = m_config.GetValue("ConnString");
                if (CStringUtils.IsEmptyString(SqlConn))
                {
                    m_bDatabasePresent = true;
                    return;
                }

                // A value containing ';' or ',' is treated as a server connection string and
                // counts as present without any check.
                if (SqlConn.Contains(";") || SqlConn.Contains(","))
                {
                    //Advanced connection string found for SQL
                    m_bDatabasePresent = true;
                    return;
                }

                // Otherwise the value is a file path. For example, "data/app.db" becomes
                // "data\app.db" and is combined with m_strAppPath, and the database is present
                // only if that file exists. Any exception marks it absent.
                SqlConn = SqlConn.Replace("/", "\\");
                if (!Path.IsPathRooted(SqlConn))
                    SqlConn = Path.Combine(m_strAppPath, SqlConn);
                m_bDatabasePresent = FileExists(SqlConn);
            }
            catch
            {
                m_bDatabasePresent = false;
            }
        }
        //-- Interfaces
        public virtual CDalvidexReplicationDatabase     GetReplicator()
        {
            CDalvidexReplicationDatabase replica = null;

            // The replicator is looked up by the app folder first, and by the license only when
            // that gives none.
            if (!CStringUtils.IsEmptyString(m_strAppFolder))
                replica = m_framework.GetReplicator(m_strAppFolder);

            if (replica == null)
            {
                if (!CStringUtils.IsEmptyString(m_strLicense))
                {
                    replica = m_framework.GetReplicator(m_strLicense);
                }
            }
            return replica;
        }
        public virtual String                       GetDeviceID()
        {
            return m_framework.GetDeviceID();
        }
        /// <summary>
        /// Both overloads forward to the current edit/view page and do nothing on other pages.
        /// </summary>
        public virtual void                         ShowGroup(String GroupId, Canvas m_canvas, Flyout m_flyout)
        {
            if (CurrentPage == null) return;
            if (!(CurrentPage is IDalvidexEditViewPage)) return;
            IDalvidexEditViewPage current = CurrentPage as IDalvidexEditViewPage;
            current.ShowGroup(GroupId, m_canvas, m_flyout);
        }
        public virtual void                         ShowGroup(String GroupId, String AnimationIn, Int32 TimeIn, String AnimationOut, Int32 TimeOut, Canvas m_canvas, Flyout m_flyout)
        {
            if (CurrentPage == null) return;
            if (!(CurrentPage is IDalvidexEditViewPage)) return;
            IDalvidexEditViewPage current = CurrentPage as IDalvidexEditViewPage;
            current.ShowGroup(GroupId, AnimationIn, TimeIn, AnimationOut, TimeOut, m_canvas, m_flyout);
        }

        /// <summary>
        /// Runs a collection's named node in the background, then reports errors or refreshes the
        /// current edit page. A name with no node returns at once. The wait UI is shown unless the
        /// node's show-wait attribute parses as false.
        /// </summary>
        public void ExecuteNodeForCollection(CDalvidexDataCollection Collection, String ActionName, Object[] Arguments)
        {
            Int32 nCode = 0;
            String strCodes = String.Empty;
            Boolean bRefresh = false;
            XmlNode ndaction = null;

            // The catch covers only the synchronous part, before the task starts. Failures inside
            // the task arrive through m_app.Error.
            try
            {
                if ((ndaction = Collection.GetNode(ActionName)) == null)
                    return;

                if (CStringUtils.ParseBoolValue(ndaction.getAttrValue(Utils.NODE_ATTR_SHOW_WAIT_DIALOG), true))
                    ShowWaitUi();

                Task.Run(() =>
                {
                    // The node's first action runs with the arguments.
                    Collection.ExecuteCollAction(ActionName, Arguments);
                }).ContinueWith(async (t) =>
                {
                    if (m_app != null)
                    {
                        if (m_app.Error.Number != 0)
                        {
                            strCodes = m_app.Error.Description;
                            nCode = m_app.Error.Number;
                        }
                        else
                            nCode = 0;
                    }
                    else
                        nCode = 0;
                    m_app.ClearError();

                    String strRefreshProps = null;
                    // The refresh attribute is present: an empty value turns refresh off, a value
                    // such as "a,b" turns it on.
                    if ((strRefreshProps = ndaction.getAttrValue(Utils.NODE_ATTR_REFRESH_PROPS)) != null)
                    {
                        if (String.IsNullOrEmpty(strRefreshProps))
                            bRefresh = false;
                        else
                            bRefresh = true;
                    }
                    else // Backwards compatibility
                    {
                        // Without the refresh-props attribute, the node's refresh flag decides,
                        // and then a "failcodes" child's refresh attribute. Both default to false.
                        bRefresh = CStringUtils.ParseBoolValue(ndaction.getAttrValue(Utils.NODE_ATTR_REFRESH), false);
                        if (!bRefresh)
                        {
                            XmlNode codesnd = ndaction.SelectSingleNode("failcodes");
                            if (codesnd != null)
                            {
                                bRefresh = CStringUtils.ParseBoolValue(codesnd.getAttrValue(Utils.PROP_ATTR_REFRESH), false);
                            }
                        }
                    }

                    if (CurrentPage is CDalvidexEditPage)
                    {
                        CDalvidexEditPage page = CurrentPage as CDalvidexEditPage;
                        HideWaitUi();
                        // An error is reported on the UI thread and suppresses the refresh.
                        // Without an error, the whole page is refreshed only when the node asks
                        // for it.
                        if (nCode != 0)
                        {
                            if (m_dispatcher.HasThreadAccess)
                                ProcessExecutionResults(null, nCode, strCodes);
                            else
                            {
                                await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                {
                                    ProcessExecutionResults(null, nCode, strCodes);
                                });
                            }
                        }
                        else
                        {
                            if (bRefresh)
                            {
                                if (m_dispatcher.HasThreadAccess)
                                    page.RefreshControlsAsync(null);
                                else
                                {
                                    await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                    {
                                        page.RefreshControlsAsync(null);
                                    });
                                }
                            }
                        }
                    }
                    else
                        HideWaitUi();
                });
            }
            catch (CDalvidexFailException fexc)
            {
                nCode = fexc.Code;
                strCodes = fexc.Message;
                HideWaitUi();
            }
        }
    }
}
