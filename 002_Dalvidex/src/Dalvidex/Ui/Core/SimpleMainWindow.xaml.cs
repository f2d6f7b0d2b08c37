/*
 * Hosts a single-app framework object in a XAML page, builds a device-ID bar with share and copy
 * buttons plus a hidden status line and progress bar, and reports progress to the framework
 * through the container interface. The constructor creates the framework and builds the controls.
 * OnNavigatedTo then starts framework initialization, which calls back into OnAppInitComplete to
 * start the application and record it as active. Sharing takes two steps: B_Click stores a payload
 * in m_lstShareData and opens the share UI, and dtm_DataRequested later reads that payload and
 * clears it. The progress methods do nothing until their controls exist, and they run their
 * control updates on the UI dispatcher.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Dalvidex.Ui.Common;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;
using System.Collections.Generic;

namespace Dalvidex.Ui.Core
{
    public partial class SimpleMainWindow : Page, IDalvidexAppContainer
    {
        /// <summary>
        /// Created in the constructor. Device-ID reads, initialization and application lookup all
        /// go through this object.
        /// </summary>
        protected CDalvidexWrtSingleAppFramework m_fw;
        /// <summary>
        /// Read only in dtm_DataRequested to resolve the share image path. If it is null there, the
        /// exception is caught and logged, and the image is skipped.
        /// </summary>
        protected CDalvidexWrtApplication m_uiapp;
        protected object m_lockerBase;
        /// <summary>
        /// Lock taken by DisplayProperties_OrientationChanged. It is created in the constructor,
        /// before OnNavigatedTo attaches the SizeChanged handler that uses it.
        /// </summary>
        protected object m_displayLocker;
        protected string m_strPostedApp;
        protected Button m_updateButton;
        protected Button m_copyButton;
        protected TextBlock m_updateStatus;
        protected TextBlock m_updateDeviceID;
        protected ProgressBar m_updateProgress;
        /// <summary>
        /// Pending share payload. B_Click sets it just before opening the share UI, and
        /// dtm_DataRequested consumes it and resets it to null.
        /// </summary>
        protected CDalvidexShareData m_lstShareData;
        public SimpleMainWindow()
        {
            // Must run first, so that the XAML-named stackpanel exists before InitProg adds
            // controls to it.
            InitializeComponent();
            // Any failure is only logged. If the framework constructor throws, m_fw stays null and
            // no controls are built.
            try
            {
                m_fw = new CDalvidexWrtSingleAppFramework(this);
                // Taken from the Version part of this type's assembly-qualified name and passed to
                // the framework before initialization.
                String version = this.GetFrameworkVersion();
                this.m_displayLocker = new object();
                m_fw.FrameworkVersion = version;
                InitProg(stackpanel);
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "SimpleMainWindow::Initialize failed. {0}", ex.Message);
            }
        }
        /// <summary>
        /// Appends two grids to root in this order. The first is a 700-wide, 50-high row: the
        /// device-ID text sits in a star-sized column and the two buttons in fixed 110-wide
        /// columns. The second is a 100-high two-row grid holding the status text in row 0 and the
        /// progress bar in row 1, both collapsed until StartProgress shows them.
        /// </summary>
        public void InitProg(StackPanel root)
        {
            // The device ID is read once here for display. The share and copy buttons read it
            // again on each click.
            TextBlock tb = new TextBlock
            {
                Margin = new Thickness(0, 0, 100, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = 50,
                Text = "DeviceID: " + m_fw.GetDeviceID(),
                Foreground = new SolidColorBrush(Colors.White),
                Visibility = Visibility.Visible
            };
            this.m_updateDeviceID = tb;
            Grid.SetColumn(tb, 0);

            Button btnShare = new Button
            {
                Content = "Compartir",
                Foreground = new SolidColorBrush(Colors.White),
                Width = 100,
                Height = 50,
                Visibility = Visibility.Visible
            };
            this.m_updateButton = btnShare;
            Grid.SetColumn(btnShare, 1);
            btnShare.Click += B_Click;

            Button btnCopy = new Button
            {
                Content = "Copiar",
                Foreground = new SolidColorBrush(Colors.White),
                Width = 100,
                Height = 50,
                Visibility = Visibility.Visible
            };
            this.m_copyButton = btnCopy;
            Grid.SetColumn(btnCopy, 2);
            btnCopy.Click += CopyB_Click;
            Grid grid = new Grid
            {
                Width = 700
            };
            root.Children.Add(grid);
            grid.Height = 50;
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.Children.Add(tb);
            grid.Children.Add(btnShare);
            grid.Children.Add(btnCopy);
            // Inside a StackPanel the Grid.Row value is not used; the order of the Children.Add
            // calls decides where each grid appears.
            Grid.SetRow(grid, 0);

            TextBlock tbx = new TextBlock
            {
                Height = 50,
                Margin = new Thickness(50, 0, 50, 0),
                Visibility = Visibility.Collapsed
            };
            this.m_updateStatus = tbx;
            Grid.SetRow(tbx, 0);

            ProgressBar pb = new ProgressBar
            {
                Height = 50,
                Margin = new Thickness(50, 0, 50, 0),
                Visibility = Visibility.Collapsed
            };
            this.m_updateProgress = pb;
            Grid.SetRow(pb, 1);

            Grid grid1 = new Grid();
            root.Children.Add(grid1);
            grid1.Height = 100;
            grid1.RowDefinitions.Add(new RowDefinition());
            grid1.RowDefinitions.Add(new RowDefinition());
            grid1.Children.Add(pb);
            grid1.Children.Add(tbx);
            Grid.SetRow(grid1, 1);
        }

        private void B_Click(object sender, RoutedEventArgs e)
        {
            // The handler is removed before it is added, so repeated clicks leave one subscription
            // instead of stacking handlers that would each fill the same request.
            var action = this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    DataTransferManager dtm = DataTransferManager.GetForCurrentView();
                    dtm.DataRequested -= new TypedEventHandler<DataTransferManager, DataRequestedEventArgs>(this.dtm_DataRequested);
                    dtm.DataRequested += new TypedEventHandler<DataTransferManager, DataRequestedEventArgs>(this.dtm_DataRequested);
                    // Must be stored before ShowShareUI, because the DataRequested event raised by
                    // the share UI reads this field.
                    this.m_lstShareData = new CDalvidexShareData()
                    {
                        ShareCaption = "Compartir DeviceID",
                        ShareDescription = "",
                        ShareText = m_fw.GetDeviceID()
                    };
                    DataTransferManager.ShowShareUI();
                });
        }
        private void CopyB_Click(object sender, RoutedEventArgs e)
        {
            // Puts the current device ID on the clipboard as plain text, marked as a copy
            // operation.
            DataPackage dataPackage = new DataPackage();
            // Set the text data
            dataPackage.SetText(m_fw.GetDeviceID());
            dataPackage.RequestedOperation = DataPackageOperation.Copy;
            // Set the data to the clipboard.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        }
        private async void dtm_DataRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            // A deferral is taken because the method awaits a file lookup. Without it, the request
            // could be read before the image data is attached. It is completed only at the end.
            DataRequestDeferral dataRequestDeferral = args.Request.GetDeferral();
            DataPackage data = args.Request.Data;
            // Expects B_Click to have stored a payload. This handler clears it at the end, so each
            // share request consumes one payload.
            CDalvidexShareData rsd = this.m_lstShareData;
            data.Properties.Title = rsd.ShareCaption;
            data.Properties.Description = rsd.ShareDescription;

            string DataFormat = rsd.DataFormat;
            // An empty format, or exactly "text" or "T" (ordinal, case-sensitive), shares plain
            // text. Any other value wraps ShareText as HTML.
            if (CStringUtils.IsEmptyString(DataFormat) || CStringUtils.CompareStrings(DataFormat, "text", StringComparison.Ordinal) == 0 || CStringUtils.CompareStrings(DataFormat, "T", StringComparison.Ordinal) == 0)
                data.SetText(rsd.ShareText);
            else
                data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(rsd.ShareText));
            if (!CStringUtils.IsEmptyString(rsd.ShareUrl))
            {
                // A malformed URL loses only the web link; the rest of the share still goes ahead.
                try
                {
                    data.SetWebLink(new Uri(rsd.ShareUrl));
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::DataRequested failed: {0} ({1})", ex.Message, rsd.ShareUrl);
                }
            }
            if (!CStringUtils.IsEmptyString(rsd.ShareImageFilename))
            {
                try
                {
                    // The same filename serves as the ResourceMap key below, so the img src in the
                    // generated HTML resolves to this file's stream.
                    string uri = this.m_uiapp.DalvidexApp.GetAbsoluteFilesPath(rsd.ShareImageFilename);
                    var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(uri);

                    data.ResourceMap[rsd.ShareImageFilename] = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(storageFile);
                    // This replaces any HTML format set earlier. The image is then also offered as
                    // a storage item, a thumbnail and a bitmap, so share targets can take
                    // whichever form they accept.
                    data.SetHtmlFormat(
                        HtmlFormatHelper.CreateHtmlFormat(string.Format("<p>{0}: <img src='{1}'>.</p>",
                                                          rsd.ShareText, rsd.ShareImageFilename)));

                    List<Windows.Storage.IStorageItem> itemList = new List<Windows.Storage.IStorageItem> { storageFile };

                    // Set the StorageItems property.
                    data.SetStorageItems(itemList);
                    data.Properties.Thumbnail = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(storageFile);
                    data.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(storageFile));
                }
                catch (Exception ex)
                {
                    // A missing file or failed lookup drops the remaining image parts. Text, link
                    // and any data set before the failure stay in the package.
                    LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::DataRequested() failed: {0}", ex.Message);
                }
            }
            this.m_lstShareData = null;
            dataRequestDeferral.Complete();
        }
        protected virtual string GetFrameworkVersion()
        {
            // Captures the run of digits and dots after "Version=" in the assembly-qualified name,
            // stopping at the following comma. Without a match it returns "Unknown". The method is
            // virtual so a derived page can report another version.
            string regexStr = "";
            String Qualified = this.GetType().AssemblyQualifiedName;

            regexStr = "Version=(?<version>[0-9.]*)";
            System.Text.RegularExpressions.Regex verRegEx = new System.Text.RegularExpressions.Regex(regexStr);
            System.Text.RegularExpressions.Match matchResults = verRegEx.Match(Qualified);
            string Version = "Unknown";
            if (matchResults.Success)
                Version = matchResults.Groups["version"].Value;
            return Version;
        }
        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Only a New navigation initializes the framework and registers this page and
            // framework with the application object, so back or forward navigation does not repeat
            // initialization.
            if (e.NavigationMode == Windows.UI.Xaml.Navigation.NavigationMode.New)
            {
                this.m_fw.Initialize(OnAppInitComplete, FrameInitComplete);
                // Application.Current must be a CDalvidexXamlWinRtApplication for these assignments.
                CDalvidexXamlWinRtApplication wapp = Application.Current as CDalvidexXamlWinRtApplication;
                wapp.AppMainPage = this;
                wapp.Framework = this.m_fw;
            }
            Window wnd = Window.Current;
            // A fresh lambda is attached on every navigation, and none is removed in this class.
            wnd.SizeChanged += (s, a) => this.DisplayProperties_OrientationChanged();
        }

        private void DisplayProperties_OrientationChanged()
        {
            // The lock makes calls from SizeChanged and from OnOrientationChanged notify the
            // framework one at a time. Width greater than height counts as landscape.
            lock (this.m_displayLocker)
            {
                if (Window.Current.Bounds.Width > Window.Current.Bounds.Height)
                {
                    double startHeight = Window.Current.Bounds.Height * 0.95;
                    double startWidth = Window.Current.Bounds.Width * 0.7;
                }
                else
                {
                    double startHeight = Window.Current.Bounds.Height * 0.7;
                    double startWidth = Window.Current.Bounds.Width * 0.9;
                }
                // The null check covers a constructor that failed before the framework was
                // created.
                if (this.m_fw != null)
                    m_fw.OrientationChanged();
            }
        }

        private void FrameInitComplete()
        {
        }
        private async void OnAppInitComplete(CDalvidexWrtAppBase Application)
        {
            Windows.UI.Xaml.Controls.Frame rootFrame = Window.Current.Content as Windows.UI.Xaml.Controls.Frame;
            Windows.UI.Xaml.Controls.Page currentPg = Application.CurrentPage;
            // With no current page, Start is called. A page may exist as soon as Start returns;
            // otherwise the task is awaited and the page checked again. If there is still none,
            // the method returns without setting ActiveApplication or activating the window.
            if (currentPg == null)
            {
                var task = Application.Start();
                currentPg = Application.CurrentPage;
                if (currentPg == null)
                {
                    await task;
                    currentPg = Application.CurrentPage;
                    if (currentPg == null)
                        return;
                }
                task = null;
            }

            ActiveApplication = Application;
            Window.Current.Activate();
        }

        #region IDalvidexAppContainer
        public CDalvidexWrtAppBase ActiveApplication
        {
            get;
            set;
        }
        public IDalvidexAppController GetApplication(string License)
        {
            // Looks up the application by its license string in the framework.
            return this.m_fw.FindApplicationByDbLicense(License);
        }
        public void AddLicense(string strDbLicense)
        {
            this.m_fw.AddNewApplication(strDbLicense);
        }
        /// <summary>
        /// Because this is async void, callers cannot await it. The text change is queued on the UI
        /// dispatcher, so any thread may call it. Calls made before InitProg are dropped by the
        /// null check.
        /// </summary>
        public async void SetUpdateMessage(string Message)
        {
            if (m_updateStatus != null)
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    this.m_updateStatus.Text = Message;
                });
        }
        public async void StartProgress(double MaxValue)
        {
            if (m_updateProgress != null)
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    // Resets the range to 0..MaxValue and shows the bar and status text. It also
                    // makes the buttons and the device-ID text visible.
                    this.m_updateProgress.Minimum = 0;
                    this.m_updateProgress.Value = 0;
                    this.m_updateProgress.Maximum = MaxValue;
                    this.m_updateProgress.Visibility = Visibility.Visible;
                    if (this.m_updateStatus != null)
                        this.m_updateStatus.Visibility = Visibility.Visible;
                    if (this.m_updateButton != null)
                        this.m_updateButton.Visibility = Visibility.Visible;
                    if (this.m_copyButton != null)
                        this.m_copyButton.Visibility = Visibility.Visible;
                    if (this.m_updateDeviceID != null)
                        this.m_updateDeviceID.Visibility = Visibility.Visible;
                });
        }
        public async void UpdateProgress(double Value, string message = "")
        {
            if (m_updateProgress != null)
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    // message defaults to "", so a call without a message clears the status text.
                    if (this.m_updateStatus != null)
                        this.m_updateStatus.Text = message;
                    this.m_updateProgress.Value = Value;
                });
        }
        public async void EndProgress(bool final = false)
        {
            if (m_updateProgress != null)
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    // Hides the bar and status and resets the value; the buttons and device ID
                    // stay visible. With final set to true, it repeats the New-navigation
                    // initialization, which again ends in OnAppInitComplete.
                    this.m_updateProgress.Visibility = Visibility.Collapsed;
                    this.m_updateProgress.Value = 0;
                    if (this.m_updateStatus != null)
                        this.m_updateStatus.Visibility = Visibility.Collapsed;
                    if (final)
                    {
                        this.m_fw.Initialize(OnAppInitComplete, FrameInitComplete);
                        CDalvidexXamlWinRtApplication wapp = Application.Current as CDalvidexXamlWinRtApplication;
                        wapp.AppMainPage = this;
                        wapp.Framework = this.m_fw;
                    }
                });
        }
        public void OnOrientationChanged()
        {
            // Entry point for the framework into the same locked handler that SizeChanged uses.
            this.DisplayProperties_OrientationChanged();
        }
        #endregion
    }
}
