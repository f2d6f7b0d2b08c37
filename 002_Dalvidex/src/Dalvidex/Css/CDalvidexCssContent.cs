using System;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Css
{
    /// <summary>
    /// Style for an embedded record list. Most attributes are read from the property first and,
    /// when empty, from the view layout of the bound collection.
    /// </summary>
    public class CDalvidexCssContent : CDalvidexCssBaseObject
    {
        /// <summary>
        /// identifies the form, frame, button, etc... by its name
        /// </summary>
        public string Name;

        /// <summary>
        /// put a border & label to the content
        /// </summary>
        public bool bContentBox;

        /// <summary>
        /// forecolor
        /// </summary>
        public string sForecolor;

        /// <summary>
        /// backgound color
        /// </summary>
        public string sBGcolor;

        /// <summary>
        /// background image
        /// </summary>
        public string sBKImagen; //fondo

        /// <summary>
        /// determines whether shows or not the toolbar
        /// for the current colection
        /// </summary>     
        public bool ShowToolbar;

        /// <summary>
        /// determines whether allows the 'view' of current value
        /// </summary> 
        public bool AllowView;
        /// <summary>
        /// Width and Height stay as the raw attribute strings and are not parsed here.
        /// </summary>
        public string Width;
        public string Height;

        /// <summary>
        /// number of lines
        /// </summary>
        public int Lines;

        /// <summary>
        /// binded content
        /// </summary>
        public string ContentsName;

        /// <summary>
        /// determines the view mode for the content.
        /// eg: table, calendar, gallery, slideshow, etc...
        /// </summary>
        public string ViewMode;

        /// <summary>
        /// the mode to display the calendar view.
        /// it can be:"month", "day" or "week".
        /// </summary>
        public string CalendarViewMode;

        /// <summary>
        /// cell's forecolor for all tablelayoutview moded contents.
        /// </summary>
        public string CellForeColor;

        /// <summary>
        /// cell's selected forecolor for all tablelayoutview moded contents.
        /// </summary>
        public string CellForeColorSelected;

        /// <summary>
        /// cell's bgcolor for all tablelayoutview moded contents.
        /// </summary>
        public string CellBgColor;

        /// <summary>
        /// cell's selected bgcolor for all tablelayoutview moded contents.
        /// </summary>
        public string CellBgColorSelected;

        /// <summary>
        /// cell's border color for all tablelayoutview moded contents.
        /// </summary>
        public string CellBorderColor;

        /// <summary>
        /// cell's selected border color for all tablelayoutview moded contents.
        /// </summary>
        public string CellBorderColorSelected;

        /// <summary>
        /// cell's font size for all tablelayoutview moded contents
        /// </summary>
        public double FontSize;

        /// <summary>
        /// if the cell font is bold.
        /// </summary>
        public bool FontBold;

        /// <summary>
        /// if the cell font is italic.
        /// </summary>
        public bool FontItalic;

        /// <summary>
        /// cell's font name for all cellTableView moded contents
        /// </summary>
        public string FontName;

        /// <summary>
        /// background color for weekday titles.
        /// </summary>
        public string WeekdaysBgColor;

        /// <summary>
        /// foreground color for weekday titles.
        /// </summary>
        public string WeekdaysForeColor;

        /// <summary>
        /// font size for weekday titles.
        /// </summary>
        public string WeekdaysFontSize;

        /// <summary>
        /// if the weekday titles show the long name.
        /// </summary>
        public bool WeekdayLongName;

        /// <summary>
        /// the align of the name day: left, cetner or right.
        /// </summary>
        public string WeekdayAlign;

        /// <summary>
        /// the core file manager to attach the image.
        /// this files utils is attached from the data holder.
        /// </summary>
        public IDalvidexFileUtils FileUtils;

        /// <summary>
        /// the left margin
        /// </summary>
        public string lMargin;

        /// <summary>
        /// the top margin
        /// </summary>
        public string tMargin;

        /// <summary>
        /// the right margin
        /// </summary>
        public string rMargin;

        /// <summary>
        /// the bottom margin
        /// </summary>
        public string bMargin;

        /// <summary>
        /// the edit in row.
        /// </summary>
        public string EditInRow;

        /// <summary>
        /// the class id
        /// </summary>
        public string ClassId;      

        /// <summary>
        /// the ms delay for the automatic slide change.
        /// </summary> 
        public int AutoslideDelay;

        /// <summary>
        /// the slideView change mode. when it is set TRUE means
        /// the slideView will return to the first image when the last 
        /// has been showed.
        /// </summary>
        public bool SlideCircular;

        /// <summary>
        /// Same as the string overload, using the property's name.
        /// </summary>
        public CDalvidexCssContent(IDalvidexDataHolder objItem, CDalvidexPropData prop)
            : this(objItem, prop.PropName)
        {
        }
        /// <summary>
        /// represents the parsed value of edit mask property (EditMask).
        /// </summary>
        public int EditMask = -1; //default value it is whatever value.

        /// <summary>
        /// The base always gets MASK_EDIT_VISIBLE, whatever mask the caller works with.
        /// </summary>
        public CDalvidexCssContent(IDalvidexDataHolder objItem, string sProp)
           : base(objItem, sProp, Utils.MASK_EDIT_VISIBLE)
        {
            try
            {
                // A failure here is only logged, so FileUtils can stay null after construction.
                FileUtils = objItem.FileUtils;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), String.Format("DalvidexCssContent::DalvidexCssContent error: {0}", ex.Message));
            }
        }
        /// <summary>
        /// reads the visual properties of the content
        /// </summary>
        /// <param name="Host"></param>
        /// <param name="VisibilityMask"></param>
        /// <param name="PropData"></param>
        public void ReadVisualProperties(IDalvidexDataHolder Host, int VisibilityMask, CDalvidexPropData PropData)
        {
            // ContentsName must name a collection the host knows. Each layout fallback below reads
            // that collection's ViewLayout.
            CDalvidexDataCollection Colection = null;            
            ContentsName = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentsName");
            Colection = Host.Contents(ContentsName);
            // A missing ContentBox attribute means the box is shown.
            bContentBox = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "ContentBox"), true);
            sForecolor = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentForeColor");
            sBGcolor = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentBgColor");
            sBKImagen = PropData.GetVisualAttribute(Host, VisibilityMask, "Icon"); 
            string attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentShowToolbar");
            // The content's own value wins. Otherwise the layout's CollAttrShowToolbar is used,
            // and if that is empty too, the default is true.
            if (CStringUtils.IsEmptyString(attrValue))
                attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollAttrShowToolbar");
            ShowToolbar = CStringUtils.ParseBoolValue(attrValue, true);
            AllowView = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "ContentAllowView"), true);
            Width = PropData.GetVisualAttribute(Host, VisibilityMask, "Width");
            Height = PropData.GetVisualAttribute(Host, VisibilityMask, "Height");
            Lines = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "Lines"));
            attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentEditMask");
            // EditMask is assigned only when either source has a value. Otherwise it keeps what it
            // already holds, -1 on a fresh object, so a later reread with empty attributes does
            // not reset it.
            if (CStringUtils.IsEmptyString(attrValue)) //probe with the layout if ContentEditMask is unkown
                attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollAttrEditMask");
            if (!CStringUtils.IsEmptyString(attrValue))
                EditMask = CNumberUtils.SafeToInt(attrValue);
            ViewMode = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentViewMode");
            CalendarViewMode = PropData.GetVisualAttribute(Host, VisibilityMask, "CalendarViewMode");
            //foreground color
            attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellForeColor"); //First search in own content
            // Fallback chain: content cell color, then layout cell color, then the content's plain
            // forecolor. For example, if only ContentForeColor is set, the cells use it.
            if (CStringUtils.IsEmptyString(attrValue))//Then search in layout
                if (CStringUtils.IsEmptyString(attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollCellForeColor")))
                    attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentForeColor");//Searches in base 
            CellForeColor = attrValue;
            //selected forecolor
            attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellSelectedForeColor"); //First search in own content
            // This falls back to the CellForeColor resolved just above, so it has to stay after
            // that step. With nothing set for selection, selected cells look like unselected ones.
            if (CStringUtils.IsEmptyString(attrValue))//Try with the layout
                if (CStringUtils.IsEmptyString(attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollCellSelectedForeColor")))
                    attrValue = CellForeColor;
            CellForeColorSelected = attrValue;
            //border color
            CellBorderColor = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellBorderColor");
            CellBorderColorSelected = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellBorderColorSelected");
            //bgcolor
            if (CStringUtils.IsEmptyString(attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellBgColor")))
                attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollCellBgColor");
            CellBgColor = attrValue;
            //selected color
            if (CStringUtils.IsEmptyString(attrValue = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentCellBgColorSelected")))
                attrValue = Colection.ViewLayout.GetVisualAttribute(VisibilityMask, "CollCellBgColorSelected");
            CellBgColorSelected = attrValue;
            //font name
            FontName = PropData.GetVisualAttribute(Host, VisibilityMask, "TextFontName");
            //font size
            FontSize = CNumberUtils.SafeToDouble(PropData.GetVisualAttribute(Host, VisibilityMask, "TextFontSize"), 8);
            //font bold
            FontBold = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextFontBold"), false);
            //font italic
            FontItalic = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "TextFontItalic"), false);

            //weekdays font size
            WeekdaysFontSize = PropData.GetVisualAttribute(Host, VisibilityMask, "WeekdaysFontSize");

            //weekdays foreground color
            WeekdaysForeColor = PropData.GetVisualAttribute(Host, VisibilityMask, "WeekdaysForeColor");

            //weekdays background color
            WeekdaysBgColor = PropData.GetVisualAttribute(Host, VisibilityMask, "WeekdaysBgColor");

            //weekday long name
            WeekdayLongName = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "WeekdayLongName"), false);

            //weekday align
            WeekdayAlign = PropData.GetVisualAttribute(Host, VisibilityMask, "WeekdayAlign");

            //margins
            lMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "LeftMargin");

            tMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "TopMargin");

            rMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "RightMargin");

            bMargin = PropData.GetVisualAttribute(Host, VisibilityMask, "BottomMargin");

            EditInRow = PropData.GetVisualAttribute(Host, VisibilityMask, "EditInRow");

            ClassId = PropData.GetVisualAttribute(Host, VisibilityMask, "ContentClassId");

            // -1 is kept when no delay is given.
            AutoslideDelay = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, VisibilityMask, "ContentAutoslideDelay"), -1);

            SlideCircular = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, VisibilityMask, "ContentSlideCircular"), false);

        }
        /// <summary>
        /// Returns the first non-empty entry that converts. An entry whose conversion throws is
        /// skipped, so {"", bad, "true"} gives true. A null array or no usable entry gives false.
        /// </summary>
        public static bool getBooleanValueFromMultiplesValues(string[] values)
        {
            if (values == null) return false;
            for (int i = 0; i < values.Length; ++i)
                if (!CStringUtils.IsEmptyString(values[i]))
                {
                    try
                    {
                        return CObjUtils.SafeToBool(values[i]);
                    }
                    catch
                    {

                    }
                }
            return false;
        }
        /// <summary>
        /// Same scan as the boolean version. A null array or no usable entry gives -1.
        /// </summary>
        public static int getIntegerValueFromMultiplesValues(string[] values)
        {
            if (values == null) return -1;            
            for (int i = 0; i < values.Length; ++i)
                if (!CStringUtils.IsEmptyString(values[i]))
                {
                    try
                    {
                        return CNumberUtils.SafeToInt(values[i]);
                    }
                    catch
                    {                      
                    }
                }
            return -1;
        }
        /// <summary>
        /// Because this takes params, callers can append a literal as the last fallback. It returns
        /// null only when every entry is empty.
        /// </summary>
        public static string getStringValueFromMultipleValues(params string[] values)
        {
            if (values == null) return null;
            for (int i = 0; i < values.Length; ++i)
                if (!CStringUtils.IsEmptyString(values[i]))
            {
                try
                {
                    return CStringUtils.SafeToString(values[i]);
                }
                catch
                {                    
                }
            }
            return null;
        }
        /// <summary>
        /// Refreshes only the field tied to the changed attribute, and each branch returns after
        /// its update. An attribute that matches no branch changes nothing.
        /// </summary>
        protected override void UpdateDynamicProperty(IDalvidexDataHolder Host, CDalvidexPropData PropData, string AttrName)
        {
            string propertyField = PropData.PropName;
            if (AttrName.Equals(Utils.PROP_ATTR_LABELBOX, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_BORDER, StringComparison.InvariantCultureIgnoreCase))
            {
                // Both attributes default to true when empty. The box is kept unless one of them
                // is explicitly false, so LabelBox "false" with Border empty gives no box.
                if (!CStringUtils.ParseBoolValue(Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_LABELBOX), true) || !CStringUtils.ParseBoolValue(Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_BORDER), true))
                    bContentBox = false;
                else
                    bContentBox = true;
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_FORECOLOR, StringComparison.InvariantCultureIgnoreCase))
            {
                // If the field has no forecolor, the opaque black literal is used, so the result
                // is never null.
                sForecolor = getStringValueFromMultipleValues(Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_FORECOLOR), "#FF000000");               
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_BGCOLOR, StringComparison.InvariantCultureIgnoreCase))
            {
                // If the field has no background color, the fully transparent literal is used.
                sBGcolor = getStringValueFromMultipleValues(Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_BGCOLOR), "#00000000");              
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_BKIMAGEN, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_IMAGENBK, StringComparison.InvariantCultureIgnoreCase))
            {
                // Either attribute name triggers this update. BKIMAGEN takes precedence when both
                // are set.
                sBKImagen = getStringValueFromMultipleValues(Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_BKIMAGEN), Host.FieldPropertyValue(propertyField, Utils.PROP_ATTR_IMAGENBK));
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_TEXTFONT_NAME, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_FONTNAME, StringComparison.InvariantCultureIgnoreCase))
            {
                FontName = CDalvidexCss.getStringValueFromObjectAttrs(Host, propertyField, string.Empty, new string[] {
                    Utils.PROP_ATTR_TEXTFONT_NAME, Utils.PROP_ATTR_FONTNAME
                });
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_TEXT_FONT_SIZE, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_FONTSIZE, StringComparison.InvariantCultureIgnoreCase))
            {
                // Here an unset size goes to SafeToDouble with no explicit default.
                // ReadVisualProperties instead defaults to 8.
                FontSize = CNumberUtils.SafeToDouble(CDalvidexCss.getStringValueFromObjectAttrs(Host, propertyField, string.Empty, new string[] {
                    Utils.PROP_ATTR_TEXT_FONT_SIZE, Utils.PROP_ATTR_FONTSIZE
                }));
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_TEXT_FONT_BOLD, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_FONTBOLD, StringComparison.InvariantCultureIgnoreCase))
            {
                FontBold = CDalvidexCss.getBooleanValueFromMultipleValues(CDalvidexCss.getStringValueFromObjectAttrs(Host, propertyField, string.Empty, new string[] {
                    Utils.PROP_ATTR_TEXT_FONT_BOLD, Utils.PROP_ATTR_FONTBOLD
                }), Utils.FALSE_VALUE);              
                return;
            }
            if (AttrName.Equals(Utils.PROP_ATTR_TEXT_FONT_ITALIC, StringComparison.InvariantCultureIgnoreCase) || AttrName.Equals(Utils.PROP_ATTR_FONTITALIC, StringComparison.InvariantCultureIgnoreCase))
            {
                FontItalic = CDalvidexCss.getBooleanValueFromMultipleValues(CDalvidexCss.getStringValueFromObjectAttrs(Host, propertyField, string.Empty, new string[] {
                    Utils.PROP_ATTR_TEXT_FONT_ITALIC, Utils.PROP_ATTR_FONTITALIC
                }), Utils.FALSE_VALUE);               
                return;
            }
            if (AttrName.Equals(Utils.SLIDEVIEW_AUTOSLIDE_DELAY, StringComparison.InvariantCultureIgnoreCase))
            {
                // This reads with MASK_CONTENT_VISIBLE, not the mask given to the base. An unset
                // delay gives -1.
                AutoslideDelay = CNumberUtils.SafeToInt(PropData.GetVisualAttribute(Host, Utils.MASK_CONTENT_VISIBLE, "ContentAutoslideDelay"), -1);                
                return;
            }
            if (AttrName.Equals(Utils.SLIDEVIEW_SLIDE_CIRCULAR, StringComparison.InvariantCultureIgnoreCase))
            {
                SlideCircular = CStringUtils.ParseBoolValue(PropData.GetVisualAttribute(Host, Utils.MASK_CONTENT_VISIBLE, "ContentSlideCircular"), false);                               
            }
        }       
    }
}
