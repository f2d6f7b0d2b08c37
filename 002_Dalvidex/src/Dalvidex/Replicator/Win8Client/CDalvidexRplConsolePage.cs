/*
 * Shows one list entry per replication database of the client, each with an icon and a grid of
 * status lines. The status lines for each database are refreshed from a five-second thread-pool
 * timer. Each entry gets a CDalvidexRplConsoleRefreshData object that holds the page dispatcher
 * and the TextBlocks to update, and the timer calls RefreshData on each of them. Tapping an entry
 * toggles the current database, which controls whether the Start, Pause and Stop buttons are
 * visible and which database they act on. Unloading the page cancels the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Dalvidex.DalvidexUtils;
using Windows.System.Threading;
using Windows.UI.Xaml.Automation;
using Windows.System;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.ApplicationModel.Resources;

namespace Dalvidex.Replicator.Win8Client
{
    public sealed partial class CDalvidexRplConsolePage : Page
    {
        private CDalvidexReplicatorClient m_client;
        /// <summary>
        /// Filled by CreateConsoleItem on the UI thread and read by OnTimer on a thread-pool
        /// thread; it is created before any item is built.
        /// </summary>
        private List<CDalvidexRplConsoleRefreshData> m_lstRefresh;
        private ThreadPoolTimer m_timer;
        /// <summary>
        /// The database the buttons act on; null means nothing is selected and the buttons are
        /// collapsed.
        /// </summary>
        private CDalvidexReplicationDatabase m_current;

        /// <summary>
        /// Raised by back_Click with null event arguments; the page only signals and does not
        /// navigate itself.
        /// </summary>
        public EventHandler OnWindowClose { get; set; }

		public CDalvidexRplConsolePage( CDalvidexReplicatorClient Client )
		{
			// InitializeComponent must run first, because LoadResources sets names on the Start,
			// Pause and Stop controls it creates.
			InitializeComponent();
			LoadResources();

			m_client = Client;
			// Debug.Assert only checks in debug builds; PopulateDatabaseList reads
			// m_client.Databases immediately afterwards.
			Debug.Assert( m_client != null );

			// Not awaited, so the constructor can return before the list items exist.
			PopulateDatabaseList();
        }

		/// <summary>
		/// Each accessible name is set only when its resource string is non-empty; otherwise the
		/// button's name is left unchanged.
		/// </summary>
		private void LoadResources()
		{
			ResourceLoader loader = ResourceLoader.GetForCurrentView( "PriraDex/Resources");

			String strStart = loader.GetString("StartButton");
			if (!CStringUtils.IsEmptyString(strStart))
				AutomationProperties.SetName( Start, strStart );

			String strPause = loader.GetString("PauseButton");
			if (!CStringUtils.IsEmptyString(strPause))
				AutomationProperties.SetName( Pause, strPause );

			String strStop = loader.GetString("StopButton");
			if (!CStringUtils.IsEmptyString(strStop))
				AutomationProperties.SetName( Stop, strStop );
		}


		/// <summary>
		/// The list is created before the await so that CreateConsoleItem can register refresh
		/// items. The timer starts only after the dispatcher work finishes, so its first tick sees
		/// every database's entry.
		/// </summary>
		private async void PopulateDatabaseList()
        {
            m_lstRefresh = new List<CDalvidexRplConsoleRefreshData>();

			await Dispatcher.RunAsync( Windows.UI.Core.CoreDispatcherPriority.Normal,
									   () =>
			{
				foreach( var db in m_client.Databases )
					Databases.Items.Add( CreateConsoleItem(db.Value) );
			} );

            m_timer = ThreadPoolTimer.CreatePeriodicTimer(OnTimer, new TimeSpan(0,0,5));
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread; each refresh item was given the page
        /// Dispatcher when it was constructed.
        /// </summary>
        private void OnTimer(Windows.System.Threading.ThreadPoolTimer Timer)
        {
            foreach (CDalvidexRplConsoleRefreshData item in m_lstRefresh)
            {
                item.RefreshData();
            }
        }

        /// <summary>
        /// Builds a two-column grid with one row: an Auto-width column for the 64x64 icon and a
        /// Star column for the status border. The Tag carries the database, and SetupButtons reads
        /// it back from the selected item.
        /// </summary>
        private ListViewItem CreateConsoleItem(CDalvidexReplicationDatabase Database)
        {
            CDalvidexRplConsoleRefreshData refreshItem = new CDalvidexRplConsoleRefreshData(Database, Dispatcher);
            m_lstRefresh.Add( refreshItem );

            ListViewItem item = new ListViewItem() { Tag = Database };
            item.HorizontalContentAlignment = Windows.UI.Xaml.HorizontalAlignment.Stretch;

            Grid grdContainer = new Grid() { Margin = new Thickness(10) };
            item.Content = grdContainer;

            grdContainer.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) } );
            grdContainer.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) } );
            grdContainer.RowDefinitions.Add( new RowDefinition() { Height = new GridLength(1, Windows.UI.Xaml.GridUnitType.Auto) } );

            // Image
            Border img = new Border();
            Image item2;
            // A non-empty IconFile must be an absolute URI; an empty one falls back to the
            // packaged default icon.
            if (!CStringUtils.IsEmptyString(Database.OwnerApp.IconFile))
            {
                BitmapImage im = new BitmapImage(new Uri(Database.OwnerApp.IconFile, UriKind.Absolute));
                item2 = new Image();
                item2.Source = im;
            }
            else
            {
                item2 = new Image();
                item2.Source = new BitmapImage(new Uri("ms-appx:///Dalvidex.Ui.Common/Icons/xoneicon.png"));
            }
            img.Width = 64;
            img.Height=64;
            img.Margin = new Thickness(20,0,20,0);
            // UniformToFill fills the 64x64 border while keeping the aspect ratio, so a non-square
            // icon is cropped.
            item2.Stretch = Stretch.UniformToFill;

			img.Child = item2;
			Grid.SetColumn(img, 0);
			Grid.SetRow(img, 0);
			grdContainer.Children.Add(img);


			// Status information
			Border detailGrid = CreateReplicatorStatusPage(Database, refreshItem);
			Grid.SetRow(detailGrid, 0);
			Grid.SetColumn(detailGrid, 1);
			grdContainer.Children.Add(detailGrid);
            return item;
        }

		/// <summary>
		/// Rows are appended in the order of the AddStatusLine calls: application, status, server,
		/// sent, received, last message. When RefreshItem is null, no TextBlocks are handed over,
		/// so the panel shows a one-time snapshot.
		/// </summary>
		public static Border CreateReplicatorStatusPage( CDalvidexReplicationDatabase Database,
														 CDalvidexRplConsoleRefreshData RefreshItem )
		{

			Border radialBorder = new Border() { 

				BorderBrush = new SolidColorBrush(Windows.UI.Colors.White), 
				BorderThickness = new Thickness(1), 
				CornerRadius = new CornerRadius(4),

			};


			Grid grdRadtab = new Grid() 
			{ 
				Background = new SolidColorBrush( Windows.UI.Colors.Transparent ) 
			};

			radialBorder.Child = grdRadtab;
			grdRadtab.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) } );
			grdRadtab.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) } );

			Windows.ApplicationModel.Resources.ResourceLoader loader = Windows.ApplicationModel.Resources.ResourceLoader.GetForCurrentView( "PriraDex/Resources" );
			String strDefault;
			String strLabel;

			strLabel = LoadResourceString( loader, "Label_Application", "Application" );
			AddStatusLine( grdRadtab, strLabel,
						   Database.Name,
						   Windows.UI.Colors.White );


			strLabel = LoadResourceString( loader, "Label_Status", "Status" );
			// The colour is chosen once, here: light green if the database is Running and red for
			// any other state.
			TextBlock ctlStatus = AddStatusLine( grdRadtab, strLabel,
								Database.GetStatusString(),
							   Database.State == Dalvidex.Tasks.Core.DalvidexTaskState.Running ? Windows.UI.Colors.LightGreen : Windows.UI.Colors.Red );
			if (RefreshItem != null)
				RefreshItem.StatusText = ctlStatus;

			strLabel = LoadResourceString( loader, "Label_Server", "Server Address" );
			AddStatusLine( grdRadtab, strLabel,
						   Database.ServerAddress,
						   Windows.UI.Colors.White );

			System.Text.StringBuilder bldrTemp = new System.Text.StringBuilder();

			// Format sent.
			strDefault = LoadResourceString( loader, "StatusString", "{0} bytes. {1} operations. {2} files." );
			bldrTemp.AppendFormat( strDefault, Database.BytesSent, Database.OpersSent, Database.FilesSent);
			strLabel = LoadResourceString( loader, "Label_Sent", "Sent" );
			ctlStatus = AddStatusLine( grdRadtab, strLabel,
								bldrTemp.ToString(),
							   Windows.UI.Colors.White );
			if (RefreshItem != null)
				RefreshItem.SentText = ctlStatus;


			// Format received.
			bldrTemp = new System.Text.StringBuilder();
			// A fresh builder is used so the received text does not append to the sent text.
			bldrTemp.AppendFormat( strDefault, Database.BytesReceived, Database.OpersReceived, Database.FilesReceived);
			strLabel = LoadResourceString( loader, "Label_Rcv", "Received" );
			ctlStatus = AddStatusLine( grdRadtab, strLabel,
								bldrTemp.ToString(),
							   Windows.UI.Colors.White );
			if (RefreshItem != null)
				RefreshItem.ReceivedText = ctlStatus;

			
			// Error message
			strLabel = LoadResourceString( loader, "Label_ErrorMsg", "Last Server Message" );
			ctlStatus = AddStatusLine( grdRadtab, strLabel,
								Database.ErrorDescription,
							   Windows.UI.Colors.White );
			if (RefreshItem != null)
				RefreshItem.ServerMessage = ctlStatus;

			return radialBorder;
		}

		/// <summary>
		/// Falls back to Default whenever the resource lookup gives a string that
		/// CStringUtils.IsEmptyString treats as empty.
		/// </summary>
		private static String LoadResourceString( Windows.ApplicationModel.Resources.ResourceLoader Loader, 
												  String Key, 
												  String Default )
		{
			String strValue = Loader.GetString( Key );
			if (CStringUtils.IsEmptyString( strValue ))
				return Default;
			return strValue;
		}


		/// <summary>
		/// Each call adds one Auto row, and rowIndex is the new row count minus one, so the first
		/// call fills row 0 and the fourth fills row 3. Titles go in column 0 and data in column 1.
		/// The data TextBlock is returned so a caller can update it later.
		/// </summary>
		private static TextBlock AddStatusLine( Grid ContentGrid, String Title, String Data, Windows.UI.Color DataColor )
		{
			Style titleStyle = null;
			Style captionStyle = null;

			Object resource;
			// A style is left null if the application resource is missing or is not a Style.
			if ((resource = Application.Current.Resources["TitleTextStyle"]) != null)
				titleStyle = resource as Style;
			if ((resource = Application.Current.Resources["CaptionTextStyle"]) != null)
				captionStyle = resource as Style;

			ContentGrid.RowDefinitions.Add( new RowDefinition() { Height = new GridLength( 1, GridUnitType.Auto ) } );
			int rowIndex = ContentGrid.RowDefinitions.Count - 1;

			// Add caption.
			TextBlock txtCaption = new TextBlock()
			{
				Text = Title,
				Style = titleStyle,
				Foreground = new SolidColorBrush( Windows.UI.Colors.White ),
				Margin = new Thickness( 10, 0, 10, 2 ),
			};
			Grid.SetColumn( txtCaption, 0 );
			Grid.SetRow( txtCaption, rowIndex );
			ContentGrid.Children.Add( txtCaption );


			// Add data.
			if (CStringUtils.IsEmptyString( Data ))
				Data = String.Empty;

			TextBlock txtData = new TextBlock()
			{
				Text = Data,
				Style = captionStyle,
				Foreground = new SolidColorBrush( DataColor ),
				Margin = new Thickness( 10, 0, 10, 0 ),
			};
			Grid.SetColumn( txtData, 1 );
			Grid.SetRow( txtData, rowIndex );
			ContentGrid.Children.Add( txtData );

			return txtData;
		}

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {

        }
    
        private void back_Click(object sender, RoutedEventArgs e)
        {
            if (OnWindowClose != null)
                OnWindowClose( this, null );
        }

        private void Page_Unloaded_1(object sender, RoutedEventArgs e)
        {
            // Cancelling stops further refresh ticks once the page is gone; the timer is null if
            // the list was never populated.
            if (m_timer != null)
                m_timer.Cancel();
        }

        private void Databases_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            SetupButtons();
        }

        /// <summary>
        /// Tapping the entry that is already current clears both m_current and the list selection.
        /// Tapping any other entry makes it current. If nothing is selected, m_current keeps its
        /// previous value.
        /// </summary>
        private void SetupButtons()
        {
            Object obj = Databases.SelectedItem;

            // Deal with clicking selected item to unselect it.
            if (obj != null)
            {
                ListViewItem lst = obj as ListViewItem;
                CDalvidexReplicationDatabase db = lst.Tag as CDalvidexReplicationDatabase;
                if (db.Equals(m_current))
                {
                    m_current = null;
                    Databases.SelectedItem = null;
                }
                else
                    m_current = db;
            }

            // All three buttons share one visibility, so they are either all shown or all hidden.
            Visibility vis = Visibility.Collapsed;
            if (m_current != null)
                vis = Visibility.Visible;

            Start.Visibility = vis;
            Stop.Visibility = vis;
            Pause.Visibility = vis;
        }

        /// <summary>
        /// Called after every button action, whether or not a database was selected.
        /// </summary>
        private void HideAppBars()
        {
            //hides top and bottom bars.
            TopAppBar.IsOpen = false;
            BottomAppBar.IsOpen = false;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Run is invoked before Resume on the selected database; with no selection, the only
            // effect is that the app bars close.
            if (m_current != null)
            {
                m_current.Run();
                m_current.Resume();
            }

            HideAppBars();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (m_current != null)
                m_current.Pause();

            HideAppBars();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (m_current != null)
                m_current.Stop();

            HideAppBars();
        }
    }
}
