/*
 * Shows a property's title as a label, and sizes, shows or hides it from a text-box style object.
 * CreateView runs the base setup, builds the style object if none was assigned, applies label
 * formatting and the title, and decides standalone mode from the property type. It then sets
 * visibility, alignment and dimensions before calling CreateComplete. Refresh repeats the style,
 * visibility, title, enabled-state and sizing steps once the control is created. Two static
 * builders produce either XML markup with binding expressions or a ready element tree, without
 * needing an instance.
 */
using System;

using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Controls;

using Dalvidex.Css;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common.Controls {
    public sealed partial class CDalvidexLabelControl : CDalvidexUiXamlControl {

        /// <summary>
        /// Only when true does UpdateDimensions apply padding and explicit sizes. Setting UiApp
        /// clears it, and CreateView then overwrites it from the property type.
        /// </summary>
        private bool m_bIsAlone = true;
        /// <summary>
        /// Recorded from the CreateView arguments.
        /// </summary>
        private double m_nParentWidth;
        private double m_nScreenWidth;
        /// <summary>
        /// May be assigned through CssObj before CreateView, in which case CreateView skips
        /// building one.
        /// </summary>
        private CDalvidexCssTextBox m_cssObj;

        /// <summary>
        /// The app is null here, so it is expected to be set later through UiApp, which also clears
        /// standalone mode.
        /// </summary>
        public CDalvidexLabelControl() : base(null) {
            this.InitializeComponent();
        }

        public CDalvidexCssTextBox CssObj {
            get { return m_cssObj; }
            set { m_cssObj = value; }
        }

        public CDalvidexLabelControl(CDalvidexWrtAppBase UiApp)
            : base(UiApp) {
            this.InitializeComponent();
        }

        public override CDalvidexWrtAppBase UiApp {
            get {
                return base.UiApp;
            }
            set {
                base.UiApp = value;
                m_bIsAlone = false;
            }
        }

        public override Object Value {
            get {
                return lblHost.Text;
            }
            set {
                // Any value is turned into text with SafeToString before it is shown.
                lblHost.Text = DalvidexUtils.CStringUtils.SafeToString(value);
            }
        }

        public TextBlock Label {
            get { return lblHost; }
        }

        /// <summary>
        /// Reads and writes the width of LayoutRoot, not the control's own width.
        /// </summary>
        public double Width {
            get { return this.LayoutRoot.Width; }
            set { this.LayoutRoot.Width = value; }
        }

        public override void CreateView(IEditBaseContent Parent, CDalvidexDataObject Host, CDalvidexDataLayout Layout, bool Start, bool End,
                                        bool Last, bool DisableEdit, double ParentWidth, double ParentHeight, double ScreenWidth, double ScreenHeight, int Factor, string ParentAlign) {
            try {
                base.CreateView(Parent, Host, Layout, Start, End, Last, DisableEdit, ParentWidth, ParentHeight, ScreenWidth, ScreenHeight, Factor, ParentAlign);
                Boolean isHidden = m_layout.IsHidden;
                m_nParentWidth = ParentWidth;
                m_nScreenWidth = ScreenWidth;

                base.Tag = m_strPropName;

                // This is built only when none was preassigned, using the edit-visible mask. The
                // result is cast with as, so a different type leaves it null and the later style
                // reads throw into the catch below.
                if (m_cssObj == null)
                    m_cssObj = m_uiapp.BuildCssObj(m_objItem,
                                                   m_propData,
                                                   m_layout.PropData.PropName, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE,
                                                   typeof(CDalvidexCssTextBox)) as CDalvidexCssTextBox;
                String propType = Host.OwnerCollection.PropType(m_strPropName);
                
                CDalvidexCss.applyFormatToLabel(this.lblHost, this.LayoutRoot, m_cssObj, ParentWidth, ScreenWidth);

                lblHost.Text = m_strPropTitle;

                // This replaces whatever the constructor or UiApp setter left, so standalone mode
                // is finally decided here.
                m_bIsAlone = m_strPropType.Equals("TL", StringComparison.Ordinal); // standalone property

                // The label counts as visible only if sLabelWidth is non-empty and not exactly "0"
                // under an ordinal compare, so a value such as "0px" still counts as visible.
                bool visible = !CStringUtils.IsEmptyString(m_cssObj.sLabelWidth);
                if (visible) visible = !m_cssObj.sLabelWidth.Equals("0", StringComparison.Ordinal);
                // A non-standalone label stays visible even with a zero label width, unless the
                // layout is hidden. For example, sLabelWidth "0", a type other than TL and not
                // hidden gives Visible.
                if (!visible && m_bIsAlone) {
                    base.Visibility = Visibility.Collapsed;
                } else {
                    if (isHidden) {
                        base.Visibility = Visibility.Collapsed;
                    } else {
                        base.Visibility = Visibility.Visible;
                         // A NaN height means auto-sized, so LayoutRoot only copies an explicit
                         // label height.
                         if (!Double.IsNaN(this.lblHost.Height))
                             this.LayoutRoot.Height = this.lblHost.Height;
                    }
                }
                
                // The whole control follows the parent's alignment, while the inner root follows
                // the label alignment from the style.
                CDalvidexCss.applyGravityToView(this, ParentAlign);
                CDalvidexCss.applyGravityToView(this.LayoutRoot, this.CssObj.LabelAlign);
                UpdateDimensions();
                this.CreateComplete();
            } catch (Exception ex) {
                // Only the message is logged and nothing is rethrown, so a failure leaves
                // CreateComplete uncalled.
                LoggerManager.DebugLog(this.GetType(), "DalvidexLabelControl::CreateView Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Has an effect only for standalone labels. It applies padding using the label's measured
        /// font width, then parses width and height strings against resolution, parent and screen
        /// sizes.
        /// </summary>
        private void UpdateDimensions() {
            if (m_bIsAlone) {
                var metrics = new FontMetrics(this.lblHost);
                CDalvidexCss.applyPaddingToview(this, Host, m_strPropName,
                                            m_dParentWidth, m_dParentHeight, m_dScreenWidth, m_dScreenHeight,
                                            m_uiapp.ResolutionWidth, m_uiapp.ResolutionHeight, metrics.width, CDalvidexCss.NodeType.Property);

                double wv = Double.NaN;
                double hv = Double.NaN;
                if (!CStringUtils.IsEmptyString(this.m_cssObj.sWidth)) {
                    wv = CStringUtils.GetDimesionFromString(this.m_cssObj.sWidth, m_uiapp.ResolutionWidth, m_dParentWidth, m_dScreenWidth, Double.NaN);
                    // Only a positive width is applied, to both the label and the root as width
                    // and minimum. Otherwise the existing widths are kept.
                    if (wv > 0) {
                        this.lblHost.Width = this.lblHost.MinWidth = this.LayoutRoot.Width = this.LayoutRoot.MinWidth = wv;
                    }
                }
                if (!CStringUtils.IsEmptyString(this.m_cssObj.sHeight)) {
                    hv = CStringUtils.GetDimesionFromString(this.m_cssObj.sHeight, m_uiapp.ResolutionHeight, m_dParentHeight, m_dScreenHeight, Double.NaN);
                }

                // NaN > 0 is false, so an empty or unparsed height falls through to wrapping. For
                // example, an empty sHeight leaves hv as NaN and lets the text wrap with an auto
                // height.
                if (hv > 0) {
                    this.lblHost.Height = this.lblHost.MinHeight = this.LayoutRoot.Height = this.LayoutRoot.MinHeight = hv;
                } else { // allow it to expand and wrap text.
                    this.lblHost.TextWrapping = TextWrapping.Wrap;
                    this.LayoutRoot.Height = this.lblHost.Height = Double.NaN;
                }
            }
        }

        public override void Wire() {
        }


        /// <summary>
        /// Unlike CreateView, this collapses any label whose width is empty or "0", whether or not
        /// it is standalone.
        /// </summary>
        public override void UpdateVisualState() {
            base.UpdateVisualState();

            bool visible = !CStringUtils.IsEmptyString(m_cssObj.sLabelWidth);
            if (visible) visible = !m_cssObj.sLabelWidth.Equals("0", StringComparison.Ordinal);
            if (m_layout.IsHidden || !visible) {
                base.Visibility = Visibility.Collapsed;
            } else {
                base.Visibility = Visibility.Visible;
            }
        }

        public override void Refresh() {

            // Nothing is updated before the control is created and has a layout.
            if (!m_bIsCreated || m_layout == null ) return;
            // The dynamic style must be refreshed first, because the visibility check below reads
            // sLabelWidth from it.
            m_cssObj.UpdateDynamicProperties(m_objItem, m_propData);

            this.UpdateVisualState();
            // A collapsed label skips the title, enabled-state and size updates.
            if (this.Visibility == Visibility.Collapsed) return;

            // The title is re-read from the host and stored, so later reads of m_strPropTitle see
            // the current value.
            lblHost.Text = m_strPropTitle = this.Host.PropertyTitle(m_strPropName);
            this.IsEnabled = !m_layout.IsDisabled;
            if (m_ownerPage != null) {
                // The label stays enabled only when both its own layout and the owning page's
                // layout are enabled.
                this.IsEnabled = this.IsEnabled & !m_ownerPage.Layout.IsDisabled;
            }
            if (m_bIsAlone) UpdateDimensions();

        }

        /// <summary>
        /// Builds a Grid holding a TextBlock. Most attributes are binding strings of the form
        /// Binder[propName.Key]; for example, a property "Name" gives "{Binding
        /// Path=Binder[Name.LabelWidth]}". Passing textbox as true leaves out the Grid's Margin
        /// binding.
        /// </summary>
        public static XmlNode CreateControlTemplateStatic(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection, bool textbox=false) {
            string propName = Layout.PropData.PropName;
            XmlNode node = new XmlNode("Grid");
            node.setAttrValue("VerticalAlignment", "Stretch");
            node.setAttrValue("BorderBrush", "Yellow");
            node.setAttrValue("HorizontalAlignment", "Stretch");
            if (!textbox) node.setAttrValue("Margin", "{Binding Path=Binder[" + propName + ".Margin]}");
            node.setAttrValue("Width", "{Binding Path=Binder[" + propName + ".LabelWidth]}");
            node.setAttrValue("Background", "{Binding Path=Binder[" + propName + ".LabelBackground]}");

            XmlNode child = new XmlNode("TextBlock");
            // The title is written as a literal value, not bound, so it is fixed when the template
            // is built.
            child.setAttrValue("Text", Layout.PropData.PropTitle);
            child.setAttrValue("Margin", "0,0,0,0");
            child.setAttrValue("FontWeight", "{Binding Path=Binder[" + propName + ".LabelFontWeight]}");
            child.setAttrValue("FontStyle", "{Binding Path=Binder[" + propName + ".LabelFontStyle]}");
            child.setAttrValue("FontFamily", "{Binding Path=Binder[" + propName + ".LabelFontFamily]}");
            child.setAttrValue("TextAlignment", "{Binding Path=Binder[" + propName + ".LabelHorizontalAlignment]}");
            child.setAttrValue("VerticalAlignment", "{Binding Path=Binder[" + propName + ".LabelVerticalAlignment]}");
            child.setAttrValue("FontSize", "{Binding Path=Binder[" + propName + ".LabelFontSize]}");
            child.setAttrValue("Foreground", "{Binding Path=Binder[" + propName + ".LabelForeground]}");
            child.setAttrValue("Width", "{Binding Path=Binder[" + propName + ".LabelWidth]}");
            child.setAttrValue("Visibility", "{Binding Path=Binder[" + propName + ".Visible]}");
            node.AddChild(child, null,null,null);
            return node;
        }

        public override XmlNode CreateControlTemplate(CDalvidexDataLayout Layout, CDalvidexDataCollection Collection) {
            return CreateControlTemplateStatic(Layout, Collection, false);
        }

        /// <summary>
        /// Builds a transparent StackPanel holding a Border with a margin of 2, which in turn holds
        /// the TextBlock. The StackPanel is returned, not the text block.
        /// </summary>
        public static UIElement CreateControlStatic(CDalvidexDataLayout Layout, IDalvidexDataHolder SourceItem, CDalvidexCssTextBox cssObj = null) {
            string propName = Layout.PropData.PropName;
            if (cssObj == null)
                 cssObj = new CDalvidexCssTextBox(SourceItem, propName, Dalvidex.DalvidexUtils.Utils.MASK_CONTENT_VISIBLE);

            Dalvidex.Css.Font font = new Dalvidex.Css.Font();

            font.FontFamily = CListViewEditControlBinder.s_ff;
            // Bold and italic are chosen from the style's label flags and fall back to Normal.
            font.FontWeight = (cssObj.bLabelFontBold) ? Windows.UI.Text.FontWeights.Bold : Windows.UI.Text.FontWeights.Normal;
            font.FontStyle = (cssObj.bLabelFontItalic) ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal;

            StackPanel sp = new StackPanel();
            sp.Background = Css.CDalvidexColorUtils.GetSolidColorBrush(Colors.Transparent);

            Border b = new Border();
            b.VerticalAlignment = VerticalAlignment.Stretch;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Windows.UI.Xaml.Thickness(2);
            b.Background = CListViewEditControlBinder.GetLabelBackgroundStatic(cssObj);


            sp.Children.Add(b);

            TextBlock tb = new TextBlock();
            tb.Text = Layout.PropData.PropTitle;
            tb.Margin = new Windows.UI.Xaml.Thickness(0);
            tb.FontWeight = font.FontWeight;
            tb.FontStyle = font.FontStyle;
            tb.Foreground = CListViewEditControlBinder.GetLabelForegroundStatic(cssObj);
            // The width is computed from the font and the style, so the font settings above must
            // be filled in before this call.
            tb.Width = CListViewEditControlBinder.GetLabelWidthStatic(font, cssObj);
            tb.Visibility = CListViewEditControlBinder.GetVisibilityStatic(Layout);
            b.Child = tb;

            return sp;
        }
    }
}
