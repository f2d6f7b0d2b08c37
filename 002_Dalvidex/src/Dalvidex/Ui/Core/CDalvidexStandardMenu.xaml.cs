/*
 * Builds the menu page's XAML, puts localized labels on its Back and Exit app-bar buttons, then
 * assigns its named Tabs, MenuItems and InfoPanel controls to the matching Prop properties.
 */
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Media.Animation;
using Dalvidex.DalvidexUtils;
using Dalvidex.Ui.Common;
using Dalvidex.Interfaces;

namespace Dalvidex.Ui.Core
{
	public sealed partial class CDalvidexStandardMenu : CDalvidexStandardMenuBase
	{
		// Constructors
		public CDalvidexStandardMenu(IDalvidexFileUtils Loader, 
			CDalvidexWrtAppBase UiApp) : base(Loader, UiApp)
		{
			// Must run first, because the later steps read the named controls that it creates.
			InitializeComponent();
			LoadResources();
			RemapProperties();
		}
		private void RemapProperties()
		{
			TabsProp= Tabs;
			MenuItemsProp= MenuItems;	
			InfoPanelProp= InfoPanel;
		}
		private void LoadResources()
		{
			ResourceLoader res= ResourceLoader.GetForCurrentView("PriraDex/Resources");
			string sLabel= res.GetString("BackButton");
			// If the string is empty, the button keeps its existing label.
			if (!CStringUtils.IsEmptyString(sLabel)) UiUtils.SetAppBarButtonLabel(Back, sLabel);
			sLabel= res.GetString("ExitButton");
			if (!CStringUtils.IsEmptyString(sLabel)) UiUtils.SetAppBarButtonLabel(Exit, sLabel);
		}
	}
}
