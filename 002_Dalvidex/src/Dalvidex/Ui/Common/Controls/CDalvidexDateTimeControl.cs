/*
 * A date and time editor bound to one property of a data object. It shows the value through a
 * CalendarDatePicker, a TimePicker and a read-only TextBlock. CreateView reads CSS and layout
 * settings, sizes and styles these parts, loads the stored value and then picks which pickers to
 * show from the property's type. Picker edits are written back to the data object and reported
 * through the app's OnValueChange. m_bInternalChange is raised while code pushes values into the
 * pickers, so the change handlers do not write those values back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Dalvidex.Css;
using Dalvidex.Interfaces;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common.Controls
{
    public sealed partial class CDalvidexDateTimeControl : CDalvidexUiXamlControl
    {
        /// <summary>
        /// Passes no app to the base class and leaves the picker's date format at its default.
        /// </summary>
        public CDalvidexDateTimeControl():
            base(null)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the calendar picker's display format from the first pattern of the shared
        /// short-date formatter.
        /// </summary>
        public CDalvidexDateTimeControl(CDalvidexWrtAppBase UiApp):
            base(UiApp)
        {
            InitializeComponent();
            picker.DateFormat = CObjectDeveloper.ShortDateFormatter.Patterns[0];
        }

        #region Public Variable

        /// <summary>
        /// Built in CreateView. Refresh calls it without a null check, so CreateView must run
        /// first.
        /// </summary>
        private CDalvidexCssTextBox m_cssObj = null;
        /// <summary>
        /// Holds whatever SafeToDate makes of the last value given to the Value setter.
        /// </summary>
        private DateTime? m_value;
        /// <summary>
        /// True while RefreshValue fills the pickers. Each picker change handler returns at once
        /// while it is set.
        /// </summary>
        private bool m_bInternalChange;
        /// <summary>
        /// Set in applyFormatToDatePicker: true only when the property type starts with "T" and its
        /// mask is exactly "Hh#:#Mm".
        /// </summary>
        private bool m_bOnlyTime;
        /// <summary>
        /// Set in applyFormatToDatePicker: true only when the property type is exactly "DT".
        /// </summary>
        private bool m_bHasTime;

        #endregion

        #region Public Properties

        /// <summary>
        /// The getter reads straight from the data object. The setter only stores the converted
        /// date in m_value and never writes to the data object.
        /// </summary>
        public override object Value
        {
            get { return m_objItem[m_strPropName]; }
            set { m_value = CObjUtils.SafeToDate(value); }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Wires nothing. The change handlers are attached elsewhere.
        /// </summary>
        public override void Wire() { }

        /// <summary>
        /// Builds the control in stages: base setup, CSS, label, sizing, padding, picker styling,
        /// value load, visibility and resize. Any exception is logged and swallowed, so a failure
        /// can leave the control partly built.
        /// </summary>
        public override void CreateView(IEditBaseContent Parent, CDalvidexDataObject Host, CDalvidexDataLayout Layout, bool Start, bool End, bool Last, bool DisableEdit, double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight, int Factor, string ParentAlign)
        {

            try
            {
                base.CreateView(Parent, Host, Layout, Start, End, Last, DisableEdit, ParentWidth, ParentHeight, ScreenWidth, ScreenHeight, Factor, ParentAlign);

                var nLength = CNumberUtils.SafeToInt(m_objItem.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_SIZE), m_nFieldSize);
                var strPropTitle = m_objItem.PropertyTitle(m_strPropName);

                var FixedWidth = CStringUtils.ParseBoolValue(m_objItem.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_FIXEDTEXT), false);
                // Captured here but applied only after the value has been loaded.
                var Hide = m_layout.IsHidden;

                // CSS ===========================================================
                m_cssObj = m_uiapp.BuildCssObj(m_objItem, m_propData, m_propData.PropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssTextBox)) as CDalvidexCssTextBox;
                // The CSS lock or the caller's DisableEdit both locks and disables editing. A
                // disabled layout only disables.
                m_bLocked = m_bDisableEdit = m_cssObj.Locked || DisableEdit;

                // A disabled layout sets only m_bDisableEdit. m_bLocked keeps the value from the
                // CSS lock and DisableEdit.
                if (!m_bDisableEdit)
                    m_bDisableEdit = m_layout.IsDisabled;

                // Totals passed to Resize at the end. They stay 0 when the label is collapsed.
                double nextPlaceholderWidth = 0;
                double nextPlaceholderHeight = 0;
                // The label is shown only when the CSS gives a label width that is neither empty
                // nor "0".
                if (!CStringUtils.IsEmptyString(m_cssObj.sLabelWidth) && !m_cssObj.sLabelWidth.Equals("0"))
                {
                    label.UiApp = m_uiapp;
                    label.CreateView(m_parent, m_objItem, m_layout, true, true, false, m_bDisableEdit, m_dParentWidth, m_dParentHeight, m_dScreenWidth, m_dScreenHeight, m_nFactor, m_strParentAlign);
                    var info = new FontMetrics(label.Label);
                    // The label's measured text width is passed as the last argument when its CSS
                    // width string is resolved.
                    label.Width = CStringUtils.GetDimesionFromString(m_cssObj.sLabelWidth, m_cssObj.ResolutionWidth, ParentWidth, ScreenWidth, info.width);
                    label.Visibility = Visibility.Visible;
                    nextPlaceholderWidth += label.Width;
                    nextPlaceholderHeight += label.Height;
                }
                else
                    label.Visibility = Visibility.Collapsed;

                // NaN is the fallback for a missing size. Because NaN > 0 is false, a missing
                // width or height leaves the later sizing blocks unused.
                var nWidth = CStringUtils.GetDimesionFromString(m_cssObj.sWidth, m_uiapp.ResolutionWidth, m_dParentWidth, m_dScreenWidth, double.NaN);
                var nHeight = CStringUtils.GetDimesionFromString(m_cssObj.sHeight, m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, double.NaN);

                TextBlock userValue = rovalue;
                // The text block and the time picker are both tagged with the property name.
                userValue.Tag = time.Tag = m_strPropName;

                // CSS ===========================================================
                FontMetrics canvasSize = new FontMetrics(rovalue);
                CDalvidexCss.applyPaddingToview(this, m_objItem, m_strPropName, m_dParentWidth, m_dParentHeight, m_dScreenWidth, m_dScreenHeight, m_uiapp.ResolutionWidth, m_uiapp.ResolutionHeight, canvasSize.width, CDalvidexCss.NodeType.Property);
                CDalvidexCss.applyGravityToView(rovalue, m_cssObj.TextAlign);

                // A side whose CSS padding string is empty keeps 0.
                var left = 0.0;
                var top = 0.0;
                var right = 0.0;
                var bottom = 0.0;

                if (!CStringUtils.IsEmptyString(m_cssObj.LeftPadding))
                    left = CStringUtils.GetDimesionFromString(m_cssObj.LeftPadding, m_uiapp.ResolutionWidth, m_dParentWidth, m_dScreenWidth, double.NaN);

                if (!CStringUtils.IsEmptyString(m_cssObj.TopPadding))
                    top = CStringUtils.GetDimesionFromString(m_cssObj.TopPadding, m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, double.NaN);

                if (!CStringUtils.IsEmptyString(m_cssObj.RightPadding))
                    right = CStringUtils.GetDimesionFromString(m_cssObj.RightPadding, m_uiapp.ResolutionWidth, m_dParentWidth, m_dScreenWidth, double.NaN);

                if (!CStringUtils.IsEmptyString(m_cssObj.BottomPadding))
                    bottom = CStringUtils.GetDimesionFromString(m_cssObj.BottomPadding, m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, double.NaN);

                // The resolved padding goes on the border panel that wraps the pickers.
                border.Padding = new Thickness(left, top, right, bottom);

                // Controls Style

                time.Style = Application.Current.Resources["DalvidexTimePickerStyle"] as Style;
                // Fixed bounds for the time picker. The sizing block below may replace MaxWidth.
                time.MinWidth = 100;
                time.MaxWidth = 200;

                // On first creation m_bOnlyTime still holds its default, because
                // applyFormatToDatePicker sets it further down. ShowControls decides the final
                // visibility.
                if (!m_bOnlyTime)
                {
                    time.Visibility = Visibility.Collapsed;
                }
                else
                {
                    time.Visibility = Visibility.Visible;
                    picker.Visibility = Visibility.Collapsed;
                }

                // Enabled only when editing is neither disabled nor locked.
                time.IsEnabled = (!m_bDisableEdit && !m_bLocked);

                // Besides styling, this call sets m_bOnlyTime and m_bHasTime, which the sizing
                // below and ShowControls depend on.
                applyFormatToDatePicker(picker, border, m_cssObj, !m_bDisableEdit, false);
                CDalvidexCss.applyGravityToView(time, m_cssObj.TextAlign);

                // Example: CSS width 301 becomes 300. columnMax is 295, and a label 95 wide leaves
                // 200. A date-and-time property gives each part (200/2)-2-1 = 97. Any other
                // property gives its parts 199.
                if (nWidth > 0)
                {
                    nWidth--;
                    LayoutRoot.Width = nWidth;
                    var columnMax = nWidth - 5;

                    // A label with no explicit width (NaN) takes nothing from the column.
                    if (!double.IsNaN(label.Width))
                        columnMax -= label.Width;

                    border.Width = nWidth;

                    if (m_bHasTime && !m_bOnlyTime)
                    {
                        var nValue = (columnMax / 2) - 2;
                        rovalue.Width = time.Width = picker.Width = nValue - 1;
                    }
                    else
                    {
                        time.MaxWidth = time.Width = columnMax - 1;
                        time.Margin = new Thickness(0);
                        rovalue.Width = columnMax - 1;
                        picker.Width = columnMax - 1;
                    }
                }

                // One height is used for the root, the border and the label.
                if (nHeight > 0)
                {
                    LayoutRoot.Height = border.Height = label.Height = nHeight;
                }

                // Loads the value before visibility, alignment and resize are applied.
                RefreshValue();

                if (Hide)
                    Visibility = Visibility.Collapsed;
                else
                    Visibility = Visibility.Visible;

                // Alignment, picker visibility, resize and completion follow in this order.
                // ShowControls comes after the value load, so its visibility choice is the one
                // that stays.
                CDalvidexCss.applyGravityToView(this, m_strParentAlign);
                ShowControls();
                Resize(nextPlaceholderWidth, nextPlaceholderHeight);
                CreateComplete();

            }
            catch (Exception Ex)
            {
                // Errors are only logged. The caller sees no exception.
                LoggerManager.DebugLog(GetType(), String.Format("DalvidexDateTimeControl::CreateView Error: {0}", Ex.Message));
            }
            finally
            {
                // Clears the flag even if RefreshValue was interrupted by an exception.
                m_bInternalChange = false;
            }
        }

        /// <summary>
        /// Copies the stored value into the text block and pickers. The internal-change flag is
        /// held for the whole update so the picker events it triggers are ignored.
        /// </summary>
        private void RefreshValue()
        {
            object sValue = null;
            sValue = Host[m_strPropName];
            m_bInternalChange = true;
            rovalue.Text = String.Empty;

            // A DateTime value fills the text with the short date and sets both pickers. Any other
            // value is shown as text and clears the calendar date.
            if (rovalue.Visibility == Visibility.Visible || picker.Visibility == Visibility.Visible)
            {
                Value = null;
                if (sValue is DateTime)
                {
                    Value = (sValue as DateTime?).Value;
                    DateTime dt = (DateTime)sValue;

                    rovalue.Text = CObjectDeveloper.ShortDateFormatter.Format(dt);
                    picker.Date = dt;
                    time.Time = dt.TimeOfDay;
                }
                else
                {
                    rovalue.Text = CStringUtils.SafeToString(sValue);
                    picker.Date = null;
                }
            }

            // Time part. A string such as "14:30" parses to 14 hours 30 minutes, and an empty
            // value gives midnight. The long time text, or the raw value, is appended after any
            // date text.
            if(time.Visibility == Visibility.Visible || m_bOnlyTime)
            {
                var str = CStringUtils.SafeToString(sValue);

                if(!CStringUtils.IsEmptyString(str))
                    time.Time = TimeSpan.Parse(CStringUtils.SafeToString(sValue));
                else
                    time.Time = TimeSpan.FromHours(0);

                if (sValue is DateTime)
                {
                    DateTime dt = (DateTime)sValue;
                    rovalue.Text += CObjectDeveloper.LongTimeFormatter.Format(dt);
                }
                else
                {
                    rovalue.Text += CStringUtils.SafeToString(sValue);
                }
            }

            // Cleared only when the method gets here. An exception thrown above leaves it set
            // until the next reset.
            m_bInternalChange = false;
        }

        /// <summary>
        /// Writes the value on a thread-pool thread. If the data object's setter throws, the error
        /// number and description are taken from the app's error object. The report and Refresh
        /// then run on the UI dispatcher. Being async void, callers cannot await it or see its
        /// exceptions.
        /// </summary>
        private async void SetValue(object value)
        {
            int nCode = 0;
            string strCode = null;
            await Task.Run(() =>
            {
                try
                {
                    // The Value setter runs first and caches the date. Then the data object is
                    // written.
                    m_objItem[m_strPropName] = Value = value;
                }
                catch (Exception)
                {
                    nCode = m_uiapp.DalvidexApp.Error.Number;
                    strCode = m_uiapp.DalvidexApp.Error.Description;
                }
            }).ContinueWith(async c =>
            {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    m_uiapp.OnValueChange(this, nCode, strCode);
                    Refresh();
                });
            });
        }

        /// <summary>
        /// Applies CSS fonts, colours and borders to the pickers and text, and decides the
        /// time-only and date-time modes. Failures are logged and the rest of the styling is
        /// skipped.
        /// </summary>
        private void applyFormatToDatePicker(CalendarDatePicker picker, StackPanel border, CDalvidexCssTextBox cssObj, bool bEnable, bool bFocus)
        {
            // With no CSS object or picker, nothing is styled and the mode flags keep their
            // previous values.
            if (cssObj == null || picker == null) return;

            try
            {
                var hasBorder = cssObj.bTextBorder;
                var hasBorderLeft = cssObj.bTextBorderLeft;
                var hasBorderTop = cssObj.bTextBorderTop;
                var hasBorderRight = cssObj.bTextBorderRight;
                var hasBorderBottom = cssObj.bTextBorderBottom;

                var bFontBold = cssObj.bTextFontBold;
                var bFontUn = cssObj.bTextFontUn;
                var bFontItalic = cssObj.bTextFontItalic;
                var bTextShadow = cssObj.bTextShadow;
                var nFontSize = cssObj.nTextFontSize;
                var nLength = cssObj.nTextFieldSize;
                var collTypeProp = m_objItem.OwnerCollection.PropType(m_strPropName);
                m_bOnlyTime = collTypeProp.StartsWith("T", StringComparison.Ordinal) && 
                               "Hh#:#Mm".Equals(m_objItem.FieldPropertyValue(m_strPropName, Utils.COLL_MASK), StringComparison.Ordinal);
                m_bHasTime = collTypeProp.Equals("DT", StringComparison.Ordinal); // datetime

                // A tooltip made only of whitespace clears the tooltip.
                if (!CStringUtils.IsEmptyString(cssObj.Tooltip.Trim()))
                    ToolTipService.SetToolTip(picker, cssObj.Tooltip);
                else
                    ToolTipService.SetToolTip(picker, null);

                // With no font name, the pickers keep their font. A custom font is applied only
                // when LoadFont returns one.
                FontFamily font = null;
                // Font Family
                if (CStringUtils.IsEmptyString(cssObj.LabelFontName))
                    font = picker.FontFamily;
                else
                {
                    var fileUtils = cssObj.FileUtils;
                    if (fileUtils != null)
                    {
                        var custom = CDalvidexCss.LoadFont(cssObj.LabelFontName, fileUtils);
                        if (custom != null)
                            time.FontFamily = picker.FontFamily = rovalue.FontFamily = custom;
                    }
                }

                // Font Weight
                time.FontWeight = picker.FontWeight = rovalue.FontWeight = bFontBold ? FontWeights.Bold : FontWeights.Normal;
                time.FontStyle = picker.FontStyle = rovalue.FontStyle = bFontItalic ? FontStyle.Italic : FontStyle.Normal;
                time.FontSize = picker.FontSize = rovalue.FontSize = CDalvidexCss.CalculateFontSize(nFontSize);

                // State picks the colour set: disabled first, then focus, then enabled. An empty
                // code keeps black, and a parse failure falls back to black.
                var foreColor = Colors.Black;
                try
                {
                    string sColorCode;

                    if (!bEnable)
                        sColorCode = cssObj.sTextForecolorDisable;
                    else if (bFocus)
                        sColorCode = cssObj.sTextForecolorFocus;
                    else
                        sColorCode = cssObj.sTextForecolorEnable;

                    if (!CStringUtils.IsEmptyString(sColorCode))
                        foreColor = ColorFromString.parseColor(sColorCode);

                    picker.Foreground = CDalvidexColorUtils.GetSolidColorBrush(foreColor);
                }
                catch
                {
                    foreColor = Colors.Black;
                }

                // The border uses the foreground colour unless the CSS gives its own, or when that
                // colour fails to parse.
                var borderColor = foreColor;
                try
                {
                    if (!string.IsNullOrEmpty(m_cssObj.sBorderColor))
                        borderColor = ColorFromString.parseColor(m_cssObj.sBorderColor);
                }
                catch
                {
                    borderColor = foreColor;
                }

                // Background defaults to white. A parse failure leaves the default or the last
                // parsed value.
                var bgColor = Colors.White;
                try
                {
                    string sColorCode;

                    if (!bEnable)
                        sColorCode = cssObj.sTextBGColorDisable;
                    else if (bFocus)
                        sColorCode = cssObj.sTextBGColorFocus;
                    else
                        sColorCode = cssObj.sTextBGColorEnable;

                    if (!CStringUtils.IsEmptyString(sColorCode))
                        bgColor = ColorFromString.parseColor(sColorCode);
                }
                catch
                {
                }

                // With borders off, the thickness is 0. With all four sides on, it is 1. Otherwise
                // each side's flag is converted on its own through getIntegerFromBool.
                if (!hasBorder)
                {
                    picker.Background = CDalvidexColorUtils.GetSolidColorBrush(bgColor);
                    picker.BorderThickness = new Thickness(0);
                    picker.BorderBrush = null;
                }
                else
                {
                    if (hasBorderLeft && hasBorderTop && hasBorderRight && hasBorderBottom)
                    {
                        picker.Background = CDalvidexColorUtils.GetSolidColorBrush(bgColor);
                        picker.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(borderColor);
                        picker.BorderThickness = new Thickness(1);
                    }
                    else
                    {
                        picker.Background = CDalvidexColorUtils.GetSolidColorBrush(bgColor);
                        picker.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(borderColor);

                        picker.BorderThickness = new Thickness(CDalvidexCss.getIntegerFromBool(hasBorderLeft),
                                                            CDalvidexCss.getIntegerFromBool(hasBorderTop),
                                                            CDalvidexCss.getIntegerFromBool(hasBorderRight),
                                                            CDalvidexCss.getIntegerFromBool(hasBorderBottom));
                    }
                }

                // A CSS field size of 0 hides the whole control root.
                if (nLength == 0)
                    LayoutRoot.Visibility = Visibility.Collapsed;
                else
                {
                    LayoutRoot.Visibility = Visibility.Visible;
                    if (!CStringUtils.IsEmptyString(cssObj.TextAlign))
                    {
                        CDalvidexCss.applyGravityToView(border, cssObj.TextAlign);
                        CDalvidexCss.applyGravityToView(picker, cssObj.TextAlign);
                    }
                }
            }
            catch (Exception Ex)
            {
                LoggerManager.DebugLog(GetType(), String.Format("DalvidexDateTimeControl::applyFormat failed. {0}", Ex.Message));
            }
        }

        /// <summary>
        /// Enabling ignores m_bDisableEdit and uses only the layout's disabled state and the lock.
        /// A time-only property shows just the time picker. Otherwise the calendar is shown, and
        /// the time picker only for "DT" properties.
        /// </summary>
        private void ShowControls()
        {
            var bDisable = m_layout.IsDisabled || m_bLocked;
            picker.IsEnabled = time.IsEnabled = !bDisable;

            if (m_bOnlyTime)
            {
                picker.Visibility = Visibility.Collapsed;
                time.Visibility = Visibility.Visible;
            }
            else
            {
                picker.Visibility = Visibility.Visible;
                if (m_bHasTime)
                    time.Visibility = Visibility.Visible;
                else
                    time.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Public override Method

        /// <summary>
        /// Does nothing. Reloading goes through the parameterless Refresh.
        /// </summary>
        public override void Refresh(IEditBaseContent Parent, CDalvidexDataObject Host, CDalvidexDataLayout Layout, bool DisableEdit, double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight, int Factor, string ParentAlign)
        {
        }

        /// <summary>
        /// Re-evaluates dynamic CSS and reloads the value. A collapsed control skips all work after
        /// the visual state update. ShowControls runs last so its visibility choice is the one that
        /// stays.
        /// </summary>
        public override void Refresh()
        {
            UpdateVisualState();

            if(Visibility == Visibility.Collapsed) return;

            m_cssObj.UpdateDynamicProperties(m_objItem, m_propData);
            applyFormatToDatePicker(picker, border, m_cssObj, !m_bDisableEdit, false);
            CDalvidexCss.applyGravityToView(time, m_cssObj.TextAlign);

            if (!m_bOnlyTime)
                time.Visibility = Visibility.Collapsed;
            else
                time.Visibility = Visibility.Visible;

            RefreshValue();
            label.Refresh();
            ShowControls();
        }

        /// <summary>
        /// Builds a XAML-like node tree: a horizontal panel holding the label template and a grid.
        /// The grid's colours and border, and a text block's text and styling, are bound to Binder
        /// entries keyed by the property name.
        /// </summary>
        public static XmlNode CreateControlTemplateStatic(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection, CDalvidexWrtAppBase UiApp)
        {
            var Prop = Layout.PropData.PropName;
            var userValue = new XmlNode("StackPanel");
            userValue.setAttrValue("Background", "Transparent");
            userValue.setAttrValue("Orientation", "Horizontal");
            userValue.setAttrValue("HorizontalAlignment", "Left");

            userValue.AddChild(CDalvidexLabelControl.CreateControlTemplateStatic(Layout, Collection, false), null);

            var bindings = new XmlNode("Grid");
            bindings.setAttrValue("VerticalAlignment", "Center");
            bindings.setAttrValue("HorizontalAlignment", "Left");
            bindings.setAttrValue("Background", "{Binding Path=Binder[" + Prop + ".TextBackground]}");
            bindings.setAttrValue("BorderThickness", "{Binding Path=Binder[" + Prop + ".BorderThickness]}");
            bindings.setAttrValue("BorderBrush", "{Binding Path=Binder[" + Prop + ".TextBorderColor]}");
            userValue.AddChild(bindings, null);

            var value = new XmlNode("TextBlock");
            value.setAttrValue("Text", "{Binding Path=Binder[" + Layout.PropData.PropName + ".Value]}");
            value.setAttrValue("Margin", "0,0,0,0");
            // The text foreground is bound to the same Binder entry as the grid's border brush.
            value.setAttrValue("Foreground", "{Binding Path=Binder[" + Prop + ".TextBorderColor]}");
            value.setAttrValue("FontSize", "{Binding Path=Binder[" + Prop + ".TextFontSize]}");
            value.setAttrValue("Width", "{Binding Path=Binder[" + Prop + ".Width]}");
            value.setAttrValue("Height", "{Binding Path=Binder[" + Prop + ".Height]}");
            value.setAttrValue("Visibility", "{Binding Path=Binder[" + Prop + ".Visible]}");
            value.setAttrValue("TextAlignment", "{Binding Path=Binder[" + Prop + ".TextAlignment]}");
            value.setAttrValue("VerticalAlignment", "{Binding Path=Binder[" + Prop + ".TextVerticalAlignment]}");
            value.setAttrValue("FontWeight", "{Binding Path=Binder[" + Prop + ".TextFontWeight]}");
            value.setAttrValue("FontStyle", "{Binding Path=Binder[" + Prop + ".TextFontStyle]}");
            value.setAttrValue("FontFamily", "{Binding Path=Binder[" + Prop + ".TextFontFamily]}");
            value.setAttrValue("Padding", "{Binding Path=Binder[" + Prop + ".TextPadding]}");
            bindings.AddChild(value, null);

            return userValue;
        }

        /// <summary>
        /// Uses this control's app with the static template builder.
        /// </summary>
        public override XmlNode CreateControlTemplate(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection)
        {
            return CreateControlTemplateStatic(Layout, Collection, m_uiapp);
        }
        #endregion

        #region Events

        /// <summary>
        /// Writes the time synchronously as unpadded "hours:minutes", so 9:05 becomes "9:5". The
        /// result or the captured error is reported without a Refresh.
        /// </summary>
        private void time_SelectedItemChanged(object sender, RoutedEventArgs e)
        {
            if (m_bInternalChange) return;

            var str = $"{time.Time.Hours}:{time.Time.Minutes}";
            var nCode = 0;
            string strCode = null;
            try
            {
                m_objItem[m_strPropName] = str;
            }
            catch (Exception)
            {
                nCode = m_uiapp.DalvidexApp.Error.Number;
                strCode = m_uiapp.DalvidexApp.Error.Description;
            }
            m_uiapp.OnValueChange(this, nCode, strCode);
        }

        /// <summary>
        /// A date-time property combines the calendar date, or today's date when none is picked,
        /// with the picked time. Other properties store zero-padded text, so 9:05 becomes
        /// "09:05:00".
        /// </summary>
        private async void time_TimeChanged(object sender, TimePickerValueChangedEventArgs e)
        {
            if (m_bInternalChange) return;
            var str = $"{time.Time.Hours:00}:{time.Time.Minutes:00}:{time.Time.Seconds:00}";
            var dt = DateTime.Now;
            var nCode = 0;
            string strCode = null;

            if (!m_bOnlyTime && m_bHasTime)
            {
                if (picker.Date.HasValue)
                    dt = picker.Date.Value.Date;

                dt = new DateTime(dt.Year, dt.Month, dt.Day, time.Time.Hours, time.Time.Minutes, time.Time.Seconds);
            }

            // The write runs off the UI thread. Only the report goes back to the dispatcher, and
            // unlike SetValue no Refresh follows.
            await Task.Run(() =>
            {
                try
                {
                    if (!m_bOnlyTime && m_bHasTime)
                        m_objItem[m_strPropName] = dt;
                    else
                        m_objItem[m_strPropName] = str;
                }
                catch (Exception)
                {
                    nCode = m_uiapp.DalvidexApp.Error.Number;
                    strCode = m_uiapp.DalvidexApp.Error.Description;
                }
            }).ContinueWith(async c => {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => m_uiapp.OnValueChange(this, nCode, strCode));
            });
        }

        /// <summary>
        /// A cleared calendar gives DateTime.MinValue. For date-time properties the picked time is
        /// added to the date. Saving goes through SetValue, which refreshes the control afterwards.
        /// </summary>
        private void date_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        {
            if (m_bInternalChange) return;

            var dt = DateTime.MinValue;

            if (picker.Date.HasValue)
                dt = picker.Date.Value.Date;

            if (!m_bOnlyTime && m_bHasTime)
            {
                dt = new DateTime(dt.Year, dt.Month, dt.Day, time.Time.Hours, time.Time.Minutes, time.Time.Seconds);
            }

            SetValue(dt);
        }

        /// <summary>
        /// Adds nothing to the base unload.
        /// </summary>
        public override async Task Unload()
        {
            await base.Unload();
        }

        #endregion
    }
}
