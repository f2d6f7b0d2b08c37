/*
 * Hosts a stack of child pages on the LayoutRoot canvas, with a centered wait-ring popup and a
 * progress popup (bar plus message) layered above them. Push and Pop change the stack directly on
 * the main view's UI thread; from any other thread they queue the change on a dispatcher and block
 * until it has run. Any progress setter opens the popup and records the app's ScriptsRunning
 * count, and ConditionallyHideProgress later compares the live count with that record to decide
 * when to close it. A muted media element is also mirrored into the system media transport
 * controls, and Dispose unhooks those events.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Media;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;
using System.Collections.Generic;

namespace Dalvidex.Ui.Common
{
    public sealed partial class StackPage : Page, IDisposable
    {
        private SystemMediaTransportControls m_systemControls = null;
        private CDalvidexWrtAppBase m_uiapp = null;
        /// <summary>
        /// Holds -1 when no progress depth is recorded; otherwise it holds the ScriptsRunning count
        /// taken when a setter opened the progress popup.
        /// </summary>
        private int             m_nProgressDepth;

        public StackPage()
        {
            this.InitializeComponent();
            this.Initialize();
        }
        
        public CDalvidexWrtAppBase UiApp
        {
            get { return m_uiapp; }
            set { m_uiapp = value; }
        }

        public bool BackgroundPlay
        {
            get;
            set;
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
        }

        private void mediaelement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Restarts the clip when it ends so it keeps playing; Initialize sets its volume to 0.
            mediaelement.Play();
        }

        public Task ShowWaitUi()
        {
            // High priority puts the ring ahead of normal-priority dispatcher work, and AsTask
            // lets callers await until the popup is actually open; failures are only logged.
            return Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                try
                {
                    waitring.IsOpen = true;
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(GetType(), "StackPage::ShowWaitUi failed: {0}", new object[] { ex.Message });
                }
            }).AsTask();
        }

        public Task HideWaitUi()
        {
            return Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                waitring.IsOpen = false;
            }).AsTask();
        }

        public async Task ShowProgress()
        {
            // Unlike the setters below, this opens the popup without recording a depth.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                progress.IsOpen = true;
            });
        }

        public async Task HideProgress()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                progress.IsOpen = false;
                // Clears the message so the next opening does not show stale text.
                msg.Text = string.Empty;
            });
        }

        public async Task SetProgressValue(int value)
        {
             await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, ()=>
             {
                try
                {
                    // Only the first setter call made while the popup is closed records the depth;
                    // a missing app or any other exception is swallowed silently.
                    if (!progress.IsOpen)
                    {
                        progress.IsOpen = true;
                        m_nProgressDepth = m_uiapp.DalvidexApp.ScriptsRunning;
                    }

                    pb.Value = value;
                }
                catch
                {
                }
             });
        }

        public async Task SetProgressMaxValue(int value)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    if (!progress.IsOpen)
                    {
                        progress.IsOpen = true;
                        m_nProgressDepth = m_uiapp.DalvidexApp.ScriptsRunning;
                    }

                    pb.Maximum = value;
                }
                catch
                {
                }
            });
        }

        public async Task SetProgressMessage(String message)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    if (!progress.IsOpen)
                    {
                        progress.IsOpen = true;
                        m_nProgressDepth = m_uiapp.DalvidexApp.ScriptsRunning;
                    }

                    msg.Text = message;
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// The counts are read on the calling thread, and being async void, callers cannot await
        /// the hide. Example: popup opened with ScriptsRunning = 2 gives depth 2; once
        /// ScriptsRunning drops to 1, 1 + 1 == 2, so it hides.
        /// </summary>
        public async void ConditionallyHideProgress()
        {
            if( m_nProgressDepth >= 0 )
            {
                if( m_uiapp.DalvidexApp.ScriptsRunning+1 == m_nProgressDepth )
                {
                    // Resetting before the await stops a second call from hiding again.
                    m_nProgressDepth = -1;
                    await HideProgress();
                }
            }
        }

        public CDalvidexSoundManager CreateSoundManager(IDalvidexFileUtils FileUtils)
        {
            return new CDalvidexSoundManager(player, FileUtils);
        }

        /// <summary>
        /// Centers the 64-pixel wait ring and sizes the progress popup to a third of the window
        /// width and 600 tall, or height minus 50 in shorter windows. Example: 1200x500 gives a
        /// 400x450 popup at vertical offset 25, a 380-wide bar and a 400x225 message.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Rect rect = Window.Current.Bounds;

            waitring.HorizontalOffset = (rect.Width - 64) / 2;
            waitring.VerticalOffset = (rect.Height - 64) / 2;

            progress.Width = rect.Width / 3;
            progress.Height = 600;
            if (rect.Height < 600)
                progress.Height = rect.Height - 50;
            progress.VerticalOffset = (rect.Height - progress.Height) / 2;

            pb.Width = progress.Width-20;
            msg.Width = progress.Width;
            msg.Height = progress.Height / 2;

            // The app may not be assigned yet when the first size change arrives.
            m_uiapp?.VisualConditionsChanged();
        }

        private void Initialize()
        {
            mediaelement.AutoPlay = true;
            // Runs after InitializeComponent, so the named elements already exist.
            mediaelement.Source = new Uri("ms-appx:///Dalvidex.Ui.Common/Sounds/sonidin.wma");
            mediaelement.Volume = 0;
            mediaelement.CurrentStateChanged += mediaelement_CurrentStateChanged;
            waitring.HorizontalOffset = (Window.Current.Bounds.Width - 64) / 2;
            waitring.VerticalOffset = (Window.Current.Bounds.Height - 64) / 2;
            // Play and pause are enabled, and the displayed status follows the media element via
            // CurrentStateChanged.
            m_systemControls = SystemMediaTransportControls.GetForCurrentView();
            m_systemControls.ButtonPressed += StackPage_ButtonPressed;
            m_systemControls.IsPlayEnabled = true;
            m_systemControls.IsPauseEnabled = true;
            m_nProgressDepth = -1;
        }

        private void mediaelement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            switch (mediaelement.CurrentState)
            {
                case Windows.UI.Xaml.Media.MediaElementState.Playing:
                    m_systemControls.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Playing;
                    break;
                case Windows.UI.Xaml.Media.MediaElementState.Paused:
                    m_systemControls.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Paused;
                    break;
                case Windows.UI.Xaml.Media.MediaElementState.Stopped:
                    m_systemControls.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Stopped;
                    break;
                case Windows.UI.Xaml.Media.MediaElementState.Closed:
                    m_systemControls.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Closed;
                    break;
                // Other states such as buffering leave the reported status unchanged.
                default:
                    break;
            }
        }

        private void StackPage_ButtonPressed(Windows.Media.SystemMediaTransportControls sender, Windows.Media.SystemMediaTransportControlsButtonPressedEventArgs args)
        {
        }

        /// <summary>
        /// Appends the page as the last child at the canvas origin, so it draws above the earlier
        /// children.
        /// </summary>
        public void Push(Page page)
        {
            if( CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess )
            {
                LayoutRoot.Children.Add(page);
                Canvas.SetLeft(page, 0);
                Canvas.SetTop(page, 0);
            }
            else
            {
                Task t = Task.Run(async () =>
                {
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                    {
                        LayoutRoot.Children.Add(page);
                        Canvas.SetLeft(page, 0);
                        Canvas.SetTop(page, 0);
                    });
                });

                // Blocks the caller until the dispatcher has run the add, so the page is in
                // LayoutRoot when Push returns.
                t.Wait();
            }
        }

        /// <summary>
        /// Removes the page; when more than four children remain, the child at index layerid + 3,
        /// which is Count - 1, is removed and added back at the end. Example: 6 children left gives
        /// layerid 2 and index 5. Errors are logged, and the page passed in is returned in every
        /// case.
        /// </summary>
        public Page Pop(Page page)
        {
            if (LayoutRoot.Children != null)
            {
                try
                {

                    if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
                    {
                        LayoutRoot.Children.Remove(page);
                        var layerid = LayoutRoot.Children.Count - 4;

                        if (layerid > 0)
                        {
                            Page pRemove = LayoutRoot.Children[layerid + 3] as Page;
                            LayoutRoot.Children.Remove(pRemove);
                            LayoutRoot.Children.Add(pRemove);
                        }
                    }
                    else
                    {
                        Task t = Task.Run(async () =>
                        {
                            // This branch queues on the page's own Dispatcher rather than the main
                            // view's, then waits for it like Push.
                            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, async () =>
                            {
                                LayoutRoot.Children.Remove(page);
                                var layerid = LayoutRoot.Children.Count - 4;
                                if (layerid > 0)
                                {
                                    Page pRemove = LayoutRoot.Children[layerid + 3] as Page;
                                    LayoutRoot.Children.Remove(pRemove);
                                    LayoutRoot.Children.Add(pRemove);
                                }
                            });
                        });

                        t.Wait();
                    }
                }
                catch (Exception e)
                {
                    LoggerManager.DebugLog(e);
                }
            }

            return page;
        }

        #region IDispose

        /// <summary>
        /// Unhooks the media events and lets go of the app.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Only explicit disposal unhooks the events; this class declares no finalizer that
            // would pass false.
            if (!disposing)
                return;
            mediaelement.CurrentStateChanged -= mediaelement_CurrentStateChanged;
            if (m_systemControls != null)
                m_systemControls.ButtonPressed -= StackPage_ButtonPressed;
            m_systemControls = null;
            // Dropping the app reference means later calls that reach it fail: the setters swallow
            // the failure, while ConditionallyHideProgress throws once a depth has been recorded.
            m_uiapp = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
