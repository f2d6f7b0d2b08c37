using System;
using System.Collections.Generic;

using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

using Dalvidex.DalvidexUtils;
using Dalvidex.Interfaces;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Common.Controls;

namespace Dalvidex.Css
{
    /// <summary>
    /// Static helpers of the style layer: reading field attributes with a prefix, and applying
    /// the style objects to the XAML elements of the field controls.
    /// </summary>
    public static class CDalvidexCss
    {
        /// <summary>
        /// Where applyPaddingToview reads the margins: the field's own attributes, or the
        /// attributes of the frame the field sits in.
        /// </summary>
        public enum NodeType
        {
            Property,
            Frame
        }

        /// <summary>
        /// Default size, in points, for fields whose definition gives none.
        /// </summary>
        public const double DEFAULT_FONT_SIZE = 8;

        #region Attribute reading

        /// <summary>
        /// Reads Prefix + AttrName of the field first and AttrName when that is empty, so a list
        /// ("grid-") value wins over the plain one.
        /// </summary>
        public static string getPropertyWithPrefix(IDalvidexDataHolder Holder, string PropName, string AttrName, string Prefix)
        {
            try
            {
                string Result = null;
                if (!CStringUtils.IsEmptyString(Prefix))
                    Result = Holder.FieldPropertyValue(PropName, Prefix + AttrName);
                if (CStringUtils.IsEmptyString(Result))
                    Result = Holder.FieldPropertyValue(PropName, AttrName);
                return Result;
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(typeof(CDalvidexCss), "DalvidexCss::getPropertyWithPrefix error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The first of the attributes that has a value, each read as getPropertyWithPrefix does.
        /// </summary>
        public static string getStringValueFromObjectAttrs(IDalvidexDataHolder Holder, string PropName, string Prefix, string[] AttrNames)
        {
            string Result = null;
            for (int i = 0; i < AttrNames.Length && CStringUtils.IsEmptyString(Result); ++i)
                Result = getPropertyWithPrefix(Holder, PropName, AttrNames[i], Prefix);
            return Result;
        }

        public static bool getBooleanValueFromMultipleValues(params string[] Values)
        {
            return CDalvidexCssContent.getBooleanValueFromMultiplesValues(Values);
        }

        public static int getIntegerFromBool(bool Value)
        {
            return Value ? 1 : 0;
        }

        #endregion

        #region Fonts

        /// <summary>
        /// Font sizes of the app definition are points; XAML sizes are pixels at 96 dpi
        /// (8 points give 10.67). Zero or less takes the default size.
        /// </summary>
        public static double CalculateFontSize(double Size)
        {
            if (Size <= 0 || double.IsNaN(Size))
                Size = DEFAULT_FONT_SIZE;
            return Size * 96.0 / 72.0;
        }

        /// <summary>
        /// A name with an extension is a font file of the app ("fonts" folder), named by the
        /// family its font node describes; any other name is a system font. Empty gives null.
        /// </summary>
        public static FontFamily LoadFont(string FontName, IDalvidexFileUtils FileUtils)
        {
            if (CStringUtils.IsEmptyString(FontName))
                return null;
            try
            {
                FontName = FontName.Trim();
                if (FileUtils == null || FontName.IndexOf('.') < 0)
                    return new FontFamily(FontName);

                string strFamily = FileUtils.GetFontDescription(FontName);
                if (CStringUtils.IsEmptyString(strFamily) || strFamily == FontName)
                    strFamily = System.IO.Path.GetFileNameWithoutExtension(FontName);
                return new FontFamily(FileUtils.GetAbsoluteFontsPath(FontName) + "#" + strFamily);
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(typeof(CDalvidexCss), "DalvidexCss::LoadFont error: {0}", e.Message);
                return null;
            }
        }

        static void ApplyFont(FrameworkElement Element, string FontName, IDalvidexFileUtils FileUtils, int FontSize, bool Bold, bool Italic)
        {
            FontFamily family = LoadFont(FontName, FileUtils);
            double size = CalculateFontSize(FontSize);
            FontWeight weight = Bold ? FontWeights.Bold : FontWeights.Normal;
            FontStyle style = Italic ? FontStyle.Italic : FontStyle.Normal;

            if (Element is Control control)
            {
                if (family != null) control.FontFamily = family;
                control.FontSize = size;
                control.FontWeight = weight;
                control.FontStyle = style;
            }
            else if (Element is TextBlock text)
            {
                if (family != null) text.FontFamily = family;
                text.FontSize = size;
                text.FontWeight = weight;
                text.FontStyle = style;
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Align is "left", "center" or "right", and/or "top", "center" or "bottom", joined by '|'
        /// ("center|top"). A single "center" centres both ways. Text elements also align their
        /// text horizontally.
        /// </summary>
        public static void applyGravityToView(FrameworkElement View, string Align)
        {
            if (View == null || CStringUtils.IsEmptyString(Align))
                return;

            string[] parts = Align.ToLowerInvariant().Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part == Utils.ALIGN_LEFT)
                    SetHorizontal(View, HorizontalAlignment.Left, TextAlignment.Left);
                else if (part == Utils.ALIGN_RIGHT)
                    SetHorizontal(View, HorizontalAlignment.Right, TextAlignment.Right);
                else if (part == Utils.ALIGN_TOP)
                    View.VerticalAlignment = VerticalAlignment.Top;
                else if (part == Utils.ALIGN_BOTTOM)
                    View.VerticalAlignment = VerticalAlignment.Bottom;
                else if (part == Utils.ALIGN_CENTER)
                {
                    // The first token is horizontal; a second "center" is vertical.
                    if (i == 0)
                        SetHorizontal(View, HorizontalAlignment.Center, TextAlignment.Center);
                    if (i > 0 || parts.Length == 1)
                        View.VerticalAlignment = VerticalAlignment.Center;
                }
            }
        }

        static void SetHorizontal(FrameworkElement View, HorizontalAlignment Align, TextAlignment Text)
        {
            View.HorizontalAlignment = Align;
            if (View is TextBlock tb) tb.TextAlignment = Text;
            else if (View is TextBox tx) tx.TextAlignment = Text;
        }

        /// <summary>
        /// Sets the margins the definition gives the field (lmargin, tmargin, rmargin, bmargin),
        /// resolved against the design resolution and the parent size; a plain number counts in
        /// character widths of FontWidth.
        /// </summary>
        public static void applyPaddingToview(FrameworkElement View, IDalvidexDataHolder Host, string PropName,
            double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight,
            double ResolutionWidth, double ResolutionHeight, double FontWidth, NodeType Type)
        {
            if (View == null || Host == null)
                return;
            try
            {
                Func<string, string> read = (attr) => (Type == NodeType.Frame)
                    ? Host.NodePropertyValue(Utils.PROP_ATTR_FRAME, PropName, attr)
                    : Host.FieldPropertyValue(PropName, attr);

                double l = CStringUtils.GetMarginFromString(read(Utils.PROP_ATTR_LMARGIN), ResolutionWidth, ParentWidth, ScreenWidth, FontWidth);
                double t = CStringUtils.GetMarginFromString(read(Utils.PROP_ATTR_TMARGIN), ResolutionHeight, ParentHeight, ScreenHeight, FontWidth);
                double r = CStringUtils.GetMarginFromString(read(Utils.PROP_ATTR_RMARGIN), ResolutionWidth, ParentWidth, ScreenWidth, FontWidth);
                double b = CStringUtils.GetMarginFromString(read(Utils.PROP_ATTR_BMARGIN), ResolutionHeight, ParentHeight, ScreenHeight, FontWidth);

                View.Margin = new Thickness(Math.Max(0, l), Math.Max(0, t), Math.Max(0, r), Math.Max(0, b));
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(typeof(CDalvidexCss), "DalvidexCss::applyPaddingToview error: {0}", e.Message);
            }
        }

        #endregion

        #region Formatting of the field elements

        static Brush BrushFromString(string ColorString, Color Default)
        {
            if (CStringUtils.IsEmptyString(ColorString))
                return CDalvidexColorUtils.GetSolidColorBrush(Default);
            try
            {
                return CDalvidexColorUtils.GetStaticBrush(ColorString, null);
            }
            catch
            {
                return CDalvidexColorUtils.GetSolidColorBrush(Default);
            }
        }

        /// <summary>
        /// The per-record overrides of the field ("Prop:forecolor", "Prop:bgcolor",
        /// "Prop:border-color") that hold a valid colour.
        /// </summary>
        static string CachedColor(IEnumerable<KeyValuePair<string, string>> Cache, string Attr, string Default)
        {
            if (Cache == null)
                return Default;
            foreach (var kvp in Cache)
                if (kvp.Key.EndsWith(":" + Attr, StringComparison.OrdinalIgnoreCase) && ColorFromString.IsHexColor(kvp.Value))
                    return kvp.Value;
            return Default;
        }

        static Thickness BorderThickness(CDalvidexCssTextBox Css)
        {
            if (!Css.bTextBorder)
                return new Thickness(0);
            return new Thickness(getIntegerFromBool(Css.bTextBorderLeft), getIntegerFromBool(Css.bTextBorderTop),
                getIntegerFromBool(Css.bTextBorderRight), getIntegerFromBool(Css.bTextBorderBottom));
        }

        /// <summary>
        /// Text and background colour by state (disabled, focused, enabled), with the record's
        /// overrides, and the border of the edit element.
        /// </summary>
        static void ApplyEditColors(Control Edit, CDalvidexCssTextBox Css, bool Enabled, bool Focused, IEnumerable<KeyValuePair<string, string>> Cache)
        {
            string fore = !Enabled ? Css.sTextForecolorDisable : (Focused ? Css.sTextForecolorFocus : Css.sTextForecolorEnable);
            string back = !Enabled ? Css.sTextBGColorDisable : (Focused ? Css.sTextBGColorFocus : Css.sTextBGColorEnable);
            Edit.Foreground = BrushFromString(CachedColor(Cache, "forecolor", fore), Colors.Black);
            Edit.Background = BrushFromString(CachedColor(Cache, "bgcolor", back), Colors.White);
            Edit.BorderBrush = BrushFromString(CachedColor(Cache, "border-color", CStringUtils.IsEmptyString(Css.sTextBorderColor) ? Css.sBorderColor : Css.sTextBorderColor), Colors.Black);
            Edit.BorderThickness = BorderThickness(Css);
        }

        static TextAlignment ParseTextAlignment(string Align)
        {
            string a = (Align ?? string.Empty).ToLowerInvariant();
            if (a.StartsWith(Utils.ALIGN_RIGHT, StringComparison.Ordinal)) return TextAlignment.Right;
            if (a.StartsWith(Utils.ALIGN_CENTER, StringComparison.Ordinal)) return TextAlignment.Center;
            return TextAlignment.Left;
        }

        /// <summary>
        /// Label font, colours, wrapping and alignment; the background goes on the container.
        /// </summary>
        public static void applyFormatToLabel(TextBlock Label, Panel Container, CDalvidexCssTextBox Css, double ParentWidth, double ScreenWidth)
        {
            if (Label == null || Css == null)
                return;
            ApplyFont(Label, Css.LabelFontName, Css.FileUtils, Css.nLabelFontSize, Css.bLabelFontBold, Css.bLabelFontItalic);
            if (Css.bLabelFontUn)
                Label.TextDecorations = TextDecorations.Underline;
            Label.Foreground = BrushFromString(Css.sLabelForecolor, Colors.Black);
            if (Container != null && !CStringUtils.IsEmptyString(Css.sLabelBGcolor))
                Container.Background = BrushFromString(Css.sLabelBGcolor, Colors.Transparent);
            Label.TextWrapping = Css.LabelWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            if (Css.fixedLines && Css.lines > 0)
                Label.MaxLines = Css.lines;
            Label.TextAlignment = ParseTextAlignment(Css.LabelAlign);
        }

        /// <summary>
        /// Font, wrapping and alignment of the button caption. Colours, borders and the icon are
        /// set by the button control itself.
        /// </summary>
        public static void applyFormatToButton(Button Button, TextBlock Label, CDalvidexCssButton Css, double ParentWidth, double ScreenWidth)
        {
            if (Css == null)
                return;
            if (Button != null)
                ApplyFont(Button, Css.LabelFontName, Css.FileUtils, Css.nLabelFontSize, Css.bLabelFontBold, Css.bLabelFontItalic);
            if (Label != null)
            {
                ApplyFont(Label, Css.LabelFontName, Css.FileUtils, Css.nLabelFontSize, Css.bLabelFontBold, Css.bLabelFontItalic);
                if (Css.bLabelFontUn)
                    Label.TextDecorations = TextDecorations.Underline;
                Label.TextWrapping = Css.LabelWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
                Label.TextAlignment = ParseTextAlignment(CStringUtils.IsEmptyString(Css.LabelAlign) ? Utils.ALIGN_CENTER : Css.LabelAlign);
            }
        }

        /// <summary>
        /// Font of the check box caption (a CheckBox, or the TextBlock beside an image check) and
        /// the label background on the container.
        /// </summary>
        public static void applyFormatToCheckbox(FrameworkElement Element, Panel Container, CDalvidexCssTextBox Css, double ParentWidth, double ScreenWidth)
        {
            if (Element == null || Css == null)
                return;
            ApplyFont(Element, Css.LabelFontName, Css.FileUtils, Css.nLabelFontSize, Css.bLabelFontBold, Css.bLabelFontItalic);
            if (Element is TextBlock tb && Css.bLabelFontUn)
                tb.TextDecorations = TextDecorations.Underline;
            if (Container != null && !CStringUtils.IsEmptyString(Css.sLabelBGcolor))
                Container.Background = BrushFromString(Css.sLabelBGcolor, Colors.Transparent);
        }

        /// <summary>
        /// Text colours by state (disabled, focused, enabled), the record's colour overrides,
        /// border, font, alignment, watermark, tooltip, length and lines of an edit box.
        /// </summary>
        public static void applyFormatToTextBox(TextBox Edit, CDalvidexCssTextBox Css, bool Enabled, bool Focused, IEnumerable<KeyValuePair<string, string>> Cache)
        {
            if (Edit == null || Css == null)
                return;

            ApplyEditColors(Edit, Css, Enabled, Focused, Cache);

            ApplyFont(Edit, Css.TextFontName, Css.FileUtils, Css.nTextFontSize, Css.bTextFontBold, Css.bTextFontItalic);
            Edit.TextAlignment = ParseTextAlignment(Css.TextAlign);
            Edit.PlaceholderText = Css.Watermark ?? string.Empty;
            ToolTipService.SetToolTip(Edit, CStringUtils.IsEmptyString(Css.Tooltip) ? null : Css.Tooltip);
            Edit.IsSpellCheckEnabled = Css.SpellChecking;
            if (Css.Size > 0)
                Edit.MaxLength = Css.Size;
            bool multiline = Css.lines > 1;
            Edit.AcceptsReturn = multiline;
            Edit.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        /// <summary>
        /// The same colours, border and font as an edit box.
        /// </summary>
        public static void applyFormatToPasswordBox(PasswordBox Edit, CDalvidexCssTextBox Css, bool Enabled, bool Focused, IEnumerable<KeyValuePair<string, string>> Cache)
        {
            if (Edit == null || Css == null)
                return;

            ApplyEditColors(Edit, Css, Enabled, Focused, Cache);
            ApplyFont(Edit, Css.TextFontName, Css.FileUtils, Css.nTextFontSize, Css.bTextFontBold, Css.bTextFontItalic);
            Edit.PlaceholderText = Css.Watermark ?? string.Empty;
            if (Css.Size > 0)
                Edit.MaxLength = Css.Size;
        }

        /// <summary>
        /// A linked field: its edit box as any other, and the link button in the same colours.
        /// </summary>
        public static void ApplyFormatToMappedField(TextBox Edit, Button Link, CDalvidexCssTextBox Css, bool Enabled, bool Focused, IEnumerable<KeyValuePair<string, string>> Cache)
        {
            applyFormatToTextBox(Edit, Css, Enabled, Focused, Cache);
            if (Link == null || Edit == null)
                return;
            Link.Foreground = Edit.Foreground;
            Link.Background = Edit.Background;
            Link.BorderBrush = Edit.BorderBrush;
            Link.BorderThickness = Edit.BorderThickness;
            Link.IsEnabled = Enabled;
        }

        /// <summary>
        /// A drop list: colours, border and font as an edit box, the border panel's background,
        /// and the spinner image (when given) decoded at its width and height.
        /// </summary>
        public static void applyFormatToCombo(CustomComboBox List, Panel Border, CDalvidexCssTextBox Css, bool Enabled, bool Focused,
            double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight,
            IRandomAccessStream Image, string ImageWidth, string ImageHeight)
        {
            if (List == null || Css == null)
                return;

            ApplyEditColors(List, Css, Enabled, Focused, null);
            List.IsEnabled = Enabled;
            ApplyFont(List, Css.TextFontName, Css.FileUtils, Css.nTextFontSize, Css.bTextFontBold, Css.bTextFontItalic);
            if (Border != null)
                Border.Background = List.Background;

            if (Image != null)
            {
                BitmapImage bmp = new BitmapImage();
                double w = CStringUtils.GetDimesionFromString(ImageWidth, Css.ResolutionWidth, ParentWidth, ScreenWidth);
                double h = CStringUtils.GetDimesionFromString(ImageHeight, Css.ResolutionHeight, ParentHeight, ScreenHeight);
                if (w > 0) bmp.DecodePixelWidth = (int)w;
                if (h > 0) bmp.DecodePixelHeight = (int)h;
                bmp.SetSource(Image);
                List.ImageSource = bmp;
            }
        }

        #endregion
    }
}
