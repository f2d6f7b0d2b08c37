/*
 * Binds a button inside a list view row, answering XAML attribute names from a button CSS object
 * built in the constructor and from field properties of the owning data holder. The size getters
 * turn property strings into pixel values. The color getters parse CSS colors, falling back to
 * black or to the label color. The background getter resolves an icon image, choosing the disabled
 * icon when a lazily evaluated disable expression is true. A click travels through DalvidexCommand
 * into DoClick, which plays a sound, forwards onclick to an edit page, then either runs a bound
 * method on a worker thread or refreshes named fields; Refresh re-reads dynamic CSS properties so
 * later bindings see current values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;
using Windows.UI.Xaml.Input;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq;
using ParserLib.Interfaces;
using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Ui.Common
{
    public class CListViewButtonBinder : CListViewEditControlBinder
    {
        /// <summary>
        /// Button-specific CSS state; the border, color, icon and sound code reads it, and Refresh
        /// updates its dynamic properties.
        /// </summary>
        private CDalvidexCssButton m_cssObjButton = null;
        /// <summary>
        /// Set by Refresh to the owner's height or width when positive, otherwise NaN.
        /// </summary>
        private double m_dMaxHeight = Double.NaN;
        private double m_dMaxWidth = Double.NaN;

        public CListViewButtonBinder(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData, CDalvidexUiAttrBinder Owner) : base(UiApp, PropData, Owner)
        {
            // The as cast leaves this null if the builder returns another type; Refresh checks for
            // that before updating it.
            m_cssObjButton = m_uiapp.BuildCssObj(m_owner.Owner, PropData, PropData.PropName, Utils.MASK_LIST_VISIBLE, typeof(CDalvidexCssButton)) as CDalvidexCssButton;
        }

        /// <summary>
        /// Maps a bound attribute name to a value computed afresh on each call; names not listed
        /// fall through to the edit control base.
        /// </summary>
        public override object BindAttribute(string AttrName)
        {
            switch (AttrName)
            {
                case "Background":
                    return GetBackground();
                case "BorderBrush":
                    return GetBorderBrush();
                case "BorderThickness":
                    return GetBorderThickness();
                case "Width":
                    return GetWidth();
                case "Height":
                    return GetHeight();
                case "Foreground":
                    return GetForeground();
                case "ClickCommand":
                    return GetClick();
                default:
                    return base.BindAttribute(AttrName);
            }
        }

        /// <summary>
        /// Returns NaN, which XAML treats as automatic size, when the field has no height property
        /// or the parsed value is negative. The available height comes from the enclosing frame
        /// binder when there is one, else from the owner.
        /// </summary>
        private double GetHeight()
        {
            String heightStr = m_owner.Owner.FieldPropertyValue(m_strFieldName, Utils.PROP_ATTR_HEIGHT);
            if (CStringUtils.IsEmptyString(heightStr))
                return Double.NaN;

            double availableHeight = double.NaN;
            double availableScreenHeight = m_uiapp.ScreenHeight;
            if (Container != null)
                availableHeight = (Container as CDalvidexFrameControlBinder).Height;
            else
                availableHeight = m_owner.Height;

            // Parsed against the app's resolution height, the available height and the screen
            // height, with NaN as the default result.
            double value = CStringUtils.GetDimesionFromString(heightStr, m_uiapp.ResolutionHeight, availableHeight, availableScreenHeight, Double.NaN);
            if (Double.IsNaN(value))
                return value;
            else if (value < 0)
                return Double.NaN;
            else
                return value;
        }

        /// <summary>
        /// Same steps as GetHeight along the horizontal axis, except that the frame binder's width
        /// is read through its GetWidth method.
        /// </summary>
        private object GetWidth()
        {
            String widthStr = m_owner.Owner.FieldPropertyValue(m_strFieldName, Utils.PROP_ATTR_WIDTH);
            if (CStringUtils.IsEmptyString(widthStr))
                return Double.NaN;

            double availableWidth = double.NaN;
            double availableScreenWidth = m_uiapp.ScreenWidth;
            if (Container != null)
                availableWidth = (Container as CDalvidexFrameControlBinder).GetWidth();
            else
                availableWidth = m_owner.Width;

            double value = CStringUtils.GetDimesionFromString(widthStr, m_uiapp.ResolutionWidth, availableWidth, availableScreenWidth, Double.NaN);
            if (Double.IsNaN(value))
                return value;
            else if (value < 0)
                return Double.NaN;
            else
                return value;
        }

        private Brush GetBorderBrush()
        {
            // Both colors come from the button CSS object; an empty or unparseable label color
            // gives black.
            String labelForecolor = m_cssObjButton.sLabelForecolor;
            String borderColor = m_cssObjButton.sBorderColor;

            Color forecolor = Colors.Black;
            if (!CStringUtils.IsEmptyString(labelForecolor))
            {
                try
                {
                    forecolor = ColorFromString.parseColor(labelForecolor);
                }
                catch
                {
                    forecolor = Colors.Black;
                }
            }

            // The border color defaults to the label color, so a button that sets only a label
            // color gets a matching border.
            Color bordercolor = forecolor;
            if (!CStringUtils.IsEmptyString(borderColor))
            {
                try
                {
                    bordercolor = ColorFromString.parseColor(borderColor);
                }
                catch
                {
                    bordercolor = forecolor;
                }
            }

            // With text borders turned off no brush is returned, matching the zero thickness from
            // GetBorderThickness.
            if (!m_cssObjButton.bTextBorder)
                return null;

            return CDalvidexColorUtils.GetSolidColorBrush(bordercolor);
        }

        private Brush GetForeground()
        {
            // Same label color rule as GetBorderBrush: empty or unparseable text gives black.
            String labelForecolor = m_cssObjButton.sLabelForecolor;

            Color forecolor = Colors.Black;
            if (!CStringUtils.IsEmptyString(labelForecolor))
            {
                try
                {
                    forecolor = ColorFromString.parseColor(labelForecolor);
                }
                catch
                {
                    forecolor = Colors.Black;
                }
            }

            return CDalvidexColorUtils.GetSolidColorBrush(forecolor);
        }

        /// <summary>
        /// Each call wraps DoClick in a new command whose CanExecute is always true.
        /// </summary>
        public ICommand GetClick()
        {
            return new DalvidexCommand((param) => DoClick(param));
        }

        private Thickness GetBorderThickness()
        {
            // The clamp is written back to the shared CSS object, so a size of 0 becomes 1 for
            // later callers too; with all four side flags set, a size of 0 yields
            // Thickness(1,1,1,1).
            m_cssObjButton.nBorderSize = Math.Max(1, m_cssObjButton.nBorderSize);
            if (!m_cssObjButton.bTextBorder)
            {
                return new Thickness(0);
            }
            else if (m_cssObjButton.bTextBorderLeft && m_cssObjButton.bTextBorderTop && m_cssObjButton.bTextBorderRight && m_cssObjButton.bTextBorderBottom)
            {
                return new Thickness(m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize);
            }
            else if (!m_cssObjButton.bTextBorderLeft && !m_cssObjButton.bTextBorderTop && !m_cssObjButton.bTextBorderRight && !m_cssObjButton.bTextBorderBottom)
            {
                return new Thickness(m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize, m_cssObjButton.nBorderSize);
            }
            else
                return new Thickness(Css.CDalvidexCss.getIntegerFromBool(m_cssObjButton.bTextBorderLeft) * m_cssObjButton.nBorderSize, Css.CDalvidexCss.getIntegerFromBool(m_cssObjButton.bTextBorderTop) * m_cssObjButton.nBorderSize, Css.CDalvidexCss.getIntegerFromBool(m_cssObjButton.bTextBorderRight) * m_cssObjButton.nBorderSize, Css.CDalvidexCss.getIntegerFromBool(m_cssObjButton.bTextBorderBottom) * m_cssObjButton.nBorderSize);
        }

        /// <summary>
        /// Builds and evaluates the disable-edit expression on the first call and caches it in
        /// DisableEdit; later calls reuse it. Either way the caller blocks in 100 ms steps until
        /// the value is no longer dirty. Without an expression the button counts as enabled.
        /// </summary>
        private bool GetDisabled()
        {
            if (DisableEdit != null)
            {
                while (DisableEdit.Dirty)
                    DisableEdit.Wait(100);
                return DisableEdit.BoolValue;
            }
            else if (m_propdata.DisableEdit != null)
            {
                DisableEdit = new CDalvidexEvalData(m_propdata.DisableEdit, Owner.Owner);
                DisableEdit.Evaluate();
                while (DisableEdit.Dirty)
                    DisableEdit.Wait(100);
                return DisableEdit.BoolValue;
            }
            return false;
        }

        private ImageBrush GetBackground()
        {
            // The disabled icon replaces the normal one while the disable expression is true.
            String icon = GetDisabled() ? m_cssObjButton.IconDisabled : m_cssObjButton.Icon;

            if (!CStringUtils.IsEmptyString(icon))
            {
                // ##FLD_ macros are replaced with field values from the owner before the icon is
                // resolved.
                if (icon.Contains("##FLD_"))
                    icon = m_owner.Owner.ReplaceFieldValueMacros(icon, "##FLD_", false);

                Uri imgUri = null;
                try
                {
                    String timeoutStr = m_owner.Owner.FieldPropertyValue(m_strFieldName, "cache-timeout");
                    // Optional image timeout
                    Int32 timeout = -1;
                    // A cache-timeout property overrides the -1 default passed to the image
                    // lookup.
                    if (!CStringUtils.IsEmptyString(timeoutStr))
                        timeout = CNumberUtils.SafeToInt(timeoutStr);

                    Task<Uri> task = m_uiapp.GetImageUriAsync(icon, timeout);
                    // Blocks until the async image lookup finishes; any exception leaves imgUri
                    // null so the fallback below runs.
                    CDalvidexThreadingUtils.WaitForTask(task);
                    imgUri = task.Result;
                }
                catch
                {
                    imgUri = null;
                }

                BitmapImage bitmap;
                if (imgUri == null)
                {
                    // Fallback: a relative icon path is turned into an absolute file path before
                    // the Uri is built.
                    if (!Uri.IsWellFormedUriString(icon, UriKind.Absolute))
                        icon = m_owner.Owner.FileUtils.GetAbsoluteFilesPath(icon);
                    bitmap = new BitmapImage(new Uri(icon, UriKind.Absolute));
                }
                else
                    bitmap = new BitmapImage(imgUri);
                ImageBrush imageBrush = new ImageBrush();
                imageBrush.ImageSource = bitmap;
                return imageBrush;
            }
            else
                return new ImageBrush();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void LoadLayoutProperties()
        {
            // Not used with button controls
        }

        /// <summary>
        /// Runs on each click through DalvidexCommand. Being async void, it returns to the invoker
        /// at the first await while the sound plays on the UI dispatcher. Exceptions are caught
        /// here, so none reach the command invoker.
        /// </summary>
        private async void DoClick(object sender)
        {
            try
            {
                String propName = m_propdata.PropName;
                if (!CStringUtils.IsEmptyString(m_cssObjButton.Sound))
                {
                    await m_uiapp.AppDispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        m_uiapp.PlaySound(m_cssObjButton.Sound, false, 1, false);
                    });
                }

                // All property handling depends on the property name; without one, only user
                // activity is reported.
                if (!CStringUtils.IsEmptyString(propName))
                {
                    // Pass event to derived page, in case its handling of onclick events
                    // and Method stubs is overridden.
                    if ((m_uiapp.CurrentPage) is CDalvidexEditViewPageBase)
                    {
                        CDalvidexEditViewPageBase editpage = (m_uiapp.CurrentPage) as CDalvidexEditViewPageBase;
                        editpage.HandleEvent(propName, "onclick", new CDalvidexEventArgsBase(m_uiapp.DalvidexApp, m_uiapp.AppDispatcher, "e")
                        {
                            ObjItem = m_owner.Owner as CDalvidexDataObject,
                            Target = propName,
                        });
                    }

                    // Now check if method has been overridden
                    String methodProp = m_owner.Owner.FieldPropertyValue(propName, Utils.PROP_ATTR_METHOD);
                    // A method property takes priority; the onchange refresh is only checked when
                    // it is empty.
                    if (!CStringUtils.IsEmptyString(methodProp))
                    {
                        // Casts the owner directly, so here the owner must be a
                        // CDalvidexDataObject.
                        CDalvidexDataObject host = (CDalvidexDataObject)(m_owner.Owner);
                        ExecuteMethodForObject(propName, host, methodProp, false);
                    }
                    else
                    {
                        // Check if button has been bound to a method by onchange property.
                        // Run method if onchange has been set and its a refresh.
                        String valprop = m_owner.Owner.FieldPropertyValue(propName, Utils.PROP_ATTR_ONCHANGE);
                        if (!CStringUtils.IsEmptyString(valprop))
                        {
                            int nRefreshPos = valprop.IndexOf("refresh", StringComparison.OrdinalIgnoreCase);
                            if (nRefreshPos >= 0)
                            {
                                int nArgPos = -1;
                                if (-1 != (nArgPos = valprop.IndexOf("(", nRefreshPos, StringComparison.OrdinalIgnoreCase)))
                                {
                                    // Takes the text after the opening parenthesis up to the last
                                    // character, which is taken as the closing one. For
                                    // refresh(a,b), nArgPos is 7 and the length 12, so
                                    // Substring(8, 3) gives a,b. The split does not trim each
                                    // name, so "a, b" yields a and " b".
                                    String theArgs = valprop.Substring(nArgPos + 1, valprop.Length - nArgPos - 2).Trim();
                                    List<String> fieldNameList = theArgs.Split(',').ToList<String>();
                                    // Only a CDalvidexEditPage refreshes, and the refresh is
                                    // started without being awaited.
                                    if (m_uiapp.CurrentPage is CDalvidexEditPage)
                                        (m_uiapp.CurrentPage as CDalvidexEditPage).RefreshControlsAsync(fieldNameList);
                                }
                            }
                        }
                    }
                }

                // Reports user activity to the app after every click, whichever branch ran.
                if (Windows.UI.Xaml.Application.Current is CDalvidexXamlWinRtApplication)
                {
                    (Windows.UI.Xaml.Application.Current as CDalvidexXamlWinRtApplication).ActivityDetected();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses the action by the prefix of the trimmed method string. The execute-node and
        /// script branches start thread-pool tasks and return before those tasks finish.
        /// </summary>
        public void ExecuteMethodForObject(String PropName, CDalvidexDataObject Host, String Method, Boolean IsGroup = false)
        {
            Windows.UI.Xaml.Controls.Page page = m_uiapp.CurrentPage;
            if (!CStringUtils.IsEmptyString(Method))
            {
                Method = Method.Trim();
                String strFailCodes = String.Empty;
                Int32 nFailCode = 0;

                if (Method.StartsWith(Utils.METHOD_START_NAVIGATOR, StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (Method.StartsWith(Utils.METHOD_EXECUTENODE, StringComparison.OrdinalIgnoreCase))
                {
                    // WARNING: Method must execute from a separate thread.  Otherwise any EXEC with waitsuccess 
                    // will freeze the UI and any EXEC which uses TriggerDesktopIO (or any other execnodes used to
                    // communicate with the desktop) will get a response saying so.
                    Task.Run(() =>
                    {
                        try
                        {
                            // Each task shows the wait UI first and hides it in finally, so it is
                            // removed even when the call throws.
                            m_uiapp.ShowWaitUi();

                            // Event and script processing occur in different threads.  To coordinate, wait
                            // for any scripts that may be running in response to event handlers.
                            while (m_uiapp.DalvidexApp.ScriptsRunning > 0)
                            {
                                CDalvidexThreadingUtils.Wait(1);
                            }

                            // The host runs the method, with PropName passed as its second
                            // argument.
                            Host.ExecuteMethod(Method, PropName);
                        }
                        catch (CDalvidexFailException ex)
                        {
                            nFailCode = ex.Code;
                            strFailCodes = ex.Message;
                        }
                        catch (CDalvidexScriptException ex)
                        {
                            nFailCode = ex.Code;
                            strFailCodes = ex.Message;
                        }
                        catch (CDalvidexGenericException ex)
                        {
                            nFailCode = ex.Code;
                            strFailCodes = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            LoggerManager.DebugLog(GetType(), "DalvidexWrtApplication::ExecuteMethodForObject failed: {0}", ex.Message);
                        }
                        finally
                        {
                            m_uiapp.HideWaitUi();
                            // Thread-local state is cleared on this pool thread after every
                            // execute-node run.
                            m_uiapp.DalvidexApp.ClearThreadLocals();
                        }
                    });
                }
                else if (Method.StartsWith(Utils.METHOD_FIREEVENT, StringComparison.OrdinalIgnoreCase))
                {
                    // The event name is the text between the first ( and the first ); the ( must
                    // come after the prefix.
                    Int32 nPos = Method.IndexOf("(", StringComparison.OrdinalIgnoreCase);
                    Int32 nPosClose = Method.IndexOf(")", StringComparison.OrdinalIgnoreCase);
                    if (nPos > Utils.METHOD_FIREEVENT.Length && nPos < nPosClose)
                    {
                        String EventName = Method.Substring(nPos + 1, nPosClose - nPos - 1);
                        if (!CStringUtils.IsEmptyString(EventName))
                        {
                        }
                    }
                }
                else
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            m_uiapp.ShowWaitUi();

                            // Build the script/procedure name from the object and the method
                            String ScriptName = "@" + Host.OwnerCollection.Name + "_prop_";
                            if (CStringUtils.IsEmptyString(PropName))
                                ScriptName += "none";
                            else
                                ScriptName += PropName;

                            while (m_uiapp.DalvidexApp.ScriptsRunning > 0)
                            {
                                CDalvidexThreadingUtils.Wait(1);
                            }
                            CScriptContext UiContext = new CScriptContext(Host);

                            // The method string itself is run as VBScript, in a context built on
                            // the host.
                            m_uiapp.DalvidexApp.RunScript(ScriptName, "VBScript", Method, UiContext);
                        }
                        catch (CDalvidexFailException ex)
                        {
                            nFailCode = ex.Code;
                            strFailCodes = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            LoggerManager.DebugLog(GetType(), "DalvidexWrtApplication::ExecuteMethodForObject failed: {0}", ex.Message);
                        }
                        finally
                        {
                            m_uiapp.HideWaitUi();
                        }
                    });
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Refresh()
        {
            // Positive owner sizes become the maximums; zero or negative sizes leave them NaN.
            m_dMaxHeight = (0 < m_owner.Height) ? m_owner.Height : double.NaN;
            m_dMaxWidth = (0 < m_owner.Width) ? m_owner.Width : double.NaN;
            // Both CSS objects re-read dynamic values from the owner, so later binding calls see
            // current state.
            if (m_cssObj != null)
                m_cssObj.UpdateDynamicProperties(m_owner.Owner, m_propdata);
            if (m_cssObjButton != null)
                m_cssObjButton.UpdateDynamicProperties(m_owner.Owner, m_propdata);
        }
    }

    /// <summary>
    /// Minimal ICommand wrapping a delegate. It is always executable, so CanExecuteChanged never
    /// needs to fire and its accessors ignore handlers.
    /// </summary>
    public class DalvidexCommand : ICommand
    {
        private readonly Action<object> _execute;
        public DalvidexCommand(Action<object> execute)
        {
            // A null delegate is rejected here so that Execute can invoke it without a check.
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
        }
        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameters)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
        public void Execute(object parameters)
        {
            _execute.Invoke(parameters);
        }
    }
}
