/*
 * Resolves a frame's layout and look from its visual attributes when asked. BindAttribute looks
 * the requested name up in a static table built once by the static constructor and calls the
 * matching private getter. Each getter reads its attribute through m_propdata.GetVisualAttribute
 * for the owner with the MASK_EDIT_VISIBLE mask. Width and height strings become pixels through
 * CStringUtils.GetDimesionFromString, using the owner's resolution, the stored maximum width or
 * height, and the current window bounds. A negative result means no fixed size and is reported as
 * NaN. The maximums come from the constructor and from Refresh, so binding before Refresh resolves
 * heights against a NaN maximum.
 */
using System;
using Windows.UI.Text;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dalvidex.Css;

namespace Dalvidex.Ui.Common
{

    public class CDalvidexFrameControlBinder : Dalvidex.Runtime.Core.CDalvidexUiControlBinder
    {
        /// <summary>
        /// Maximum height and width, passed as the limit argument to GetDimesionFromString. Each is
        /// NaN when the owner gives no positive size.
        /// </summary>
        private double m_dMaxHeight = double.NaN;
        private double m_dMaxWidth = double.NaN;

        /// <summary>
        /// If nothing has been assigned, the CompanyColor getter creates a transparent brush here
        /// on its first read.
        /// </summary>
        private Brush m_companyColor = null;
        /// <summary>
        /// Shared by all instances. The static constructor fills it once, and BindAttribute only
        /// reads it afterwards.
        /// </summary>
        private static Dictionary<string, DalvidexFrameBindMethodCaller> s_bindmethods;

        /// <summary>
        /// Takes the binder as a parameter, so the static lambdas can call the private getters of
        /// whichever binder is binding.
        /// </summary>
        delegate object DalvidexFrameBindMethodCaller(CDalvidexFrameControlBinder Binder);

        //---------------------------------------------------------------------------------------
        static CDalvidexFrameControlBinder()
        {
            // Ordinal comparison makes lookup case-sensitive: "Width" binds, but "width" does not,
            // and BindAttribute returns null for it.
            Dictionary<string, DalvidexFrameBindMethodCaller> methods = new Dictionary<string, DalvidexFrameBindMethodCaller>(StringComparer.Ordinal);

            methods.Add("Width", b => (b.GetWidth()));
            methods.Add("Height", b => (b.GetHeight()));
            methods.Add("VerticalAlignment", b => (b.VerticalAlign()));
            methods.Add("Background", b => (b.Background()));
            methods.Add("ColWidth", b => (b.GetColWidth()));
            methods.Add("HorizontalAlignment", b => (b.GetHorizontalAlignment()));
            methods.Add("HorizontalContentAlignment", b => (b.GetHorizontalContentAlignment()));
            methods.Add("FrameForeColor", b => (b.GetFrameForeColor()));
            methods.Add("FrameBorder", b => (b.GetFrameBorder()));

            s_bindmethods = methods;
        }
        //------------------------------------------------------------------------------------
        private Dictionary<string, double> valuesCache = new Dictionary<string, double>();
        //------------------------------------------------------------------------------------
        public CDalvidexFrameControlBinder(Dalvidex.Runtime.Core.CDalvidexPropData PropData, Dalvidex.Runtime.Core.CDalvidexUiAttrBinder Owner)
            : base(PropData, Owner)
        {
            // Only the maximum width is set here. The maximum height stays NaN until Refresh or
            // the Height setter sets it.
            m_dMaxWidth = m_owner.Width;
        }
        //---------------------------------------------------------------
        public double MaxWidth
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_dMaxWidth;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_dMaxWidth = value;
            }
        }
        //---------------------------------------------------------------
        public double Height
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Despite its name, this property is the maximum height used when resolving Height
                // attributes, not a resolved height.
                return m_dMaxHeight;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_dMaxHeight = value;
            }
        }
        //---------------------------------------------------------------
        public Brush CompanyColor
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_companyColor == null)
                    m_companyColor = CDalvidexColorUtils.GetSolidColorBrush(Windows.UI.Colors.Transparent);
                return m_companyColor;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_companyColor = value;
            }
        }
        //------------------------------------------------------------
        public override object BindAttribute(string AttrName)
        {
            // Unknown attribute names return null rather than throwing.
            DalvidexFrameBindMethodCaller d;

            if (s_bindmethods.TryGetValue(AttrName, out d))
                return d(this);

            return null;
        }
        //------------------------------------------------------------
        private object GetFrameBorder()
        {
            // FrameBox is parsed as a boolean that defaults to false. True gives a uniform
            // one-pixel border thickness; otherwise null is returned.
            bool frameborder = CStringUtils.ParseBoolValue(m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "FrameBox"), false);
            if (frameborder)
                return new Windows.UI.Xaml.Thickness(1);
            else
                return null;
        }
        //------------------------------------------------------------
        private object GetFrameForeColor()
        {
            // Starts from the owner's foreground colour and replaces it only when FrameForecolor
            // is non-empty.
            Windows.UI.Xaml.Media.Brush FrameForeColor = m_owner.ForegroundCompanyColor;
            String fcolor = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "FrameForecolor");
            if (!CStringUtils.IsEmptyString(fcolor))
                FrameForeColor =  CDalvidexColorUtils.GetStaticBrush(fcolor, null);
            return FrameForeColor;
        }
        //------------------------------------------------------------
        private object GetHorizontalContentAlignment()
        {
            String align = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Align");
            // Lowercasing first makes the comparisons case-insensitive. Any value containing a
            // pipe maps to Left. Otherwise only "left" and "center" are matched, and every other
            // value, including an empty one, maps to Right.
            align = align.ToLower();
            if (align.Contains("|")) //XDevkit compatibility.
                return Windows.UI.Xaml.HorizontalAlignment.Left;
            else
            {
                if (align.Equals("left", System.StringComparison.Ordinal))
                    return Windows.UI.Xaml.HorizontalAlignment.Left;
                else if (align.Equals("center", System.StringComparison.Ordinal))
                    return Windows.UI.Xaml.HorizontalAlignment.Center;
                else
                    return Windows.UI.Xaml.HorizontalAlignment.Right;
            }

        }
        //------------------------------------------------------------
        private object GetHorizontalAlignment()
        {
            String align = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Align");
            // When Align is set, horizontal and content alignment agree. Without it, a frame with
            // no width stretches and a frame with a width is left-aligned.
            if (!CStringUtils.IsEmptyString(align))
                return GetHorizontalContentAlignment();
            else 
            {
                double width = GetWidth();
                if (double.IsNaN(width)) //No width specified.
                    return Windows.UI.Xaml.HorizontalAlignment.Stretch;
                else // Width specified
                    return Windows.UI.Xaml.HorizontalAlignment.Left;
            }
        }

        //------------------------------------------------------------
        /// <summary>
        /// Parses through the attribute values 
        /// </summary>
        /// <returns></returns>
        private Brush Background()
        {
            // An Icon attribute takes priority over FrameBgColor. With an icon set, the colour is
            // ignored, and if FileUtils is null the owner's background is kept. Without an icon, a
            // non-empty FrameBgColor replaces the owner's background.
            Brush Color = m_owner.BackgroundCompanyColor;
            String clr = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "FrameBgColor");
            String img = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Icon");
            if (!CStringUtils.IsEmptyString(img))
            {
                if (m_owner.FileUtils != null)
                {
                    BitmapImage source = LoadImage(img);
                    ImageBrush iBrush = new ImageBrush();
                    iBrush.ImageSource = source;
                    Color = iBrush;
                }
            }
            else
            {
                if (!CStringUtils.IsEmptyString(clr))
                    Color = CDalvidexColorUtils.GetStaticBrush(clr, null);
            }
            return Color;
        }
        //-----------------------------------------------------------------------
        private BitmapImage LoadImage(String ImageName)
        {
            Windows.Storage.Streams.IRandomAccessStream strm = null;
            var source = new BitmapImage();
            // The calling thread blocks on this event until the background task finishes opening
            // the stream.
            var mre = new System.Threading.ManualResetEvent(false);

            // We have to do this in a new thread or on the UI thread or we deadlock
            var x = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    strm = await m_owner.FileUtils.OpenImageStreamAsync(ImageName) as Windows.Storage.Streams.IRandomAccessStream;
                }
                catch
                {
                    strm = null;
                }
                finally
                {
                    // Setting the event in finally releases WaitOne whether the open succeeds or
                    // throws. A thrown error leaves strm null.
                    mre.Set();
                }
            });
            mre.WaitOne();
            mre.Dispose();
            mre = null;

            // The stream is attached only after the wait, so strm holds the task's result here.
            source.SetSource(strm);
            return source;
        }

        //------------------------------------------------------------
        private VerticalAlignment VerticalAlign()
        {
            String height = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Height");
            // An empty Height, or one that resolves to a negative value, stretches; any fixed
            // height pins the frame to the top. Unlike GetHeight, this path parses the attribute
            // on every call and ignores valuesCache.
            if (CStringUtils.IsEmptyString(height))
                return VerticalAlignment.Stretch;
            else
            {
                double appheight = Windows.UI.Xaml.Window.Current.Bounds.Height;
                double val = CStringUtils.GetDimesionFromString(height, m_owner.ResolutionHeight, m_dMaxHeight, appheight, double.NaN);
                if (val < 0)
                    return VerticalAlignment.Stretch;
                else
                    return VerticalAlignment.Top;
            }
        }
        //---------------------------------------------------------------
        public double GetHeight()
        {
            String height = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Height");
            if (CStringUtils.IsEmptyString(height))
                return double.NaN;
            else
            {
                double appheight = Windows.UI.Xaml.Window.Current.Bounds.Height;
                // valuesCache is keyed by m_strFieldName. Once a key is stored, later calls return
                // it without reparsing, and Refresh does not clear it. Changes to the Height
                // attribute or to the maximum height are therefore not picked up for that field.
                // Negative results are cached too, so such a field keeps reporting NaN.
                double val = valuesCache.ContainsKey(m_strFieldName) ? valuesCache[m_strFieldName] : CStringUtils.GetDimesionFromString(height, m_owner.ResolutionHeight, m_dMaxHeight, appheight, double.NaN);
                valuesCache[m_strFieldName] = val;
                if (val < 0)
                    return double.NaN; //Anonymous height
                else
                {
                    // The owner's height only grows. If the owner's Height is NaN, or 100 with val
                    // 150, both Height and ActualHeight become 150. With val 80, the owner stays
                    // at 100 and 80 is still returned.
                    if (double.IsNaN(m_owner.Height) || m_owner.Height < val)
                        m_owner.Height = m_owner.ActualHeight = val;
                    return val;
                }
            }
        }
        //---------------------------------------------------------------
        public double GetWidth()
        {
            String width = m_propdata.GetVisualAttribute(m_owner.Owner, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, "Width");
            if (CStringUtils.IsEmptyString(width))
                return double.NaN;
            else
            {
                double appWidth = Windows.UI.Xaml.Window.Current.Bounds.Width;
                // Resolved the same way as in GetHeight, but against the window width and the
                // resolution width, with no caching and no update of the owner's width.
                double val = CStringUtils.GetDimesionFromString(width, m_owner.ResolutionWidth, m_dMaxWidth, appWidth, double.NaN);
                if (val < 0)
                    return double.NaN; //Anonymous
                return val;
            }
        }
        //---------------------------------------------------------------
        /// <summary>
        /// Width where the column need to be propagated. This allows it to be overridden up in the inheritance tree
        /// All the base class needs to do is expand into the available space
        /// </summary>
        /// <returns></returns>
        private object GetColWidth()
        {
            double width = GetWidth();
            // A fixed width becomes the column width in pixels; otherwise one star share fills the
            // remaining space.
            if (!Double.IsNaN(width))
                return width;
            else
                return new GridLength(1, GridUnitType.Star);

        }
        //------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void LoadLayoutProperties()
        {

        }
        //------------------------------------------------------------
        /// <summary>
        /// Sets the height and widths cached values
        /// </summary>
        public override void Refresh()
        {
            double minsize = 0;
            double size;

            //Calculate the max width and height of the ultimate object
            m_dMaxHeight = size = m_owner.Height;
            // Zero or negative owner sizes become NaN. A NaN owner size also stays NaN, because
            // comparing with NaN is false. Example: an owner Width of 320 gives a maximum width of
            // 320, while a Width of 0 sets it to NaN.
            if (minsize >= size)
                m_dMaxHeight = double.NaN;
            m_dMaxWidth = size = m_owner.Width;
            if (minsize >= size)
                m_dMaxWidth = double.NaN;

        }

    }
}
