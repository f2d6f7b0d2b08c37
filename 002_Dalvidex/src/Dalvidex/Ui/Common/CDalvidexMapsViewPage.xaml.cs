/*
 * Sets up a map view page that takes visual settings by name and, in CreateControls, reads CSS
 * data for its property to work out sizes and cell brushes. The constructor keeps the data holder
 * and property name that CreateControls later passes to BuildCssObj. SetVisualProperty can store
 * expected or desired sizes in the available-size fields. CreateControls replaces those fields
 * with the window bounds only while they are still NaN. Relayout only waits for one pass through
 * the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using Windows.ApplicationModel.DataTransfer;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
	public sealed partial class CDalvidexMapsViewPage : CDalvidexMultipleItemViewPage
	{
        /// <summary>
        /// Data holder passed to BuildCssObj together with the property name when the CSS object is
        /// built.
        /// </summary>
        private IDalvidexDataHolder     m_host;
        private string              m_strPropName;

        /// <summary>
        /// The base gets the content-visible mask, while CreateControls builds its CSS with the
        /// edit-visible mask.
        /// </summary>
        public CDalvidexMapsViewPage(CDalvidexWrtAppBase UiApp, IDalvidexDataHolder Host, CDalvidexPropData PropData) : base(UiApp, PropData, Utils.MASK_CONTENT_VISIBLE)
        {
            this.InitializeComponent();

            m_host = Host;
            m_strPropName = PropData.PropName;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        public override void SetVisualProperty(string Name, Object Value)
        {
            // Names are lowercased first, so "Width" and "WIDTH" both match; a name with no case
            // here is ignored.
            switch (Name.ToLower())
            {
                case "background":
                    // The brush goes to the border, not the page; a value that is not a Brush
                    // becomes null through the as cast.
                    border.Background = Value as Brush;
                    break;
                case "foreground":
                    this.Foreground = Value as Brush;
                    break;
                case "width":
                    // The chained assignment gives the border, the layout root and the page one
                    // value, so they always stay the same size.
                    double dWidth = border.Width = LayoutRoot.Width = CNumberUtils.SafeToDouble(Value);
                    border.Width = dWidth;
                    this.Width = dWidth;
                    break;
                case "height":
                    double dHeight = border.Height = LayoutRoot.Height = CNumberUtils.SafeToDouble(Value);
                    border.Height = dHeight;
                    this.Height = dHeight;
                    break;
                // Expected and desired sizes write the same fields, so whichever is set last wins.
                case "expectedwidth":
                    m_dAvailableWidth = CNumberUtils.SafeToDouble(Value);
                    break;
                case "expectedheight":
                    m_dAvailableHeight = CNumberUtils.SafeToDouble(Value);
                    break;
                case "desiredwidth":
                    m_dAvailableWidth = CNumberUtils.SafeToDouble(Value);
                    break;
                case "desiredheight":
                    m_dAvailableHeight = CNumberUtils.SafeToDouble(Value);
                    break;
            }
        }

        public override void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            try
            {
                LoggerManager.DebugLog(this.GetType(), "Entering DalvidexMapsViewPage::CreateControls ()");

                var cssData = m_uiapp.BuildCssObj(m_host, m_propData, m_strPropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;

                // The pending flag is cleared before the sizes and brushes are worked out, so it
                // is false even if a later step throws.
                RelayoutPending = false;

                // NaN marks a size that SetVisualProperty never set; for example, with only a
                // width of 300 given, the width stays 300 and the height becomes the window's
                // height.
                if ( double.IsNaN(m_dAvailableWidth) )
                    m_dAvailableWidth = Windows.UI.Xaml.Window.Current.Bounds.Width;
                if ( double.IsNaN(m_dAvailableHeight) )
                    m_dAvailableHeight = Windows.UI.Xaml.Window.Current.Bounds.Height;

                // The page's own foreground is kept unless the CSS gives a cell foreground color.
                Brush fgndBrush = this.Foreground;
                string strFColor = cssData.CellForeColor;

                if ( !CStringUtils.IsEmptyString(strFColor) )
                    fgndBrush = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(strFColor));

                // Each of these brushes stays null when its CSS color string is empty.
                Brush fgndSelBrush = null;
                if (!CStringUtils.IsEmptyString(cssData.CellForeColorSelected))
                    fgndSelBrush = CDalvidexColorUtils.GetBrushFromColorString(cssData.CellForeColorSelected);

                Brush bgndBrush = null;
                if (!CStringUtils.IsEmptyString(cssData.CellBgColor))
                    bgndBrush = CDalvidexColorUtils.GetBrushFromColorString(cssData.CellBgColor);

                Brush bgndSelBrush = null;
                if (!CStringUtils.IsEmptyString(cssData.CellBgColorSelected))
                    bgndSelBrush = CDalvidexColorUtils.GetBrushFromColorString(cssData.CellBgColorSelected);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and not rethrown, so callers never see an exception from
                // this method.
                LoggerManager.DebugLog(this.GetType(), "DalvidexMapsViewPage::CreateControls() error: {0}", new object[] { ex.Message });
            }
            finally
            {
                LoggerManager.DebugLog(this.GetType(), "Exiting DalvidexMapsViewPage::CreateControls ()");
            }
        }

        public override void RefreshControlsAsync(List<string> FieldList)
		{
		}

        public async override Task Relayout()
        {
            // Awaiting completes only after the dispatcher has run the queued action at normal
            // priority.
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
            });
        }

        protected override void SetupAppBarButtons()
        {
        }
    }
}
