/*
 * A password entry control that shows one property of a data object and writes edits back to it.
 * CreateView resolves a CSS text-box style once and reads size, fixed-text, width and height
 * attributes. It then shows or collapses the label, loads the raw field text, and applies
 * formatting, corner radius, padding, sizes, visibility and gravity. Edits return through
 * OnEditLostFocus, which updates the data object and notifies the app only when the stored value
 * changes. Refresh reloads the text from the host, and SendChar and Backspace let an on-screen
 * keyboard edit the box text directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Dalvidex.Css;
using Dalvidex.Runtime.Core;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Dalvidex.Ui.Common;

namespace Dalvidex.Ui.Common.Controls
{
    public sealed partial class CDalvidexPasswordControl : CDalvidexUiXamlControl, IDalvidexKeyboardTarget
    {
        /// <summary>
        /// Holds the corner radius that CreateView computes from CSS, stored on txtEdit through
        /// SetValue.
        /// </summary>
        public static readonly DependencyProperty PassCornerRadiusProperty =
            DependencyProperty.Register("PassCornerRadius", typeof(CornerRadius), typeof(PasswordBox), new PropertyMetadata(null));

        /// <summary>
        /// Style resolved on the first CreateView and reused by later calls, so it keeps the
        /// settings from the first build.
        /// </summary>
        private CDalvidexCssTextBox m_cssObj;
        private bool m_bKeyboardHidden;

        public CDalvidexPasswordControl(CDalvidexWrtAppBase UiApp)
            : base(UiApp)
        {
            this.InitializeComponent();
        }

        public override object Value
        {
            get
            {
                return txtEdit.Password;
            }
            set
            {
                // Setting Value runs the same commit as losing focus, so the data object and the
                // change notification stay in step with the box; null event args are fine because
                // the handler never reads them.
                txtEdit.Password = CStringUtils.SafeToString(value);
                OnEditLostFocus(txtEdit, null);
            }
        }

        public override void CreateView(IEditBaseContent Parent, CDalvidexDataObject Host, CDalvidexDataLayout Layout, bool Start, bool End,
            bool Last, bool DisableEdit, double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight, int Factor, string ParentAlign)
        {
            try
            {
                base.CreateView(Parent, Host, Layout, Start, End, Last, DisableEdit, ParentWidth, ParentHeight, ScreenWidth, ScreenHeight, Factor, ParentAlign);
                if (m_cssObj == null)
                    m_cssObj = m_uiapp.BuildCssObj(m_objItem, m_propData, m_propData.PropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssTextBox)) as CDalvidexCssTextBox;

                // The field's size attribute sets the maximum length, and the CSS text field size
                // is passed to SafeToInt as the fallback.
                int cssMax = m_cssObj.nTextFieldSize;
                int max = CNumberUtils.SafeToInt(m_objItem.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_SIZE), cssMax);
                string sTitle = m_objItem.PropertyTitle(m_strPropName);
                bool bFixedText = CStringUtils.ParseBoolValue(m_objItem.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_FIXEDTEXT), false);

                bool bHidden = m_layout.IsHidden;
                // The layout can only turn editing off here; a disable flag that is already set is
                // never cleared.
                if (!m_bDisableEdit)
                    m_bDisableEdit = m_layout.IsDisabled;

                // The label shows only when the CSS label width is non-empty and not "0", so "0"
                // collapses it.
                bool showLabel = !CStringUtils.IsEmptyString(m_cssObj.sLabelWidth);
                if (showLabel)
                    showLabel = !m_cssObj.sLabelWidth.Equals("0", StringComparison.CurrentCultureIgnoreCase);

                if (showLabel)
                {
                    label.CssObj = m_cssObj;
                    label.UiApp = m_uiapp;
                    label.CreateView(m_parent, m_objItem, m_layout, true, true, false, m_bDisableEdit, m_dParentWidth, m_dParentHeight, m_dScreenWidth, m_dScreenHeight, m_nFactor, m_strParentAlign);
                    label.Visibility = Visibility.Visible;
                }
                else
                    label.Visibility = Visibility.Collapsed;

                // NaN is the default, and the later "> 0" checks are false for NaN, so a missing
                // width or height leaves the XAML sizing untouched.
                double fWidth = CStringUtils.GetDimesionFromString(Host.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_WIDTH), m_uiapp.ResolutionWidth, m_dParentWidth, m_dScreenWidth, double.NaN);
                double fHeight = CStringUtils.GetDimesionFromString(Host.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_HEIGHT), m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, double.NaN);

                txtEdit.Tag = m_strPropName;

                // The length limit applies only when the fixed-text attribute parses as true; it
                // defaults to false.
                if (bFixedText)
                    txtEdit.MaxLength = max;

                string str = Host.GetRawStringField(m_strPropName);
                txtEdit.Password = CStringUtils.SafeToString(str);

                txtEdit.Tag = m_strPropName;
                txtEdit.IsEnabled = !m_bDisableEdit;

                // Only cache entries whose key starts with this property's name are passed on for
                // formatting.
                CDalvidexCss.applyFormatToPasswordBox(txtEdit, m_cssObj, !m_bDisableEdit, false, 
                    m_objItem.GetCache().Where(kvp => kvp.Key.StartsWith(PropName)));

                double dRadius = 0;
                if (!CStringUtils.IsEmptyString(m_cssObj.CornerRadius))
                {
                    dRadius = CStringUtils.GetDimesionFromString(
                        m_cssObj.CornerRadius, m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, double.NaN);

                    txtEdit.SetValue(PassCornerRadiusProperty, new CornerRadius(dRadius));
                    // Example: a radius of 10 gives a left padding of 5, which keeps the text
                    // clear of the rounded corner.
                    if (dRadius > 0)
                        txtEdit.Padding = new Thickness(dRadius / 2, 0, 0, 0);
                }

                FontMetrics metrics = new FontMetrics(txtEdit);
                CDalvidexCss.applyPaddingToview(this, m_objItem, m_strPropName, m_dParentWidth, m_dParentHeight, m_dScreenWidth, m_dScreenHeight,
                    m_uiapp.ResolutionWidth, m_uiapp.ResolutionHeight, metrics.width, CDalvidexCss.NodeType.Property);

                if (fWidth > 0)
                {
                    LayoutRoot.Width = fWidth;
                    // Example: a width of 200 with a visible 60-wide label gives 200 - 5 - (60 +
                    // 5) = 130 for the box; an unset (NaN) label width leaves it at 195.
                    txtEdit.Width = fWidth - 5;
                    if (showLabel)
                        if (!double.IsNaN(label.Width))
                            txtEdit.Width -= (label.Width + 5);
                }

                if (fHeight > 0)
                {
                    txtEdit.Height = fHeight;
                    LayoutRoot.Height = fHeight;
                }

                if (bHidden)
                    this.Visibility = Visibility.Collapsed;
                else
                    this.Visibility = Visibility.Visible;

                CDalvidexCss.applyGravityToView(this, m_strParentAlign);

                // Called only after every step above succeeds.
                CreateComplete();
            }
            catch (Exception e)
            {
                // Any exception above is logged by message only and not rethrown, so the control
                // can be left partly configured.
                LoggerManager.DebugLog(this.GetType(), "Error: {0}", e.Message);
            }

        }

        public override void Wire()
        {
        }

        public override void Refresh()
        {
            UpdateVisualState();
            // Enabled only when the layout is not disabled, the control is not locked and its
            // owner is not disabled.
            this.IsEnabled = !m_layout.IsDisabled && !m_bLocked && !IsOwnerDisabled;
            string str = Host.GetRawStringField(m_strPropName);
            // Overwrites any text not yet committed with the host's current raw value.
            txtEdit.Password = str;
        }

        private void OnEditLostFocus(object sender, RoutedEventArgs e)
        {
            // Compares the value before and after the write, so an unchanged value raises no
            // notification.
            object prev = m_objItem[m_strPropName];
            if (CStringUtils.IsEmptyString(this.txtEdit.Password))
                m_objItem[m_strPropName] = null;
            else
            {
                // Non-empty text is stored only for property types "T" or "X", compared
                // case-insensitively; other types keep their previous value, while empty text
                // clears any type to null.
                if (m_strPropType.Equals("T", StringComparison.CurrentCultureIgnoreCase) || 
                    m_strPropType.Equals("X", StringComparison.CurrentCultureIgnoreCase))
                    m_objItem[m_strPropName] = this.txtEdit.Password;
            }
            object curr = m_objItem[m_strPropName];

            if (!CObjUtils.Equal(prev, curr))
                this.m_uiapp.OnValueChange(this, 0, null);
    
        }

        public static XmlNode CreateControlTemplateStatic(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection)
        {
            // The template is a bare Grid whatever the layout or collection.
            XmlNode node = new XmlNode("Grid");
            return node;
        }

        public override XmlNode CreateControlTemplate(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection)
        {
            return CreateControlTemplateStatic(Layout, Collection);
        }

        private void OnEditGotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all text on focus makes the next typed character replace the whole
            // password.
            this.txtEdit.SelectAll();

            if (m_uiapp.CurrentPage is IDalvidexEditViewPage)
            {
                IDalvidexEditViewPage viewpage = m_uiapp.CurrentPage as IDalvidexEditViewPage;
                // Lets an edit page reposition its controls for the on-screen keyboard; other page
                // types are skipped.
                viewpage.AdjustControlsForOsk();
            }
        }

        public override async Task Unload()
        {
            await base.Unload();
        }

        public void SendChar(char c)
        {
            // Characters always go to the end, whatever the caret position.
            txtEdit.Password = txtEdit.Password + c;
        }

        public void KeyboardHidden()
        {
            m_bKeyboardHidden = true;
        }

        public void Backspace()
        {
            // Drops the last character and does nothing when the box is empty.
            if (this.txtEdit.Password.Length > 0)
                txtEdit.Password = txtEdit.Password.Left(txtEdit.Password.Length - 1);
        }
    }
}
