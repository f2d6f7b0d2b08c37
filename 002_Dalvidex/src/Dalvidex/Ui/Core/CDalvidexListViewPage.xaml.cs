/*
 * Code-behind for the list view page, following the same construction order as the edit page. The
 * XAML tree is built first, then the app bar buttons get localized labels, then the named controls
 * are exposed through base-class properties. Its app bar override hides and disables the bars,
 * where the edit page only closes them.
 */
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media.Animation;
using Dalvidex.Ui.Common;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Core
{
    public sealed partial class CDalvidexListViewPage : CDalvidexListViewPageBase
    {
        public CDalvidexListViewPage( CDalvidexWrtAppBase OwnerApp ) : base( OwnerApp)
		{

			this.InitializeComponent();
			LoadResources();
			RemapProperties();

		}

        /// <summary>
        /// Each assignment gives the base list page access to one XAML control, including the
        /// waitui element exposed as WaitUiProp.
        /// </summary>
        private void RemapProperties()
	    {
			LayoutRootProp = LayoutRoot;
			CaptionProp = Caption;
			ItemsProp = Items;
			WaitUiProp = waitui;
			AddButtonProp = AddButton;
			EditButtonProp = EditButton;
			DeleteButtonProp = DeleteButton;
			FilterButtonProp = FilterButton;
			SortButtonProp = SortButton;
			ClearButtonProp = ClearButton;
        }
        /// <summary>
        /// Reads from the same "PriraDex/Resources" map as the edit page. The filter button's key
        /// is "FilterButtonText", unlike the other keys, which match the button names. An empty
        /// value leaves that button's XAML label in place.
        /// </summary>
        private void LoadResources()
        {
            ResourceLoader resource_loader = ResourceLoader.GetForCurrentView( "PriraDex/Resources" );
            string resource_value = resource_loader.GetString( "FilterButtonText" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(FilterButton, resource_value);
            resource_value = resource_loader.GetString( "AddButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(AddButton, resource_value);
            resource_value = resource_loader.GetString( "EditButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(EditButton, resource_value);
            resource_value = resource_loader.GetString( "DeleteButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(DeleteButton, resource_value);
            resource_value = resource_loader.GetString( "SortButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(SortButton, resource_value);
            resource_value = resource_loader.GetString( "BackButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(Back, resource_value);
        }
		/// <summary>
		/// Collapsing removes a bar from layout and disabling stops it from taking input. Each bar
		/// is null-checked because a page may lack either one.
		/// </summary>
		protected override void HideAndDisableAppBars()
		{
			if (this.TopAppBar!=null)
			{
				this.TopAppBar.Visibility = Visibility.Collapsed;
				this.TopAppBar.IsEnabled = false;
			}
			if (this.BottomAppBar!=null)
			{
				this.BottomAppBar.Visibility = Visibility.Collapsed;
				this.BottomAppBar.IsEnabled = false;
			}
		}

    }

}
