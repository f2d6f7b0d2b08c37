/*
 * Gathers UI-layer contracts: animatable visual properties, a geometry helper that builds
 * circle-segment paths, flag enums for SASL mechanisms and message box buttons, message box
 * results, image lookup places, and the delegates and interfaces that pages, views and logon
 * screens use to call back into the app. Two enums are flag sets meant to be combined bitwise, and
 * several others carry explicit, gapped values.
 */
using System;
using Windows.Foundation;
using Windows.UI.Xaml;
using System.Xml;
using System.Threading.Tasks;

namespace Dalvidex.Ui.Common.Animations
{
    public enum VisualProps : int
    {
        Left,
        Top,
        Opacity
    };
}

namespace Dalvidex.Ui.Common.Controls
{
    public interface  IGeometryHelper
    {
        Windows.UI.Xaml.Shapes.Path GetCircleSegment(Point centrePoint, Point currentPoint, double radius, double stripWidth, double angle);
        void SetColours(Windows.UI.Xaml.Media.SolidColorBrush strokeBrush);
    }
}

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Flag values: Login 0x01, Plain 0x02, CramMd5 0x08. No member uses 0x04. Combining Login and
    /// Plain gives 0x03.
    /// </summary>
    [FlagsAttribute]
    public enum SaslMechanics : int
    {
        Login = 0x01,
        Plain = 0x02,
        CramMd5 = 0x08
    }

    /// <summary>
    /// Implicit values run from 0 to 3, so FilesFolder is the default lookup place.
    /// </summary>
    public enum ImageFirstLoadPlace : int
    {
        FilesFolder,
        IconFolder,
        AppFolder,
        RelativeFolder
    }

    /// <summary>
    /// There is no access modifier, so this enum is internal to the assembly.
    /// </summary>
    enum TileUpdateStatus:int
    {
        AppName,
        RplOpers,
        RplFiles
    }

    /// <summary>
    /// The combined members are unions of the single buttons. OKCancel 0x03 is OK|Cancel, YesNo
    /// 0x0C is Yes|No, and YesNoCancel 0x0E is Yes|No|Cancel (0x04|0x08|0x02). Test for a single
    /// button with a bitwise AND or HasFlag.
    /// </summary>
    [FlagsAttribute]
    public enum MessageBoxButton : int
    {
        OK=0x01,
        Cancel=0x02,
        OKCancel=0x03,
        Yes=0x04,
        No=0x08,
        YesNo=0x0C,
        YesNoCancel=0x0E
    }

    /// <summary>
    /// The values have gaps (1, 2, 6, 7), and None, 0, is the default when nothing was chosen.
    /// </summary>
    public enum MessageBoxResult : int
    {
        None=0,
        OK=1,
        Cancel=2,
        Yes=6,
        No=7
    }

    /// <summary>
    /// Backed by byte, so the values must stay within 0 to 255.
    /// </summary>
    public enum SecurityPolicies : byte
    {
        None = 0,
        Implicit = 1,
        Explicit = 2
    }

    public delegate void ButtonPressed(string ButtonName);
    public delegate void MenuItemPressed(Dalvidex.Xml.XmlNode Item);
    public delegate void ListItemSelected(Dalvidex.Runtime.Core.IDalvidexDataHolderCollection Collection, Object IndexOrKey);
    public delegate void ApplicationInstalled();
    public delegate void CalendarDaySelected(FrameworkElement Item);
    /// <summary>
    /// The function is named by a string, and its arguments travel as an object array. The result
    /// is untyped.
    /// </summary>
    public delegate object LocalFunctionWrapper(string FunctionName, Object[] FunctionParams);

    public delegate void ProcessStandardLogon(string UserName, string Password, CDalvidexLogonPage page);
    public delegate void CancelStandardLogon();

    public delegate void OnApplicationInitialized(CDalvidexWrtAppBase Application);

    public delegate void OnFrameworkInitializeCompleted();
    public delegate void OnPageActivated(Windows.UI.Xaml.Controls.Page NewPage);
    public delegate void OnLaunchedApp();
    public delegate void EditPageButtonPressed(string Command, CDalvidexEditPage OwnerPage);

    /// <summary>
    /// Token kinds for an HTML tokenizer. EOF is the last member, with implicit value 9.
    /// </summary>
    internal enum HtmlTokenType : int 
    {
        OpeningTagStart,
        ClosingTagStart,
        TagEnd,
        EmptyTagEnd,
        EqualSign,
        Name,
        Atom,
        Text,
        Comment,
        EOF
    };

    public interface IBackgroundKeeper 
    {
        void EnterBackground();
        void EnterForeground();
    }

    public interface IEditBaseContent
    {
        double ScreenWidth { get; }
        double ScreenHeight { get; }
    }

    public interface IDalvidexView
    {
        void CreateView(IEditBaseContent Parent, Runtime.Core.CDalvidexDataObject Host, Runtime.Core.CDalvidexDataLayout Layout,
                    bool Start, bool End, bool Last, bool DisableEdit, double ParentWidth, double ParentHeight,
                    double ScreenWidth, double ScreenHeight, int Factor, string ParentAlign);
        /// <summary>
        /// Takes the same inputs as CreateView except the Start, End and Last flags.
        /// </summary>
        void Refresh(IEditBaseContent Parent, Runtime.Core.CDalvidexDataObject Host, Runtime.Core.CDalvidexDataLayout Layout,
            bool DisableEdit, double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight,
            int Factor, string ParentAlign);
    }

    public interface IDalvidexEditViewPage
    {
        Dalvidex.Runtime.Core.CDalvidexDataObject EditObject { get; set; }
        bool IsEntryPoint { get; set; }
        /// <summary>
        /// The asynchronous overload takes no animation settings. The synchronous overload below
        /// adds animation names and in and out times, whose units the contract does not state.
        /// </summary>
        Task ShowGroup(string GroupId, Windows.UI.Xaml.Controls.Canvas m_canvas, Windows.UI.Xaml.Controls.Flyout m_flyout);
        CDalvidexFramePage GetGroup(string GroupId);
        void AdjustControlsForOsk();
        void ShowSoftKeyboard(FrameworkElement Target);
        void HideSoftKeyboard();
        void ShowGroup(string GroupId,
            string AnimationIn,
            int TimeIn,
            string AnimationOut,
            int TimeOut,
            Windows.UI.Xaml.Controls.Canvas m_canvas, Windows.UI.Xaml.Controls.Flyout m_flyout);
        void ExecuteAfterEdit();
    }
}
