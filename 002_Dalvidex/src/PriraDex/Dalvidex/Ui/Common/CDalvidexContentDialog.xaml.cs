/*
 * Code-behind for a XAML content dialog that adds a settable integer Result to the dialog.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace PriraDex.Dalvidex.Ui.Common
{
    public sealed partial class CDalvidexContentDialog : ContentDialog
    {
        public int Result { get; set; }
        public CDalvidexContentDialog()
        {
            this.InitializeComponent();
        }
    }
}
