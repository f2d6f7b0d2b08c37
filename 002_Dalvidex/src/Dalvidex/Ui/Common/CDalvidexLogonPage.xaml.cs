/*
 * A logon page fills the window, takes labels from a resource map and lays itself out in one of
 * two modes chosen by the window width when it is built. It puts the last user name into the
 * username box on load. Logon and cancel, from the buttons or from the Enter and Escape keys, are
 * passed to two delegate properties that the host sets. Logon locks the inputs and shows the wait
 * indicator, and they stay that way until the host calls UpdateControls(true).
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

using Dalvidex.DalvidexUtils;
using Windows.UI;
using Windows.System;
using System.Threading.Tasks;

namespace Dalvidex.Ui.Common
{
    public sealed partial class CDalvidexLogonPage : Page
    {
        /// <summary>
        /// Kept until Page_Loaded copies it into the UserName box.
        /// </summary>
        String m_strUser;

        public CDalvidexLogonPage(String LastUserName)
        {
            this.InitializeComponent();
            this.Width = Window.Current.Bounds.Width;
            this.Height = Window.Current.Bounds.Height;

            // Stored here rather than written straight into the text box, which Page_Loaded fills
            // once the page has loaded.
            m_strUser = LastUserName;

            // Must run after Width is set above, because the layout reads this.Width.
            LoadResources();
        }
        private void LoadResources()
        {
            Windows.ApplicationModel.Resources.ResourceLoader rl = Windows.ApplicationModel.Resources.ResourceLoader.GetForCurrentView("PriraDex/Resources");

            String ResString = rl.GetString("LogonUsernamePrompt");
            // A resource string that is empty leaves the label text from the markup in place.
            if (!CStringUtils.IsEmptyString(ResString)) UsernamePrompt.Text = ResString;
            if (!CStringUtils.IsEmptyString(ResString = rl.GetString("PasswordPrompt"))) PasswordPrompt.Text = ResString;
            if (!CStringUtils.IsEmptyString(ResString = rl.GetString("LogonButton"))) CmdLogon.Content = ResString;
            if (!CStringUtils.IsEmptyString(ResString = rl.GetString("CancelLogonButton"))) CmdCancel.Content = ResString;

            double Width = this.Width;
            // For example, a window 1280 wide gives a LayoutRoot of 640 and buttons about 213
            // wide, while one 400 wide gives a LayoutRoot of 380, buttons 171 wide and stack
            // panels 342 wide.
            if (Width >= 640)
            {
                // Landscape mode
                LayoutRoot.Width = Width / 2;
                CmdLogon.Width = CmdCancel.Width = LayoutRoot.Width / 3;
                spusername.Orientation = Orientation.Horizontal;
                sppassword.Orientation = Orientation.Horizontal;
            }
            else 
            {
                // Portrait mode
                LayoutRoot.Width = Width * 0.95;
                CmdLogon.Width = CmdCancel.Width = LayoutRoot.Width * 0.45;
                CmdLogon.Height = CmdCancel.Height = 80;
                CmdLogon.Margin = CmdCancel.Margin = new Thickness(10, 5, 0, 0);
                spusername.Orientation = Orientation.Vertical;
                spusername.Width = sppassword.Width = LayoutRoot.Width * 0.9;
                sppassword.Orientation = Orientation.Vertical;
                UsernamePrompt.Margin = PasswordPrompt.Margin = new Thickness(0, 0, 0, 10);
            }
            buttons.Width = LayoutRoot.Width * 0.9;
            buttons.Margin = new Thickness(0);
            wait.Width = LayoutRoot.Width;
         }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }
        public ProcessStandardLogon OnClickedLogon { get; set; }

        public CancelStandardLogon OnLogonDismissed { get; set; }

        /// <summary>
        /// Called when the page leaves the app's screen stack: it drops the app's handlers.
        /// </summary>
        public void Unload()
        {
            // Both invocations check for null, so after this the buttons and keys do nothing.
            OnClickedLogon = null;
            OnLogonDismissed = null;
        }

        async private void CmdLogon_Click(object sender, RoutedEventArgs e)
        {
            // The cancel button stays enabled, so the user can still dismiss the page while a
            // logon is pending.
            CmdLogon.IsEnabled = false;
            wait.Visibility = Visibility.Visible;
            UserName.IsEnabled = false;
            Password.IsEnabled = false;
            
            // The await yields first, then the handler is queued back on the UI thread, where
            // UserName and Password can be read. So it runs after this click handler has returned.
            await Task.Run(async () => 
            {
                await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    () =>
                    {
                        OnClickedLogon?.Invoke(UserName.Text, Password.Password, this);
                    }
                );                                                
            });
        }

        private void CmdCancel_Click(object sender, RoutedEventArgs e)
        {         
            if (OnLogonDismissed != null) OnLogonDismissed();          
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UserName.Text = m_strUser;
        }
        public void Relayout()
        {
            // Only the page size is refreshed, and the landscape or portrait layout chosen in the
            // constructor is kept.
            this.Width = Window.Current.Bounds.Width;
            this.Height = Window.Current.Bounds.Height;
        }
        public async void UpdateControls(Boolean Enable)
        {
            // Marshalled to the UI thread so it can be called from any thread. Passing false also
            // disables the cancel button and shows the wait indicator.
            await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                () =>
                {
                    CmdLogon.IsEnabled = Enable;
                    CmdCancel.IsEnabled = Enable;
                    UserName.IsEnabled = Enable;
                    Password.IsEnabled = Enable;

                    wait.Visibility = Enable ? Visibility.Collapsed : Visibility.Visible;
                }
            );
           
        }
        private void Page_KeyDown(Object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Go ahead and logon...
                if (CmdLogon.IsEnabled) CmdLogon_Click(CmdLogon, null);
            }
            else if (e.Key == VirtualKey.Escape)
            {
                // Skipped while UpdateControls(false) has disabled the cancel button.
                if (CmdCancel.IsEnabled) CmdCancel_Click(CmdCancel, null);
            }
        }

    }
}
