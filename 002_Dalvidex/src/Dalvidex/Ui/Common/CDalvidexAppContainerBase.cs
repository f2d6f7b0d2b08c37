/*
 * Hosts a page that lists the applications a framework object manages and drives them: it lays out
 * the list and a details pane, starts a selected app, pins it to Start and keeps live tiles and a
 * background tile task going. A derived page must run InitializeDalvidexContros, which fills the
 * control properties through RemapProperties, loads labels, wires handlers and creates the
 * framework. A first navigation then adds the install and update entries and starts framework
 * initialization, which calls OnAppInitComplete for each app and FrameInitComplete at the end.
 * Taps refresh the details pane, and a tap on the app already shown starts it. m_lockerBase guards
 * the replicator refresher and the refresh flag, m_displayLocker serializes layout, and the keeper
 * callbacks move their UI work onto the dispatcher.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Dalvidex.DalvidexUtils;
using System.Data;
using System.Diagnostics;
using Windows.System.Threading;
using Dalvidex.Interfaces;
using Windows.UI.Notifications;
using Dalvidex.Replicator.Win8Client;
using Dalvidex.Runtime.Core;
using Dalvidex.Css;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.StartScreen;
using Windows.ApplicationModel.Resources;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Animation;
using Windows.Media;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Networking.PushNotifications;
using NotificationsExtensions.TileContent;
using Windows.Storage.Pickers;
using Windows.System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.Storage.Pickers.Provider;
using System.IO;
using Windows.ApplicationModel.DataTransfer;
using System.Linq;
using Windows.ApplicationModel.Contacts;
using Windows.Devices.Input;

namespace Dalvidex.Ui.Common
{
	public abstract partial class CDalvidexAppContainerBase : Page, IBackgroundKeeper, IDalvidexAppContainer
	{
		/// <summary>
		/// Created by CreateFramework inside InitializeDalvidexContros; most handlers use it
		/// without a null check, so that method must run before any event or navigation reaches the
		/// page.
		/// </summary>
		protected CDalvidexWrtFrameworkBase m_fw;
		/// <summary>
		/// Grid inside the "Updates" list entry, set by CreateUpdateButton; FrameInitComplete
		/// removes its parent Border from the list and clears this field when the framework has no
		/// updater.
		/// </summary>
		protected Grid m_gdUpdater;
		/// <summary>
		/// Status line and progress bar inside the "Updates" entry; they stay null until
		/// CreateUpdateButton runs, and the keeper methods at the end of the class do nothing while
		/// they are null.
		/// </summary>
		protected TextBlock m_updateStatus;
		protected ProgressBar m_updateProgress;
		/// <summary>
		/// App shown in the details pane after the last refresh; RefreshApplicationData starts an
		/// app only when it is selected again while it is already this value.
		/// </summary>
		protected CDalvidexWrtAppBase m_current;
		/// <summary>
		/// Replicator status refresher for the selected app; OnTimer reads it and
		/// RefreshApplicationData replaces it, both under m_lockerBase.
		/// </summary>
		protected CDalvidexRplConsoleRefreshData m_refreshData;
		/// <summary>
		/// Created with CreateTimer rather than CreatePeriodicTimer, so OnTimer runs once, 20
		/// seconds after initialization.
		/// </summary>
		protected ThreadPoolTimer m_timer;
		/// <summary>
		/// Guards m_refreshData and m_bIsActivatingApp, which the thread pool timer and UI handlers
		/// both touch.
		/// </summary>
		protected object m_lockerBase;
		protected object m_displayLocker;
		/// <summary>
		/// License, name or folder from a tile activation whose app was not loaded yet;
		/// OnAppInitComplete compares each newly initialized app against it and activates the
		/// match.
		/// </summary>
		protected String m_strPostedApp;
		protected String m_strUpdatesLabel;
		protected String m_strAppLabel;
		protected String m_strUpdatePrompt;
		/// <summary>
		/// Index 0 is used when the window is wider than tall, index 1 otherwise; for example a
		/// 1920x1080 window gives a list of 1920*0.7 = 1344 by 1080*0.95 = 1026.
		/// </summary>
		protected double[] m_nWidthFactors;
		protected double[] m_nHeightFactors;
		protected SystemMediaTransportControls m_systemControl;
		/// <summary>
		/// Set while RefreshApplicationData runs so that a tap and a double tap arriving together
		/// produce only one refresh.
		/// </summary>
		protected Boolean m_bIsActivatingApp;
		protected ResourceLoader m_rsc;
		/// <summary>
		/// Last window size handled by OnWindowSizeChanged; it starts at 0x0, so the first real
		/// size event always triggers a layout.
		/// </summary>
		protected Size m_size;
		/// <summary>
		/// Name of the background tile task; RegisterBackgroundUpdateTask unregisters any task with
		/// this name before registering a new one.
		/// </summary>
		protected String m_strUpdateIconTask;

		/// <summary>
		/// Called once in InitializeDalvidexContros; the returned object receives this page as
		/// keeper and the install callback.
		/// </summary>
		protected abstract CDalvidexWrtFrameworkBase CreateFramework();

		/// <summary>
		/// The string is shown with ".Dbg" appended and is stored unchanged in the framework's
		/// FrameworkVersion.
		/// </summary>
		protected abstract String GetFrameworkVersion();

		/// <summary>
		/// Must assign the XAML control properties; it runs first because LoadResources and
		/// WireControlEvents read them, and ApplicationListProp and MediaElementProp are used
		/// without null checks.
		/// </summary>
		protected abstract void RemapProperties();

		/// <summary>
		/// Selects which replicator figures the live tiles show; the periodic timer in
		/// FrameInitComplete moves it through its three states every two minutes.
		/// </summary>
		private TileUpdateStatus m_tilestat = TileUpdateStatus.AppName;

		public CDalvidexAppContainerBase()
		{
			m_lockerBase = new object();
			m_displayLocker = new object();
			// Required caching keeps this page instance across navigations, so OnNavigatedTo
			// builds the list only for a new navigation.
			NavigationCacheMode = NavigationCacheMode.Required;
			m_nWidthFactors = new double[] { 0.7, 0.9 };
			m_nHeightFactors = new double[] { 0.95, 0.7 };
			m_strUpdateIconTask = "CytaRenUpdateIconTimerTask";
		}

		protected virtual void InitializeDalvidexContros()
		{
			// Order matters: controls must exist before labels and handlers, labels before the
			// framework so m_strUpdatePrompt is already set when copied into it, and the framework
			// before OnOrientationChanged, which reads m_fw.IsPhoneDevice.
			RemapProperties();
			LoadResources();

			// The sound plays at zero volume and mediaelement_MediaEnded restarts it;
			// EnterBackground and EnterForeground start and stop it.
			MediaElementProp.AutoPlay = true;
			MediaElementProp.Source = new Uri("ms-appx:///Dalvidex.Ui.Common/Sounds/sonidin.wma", UriKind.RelativeOrAbsolute);
			MediaElementProp.Volume = 0.0;

			// Play and pause are enabled, but RegularMainWindow_ButtonPressed does nothing; the
			// playback status shown by the system follows MediaElementProp_CurrentStateChanged.
			m_systemControl = SystemMediaTransportControls.GetForCurrentView();
			m_systemControl.ButtonPressed += RegularMainWindow_ButtonPressed;
			m_systemControl.IsPlayEnabled = true;
			m_systemControl.IsPauseEnabled = true;


			WireControlEvents();
			m_fw = CreateFramework();
			m_fw.Keeper = this;
			m_fw.UpdatePrompt = m_strUpdatePrompt;
			m_fw.OnApplicationInstalled = OnApplicationListChanged;
			OnOrientationChanged();

			m_timer = ThreadPoolTimer.CreateTimer(OnTimer, TimeSpan.FromSeconds(20));
			String strVer = GetFrameworkVersion();
			// For a version "1.2" the text becomes "DalviDex Framework Ver. 1.2.Dbg", while the
			// framework gets "1.2".
			FwVersionProp.Text = String.Format("DalviDex Framework Ver. {0}", strVer);
			FwVersionProp.Text += ".Dbg";
			m_fw.FrameworkVersion = strVer;
		}

		#region XAML Controls
		public TextBlock FwVersionProp
		{
			get;
			protected set;
		}

		public GridView ApplicationListProp
		{
			get;
			protected set;
		}

		public MediaElement MediaElementProp
		{
			get;
			protected set;
		}

		public Border DetailsProp
		{
			get;
			protected set;
		}

		public StackPanel LeftPanelProp
		{
			get;
			protected set;
		}

		public StackPanel RightPanelProp
		{
			get;
			protected set;
		}

		public TextBlock AppDetailTitleProp
		{
			get;
			protected set;
		}

		public TextBlock AppDetailTextProp
		{
			get;
			protected set;
		}

		public Button AppDetailButtonProp
		{
			get;
			protected set;
		}

		public Button AppCopyButtonProp
		{
			get;
			protected set;
		}

		public StackPanel ReplicaConsoleProp
		{
			get;
			protected set;
		}

		public Border DetailsPanelProp
		{
			get;
			protected set;
		}

		public StackPanel AppDetailsProp
		{
			get;
			protected set;
		}

		public Button RplConsolePanelProp
		{
			get;
			protected set;
		}

		public Button UpdatePanelProp
		{
			get;
			protected set;
		}

		public Button PinAppButtonProp
		{
			get;
			protected set;
		}

		public Button UnpinAppButtonProp
		{
			get;
			protected set;
		}

		public Button ExitButtonProp
		{
			get;
			protected set;
		}

		public Button UpdateButtonProp
		{
			get;
			protected set;
		}

		public Button RplConsoleButtonProp
		{
			get;
			protected set;
		}

		public Button UninstallButtonProp
		{
			get;
			protected set;
		}
		#endregion

		protected virtual void LoadResources()
		{
			// Each label below replaces the button text only when its string is non-empty and the
			// button exists; the update and console labels also need both the bar button and the
			// panel button.
			m_rsc = ResourceLoader.GetForCurrentView("PriraDex/Resources");

			String strResource = m_rsc.GetString("ExitButton");
			if (CStringUtils.IsEmptyString(strResource) == false)
			{
				if (ExitButtonProp != null)
					UiUtils.SetAppBarButtonLabel(ExitButtonProp, strResource);
			}

			if (UpdateButtonProp != null && UpdatePanelProp != null)
			{
				strResource = m_rsc.GetString("UpdateButton");
				if (CStringUtils.IsEmptyString(strResource) == false)
				{
					UiUtils.SetAppBarButtonLabel(UpdateButtonProp, strResource);
					UiUtils.SetAppBarButtonLabel(UpdatePanelProp, strResource);
				}
			}

			if (RplConsoleButtonProp != null && RplConsolePanelProp != null)
			{
				strResource = m_rsc.GetString("RplConsoleButton");
				if (!CStringUtils.IsEmptyString(strResource))
				{
					UiUtils.SetAppBarButtonLabel(RplConsoleButtonProp, strResource);
					UiUtils.SetAppBarButtonLabel(RplConsolePanelProp, strResource);
				}
			}

			if (PinAppButtonProp != null)
			{
				strResource = m_rsc.GetString("PinApplicationButton");
				if (CStringUtils.IsEmptyString(strResource) == false)
				{
					UiUtils.SetAppBarButtonLabel(PinAppButtonProp, strResource);
				}
			}

			if (UnpinAppButtonProp != null)
			{
				strResource = m_rsc.GetString("UnPinApplicationButton");
				if (CStringUtils.IsEmptyString(strResource) == false)
				{
					UiUtils.SetAppBarButtonLabel(UnpinAppButtonProp, strResource);
				}
			}

			if (UninstallButtonProp != null)
			{
				strResource = m_rsc.GetString("UninstallButton");
				if (CStringUtils.IsEmptyString(strResource) == false)
				{
					UiUtils.SetAppBarButtonLabel(UninstallButtonProp, strResource);
				}
			}

			// These may come back empty; m_strUpdatesLabel becomes the title of the "Updates" list
			// entry.
			m_strUpdatesLabel = m_rsc.GetString("Label_Updates");
			m_strAppLabel = m_rsc.GetString("Label_AppTitle");

			// The English prompt stays unless the resource gives a non-empty replacement.
			m_strUpdatePrompt = "Updates downloaded. Exit and install?";

			strResource = m_rsc.GetString("UpdatePrompt");

			if (CStringUtils.IsEmptyString(strResource) == false)
				m_strUpdatePrompt = strResource;
		}

		/// <summary>
		/// Connects the bars' buttons, the details panel and the app list to their handlers.
		/// </summary>
		protected virtual void WireControlEvents()
		{
			if (ExitButtonProp != null) ExitButtonProp.Click += ExitButton_Click;
			if (UpdateButtonProp != null) UpdateButtonProp.Click += Update_Click;
			if (UpdatePanelProp != null) UpdatePanelProp.Click += Update_Click;
			if (RplConsoleButtonProp != null) RplConsoleButtonProp.Click += RplConsole_Click;
			if (RplConsolePanelProp != null) RplConsolePanelProp.Click += RplConsolePanel_Click;
			if (PinAppButtonProp != null) PinAppButtonProp.Click += PinApplication_Click;
			if (UnpinAppButtonProp != null) UnpinAppButtonProp.Click += UnPinApplication_Click;
			if (UninstallButtonProp != null) UninstallButtonProp.Click += Uninstall_Click;
			if (AppDetailsProp != null) AppDetailsProp.Tapped += AppDetails_Tapped;
			if (AppDetailTextProp != null) AppDetailTextProp.Tapped += AppDetail01_Tapped;

			// The optional buttons above are null-checked, but the list and the media element are
			// not, so RemapProperties must always set those two.
			ApplicationListProp.Tapped += OnApplicationListTapped;
			ApplicationListProp.DoubleTapped += ApplicationList_DoubleTapped;
			MediaElementProp.CurrentStateChanged += MediaElementProp_CurrentStateChanged;
			MediaElementProp.MediaEnded += mediaelement_MediaEnded;
		}

		/// <summary>
		/// Hook for a derived page to add an install entry; it runs before CreateUpdateButton, so
		/// such an entry comes first, and RefreshApplicationData handles a Grid tagged
		/// "InstallApp".
		/// </summary>
		protected virtual void CreateInstallButton()
		{
		}

		private void MediaElementProp_CurrentStateChanged(object sender, RoutedEventArgs e)
		{
			// Only the four listed states are mirrored; others such as opening or buffering leave
			// the system status as it was.
			switch(MediaElementProp.CurrentState)
			{
				case MediaElementState.Playing:
					m_systemControl.PlaybackStatus = MediaPlaybackStatus.Playing;
					break;
				case MediaElementState.Paused:
					m_systemControl.PlaybackStatus = MediaPlaybackStatus.Paused;
					break;
				case MediaElementState.Stopped:
					m_systemControl.PlaybackStatus = MediaPlaybackStatus.Stopped;
					break;
				case MediaElementState.Closed:
					m_systemControl.PlaybackStatus = MediaPlaybackStatus.Closed;
					break;
				default:
					break;
			}
		}

		protected virtual void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			OnOrientationChanged();
		}

		protected virtual void CreateUpdateButton()
		{
			// The string tag "Updates" is what RefreshApplicationData switches on to show the
			// device ID; app entries carry an app object in the same Tag instead.
			Grid gd = new Grid();

			gd.Tag = "Updates";
			gd.Margin = new Thickness(2);

			// Column 0 sizes to the icon and column 1 takes the rest of the width for the title,
			// status and progress bar.
			var col = new ColumnDefinition();
			col.Width = new GridLength(1, GridUnitType.Auto);
			gd.ColumnDefinitions.Add(col);
			col = new ColumnDefinition();
			col.Width = new GridLength(1, GridUnitType.Star);
			gd.ColumnDefinitions.Add(col);

			var row = new RowDefinition();
			row.Height = new GridLength(1, GridUnitType.Star);
			gd.RowDefinitions.Add(row);

			// The Border wraps the Grid as the list item, which is why GetSelectedApplication
			// unwraps Border.Child and FrameInitComplete removes m_gdUpdater.Parent.
			Border brd = new Border() { BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.White), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(2) };
			m_gdUpdater = gd;
			brd.Child = gd;
			ApplicationListProp.Items.Add(brd);

			// Set device ID as the Tooltip caption.
			String strDev = m_fw.GetDeviceID();
			ToolTipService.SetToolTip(gd, strDev);

			// On phones a long press on this entry copies the device ID to the clipboard.
			if (m_fw.IsPhoneDevice)
			{
				gd.Holding += OnUpdateHolding;
			}

			StackPanel panel = new StackPanel();
			panel.Margin = new Thickness(10);
			panel.Orientation = Orientation.Vertical;
			gd.Children.Add(panel);

			Border brdImg = new Border();
			Image img = new Image();
			img.Source = new BitmapImage(new Uri("ms-appx:///Dalvidex.Ui.Common/Icons/dwl_pck.png"));
			img.Stretch = Stretch.UniformToFill;

			brdImg.Child = img;

			Grid.SetColumn(panel, 0);
			Grid.SetRow(panel, 0);
			panel.Children.Add(brdImg);

			StackPanel centerPanel = new StackPanel();
			centerPanel.Margin = new Thickness(15);
			centerPanel.Orientation = Orientation.Vertical;

			Grid.SetRow(centerPanel, 0);
			Grid.SetColumn(centerPanel, 1);
			gd.Children.Add(centerPanel);

			TextBlock tb = new TextBlock();
			object resource = null;
			tb.TextWrapping = TextWrapping.NoWrap;
			tb.Text = m_strUpdatesLabel;
			tb.Foreground = new SolidColorBrush(Colors.Black);
			resource = Application.Current.Resources["TitleTextStyle"];
			if (resource != null)
				tb.Style = (Style)resource;

			centerPanel.Children.Add(tb);

			// This second text block starts empty and becomes the update status written by
			// SetUpdateMessage.
			tb = new TextBlock();
			tb.Foreground = new SolidColorBrush(Colors.Black);
			resource = Application.Current.Resources["CaptionTextStyle"];
			if (resource != null)
				tb.Style = (Style)resource;
			centerPanel.Children.Add(tb);

			m_updateStatus = tb;

			ProgressBar pb = new ProgressBar();
			// Hidden until StartProgress makes it visible; EndProgress hides it again.
			pb.Visibility = Visibility.Collapsed;
			centerPanel.Children.Add(pb);
			m_updateProgress = pb;
		}

		private void OnUpdateHolding(object sender, HoldingRoutedEventArgs e)
		{
			// Clipboard or device ID failures are ignored so a long press never throws.
			try
			{
			   m_fw.CopyToClipboard(m_fw.GetDeviceID());
			}
			catch
			{}
		}

		public virtual void OnOrientationChanged()
		{
			// Layout runs from initialization and from dispatcher calls after size changes; the
			// lock keeps two runs from moving DetailsProp between panels at once.
			lock(m_displayLocker)
			{
				if (Window.Current.Bounds.Width > Window.Current.Bounds.Height)
				{
					// Set the width of your controls to a fraction of the screen width
					Grid.SetColumn(DetailsProp, 1);
					double nHeight = Window.Current.Bounds.Height * m_nHeightFactors[0];
					double nWidth = Window.Current.Bounds.Width * m_nWidthFactors[0];
					// On phones the details pane is hidden and the list fills the window minus 10
					// pixels of height.
					if (m_fw.IsPhoneDevice)
					{
						DetailsProp.Visibility = Visibility.Collapsed;

						ApplicationListProp.Width = Window.Current.Bounds.Width;
						ApplicationListProp.Height = Window.Current.Bounds.Height - 10;
					}
					else
					{
						// With the 1920x1080 example the list is 1344x1026 and the details pane
						// gets 1026 high by 1920-1344-10 = 566 wide.
						ApplicationListProp.Height = nHeight;
						ApplicationListProp.Width = nWidth;

						DetailsProp.Height = nHeight;
						DetailsProp.Width = Window.Current.Bounds.Width - nWidth - 10;
						// Removing from the other panel first keeps DetailsProp in a single
						// parent, since a XAML element added to a second panel throws.
						if (LeftPanelProp.Children.Contains(DetailsProp))
							LeftPanelProp.Children.Remove(DetailsProp);

						if (!RightPanelProp.Children.Contains(DetailsProp))
							RightPanelProp.Children.Add(DetailsProp);
					}
				}
				else
				{
					// Move the details to the left panel
					Grid.SetColumn(DetailsProp, 0);

					// For a 1080x1920 window nHeight is 1344 and nWidth 972, so the list is
					// 972x1344 and the details pane 972 wide by 1920-1344-10 = 566 high.
					double nHeight = Window.Current.Bounds.Height * m_nHeightFactors[1];
					double nWidth = Window.Current.Bounds.Width * m_nWidthFactors[1];

					// A window height below about 1463 (1024/0.7) makes nHeight smaller than 1024,
					// so DetailsPanelProp is collapsed and the list fills the window as on phones.
					if (m_fw.IsPhoneDevice || nHeight < 1024)
					{
						DetailsPanelProp.Visibility = Visibility.Collapsed;

						ApplicationListProp.Width = Window.Current.Bounds.Width;
						ApplicationListProp.Height = Window.Current.Bounds.Height - 10;
					}
					else
					{
						ApplicationListProp.Height = nHeight;
						ApplicationListProp.Width = nWidth;

						DetailsProp.Height = Window.Current.Bounds.Height - nHeight - 10;
						DetailsProp.Width = nWidth;

						if (RightPanelProp.Children.Contains(DetailsProp))
							RightPanelProp.Children.Remove(DetailsProp);

						if (!LeftPanelProp.Children.Contains(DetailsProp))
							LeftPanelProp.Children.Add(DetailsProp);
					}
				}

				// The framework is told after the layout changes, still inside the lock.
				if (m_fw != null)
					m_fw.OrientationChanged();
			}
		}

		protected virtual void mediaelement_MediaEnded(object sender, RoutedEventArgs e)
		{
			// Restarting on each end keeps the silent sound looping while it is playing.
			MediaElementProp.Play();
		}

		protected virtual void ExitButton_Click(object sender, RoutedEventArgs e)
		{
			// A failure while stopping the framework is only logged; the application exits either
			// way.
			try
			{
				m_fw.Stop();
			}
			catch (Exception ex)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexAppContainerBase::ExitButton error. ", ex.Message);
			}

			Application.Current.Exit();
		}

		protected virtual void RplConsolePanel_Click(object sender, RoutedEventArgs e)
		{
			// The panel button replicates at once, while the bar button opens the console through
			// RplConsole_Click.
			m_fw.ReplicateNow();
		}

		protected virtual void Update_Click(object sender, RoutedEventArgs e)
		{
			// Both the bar button and the panel button lead here.
			m_fw.UpdateNow();
		}

		protected virtual void RegularMainWindow_ButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
		{
			// Nothing to do yet...
		}

		protected virtual async void AppDetails_Tapped(Object sender, TappedRoutedEventArgs e)
		{
			// Activate the selected app again
			CDalvidexWrtAppBase Application = GetSelectedApplication();

			if (Application != null)
				await ActivateApplication(Application);
		}

		protected virtual async void OnApplicationListTapped(Object sender, TappedRoutedEventArgs e)
		{
			// Got here if user selected from the GridView, always refresh the application Data...
			LoggerManager.DebugLog(GetType(), "Tapped...");
			
			await RefreshApplicationData();
		}

		protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
		{
			// Nothing yet... For saving the current state
		}

		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			CDalvidexXamlWinRtApplication app;

			// Only a new navigation builds the list and starts framework initialization; returning
			// to the cached page keeps the existing list.
			if (e.NavigationMode == NavigationMode.New)
			{
				CreateInstallButton();
				CreateUpdateButton();
				m_fw.Initialize(OnAppInitComplete, FrameInitComplete);

				// The application object gets this page and the framework when it is a
				// CDalvidexXamlWinRtApplication; other application types skip this.
				app = Application.Current as CDalvidexXamlWinRtApplication;
				if (app != null)
				{
					app.AppMainPage = this;
					app.Framework = m_fw;
				}
			}

			Window.Current.SizeChanged += OnWindowSizeChanged;
			// Coming back to this page leaves no app marked active.
			m_fw.ActiveApplication = null;
		}

		private async void OnWindowSizeChanged(Object sender, WindowSizeChangedEventArgs e)
		{
			Size sz = e.Size;

			// Sizes within 0.1 in both dimensions of the last one are ignored, so only real
			// changes cause a layout, which then runs on the UI dispatcher.
			if (Math.Abs(sz.Width - m_size.Width) > 0.1 || Math.Abs(sz.Height - m_size.Height) > 0.1)
			{
				m_size = sz;
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					OnOrientationChanged();
				});
			}
		}

		protected virtual void AppDetail01_Tapped(Object sender, TappedRoutedEventArgs e)
		{
			// The tag "U" is set by RefreshApplicationData when the "Updates" entry is shown, so
			// the text is the device ID and a tap copies it; other tags do nothing.
			if (AppDetailTextProp.Tag is String)
			{
				if (((String)AppDetailTextProp.Tag).Equals("U", StringComparison.Ordinal))
				{
					// We must be on Device ID, copy it
					m_fw.CopyToClipboard(AppDetailTextProp.Text);
				}
			}
		}

		protected virtual void RplConsole_Click(Object sender, RoutedEventArgs e)
		{
			// The console page replaces the root frame's content directly instead of navigating,
			// and its close handler puts this page back as the frame content.
			CDalvidexRplConsolePage rplPage = m_fw.ReplicatorConsole;

			if (rplPage != null)
			{
				Frame page = Window.Current.Content as Frame;

				rplPage.OnWindowClose += (object s, EventArgs a) =>
				{
					Frame p = Window.Current.Content as Frame;
					rplPage.BottomAppBar.IsOpen = false;
					p.Content = this;
				};

				// Both app bars start closed when the console is shown.
				rplPage.TopAppBar.IsOpen = false;
				rplPage.BottomAppBar.IsOpen = false;
				page.Content = rplPage;
			}
		}

		protected virtual CDalvidexWrtAppBase GetSelectedApplication()
		{
			// Returns null when nothing is selected or the selected entry's Grid carries a string
			// tag, as the install and update entries do.
			CDalvidexWrtAppBase Application = null;

			if (ApplicationListProp.SelectedItem != null)
			{
				var gridItem = ApplicationListProp.SelectedItem;
				Grid gd = null;

				// Entries built here wrap their Grid in a Border, but a bare Grid item is also
				// accepted.
				if (gridItem is Border)
				{
					gd = (gridItem as Border).Child as Grid;
				}
				else
					gd = ApplicationListProp.SelectedItem as Grid;

				if (gd.Tag is CDalvidexWrtAppBase )
				{
					Application = gd.Tag as CDalvidexWrtAppBase;

					if(Application != null)
						LoggerManager.DebugLog(this.GetType(), Application.Name);

					// Page push and pop callbacks are attached on first selection only, so
					// callbacks set elsewhere are kept.
					if (Application.OnPagePushed == null)
						Application.OnPagePushed = MainPage_OnPageEntered;

					if (Application.OnPagePopped == null)
						Application.OnPagePopped = MainPage_OnPageLeft;
				}
			}

			return Application;
		}

		protected virtual async Task ActivateApplication(CDalvidexWrtAppBase ActiveApplication)
		{
			// The app is started first; only when that succeeds and yields a current page is it
			// made the framework's active app.
			Frame rootFrame = Window.Current.Content as Frame;
			Page mainPage = ActiveApplication.CurrentPage;

			//
			// Activate the app
			//
			try
			{
				await ActiveApplication.Start(); // Init the app
			}
			catch(CDalvidexGenericException e)
			{
				// The error is shown through the app's own message box only when the app has one;
				// either way the method returns without activating anything.
				if (ActiveApplication.DalvidexApp != null)
				{
					// The message box runs on the thread pool and is not awaited; the text is the
					// localized prefix, or the English default if the lookup throws, followed
					// directly by the exception message.
					Task.Run(() =>
					{
						String strFormatted = "Could not start application.";
						try
						{
							strFormatted = m_rsc.GetString("AppStartErrorMsg");					
						}
						catch
						{}

						ActiveApplication.DalvidexApp.DoMessageBox(strFormatted + e.Message, ActiveApplication.AppName, 0);
					});
				}
				
				return;
			}

			// CurrentPage is read again because Start may have created the page.
			mainPage = ActiveApplication.CurrentPage;

			// Check the new page is generated
			if (mainPage == null)
				return;
			else
			{
				m_fw.ActiveApplication = ActiveApplication;

				// Just blocks if required
				Window.Current.Activate();
			}
		}

		public virtual async void ActivateApplication(String AppId)
		{
			// Ids without a dot are ignored; for "Dalvidex.ABC123" (15 characters) the last 6
			// characters, "ABC123", are looked up.
			if (AppId.Contains("."))
			{
				// Tile ids are "Dalvidex." (9 characters) plus the license.
				String strApp = AppId.Right( AppId.Length - 9);

				// The license is tried first and then the name; an unknown id is kept in
				// m_strPostedApp so the app can be started once it finishes initializing.
				CDalvidexWrtAppBase ActiveApplication = m_fw.FindApplicationByLicense(strApp);

				if (ActiveApplication == null)
					ActiveApplication = m_fw.FindApplicationByName(strApp);

				if (ActiveApplication == null)
				{
					m_strPostedApp = strApp;
					return;
				}

				
				await ActivateApplication(ActiveApplication);
			}
		}

		public virtual async void OnApplicationListChanged()
		{
			// The rebuild runs on the UI thread: the list is emptied, the install and update
			// entries are added again and framework initialization adds each app through
			// OnAppInitComplete.
			await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
			{
				ApplicationListProp.Items.Clear();
				CreateInstallButton();
				CreateUpdateButton();
				m_fw.Initialize(OnAppInitComplete, FrameInitComplete);
			});
		}

		protected virtual void FrameInitComplete()
		{
			// Without an updater the "Updates" entry is removed through its Border parent and the
			// field cleared, so later removals are skipped.
			if (m_fw.Updater == null && m_gdUpdater != null)
			{
				ApplicationListProp.Items.Remove(m_gdUpdater.Parent);
				m_gdUpdater = null;
			}

			Boolean bUpdates = true;
			if (m_fw.ConfigFile != null)
			{
				// Notifications stay on when there is no config file, and true is passed as the
				// default when the value is read.
				bUpdates = CStringUtils.ParseBoolValue( m_fw.ConfigFile.GetValue("EnableNotifications"), true);
			}

			if (bUpdates)
			{
				UpdateNotificationQueue();
				// Every two minutes the tile status moves to the next of its three states and the
				// tiles are published again.
				ThreadPoolTimer tileTimer = ThreadPoolTimer.CreatePeriodicTimer((t) =>
				{
					// The states are taken as numbers 0 to 2; for example RplFiles, 2, becomes 3,
					// which is above 2 and wraps to 0, AppName.
					int nNext = Convert.ToInt32(m_tilestat);
					nNext += 1;
					if (nNext > 2)
						nNext = 0;
					m_tilestat = (TileUpdateStatus)nNext;
					UpdateNotificationQueue();
				}, TimeSpan.FromMinutes(2));
				RegisterBackgroundUpdateTask();
			}
		}

		protected virtual async void RegisterBackgroundUpdateTask()
		{
			// Tile tasks are registered only when the user allowed background access; any other
			// status leaves existing registrations untouched.
			BackgroundAccessStatus status = await BackgroundExecutionManager.RequestAccessAsync();

			if (status == BackgroundAccessStatus.AlwaysAllowed)
			{
				// Remove older tasks before programming TILE updates
				foreach (var iter in BackgroundTaskRegistration.AllTasks)
				{
					// Earlier registrations with the same name, compared ignoring case, are
					// removed and their running instances cancelled, so only one task remains.
					if (iter.Value.Name.Equals(m_strUpdateIconTask, StringComparison.OrdinalIgnoreCase))
						iter.Value.Unregister(true);
				}

				// The task updates the tiles through this container.
				DalvidexIconUpdateTask.s_container = this;
				var builder = new BackgroundTaskBuilder();
				builder.Name = m_strUpdateIconTask;
				builder.TaskEntryPoint = typeof(DalvidexIconUpdateTask).FullName;
				// The trigger repeats every 15 minutes because oneShot is false.
				builder.SetTrigger(new TimeTrigger(15, false));

				BackgroundTaskRegistration task = builder.Register();
			}
		}

		public virtual void UpdateNotificationQueue()
		{
			// only if OS support live tiles
			if(!ApiInformation.IsTypePresent("Windows.UI.Notifications.TileUpdateManager"))
				return;
			try
			{
				// With no apps the tile is cleared and nothing is queued.
				if (m_fw.ApplicationCount <= 0)
				{
					TileUpdateManager.CreateTileUpdaterForApplication().Clear();
					return;
				}

				// Resource strings are read once per call; each of the first five apps gets a peek
				// tile with its name, running state and two replicator lines.
				StorageFolder WorkingFolder = ApplicationData.Current.LocalFolder;
				String strStatus = m_rsc.GetString("RplStatuMsg");
				String strRunning = m_rsc.GetString("RplStatusRunning");
				String strNotRunning = m_rsc.GetString("RplStatusNotRunning");

				// The square tile notification queue holds at most five notifications. Each tag is
				// "Dalvidex.App.1" to "Dalvidex.App.5", so a later update for the same index replaces
				// that slot instead of adding a new one.
				for (int i = 0; i < m_fw.ApplicationCount && i < 5; i++) // Windows only supports 5
				{
					ITileSquare150x150PeekImageAndText03 tile150x150 = TileContentFactory.CreateTileSquare150x150PeekImageAndText03();
					CDalvidexWrtAppBase app = m_fw.GetApplicationByIndex(i);
					tile150x150.TextBody1.Text = app.AppName;
					tile150x150.TextBody2.Text = (app.DalvidexApp == null) ? strNotRunning : strRunning;

					CDalvidexReplicationDatabase oDb = app.GetReplicator();
					if (oDb != null)
					{
						// Apps without a replicator database get only name and state; with one,
						// the lines depend on m_tilestat.
						switch (m_tilestat)
						{
							case TileUpdateStatus.AppName :
								tile150x150.TextBody3.Text = strStatus;
								tile150x150.TextBody4.Text = oDb.GetStatusString();
								break;
							case TileUpdateStatus.RplOpers :
								// Byte counts are shown in kilobytes to two decimals; 12
								// operations and 2560 bytes sent give "S:12/2.5K".
								tile150x150.TextBody3.Text = String.Format("S:{0}/{1}K", oDb.OpersSent, CNumberUtils.SafeRound(oDb.BytesSent / 1024.0, 2));
								tile150x150.TextBody4.Text = String.Format("R:{0}/{1}K", oDb.OpersReceived, CNumberUtils.SafeRound(oDb.BytesReceived / 1024.0, 2));
								break;
							case TileUpdateStatus.RplFiles :
								tile150x150.TextBody3.Text = String.Format("SF:{0}", oDb.FilesSent);
								tile150x150.TextBody4.Text = String.Format("RF{0}", oDb.FilesReceived);
								break;
							default :
								break;
						}
					}

					String strIcon = app.IconFile;
					if (CStringUtils.IsEmptyString(strIcon) == false )
					{
						if (!strIcon.StartsWith("ms-", StringComparison.Ordinal))
						{
							strIcon = strIcon.Replace(WorkingFolder.Path, "ms-appdata:///local");
							strIcon = strIcon.Replace("\\", "/");
						}

						tile150x150.Image.Src = strIcon;
						tile150x150.Image.Alt = app.AppName;
					}

					TileUpdateManager.CreateTileUpdaterForApplication().EnableNotificationQueueForSquare150x150(true);
					TileNotification tileNotification = tile150x150.CreateNotification();
					// Tags run from "Dalvidex.App.1" to "Dalvidex.App.5", the position in the
					// framework's app list plus one.
					tileNotification.Tag = "Dalvidex.App." + Convert.ToString(i + 1);
					TileUpdateManager.CreateTileUpdaterForApplication().Update(tileNotification);
				}
			}
			catch (Exception e)
			{
				// Any tile failure is logged and the remaining apps are skipped for this call.
				LoggerManager.DebugLog(GetType(), "DalvidexAppContainerBase::UpdateNotificationQueue failed. " + e.Message);
			}
		}

		protected virtual async void OnAppInitComplete(CDalvidexWrtAppBase Application)
		{
			// Builds one list entry per initialized app; the lock serializes additions to the
			// GridView when apps complete one after another.
			GridView DataView = ApplicationListProp;

			lock (DataView)
			{
				Border bDiv = new Border() { BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.White), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(2) };
				bDiv.MinWidth = 200;
				Grid panel = new Grid();
				// The Grid's Tag holds the app itself, which is how GetSelectedApplication finds
				// the app from a selection.
				panel.Tag = Application;
				panel.Margin = new Thickness(6);

				var col = new ColumnDefinition();
				col.Width = new GridLength(1, GridUnitType.Auto);
				panel.ColumnDefinitions.Add(col);
				col = new ColumnDefinition();
				col.Width = new GridLength(1, GridUnitType.Star);
				panel.ColumnDefinitions.Add(col);

				RowDefinition row = new RowDefinition();
				row.Height = new GridLength(1, GridUnitType.Star);
				panel.RowDefinitions.Add(row);

				bDiv.Child = panel;
				DataView.Items.Add(bDiv);

				StackPanel sp = new StackPanel();
				sp.Margin = new Thickness(10);
				sp.Orientation = Orientation.Horizontal;
				Grid.SetColumn(sp, 0);
				Grid.SetRow(sp, 0);
				panel.Children.Add(sp);

				Border bImg = new Border();
				Image img;
				// Apps without an icon get the packaged default icon.
				if (CStringUtils.IsEmptyString(Application.Icon) == false)
				{
					BitmapImage bi = new BitmapImage(new Uri(Application.Icon, UriKind.Absolute));
					img = new Image();
					img.Source = bi;
				}
				else
				{
					img = new Image();
					img.Source = new BitmapImage(new Uri("ms-appx:///PriraDex/Dalvidex.Ui.Common/Icons/xoneicon.png"));

				}
				// A new Image has NaN width and height, so the border is left to size itself to
				// the image.
				bImg.Width = img.Width;
				bImg.Height = img.Height;

				img.Stretch = Stretch.UniformToFill;
				bImg.Child = img;
				Grid.SetColumn(sp, 0);
				Grid.SetRow(sp, 0);
				sp.Children.Add(bImg);

				// This later call overrides the earlier column 0, so the whole icon and text stack
				// ends up in the star-sized column 1.
				Grid.SetColumn(sp, 1);

				StackPanel spText = new StackPanel();
				spText.Margin = new Thickness(15, 5, 15, 5);
				spText.Orientation = Orientation.Vertical;
				spText.VerticalAlignment = VerticalAlignment.Top;

				sp.Children.Add(spText);

				TextBlock tb = new TextBlock();
				object resource = null;

				tb.Text = CStringUtils.SafeToString(Application.Name);
				resource = Windows.UI.Xaml.Application.Current.Resources["TitleTextStyle"];
				if (resource != null)
					tb.Style = (Windows.UI.Xaml.Style)resource;

				tb.TextWrapping = TextWrapping.Wrap;
				spText.Children.Add(tb);

				tb = new TextBlock();
				tb.Text = CStringUtils.SafeToString(Application.Description);
				resource = Windows.UI.Xaml.Application.Current.Resources["CaptionTextStyle"];
				if (resource != null)
					tb.Style = (Windows.UI.Xaml.Style)resource;
				tb.TextWrapping = TextWrapping.Wrap;
				tb.Width = 200;
				spText.Children.Add(tb);

				// The ring starts hidden and is handed to the app as its Progress indicator.
				ProgressRing pr = new ProgressRing();
				pr.Visibility = Visibility.Collapsed;
				pr.Foreground = tb.Foreground;
				pr.Width = 20;
				pr.Height = 20;

				Application.Progress = pr;

				spText.Children.Add(pr);

				// Tiles are republished after every entry, so they follow the apps as they arrive.
				UpdateNotificationQueue();
			}

			if (CStringUtils.IsEmptyString(m_strPostedApp) == false)
			{
				// We need to check if this application matches the activation app
				if (m_strPostedApp.Equals(Application.License, StringComparison.OrdinalIgnoreCase) ||
					m_strPostedApp.Equals(Application.Name, StringComparison.OrdinalIgnoreCase) ||
					m_strPostedApp.Equals(Application.Folder, StringComparison.OrdinalIgnoreCase))
				{
					m_strPostedApp = null;
					await ActivateApplication(Application);
				}
			}
		}

		/// <summary>
		/// Removes the selected app: it is stopped, leaves the framework's list and its folder is
		/// deleted; the list is then built again.
		/// </summary>
		private async void Uninstall_Click(Object sender, RoutedEventArgs e)
		{
			// Nothing happens without a selected app; the list is rebuilt only when the framework
			// reports success, and exceptions are logged.
			CDalvidexWrtAppBase Application = GetSelectedApplication();
			if (Application == null)
				return;

			try
			{
				if (await m_fw.UninstallApplication(Application))
					OnApplicationListChanged();
			}
			catch (Exception ex)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexAppContainerBase::Uninstall failed: {0}", ex.Message);
			}
		}

		protected virtual void UpdatePinButtons(String AppId)
		{
			// Exactly one of the pin and unpin buttons ends up visible, depending on whether a
			// secondary tile with this id exists, and both keep the id in their Tag for the click
			// handlers.
			if (PinAppButtonProp != null)
			{
				UnpinAppButtonProp.Visibility = PinAppButtonProp.Visibility = Visibility.Collapsed;

				if (SecondaryTile.Exists(AppId))
					UnpinAppButtonProp.Visibility = Visibility.Visible;
				else
					PinAppButtonProp.Visibility = Visibility.Visible;

				PinAppButtonProp.Tag = UnpinAppButtonProp.Tag = AppId;
			}
		}

		protected virtual void OnTimer(ThreadPoolTimer Timer)
		{
			// Runs on a thread pool thread; the lock keeps RefreshApplicationData from swapping
			// m_refreshData during the refresh.
			lock (m_lockerBase)
			{
				if (m_refreshData != null)
					m_refreshData.RefreshData();
			}
		}

		/// <summary>
		/// Base version provides no updater item; a derived page can return one.
		/// </summary>
		protected virtual ListViewItem GetUpdaterListViewItem()
		{
			return null;
		}

		protected virtual async void PinApplication_Click(Object sender, RoutedEventArgs e)
		{
			CDalvidexWrtAppBase Application = GetSelectedApplication();

			Debug.Assert(PinAppButtonProp.Tag != null);
			Debug.Assert(Application != null);

			// The id comes from the button Tag that UpdateApplicationDisplay set to "Dalvidex."
			// plus the app's license.
			String strAppId = Convert.ToString(PinAppButtonProp.Tag);

			String strLogo = "ms-appdata:///local/"
						+ Application.Folder + "/"
						+ System.IO.Path.GetFileName(Application.IconFile);

			Uri uriLogo = new Uri(strLogo);

			String strArgument = strAppId;

			SecondaryTile oTile = null;
			try
			{
				// The tile argument equals its id; a constructor failure is logged and pinning
				// stops.
				oTile = new SecondaryTile(strAppId, Application.AppName, strArgument, uriLogo, Windows.UI.StartScreen.TileSize.Square150x150);
			}
			catch (Exception ex)
			{
				LoggerManager.DebugLog(GetType(), ex.Message);
				return;
			}

			// Gets the application icon
			FrameworkElement element = (FrameworkElement)sender;
			// The button's bounds in window coordinates place the system confirmation flyout above
			// the button that was clicked.
			GeneralTransform transform = element.TransformToVisual(null);
			Point point = transform.TransformPoint(new Point());
			Rect rect = new Rect(point, new Size(element.ActualWidth, element.ActualHeight));
			Boolean bIsImageOk = await oTile.RequestCreateForSelectionAsync(rect, Windows.UI.Popups.Placement.Above);

			// The buttons are refreshed whether or not the user confirmed, so they show the tile's
			// real state.
			UpdatePinButtons(strAppId);
		}

		protected virtual async void UnPinApplication_Click(Object sender, RoutedEventArgs e)
		{
			CDalvidexWrtAppBase Application = GetSelectedApplication();

			Debug.Assert(PinAppButtonProp.Tag != null);
			Debug.Assert(Application != null);

			// The id comes from the pin button's Tag, which UpdatePinButtons gives to both
			// buttons.
			String strAppId = Convert.ToString(PinAppButtonProp.Tag);
			String strArgument = strAppId;

			// Unpinning only asks the system when a tile with this id exists; otherwise the
			// buttons are left as they are.
			if (SecondaryTile.Exists(strArgument))
			{
				SecondaryTile oTile = new SecondaryTile(strArgument);
				// Gets the application icon
				FrameworkElement element = (FrameworkElement)sender;
				GeneralTransform transform = element.TransformToVisual(null);
				Point point = transform.TransformPoint(new Point());
				Rect rect = new Rect(point, new Size(element.ActualWidth, element.ActualHeight));
				Boolean retval = await oTile.RequestDeleteForSelectionAsync(rect, Windows.UI.Popups.Placement.Above);

				UpdatePinButtons(strArgument);
			}
		}

		protected virtual async Task RefreshApplicationData()
		{
			bool bRefreshNeeded = false;

			// Only the caller that finds the flag clear does the refresh; a concurrent call
			// returns at once, and finally clears the flag again.
			lock (m_lockerBase)
			{
				if (!m_bIsActivatingApp)
				{
					m_bIsActivatingApp = true;
					bRefreshNeeded = true;
				}
			}

			if (bRefreshNeeded)
			{
                try
                {
                    ResetApplicationDisplay();

                    // With an app selected, its details are shown and, if it has a replicator, a
                    // status panel fed by a new refresher is added.
                    CDalvidexWrtAppBase application = GetSelectedApplication();

                    if (application != null)
                    {
                        UpdateApplicationDisplay(application);
                        CDalvidexReplicationDatabase replicator = m_fw.GetReplicator(application.Folder);

                        if (replicator != null)
                        {
                            CDalvidexRplConsoleRefreshData refreshData = new CDalvidexRplConsoleRefreshData(replicator, Dispatcher);

                            // The refresher is swapped under the lock because OnTimer reads it
                            // from the thread pool.
                            lock (m_lockerBase)
                            {
                                m_refreshData = refreshData;
                            }

                            Border panel = CDalvidexRplConsolePage.CreateReplicatorStatusPage(replicator, m_refreshData);

                            if (panel != null)
                            {
                                ReplicaConsoleProp.Children.Add(panel);
                                ReplicaConsoleProp.Visibility = Visibility.Visible;
                            }
                        }

                        // m_current still holds the previous selection here, so a first tap only
                        // shows details and a second tap on the same app starts it.
                        if (application.Equals(m_current))
                            await ActivateApplication(application);

                        m_current = application;
                    }
                    else
                    {
                        m_current = null;

                        // Reconstruct display from current selected item...
                        object item = ApplicationListProp.SelectedItem;
                        Grid gd = null;
                        if (item is Border)
                            gd = (item as Border).Child as Grid;
                        else
                            gd = item as Grid;

                        if (gd != null)
                        {
                            if (gd.Tag is string)
                            {
                                switch ((gd.Tag as string))
                                {
                                    case "InstallApp":
                                        AppDetailTitleProp.Text = "Install Application";
                                        AppDetailButtonProp.Visibility = Visibility.Collapsed;
                                        AppCopyButtonProp.Visibility = Visibility.Collapsed;
                                        AppDetailTextProp.Text = string.Empty;
                                        AppDetailTextProp.Tag = null;
                                        break;
                                    case "Updates":
                                        AppDetailTitleProp.Text = "DeviceID";
                                        AppDetailTextProp.Text = m_fw.GetDeviceID();
                                        AppDetailTextProp.Tag = "U";
                                        AppDetailButtonProp.Visibility = Visibility.Visible;
                                        AppCopyButtonProp.Visibility = Visibility.Visible;
                                        DetailsPanelProp.Visibility = Visibility.Visible;
                                        break;
                                }
                            }
                        }
                    }
                }
                catch
                { }
                finally
                {
                    lock (m_lockerBase)
                    {
                        m_bIsActivatingApp = false;
                    }
                }
            }
		}

		protected virtual void ResetApplicationDisplay()
		{
			// Clears what the previous selection added, including the replicator panel, before the
			// new selection is shown.
			AppDetailButtonProp.Visibility = Visibility.Collapsed;
			AppCopyButtonProp.Visibility = Visibility.Collapsed;
			AppDetailTextProp.Tag = null;
			ReplicaConsoleProp.Visibility = Visibility.Collapsed;
			ReplicaConsoleProp.Children.Clear();
		}

		protected virtual void UpdateApplicationDisplay(CDalvidexWrtAppBase App)
		{
			// The details panel is collapsed and the pin buttons reset before deciding which pin
			// button applies.
			DetailsPanelProp.Visibility = Visibility.Collapsed;
			AppDetailTitleProp.Text = App.Name;
			AppDetailTextProp.Text = string.Empty;

			AppDetailButtonProp.Visibility = Visibility.Collapsed;
			AppCopyButtonProp.Visibility = Visibility.Collapsed;

			if (PinAppButtonProp != null)
			{
				PinAppButtonProp.Visibility = Visibility.Collapsed;
				PinAppButtonProp.Tag = null;

				UnpinAppButtonProp.Visibility = Visibility.Collapsed;
				UnpinAppButtonProp.Tag = null;

				// Tile ids are "Dalvidex." plus the license. Apps without a license get no pin
				// buttons.
				if (CStringUtils.IsEmptyString(App.License) == false)
				{
					String strAppId = "Dalvidex." + App.License;
					UpdatePinButtons(strAppId);
				}

			}
		}

		protected async void ApplicationList_DoubleTapped(Object sender, DoubleTappedRoutedEventArgs e)
		{
			// A double tap only refreshes the details; the refresh itself may start the app when
			// it was already current.
			await RefreshApplicationData();
			CDalvidexWrtAppBase Application = GetSelectedApplication();

			if (Application == null)
				return;
		}

		/// <summary>
		/// Empty hooks attached to each app's OnPagePushed and OnPagePopped by
		/// GetSelectedApplication; derived pages can react to app pages.
		/// </summary>
		protected virtual void MainPage_OnPageEntered(Page NewPage)
		{

		}

		protected virtual void MainPage_OnPageLeft(Page OndPage)
		{

		}

		protected virtual async Task<StorageFolder> PickFolderAsync()
		{
			// The base version yields a null folder through a started task; a derived page can
			// show a real picker.
			return await Task<StorageFolder>.Factory.StartNew(() => { return null; });
		}

		public void EnterBackground()
		{
			// Going to the background starts the silent loop; any playback error is ignored.
			try
			{
				if (MediaElementProp != null)
					MediaElementProp.Play();
			}
			catch
			{}
		}

		public void EnterForeground()
		{
			// Coming back to the foreground stops the silent loop; any error is ignored.
			try
			{
				if (MediaElementProp != null)
					MediaElementProp.Stop();

			}
			catch
			{}
		}

		public IDalvidexAppController GetApplication(String License)
		{
			// Looks the app up by its database license through the framework.
			return m_fw.FindApplicationByDbLicense(License);
		}

		public void AddLicense(String DbLicense)
		{
			// Hands the license to the framework to add a new application.
			m_fw.AddNewApplication(DbLicense);
		}

		// Async void must be used ONLY to ensure
		// the UI thread, nothing else
		public async void SetUpdateMessage(String Message)
		{
			// Nothing happens before CreateUpdateButton has created the status line; the text is
			// set later on the UI thread.
			if (m_updateStatus != null)
			{
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					m_updateStatus.Text = Message;
				});
			}
		}

		public async void StartProgress(Double MaxValue)
		{
			if (m_updateProgress != null)
			{
				// Resets the bar to 0 over the range 0 to MaxValue and shows it; with MaxValue 50,
				// UpdateProgress(25) then shows it half full.
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					m_updateProgress.Minimum = 0;
					m_updateProgress.Value = 0;
					m_updateProgress.Maximum = MaxValue;
					m_updateProgress.Visibility = Visibility.Visible;
				});
			}
		}

		public async void UpdateProgress(Double Value, String message = "")
		{
			if (m_updateProgress != null)
			{
				// Only the value is set, on the UI thread.
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					m_updateProgress.Value = Value;
				});
			}
		}

		public async void EndProgress(Boolean final = false)
		{
			if (m_updateProgress != null)
			{
				// Hides the bar and resets it to 0 so the next StartProgress begins empty.
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					m_updateProgress.Visibility = Visibility.Collapsed;
					m_updateProgress.Value = 0;
				});
			}
		}
	}
}
