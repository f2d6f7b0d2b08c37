// Stand-in for Microsoft.Toolkit.Uwp.UI.Controls.AdaptiveGridView (Windows Community Toolkit), which no
// registry here serves. The callers use only members the GridView it derives from already has
// (ItemsSource, ItemTemplateSelector, ScrollIntoView, Tapped, Width/Height), so it is a plain GridView.
using Windows.UI.Xaml.Controls;

namespace Microsoft.Toolkit.Uwp.UI.Controls
{
    public class AdaptiveGridView : GridView
    {
    }
}
