using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.UI.Xaml.Media.Imaging;

namespace Dalvidex.Ui.Core
{
    /// <summary>
    /// An empty page that can be used on its own or navigated to within a Frame.
    /// </summary>
    public sealed partial class TestPage1 : Page
    {
        /// <summary>
        /// InitializeComponent must run first so the Grid declared in the page's XAML exists before
        /// the page is used.
        /// </summary>
        public TestPage1()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        private void ListViewItem_Tapped_1(object sender, TappedRoutedEventArgs e)
        {

        }
    }
}
