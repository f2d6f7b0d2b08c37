using System;
using System.Runtime.CompilerServices;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Dalvidex.Css;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Binds a text, number or date field of a list row: the value, and the look of its label and
    /// text box, read from the field's list style (the "grid-" attributes).
    /// </summary>
    public class CListViewEditControlBinder : CDalvidexUiControlBinder
    {
        protected CDalvidexWrtAppBase m_uiapp;
        protected CDalvidexCssTextBox m_cssObj;

        public CListViewEditControlBinder(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData, CDalvidexUiAttrBinder Owner)
            : base(PropData, Owner)
        {
            m_uiapp = UiApp;
            m_cssObj = m_uiapp.BuildCssObj(Owner.Owner, PropData, PropData.PropName, Utils.MASK_LIST_VISIBLE, typeof(CDalvidexCssTextBox)) as CDalvidexCssTextBox;
        }

        public override object BindAttribute(string AttrName)
        {
            switch (AttrName)
            {
                case "Value":                   return Value;
                case "Visible":                 return IsHidden() ? Visibility.Collapsed : Visibility.Visible;
                case "IsReadOnly":              return IsReadOnly();
                case "Width":                   return GetWidth();
                case "Height":                  return GetHeight();
                case "TextWidth":               return TextWidth();
                case "LabelWidth":              return LabelWidth();
                case "Margin":                  return GetMargin();
                case "TextPadding":             return GetPadding();
                case "BorderThickness":         return GetBorderThickness();
                case "TextBorderColor":         return ColorBrush(CStringUtils.IsEmptyString(m_cssObj.sTextBorderColor) ? m_cssObj.sBorderColor : m_cssObj.sTextBorderColor, Colors.Black);
                case "TextBackground":          return ColorBrush(IsReadOnly() ? m_cssObj.sTextBGColorDisable : m_cssObj.sTextBGColorEnable, Colors.Transparent);
                case "TextForeground":          return ColorBrush(IsReadOnly() ? m_cssObj.sTextForecolorDisable : m_cssObj.sTextForecolorEnable, Colors.Black);
                case "TextAlignment":           return TextAlign(m_cssObj.TextAlign);
                case "TextVerticalAlignment":   return VerticalAlignment.Center;
                case "TextWrapping":            return (m_cssObj.lines > 1) ? TextWrapping.Wrap : TextWrapping.NoWrap;
                case "TextFontFamily":          return Font(m_cssObj.TextFontName);
                case "TextFontSize":            return CDalvidexCss.CalculateFontSize(m_cssObj.nTextFontSize);
                case "TextFontStyle":           return m_cssObj.bTextFontItalic ? FontStyle.Italic : FontStyle.Normal;
                case "TextFontWeight":          return m_cssObj.bTextFontBold ? FontWeights.Bold : FontWeights.Normal;
                case "LabelBackground":         return ColorBrush(m_cssObj.sLabelBGcolor, Colors.Transparent);
                case "LabelForeground":         return ColorBrush(m_cssObj.sLabelForecolor, Colors.Black);
                case "LabelFontFamily":         return Font(m_cssObj.LabelFontName);
                case "LabelFontSize":           return CDalvidexCss.CalculateFontSize(m_cssObj.nLabelFontSize);
                case "LabelFontStyle":          return m_cssObj.bLabelFontItalic ? FontStyle.Italic : FontStyle.Normal;
                case "LabelFontWeight":         return m_cssObj.bLabelFontBold ? FontWeights.Bold : FontWeights.Normal;
                case "LabelHorizontalAlignment":return LabelAlignment();
                case "LabelVerticalAlignment":  return VerticalAlignment.Center;
                default:                        return null;
            }
        }

        #region Visibility and edit state

        /// <summary>
        /// The field's disable-visible formula, waited on until it has its value.
        /// </summary>
        protected bool IsHidden()
        {
            if (DisableVisible == null)
                return false;
            while (DisableVisible.Dirty)
                DisableVisible.Wait(100);
            return DisableVisible.BoolValue;
        }

        /// <summary>
        /// Locked fields and fields whose disable-edit formula holds are read only. The formula's
        /// evaluator is made once, in LoadLayoutProperties.
        /// </summary>
        protected bool IsReadOnly()
        {
            if (m_cssObj != null && m_cssObj.Locked)
                return true;
            if (DisableEdit == null)
                return false;
            while (DisableEdit.Dirty)
                DisableEdit.Wait(100);
            return DisableEdit.BoolValue;
        }

        #endregion

        #region Sizes

        /// <summary>
        /// Width the field can take: its frame's width, else the row's.
        /// </summary>
        protected double AvailableWidth()
        {
            if (Container is CDalvidexFrameControlBinder frame)
                return frame.GetWidth();
            return m_owner.Width;
        }

        protected double AvailableHeight()
        {
            if (Container is CDalvidexFrameControlBinder frame)
                return frame.Height;
            return m_owner.Height;
        }

        /// <summary>
        /// An empty, unparsable or negative size is NaN, so the element sizes itself.
        /// </summary>
        static double PositiveOrNaN(double Value)
        {
            return (double.IsNaN(Value) || Value < 0) ? double.NaN : Value;
        }

        protected double GetWidth()
        {
            return PositiveOrNaN(CStringUtils.GetDimesionFromString(m_cssObj.sWidth, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN));
        }

        protected double GetHeight()
        {
            return PositiveOrNaN(CStringUtils.GetDimesionFromString(m_cssObj.sHeight, m_uiapp.ResolutionHeight, AvailableHeight(), m_uiapp.ScreenHeight, double.NaN));
        }

        /// <summary>
        /// The label is hidden (width 0) when its width is empty or "0"; otherwise its width
        /// resolves like any other size.
        /// </summary>
        protected double LabelWidth()
        {
            if (CStringUtils.IsEmptyString(m_cssObj.sLabelWidth) || m_cssObj.sLabelWidth.Equals("0", StringComparison.Ordinal))
                return 0;
            double width = CStringUtils.GetDimesionFromString(m_cssObj.sLabelWidth, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN);
            return (double.IsNaN(width) || width < 0) ? 0 : width;
        }

        /// <summary>
        /// The text box takes the field width less the label; NaN when the field has no width.
        /// </summary>
        protected double TextWidth()
        {
            double width = GetWidth();
            if (double.IsNaN(width))
                return width;
            return Math.Max(0, width - LabelWidth());
        }

        protected Thickness GetMargin()
        {
            return new Thickness(
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.lMargin, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.tMargin, m_uiapp.ResolutionHeight, AvailableHeight(), m_uiapp.ScreenHeight, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.rMargin, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.bMargin, m_uiapp.ResolutionHeight, AvailableHeight(), m_uiapp.ScreenHeight, double.NaN)));
        }

        protected Thickness GetPadding()
        {
            return new Thickness(
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.LeftPadding, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.TopPadding, m_uiapp.ResolutionHeight, AvailableHeight(), m_uiapp.ScreenHeight, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.RightPadding, m_uiapp.ResolutionWidth, AvailableWidth(), m_uiapp.ScreenWidth, double.NaN)),
                Math.Max(0, CStringUtils.GetMarginFromString(m_cssObj.BottomPadding, m_uiapp.ResolutionHeight, AvailableHeight(), m_uiapp.ScreenHeight, double.NaN)));
        }

        /// <summary>
        /// One pixel on each side the style draws; none without a text border.
        /// </summary>
        protected Thickness GetBorderThickness()
        {
            if (!m_cssObj.bTextBorder)
                return new Thickness(0);
            return new Thickness(CDalvidexCss.getIntegerFromBool(m_cssObj.bTextBorderLeft), CDalvidexCss.getIntegerFromBool(m_cssObj.bTextBorderTop),
                CDalvidexCss.getIntegerFromBool(m_cssObj.bTextBorderRight), CDalvidexCss.getIntegerFromBool(m_cssObj.bTextBorderBottom));
        }

        #endregion

        #region Colours, fonts and alignment

        protected static Brush ColorBrush(string ColorString, Color Default)
        {
            if (!CStringUtils.IsEmptyString(ColorString))
            {
                try
                {
                    return CDalvidexColorUtils.GetStaticBrush(ColorString, null);
                }
                catch
                {
                }
            }
            return CDalvidexColorUtils.GetSolidColorBrush(Default);
        }

        /// <summary>
        /// The style's font, or the XAML default font when it names none.
        /// </summary>
        protected FontFamily Font(string FontName)
        {
            return CDalvidexCss.LoadFont(FontName, m_cssObj.FileUtils) ?? new FontFamily("XamlAutoFontFamily");
        }

        protected static TextAlignment TextAlign(string Align)
        {
            string a = (Align ?? string.Empty).ToLowerInvariant();
            if (a.StartsWith(Utils.ALIGN_RIGHT, StringComparison.Ordinal)) return TextAlignment.Right;
            if (a.StartsWith(Utils.ALIGN_CENTER, StringComparison.Ordinal)) return TextAlignment.Center;
            return TextAlignment.Left;
        }

        protected HorizontalAlignment LabelAlignment()
        {
            switch (TextAlign(m_cssObj.LabelAlign))
            {
                case TextAlignment.Right: return HorizontalAlignment.Right;
                case TextAlignment.Center: return HorizontalAlignment.Center;
                default: return HorizontalAlignment.Left;
            }
        }

        #endregion

        /// <summary>
        /// Makes the evaluator of the field's disable-edit formula once.
        /// </summary>
        public override void LoadLayoutProperties()
        {
            if (DisableEdit == null && m_propdata.DisableEdit != null)
            {
                DisableEdit = new CDalvidexEvalData(m_propdata.DisableEdit, Owner.Owner);
                DisableEdit.Evaluate();
            }
        }

        /// <summary>
        /// Re-reads the dynamic style attributes against the current row.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Refresh()
        {
            if (m_cssObj != null)
                m_cssObj.UpdateDynamicProperties(m_owner.Owner, m_propdata);
        }
    }
}
