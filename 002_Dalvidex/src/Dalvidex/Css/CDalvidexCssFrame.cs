/*
 * Holds a frame's layout and style settings (alignment, colors, font, borders, margins, padding,
 * size, drag and transition options) and fills them from a property's visual attributes. A frame
 * is built by one of three constructors, then ReadVisualProperties copies each attribute from
 * CDalvidexPropData into its field. UpdateDynamicProperty and GetRelativeProperties dispatch to
 * per-attribute handlers kept in two static dictionaries shared by all frames. Those dictionaries
 * are built on a background task when the type is initialized, and both methods wait on a shared
 * event until that task has finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Dalvidex.Runtime.Core;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Css
{
    public class CDalvidexCssFrame : CDalvidexCssBaseObject
    {
        /// <summary>
        /// Guards CreateAttrUpdateList; together with its null check, the dictionaries are created
        /// at most once.
        /// </summary>
        public static object s_initLocker = new Object();
        /// <summary>
        /// Starts unset and is set once both dictionaries exist; a ManualResetEvent stays set, so
        /// later WaitOne calls return at once.
        /// </summary>
        static EventWaitHandle s_delegates = new ManualResetEvent(false);
        /// <summary>
        /// As a static initializer, this starts building the dictionaries on a thread-pool thread
        /// when the type is initialized, not on first lookup.
        /// </summary>
        public static Task s_t = Task.Run(() =>
        {
            CreateAttrUpdateList();
        });
        private delegate void UpdateSingleAttribute(CDalvidexCssFrame Item, IDalvidexDataHolder Host, string PropName, string Prefix);
        /// <summary>
        /// Handlers looked up by attribute name; UpdateDynamicProperty checks this table before
        /// s_RelativeDelegates.
        /// </summary>
        private static Dictionary<string, UpdateSingleAttribute>
            s_ReadDelegates;
        /// <summary>
        /// Handlers for relative (percentage) values; GetRelativeProperties runs all of them,
        /// UpdateDynamicProperty runs one by name.
        /// </summary>
        private static Dictionary<string, UpdateSingleAttribute>
            s_RelativeDelegates;

        private int _mask;

        public bool bFrameBox;
        public string sForecolor;
        public bool bFontBold;
        public bool bFontUn;
        /// <summary>
        /// Typed object, yet the constructors and ReadVisualProperties store a bool in it, so
        /// readers must unbox it.
        /// </summary>
        public object bFontItalic;
        public bool bShadow;
        public int nFontSize;
        public bool bBorder;
        public bool bBorderLeft;
        public bool bBorderTop;
        public bool bBorderRight;
        public bool bBorderBottom;
        public string sBGColor;  //fondo.        
        /// <summary>
        /// True only when both bFrameBox and bBorder are true; it is recomputed from them in
        /// ReadVisualProperties and does not follow later direct changes.
        /// </summary>
        public bool bDrawBorder;
        public string lMargin;
        public string rMargin;
        public string tMargin;
        public string bMargin;
        public string lPadding;
        public string rPadding;
        public string tPadding;
        public string bPadding;
        public string width;
        public string height;
        public string orientation;
        public string scroll;
        /// <summary>
        /// ReadVisualProperties writes only BorderWidth, never this field, which keeps its
        /// constructor value.
        /// </summary>
        public int borderWidth;
        public int zorder;
        public string imageBackground;
        public string Align;        
        public string ParentFrame;
        public bool newLine;
        public int BorderWidth;
        public double ParentWidth;
        public double ParentHeight;

        public bool DragArea;
        public bool DragEnabled;
        public string DropTarget;

        public bool IgnoreTouchOnTransparent;

        public BitmapDecoder bitmapdecoder;
        public CDalvidexImageTransparencyBitmap TranspBitmap;
        public bool IsTransparent = false;
        public bool BlendBgColor;
        /// <summary>
        /// The window size last stored by UpdateDynamicProperty, used as the reference size when
        /// ReadVisualProperties converts Left and Top.
        /// </summary>
        public double WindowWidth;
        public double WindowHeight;
        public double CornerRadius;

        /// <summary>
        /// Sets a full default style with no data object: centered and top-aligned, transparent
        /// background, black text at size 8, zero margins and padding, 100% width and height,
        /// vertical layout, no scrolling and no borders, so bDrawBorder starts false.
        /// </summary>
        public CDalvidexCssFrame(
            string sProp
            , string parentFrame
            , int mask)
            : base((CDalvidexDataObject)null, sProp, sProp, mask)
        {
            _mask = mask;
            ParentFrame = parentFrame;
            bFrameBox = false;
            this.Align = Utils.ALIGN_CENTER + "|" + Utils.ALIGN_TOP;
            sBGColor = Utils.COLOR_TRANSPARENT;
            sForecolor = Utils.COLOR_BLACK_NOTRANSPARENT;
            bFontBold = false;
            bFontUn = false;
            bFontItalic = false;
            bShadow = false;
            nFontSize = 8;
            borderWidth = 1;
            zorder = -1;
            lMargin = "0"; rMargin = "0"; tMargin = "0"; bMargin = "0";
            lPadding = "0"; rPadding = "0"; tPadding = "0"; bPadding = "0";
            imageBackground = null;
            width = "100%";
            height = "100%";
            orientation = "vertical";
            scroll = "false";
            bBorder = false;
            bBorderLeft = false;
            bBorderTop = false;
            bBorderRight = false;
            bBorderBottom = false;
            BorderWidth = 0;
            bDrawBorder = bFrameBox && bBorder;
            newLine = true;
        }
        /// <summary>
        /// Initializes a new CDalvidexCssFrame attached to the
        /// parent's frame
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parentFrame"></param>
        /// <param name="mask"></param>
        public CDalvidexCssFrame(XmlNode node, string sProp, string parentFrame, int mask): base((CDalvidexDataObject)null, sProp, sProp, mask)
        {
            // Only the mask and parent frame are set; every other field keeps its type default
            // (null, false or 0), not the defaults of the string constructor.
            _mask = mask;           
            ParentFrame = parentFrame;
        }
        /// <summary>
        /// The second name passed to the base is the host's frame attribute for sProp.
        /// </summary>
        public CDalvidexCssFrame(IDalvidexDataHolder objItem, string sProp, int mask)
            : base((CDalvidexDataObject)null, sProp, objItem.NodePropertyValue(Utils.PROP_ATTR_FRAME, sProp, Utils.PROP_ATTR_FRAME), mask)
        {
            _mask = mask;
        }
        /// <summary>
        /// reads the visual properties of the frame
        /// </summary>
        /// <param name="Host"></param>
        /// <param name="VisibilityMask"></param>
        /// <param name="PropData"></param>
        public void ReadVisualProperties(IDalvidexDataHolder Host, int VisibilityMask, CDalvidexPropData PropData)
        {
            // Chooses the default for the five border flags below: a group gets no borders unless
            // its attributes turn them on, and any other property gets them.
            bool isGroup = PropData.IsGroup;
            ParentFrame = PropData.GetVisualAttribute(Host, VisibilityMask, "ParentFrame");
            // bFrameBox is assigned inside the condition. Only when it is true is BorderWidth
            // read, and a value of 0 or less becomes 1 (for example "-2" yields 1). When it is
            // false, BorderWidth keeps its previous value.
            if (bFrameBox = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "FrameBox"), false))
                if (0 >= (BorderWidth = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "BorderWidth"))))
                    BorderWidth = 1;
            Align = PropData.GetVisualAttribute(Host, VisibilityMask, "Align");
            sBGColor = PropData.GetVisualAttribute(Host, VisibilityMask, "FrameBgColor");
            sForecolor = PropData.GetVisualAttribute(Host, VisibilityMask, "FrameForecolor");
            bFontBold = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "FrameFontBold"), false);
            bFontUn = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "LabelFontUnderline"), false);
            bFontItalic = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "LabelFontItalic"), false);
            bShadow = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "LabelShadow"), false);
            nFontSize = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "LabelFontSize"), 8);
            zorder = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "ZOrder"), -1);
            lMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "LeftMargin");
            rMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "RightMargin");
            tMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "TopMargin");
            bMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "BottomMargin");
            lPadding = PropData.GetVisualAttribute(Host, VisibilityMask, "LeftPadding");
            rPadding = PropData.GetVisualAttribute(Host, VisibilityMask, "RightPadding");
            tPadding = PropData.GetVisualAttribute(Host, VisibilityMask, "TopPadding");
            bPadding = PropData.GetVisualAttribute(Host, VisibilityMask, "BottomPadding");
            imageBackground = PropData.GetVisualAttribute(Host, VisibilityMask, "Icon");               
            width = PropData.GetVisualAttribute(Host, VisibilityMask, "Width");
            height = PropData.GetVisualAttribute(Host, VisibilityMask, "Height");
            scroll = PropData.GetVisualAttribute(Host, VisibilityMask, "Scroll");
            orientation = PropData.GetVisualAttribute(Host, VisibilityMask, "Orientation");
            bBorder = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextBorder"), !isGroup);
            bBorderLeft = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextBorderLeft"), !isGroup);
            bBorderTop = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextBorderTop"), !isGroup);
            bBorderRight = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextBorderRight"), !isGroup);
            bBorderBottom = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextBorderBottom"), !isGroup);

            newLine = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "NewLine"), true);

            TransitionIn = PropData.GetVisualAttribute(Host, VisibilityMask, "TransitionIn");
            TransitionOut = PropData.GetVisualAttribute(Host, VisibilityMask, "TransitionOut");

            DragArea = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "DragArea"), false);
            DragEnabled = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "DragEnabled"), false);
            DropTarget = PropData.GetVisualAttribute(Host, VisibilityMask, "DropTarget");

            IgnoreTouchOnTransparent = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "IgnoreTouchOnTransparent"), false); 

            // Needs bFrameBox and bBorder read first; for example, FrameBox true with TextBorder
            // false draws no border.
            bDrawBorder = bFrameBox && bBorder;

            BlendBgColor = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "BlendBgColor"), false);

            // Delays are overwritten only when positive, so a value of 0, a negative value or an
            // unparsable value keeps the delay already set.
            int nTemp = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "TransitionInDelay"));
            if (nTemp > 0) TransitionInDelay = nTemp;
            nTemp = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "TransitionOutDelay"));
            if (nTemp > 0) TransitionOutDelay = nTemp;

            // Resolved against the design resolution and the stored window size. Only results
            // above 1e-06 are applied, so 0, negative values and NaN (every comparison with NaN is
            // false) keep the current position.
            double tempVal = CStringUtils.GetDimesionFromString(PropData.GetVisualAttribute(Host, VisibilityMask, "Left"), ResolutionWidth, WindowWidth, WindowWidth, Double.NaN);
            if (tempVal > 1e-06) Left = tempVal;
            tempVal = CStringUtils.GetDimesionFromString(PropData.GetVisualAttribute(Host, VisibilityMask, "Top"), ResolutionHeight, WindowHeight, WindowHeight, Double.NaN);
            if (tempVal > 1e-06) Top = tempVal;


            CornerRadius = CNumberUtils.SafeToDouble(PropData.GetVisualAttribute(Host, VisibilityMask, "CornerRadius"));

        }
        /// <summary>
        /// Get the properties relative value (percentage) against the container
        /// for the new windows runtime environment
        /// </summary>
        /// <param name="PropertyName"></param>
        /// <param name="Mask"></param>
        public void GetRelativeProperties(IDalvidexDataHolder Host, string PropertyName, int Mask)
        {
            String tmpStr = String.Empty;
            // List-visible frames use the "grid-" key prefix and other masks use none; Mask has no
            // other use here.
            if (Mask == Utils.MASK_LIST_VISIBLE)
                tmpStr = "grid-";
            // Blocks until the background task has created the dictionaries; before that,
            // s_RelativeDelegates is still null.
            s_delegates.WaitOne();
            foreach (var oPair in s_RelativeDelegates)
            {
                var attrFunc = oPair.Value;
                
                attrFunc(this, Host, PropertyName, tmpStr);
            }        
        }        
        private static void CreateAttrUpdateList()
        {
            lock (s_initLocker)
            {
                // Creation happens once under the lock, and s_delegates is set only after both
                // dictionaries are assigned, so a waiter never finds one missing.
                if (s_ReadDelegates == null)
                {
                    s_ReadDelegates = new Dictionary<string, UpdateSingleAttribute>();
                
                    s_RelativeDelegates = new Dictionary<string, UpdateSingleAttribute>();
                
                    s_delegates.Set();
                }
            }
        }
        protected override void UpdateDynamicProperty(IDalvidexDataHolder Host, CDalvidexPropData PropData, string AttrName)
        {
            string prefix = String.Empty;
            // AttrName selects the handler, but the handler receives the property name held in
            // attrName.
            String attrName = PropData.PropName;

            s_delegates.WaitOne();
            UpdateSingleAttribute selectedAttrFunction = null;
            // At most one handler runs: the read table wins if both tables hold the name, and an
            // unknown name runs none.
            if (s_ReadDelegates.ContainsKey(AttrName))
            {
                selectedAttrFunction = s_ReadDelegates[AttrName];
                selectedAttrFunction(this, Host, attrName, prefix);
            }
            else if (s_RelativeDelegates.ContainsKey(AttrName))
            {
                selectedAttrFunction = s_RelativeDelegates[AttrName];
                selectedAttrFunction(this, Host, attrName, prefix);
            }

            // Window.Current exists only on a thread with a window, so this needs such a thread;
            // the size is stored before ReadVisualProperties below uses it.
            WindowWidth = Windows.UI.Xaml.Window.Current.Bounds.Width;
            WindowHeight = Windows.UI.Xaml.Window.Current.Bounds.Height;

            // If there are any dynamic attributes, the whole frame is reread, always with the
            // edit-visible mask rather than the constructor's mask.
            if (PropData.DynamicAttrs.Count > 0)
                ReadVisualProperties(Host, Utils.MASK_EDIT_VISIBLE, PropData);            
        }
    }
}
