/*
 * Code-behind for the edit view page. The constructor builds the XAML tree, relabels the app bar
 * buttons from localized resources, and then hands the named controls to base-class properties so
 * the shared base page logic can work on them. Two button handlers each show a short-lived toast
 * built from the ToastText02 template. The live-update handler then asks the owning app's
 * framework to replicate and then update. The overrides close the app bars, and on unload the page
 * runs the base unload before a dispatcher round-trip.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Dalvidex.Ui.Common;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Core
{
    public sealed partial class CDalvidexEditViewPage : CDalvidexEditViewPageBase
    {
        public CDalvidexEditViewPage(CDalvidexWrtAppBase OwnerApp) : base(OwnerApp)
        {
            // As in CDalvidexListViewPage: the labels and the remap read the x:Name fields that
            // InitializeComponent assigns.
            this.InitializeComponent();
            LoadResources();
            RemapProperties();
        }

        /// <summary>
        /// The base class reaches this page's controls only through these properties, so each one
        /// must be assigned before any base logic touches it. The left side is the base-facing
        /// property and the right side is the x:Name field from the XAML.
        /// </summary>
        private void RemapProperties()
	    {
			LayoutRootProp = RootFrame;
			TabsProp = Tabs;
			TabsBorderProp = TabBorder;
			FixedGroupProp = FixedGroup;
			ContainerProp = Container;
			PagesProp = Pages;
			HomeButtonProp = Home;
			AcceptButtonProp = Accept;
			BackButtonProp = Back;
			SaveButtonProp = Save;
			FixedGroupBottomProp= FixedGroupBottom;
        }


        /// <summary>
        /// Labels come from the "PriraDex/Resources" map. When a key yields an empty string, as
        /// judged by CStringUtils.IsEmptyString, that button keeps the label set in its XAML.
        /// </summary>
        private void LoadResources()
        {
            ResourceLoader resource_loader = ResourceLoader.GetForCurrentView( "PriraDex/Resources" );
            string resource_value = resource_loader.GetString( "AcceptButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel( Accept, resource_value);
            resource_value = resource_loader.GetString( "HomeButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(Home, resource_value);
            resource_value = resource_loader.GetString( "SaveButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(Save, resource_value);
            resource_value = resource_loader.GetString( "BackButton" );
            if (!CStringUtils.IsEmptyString(resource_value))
                UiUtils.SetAppBarButtonLabel(Back, resource_value);
        }

        /// <summary>
        /// Closes both bars but leaves them visible and enabled. Each bar is checked for null
        /// because a page need not define a top or bottom bar.
        /// </summary>
        protected override void HideAppBars()
        {
            if( TopAppBar!=null)
                TopAppBar.IsOpen = false;
            if( BottomAppBar!=null)
                BottomAppBar.IsOpen = false;
        }


        /// <summary>
        /// Because the method is async void, callers cannot await it. base.Unload finishes
        /// synchronously, control returns to the caller at the await, and the method resumes only
        /// after the dispatcher has run the empty delegate queued at Normal priority.
        /// </summary>
        public override async void Unload()
        {
            base.Unload();

            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
             {

             });
        }

        private void OnLiveUpdateButton(object sender, RoutedEventArgs e)
        {
			// The notifier is created for the current app. The toast content is the stock
			// ToastText02 XML template, which is filled in below.
			Windows.UI.Notifications.ToastNotifier t = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier();

			Windows.Data.Xml.Dom.XmlDocument tileXml = Windows.UI.Notifications.ToastNotificationManager.GetTemplateContent( Windows.UI.Notifications.ToastTemplateType.ToastText02 );
			Windows.Data.Xml.Dom.XmlNodeList tileAttributes = tileXml.GetElementsByTagName("text");

			// Item(0) and Item(1) are the template's two text elements: the heading line, then the
			// body line. Indexing assumes the template supplies both.
			tileAttributes.Item(0).AppendChild(tileXml.CreateTextNode("CytaRen"));
			tileAttributes.Item(1).AppendChild( tileXml.CreateTextNode("Ciclo de réplica y live iniciado."));

			Windows.Data.Xml.Dom.IXmlNode toastNode = tileXml.SelectSingleNode("/toast");
			Windows.Data.Xml.Dom.XmlElement audio = tileXml.CreateElement("audio");
			audio.SetAttribute("src", "ms-winsoundevent:Notification.SMS");

			Windows.UI.Notifications.ToastNotification toast = new Windows.UI.Notifications.ToastNotification( tileXml );
			// ExpirationTime is set about four seconds after the toast is created, after which the
			// system drops it from the notification list.
			toast.ExpirationTime = System.DateTime.Now.AddSeconds(4);
			t.Show(toast);

			// Replication is requested before the update. Both calls go to the framework of the
			// owning app that was passed to the constructor.
			m_uiapp.Framework.ReplicateNow();
			m_uiapp.Framework.UpdateNow();
		}

		/// <summary>
		/// Builds the same kind of toast as the live-update handler with a different body text, and
		/// makes no framework calls.
		/// </summary>
		private void OnNotificationButton(object sender, RoutedEventArgs e)
		{
			Windows.UI.Notifications.ToastNotifier t = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier();

			Windows.Data.Xml.Dom.XmlDocument tileXml = Windows.UI.Notifications.ToastNotificationManager.GetTemplateContent( Windows.UI.Notifications.ToastTemplateType.ToastText02 );
			Windows.Data.Xml.Dom.XmlNodeList tileAttributes = tileXml.GetElementsByTagName("text");

			tileAttributes.Item(0).AppendChild(tileXml.CreateTextNode("CytaRen"));
			tileAttributes.Item(1).AppendChild( tileXml.CreateTextNode("Notificaciones activadas."));

			Windows.Data.Xml.Dom.IXmlNode toastNode = tileXml.SelectSingleNode("/toast");
			Windows.Data.Xml.Dom.XmlElement audio = tileXml.CreateElement("audio");
			audio.SetAttribute("src", "ms-winsoundevent:Notification.SMS");

			Windows.UI.Notifications.ToastNotification toast = new Windows.UI.Notifications.ToastNotification( tileXml );
			toast.ExpirationTime = System.DateTime.Now.AddSeconds(4);
			t.Show(toast);

		}

    }

}
