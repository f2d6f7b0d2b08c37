/*
 * Base for the user-interface object that a script runtime calls into. It implements
 * IRuntimeObject with a fixed name, no default method and the runtime's current scope, and it
 * publishes a table of callable functions with their parameter signatures. The constructor
 * validates the runtime, builds a full-window transparent Flyout that holds a Canvas, and creates
 * a full-size content dialog. It then starts a background task that builds the method delegates
 * first and the type table second, raising a ready flag after each. That task is not awaited, so
 * the constructor returns before either table exists. Platform-specific camera and drawing work is
 * left to subclasses through three abstract methods.
 */
using System;
using System.Collections.Generic;
using ParserLib;
using System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Core;
using System.Threading.Tasks;
using System.Diagnostics;
using Dalvidex.Runtime.Scripting;
using Windows.ApplicationModel.DataTransfer;

namespace Dalvidex.Ui.Common
{
    public abstract partial class CDalvidexUiBase : IRuntimeObject, IDisposable
    {
        /// <summary>
        /// Button-set codes. MB_OK, MB_OKCANCEL, MB_YESNOCANCEL and MB_YESNO use the same numbers
        /// as the Win32 MessageBox flags.
        /// </summary>
        protected const int MB_OK = 0;
        protected const int MB_OKCANCEL = 1;
        protected const int MB_YESNOCANCEL = 3;
        protected const int MB_YESNO = 4;
        protected const int MB_CANCEL = 5;
        /// <summary>
        /// Result codes that identify which button closed a message box. They use the Win32
        /// MessageBox result numbers.
        /// </summary>
        protected const int IDOK = 1;
        protected const int IDCANCEL = 2;
        protected const int IDYES = 6;
        protected const int IDNO = 7;

        /// <summary>
        /// Set once in the constructor and never null afterwards, because a null runtime throws
        /// before any other member is assigned. Scope reads through it on every access.
        /// </summary>
        protected IScriptRuntime m_runtime;
        /// <summary>
        /// Stays null until the background task in the constructor reaches CreateTypeInfoData. Read
        /// it only after m_bTypeInfoReady is true.
        /// </summary>
        protected Dictionary<string, IRuntimeTypeInfo> m_lstTypeInfoList;
        /// <summary>
        /// Created empty in the constructor. Nothing in this class adds entries to it.
        /// </summary>
        protected Dictionary<string, IRuntimePropertyManager> m_propManagers;
        /// <summary>
        /// Set on the background task once the type table is fully built. If CreateTypeInfoData
        /// throws, the flag stays false.
        /// </summary>
        protected bool m_bTypeInfoReady;
        /// <summary>
        /// Set on the background task right after CreateMethodDelegates returns, and before
        /// type-info building starts.
        /// </summary>
        protected bool m_bMethodDelegatesReady;
        /// <summary>
        /// Created unsignaled, so the first WaitOne blocks until a Set. Each Set releases exactly
        /// one waiter and then the event resets.
        /// </summary>
        protected AutoResetEvent m_evt;
        protected Dictionary<string, LocalFunctionWrapper> m_delegates;
        protected Flyout m_flyout;
        protected Canvas m_canvas;
        protected CDalvidexWrtAppBase m_uiapp;
        protected CoreDispatcher m_dispatcher;
        /// <summary>
        /// Share payloads keyed by the DataTransferManager they belong to. Created before the
        /// runtime check, so it exists even if construction fails afterwards.
        /// </summary>
        protected Dictionary<DataTransferManager, CDalvidexShareData> m_lstShareData;
        /// <summary>
        /// Full-size dialog whose content is stretched in both directions. Like m_lstShareData, it
        /// is built before the runtime null check.
        /// </summary>
        private PriraDex.Dalvidex.Ui.Common.CDalvidexContentDialog cd;

        /// <summary>
        /// Win32 MessageBeep from User32. It plays the system sound selected by beepType and
        /// returns false if the call fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private extern static bool MessageBeep(UInt32 beepType);

        /// <summary>
        /// Subclasses implement these per platform. PropName names the script property the capture
        /// or drawing is tied to.
        /// </summary>
        protected abstract void StartCamera(string PropName, string Type);
        protected abstract Boolean SaveDrawing(string PropName, string FileName);
        protected abstract Boolean ClearDrawing(string PropName);

        public Flyout Flyout
        {
            get
            {
                return m_flyout;
            }
        }

        /// <summary>
        /// Runtime must be non-null or InvalidOperationException is thrown. UiApp must also be
        /// non-null, because its AppDispatcher is read near the end of the constructor. By that
        /// point the background task has already started.
        /// </summary>
        public CDalvidexUiBase(IScriptRuntime Runtime, CDalvidexWrtAppBase UiApp)
        {
            m_lstShareData = new Dictionary<DataTransferManager, CDalvidexShareData>();
            cd = new PriraDex.Dalvidex.Ui.Common.CDalvidexContentDialog { FullSizeDesired = true, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, };
            if ((m_runtime = Runtime) == null)
                throw new InvalidOperationException("Cannot initialize object without a valid runtime");
            m_uiapp = UiApp;
            m_propManagers = new Dictionary<string, IRuntimePropertyManager>();
            m_evt = new AutoResetEvent(false);
            m_flyout = new Flyout();
            Style s;
            // The style strips the FlyoutPresenter chrome: transparent border and background, zero
            // padding, stretch alignment and no scroll bars. This lets the Canvas fill the window
            // edge to edge.
            s = new Style() { TargetType = typeof(FlyoutPresenter) };
            s.Setters.Add(new Setter(FlyoutPresenter.BorderBrushProperty, new SolidColorBrush(Windows.UI.Colors.Transparent)));
            s.Setters.Add(new Setter(FlyoutPresenter.PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(FlyoutPresenter.BackgroundProperty, new SolidColorBrush(Windows.UI.Colors.Transparent)));
            s.Setters.Add(new Setter(FlyoutPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            s.Setters.Add(new Setter(FlyoutPresenter.VerticalAlignmentProperty, VerticalAlignment.Stretch));
            s.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
            s.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
            // Minimum size is the window size when this object is built, for example 1280×720.
            // Later window resizes do not update these setters. Window.Current is read here, so
            // the constructor expects to run on a thread that has a current window.
            s.Setters.Add(new Setter(FlyoutPresenter.MinWidthProperty, Window.Current.CoreWindow.Bounds.Width));
            s.Setters.Add(new Setter(FlyoutPresenter.MinHeightProperty, Window.Current.CoreWindow.Bounds.Height));
            m_canvas = new Canvas();
            // Hit testing stays on so that elements placed on the Canvas can receive pointer
            // input.
            m_canvas.IsHitTestVisible = true;
            m_flyout.Content = m_canvas;
            m_flyout.FlyoutPresenterStyle = s;
            // Runs off the calling thread. The order matters: delegates are built and flagged
            // before type info, so m_bMethodDelegatesReady can be true while m_bTypeInfoReady is
            // still false. Any exception stays inside the unobserved Task, and the flag it would
            // have set stays false.
            Task.Run(() =>
            {
                CreateMethodDelegates();
                m_bMethodDelegatesReady = true;
                CreateTypeInfoData();
                m_bTypeInfoReady = true;

            }
            );
            // Kept for posting UI work back from non-UI threads such as the task above. The
            // Debug.Assert only checks this in debug builds.
            m_dispatcher = UiApp.AppDispatcher;
            Debug.Assert(m_dispatcher != null);
            
        }

        public CDalvidexWrtAppBase UiApp
        {
            get
            {
                return m_uiapp;
            }
        }
        /// <summary>
        /// Constant identifier that the runtime sees for this object, whatever the subclass.
        /// </summary>
        public String Name
        {
            get
            {
                return "DalvidexUserInterface";
            }
        }

        /// <summary>
        /// Null means the object has no method to call when a script uses it without naming a
        /// member.
        /// </summary>
        public String DefaultMethod
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Not cached. Each read returns whatever scope the runtime is in at that moment.
        /// </summary>
        public IRuntimeScope Scope
        {
            get
            {
                return m_runtime.CurrentScope;
            }
        }
        /// <summary>
        /// Runs on the background task started by the constructor. It assigns a new dictionary
        /// instead of adding to the old one. An override that adds entries must therefore call this
        /// base method first, or its entries are thrown away.
        /// </summary>
        protected virtual void CreateTypeInfoData()
        {
            CDalvidexVBSTypeInfoHolder type;

            // The comparer is OrdinalIgnoreCase, so a lookup for "MSGBOX" finds the "msgbox" key.
            // The ToLower on each key only keeps the stored keys uniform.
            m_lstTypeInfoList = new Dictionary<String, IRuntimeTypeInfo>(System.StringComparer.OrdinalIgnoreCase)
          {
              { "ensurevisible", new CDalvidexVBSTypeInfoHolder("EnsureVisible",RuntimeTypeInfoType.RTTI_FUNCTION,new CDalvidexVBSParamInfoHolder[]{new CDalvidexVBSParamInfoHolder("Element",RuntimeParameterType.RTTI_PARAM_STRING,false),new CDalvidexVBSParamInfoHolder("Type",RuntimeParameterType.RTTI_PARAM_STRING,false)}) },
          };
            // The MsgBox-style entries take text, a caption and a long Options value. The option
            // codes are presumably those defined at the top of the class.
            type = new CDalvidexVBSTypeInfoHolder("MsgBox", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("MessageText", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Caption", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Options", RuntimeParameterType.RTTI_PARAM_LONG);
            // Add throws ArgumentException if the key already exists. The dictionary is new and
            // these names are distinct, so this cannot happen here. Adding a second "MsgBox" this
            // way would stop the method, leaving m_bTypeInfoReady false.
            m_lstTypeInfoList.Add(type.Name.ToLower(), type);

            type = new CDalvidexVBSTypeInfoHolder("MsgBoxEx", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("MessageText", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Caption", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Options", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList.Add(type.Name.ToLower(), type);

            type = new CDalvidexVBSTypeInfoHolder("ShowCollection", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("CollName", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Options", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList.Add(type.Name.ToLower(), type);

            type = new CDalvidexVBSTypeInfoHolder("GetInputString", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("MessageText", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Caption", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Options", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList.Add(type.Name.ToLower(), type);

            // From here on, entries are stored with the indexer, which quietly replaces an
            // existing key instead of throwing. Registering the same name twice keeps only the
            // last signature.
            type = new CDalvidexVBSTypeInfoHolder("MsgBoxWithSound", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("MessageText", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Caption", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Options", RuntimeParameterType.RTTI_PARAM_LONG);
            type.AddParam("Sound", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Vibrate", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Repeat", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList[type.Name.ToLower()] = type;


            type = new CDalvidexVBSTypeInfoHolder("PlaySoundAndVibrate", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Sound", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Vibrate", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Repeat", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Functions registered without AddParam declare zero parameters. This applies to this
            // one, the volume and status queries, the start and stop pairs, the location getters
            // and the wait-dialog calls.
            type = new CDalvidexVBSTypeInfoHolder("StopPlaySoundAndVibrate", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Takes one int. GetSoundVolumen and GetMaxSoundVolumen below declare no parameters.
            type = new CDalvidexVBSTypeInfoHolder("PlaySoundVolumen", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Value", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetSoundVolumen", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetMaxSoundVolumen", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("CheckGPSStatus", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;


            type = new CDalvidexVBSTypeInfoHolder("StartGPS", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;


            type = new CDalvidexVBSTypeInfoHolder("StopGPS", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("StartReplica", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("StopReplica", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("StartWIFI", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;


            type = new CDalvidexVBSTypeInfoHolder("StopWIFI", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Tipo is a string. Codigos is added with true as the extra AddParam argument, and
            // StartPrint's printer parameter is the only other one that passes it.
            type = new CDalvidexVBSTypeInfoHolder("StartScanner", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Tipo", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Codigos", RuntimeParameterType.RTTI_PARAM_STRING, true);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Mask is declared as long, the same parameter type used for the Options argument of
            // the message functions.
            type = new CDalvidexVBSTypeInfoHolder("SignDataObject", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Data", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Mask", RuntimeParameterType.RTTI_PARAM_LONG);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Start of the printing group, which runs from StartPrint through PrintPDF.
            // StartPrint's printer parameter is a variant, unlike the typed parameters of the
            // calls that follow.
            type = new CDalvidexVBSTypeInfoHolder("StartPrint", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("printer", RuntimeParameterType.RTTI_PARAM_VARIANT, true);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("EndPrint", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Timeout", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("PrintLine", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Data", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("PrintCommand", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Data", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("LineFeed", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Lines", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("PrintBarcode", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Type", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Data", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Parameter order is fixed: fileUrl, width, height, align and dither. Scripts pass
            // them positionally in this order.
            type = new CDalvidexVBSTypeInfoHolder("PrintImage", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("fileUrl", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("width", RuntimeParameterType.RTTI_PARAM_INT);
            type.AddParam("height", RuntimeParameterType.RTTI_PARAM_INT);
            type.AddParam("align", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("dither", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("PrintBIDI", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Size", RuntimeParameterType.RTTI_PARAM_INT);
            type.AddParam("LV", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Data", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("PrintPDF", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Path", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Each of the two animations is a pair: a name string followed by an int duration,
            // first for entering and then for leaving.
            type = new CDalvidexVBSTypeInfoHolder("ShowGroup", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("GroupId", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("InAnimation", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("InAnimationDuration", RuntimeParameterType.RTTI_PARAM_INT);
            type.AddParam("OutAnimation", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("OutAnimationDuration", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("OpenFile", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("file", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("OpenUrl", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("file", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("SendMail", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("to", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("cc", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("subject", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("text", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("MakePhoneCall", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("phone", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // NodeName is a string and delay is an int. The unit of the delay is not set by this
            // table.
            type = new CDalvidexVBSTypeInfoHolder("ExecuteActionAfterDelay", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("NodeName", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("delay", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Takes three strings. The DataTransferManager-keyed m_lstShareData is the per-manager
            // store for share payloads.
            type = new CDalvidexVBSTypeInfoHolder("ShareData", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("Text", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("Caption", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("ImageUrl", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // GetLastKnownLocation has four companions that each name one component: latitude,
            // longitude, altitude and accuracy. None of the five declares parameters.
            type = new CDalvidexVBSTypeInfoHolder("GetLastKnownLocation", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetLastKnownLocationLatitude", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetLastKnownLocationLongitude", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetLastKnownLocationAltitude", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetLastKnownLocationAccuracy", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // GetView and GetViews declare their single argument as an object parameter rather
            // than a string.
            type = new CDalvidexVBSTypeInfoHolder("GetView", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("obj", RuntimeParameterType.RTTI_PARAM_OBJECT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("GetViews", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("obj", RuntimeParameterType.RTTI_PARAM_OBJECT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // RefreshContentRow takes a content name and an int index. RefreshContentSelectedRow
            // below takes only the name.
            type = new CDalvidexVBSTypeInfoHolder("RefreshContentRow", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("cnt", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("idx", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("RefreshContentSelectedRow", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("cnt", RuntimeParameterType.RTTI_PARAM_STRING);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("ShowWaitDialog", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            type = new CDalvidexVBSTypeInfoHolder("HideWaitDialog", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // ShowWaitDialog and HideWaitDialog take nothing. UpdateWaitDialog takes a message
            // string and an int value.
            type = new CDalvidexVBSTypeInfoHolder("UpdateWaitDialog", RuntimeTypeInfoType.RTTI_FUNCTION);
            type.AddParam("message", RuntimeParameterType.RTTI_PARAM_STRING);
            type.AddParam("newval", RuntimeParameterType.RTTI_PARAM_INT);
            m_lstTypeInfoList[type.Name.ToLower()] = type;

            // Last entry. Sleep is registered with no parameters, so its signature declares no
            // duration argument.
            type = new CDalvidexVBSTypeInfoHolder("Sleep", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_lstTypeInfoList[type.Name.ToLower()] = type;
        }

    }
}
