/*
 * Adds an image source and label width to ComboBox, and derives the label's visibility from that
 * width.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace Dalvidex.Ui.Common.Controls
{
    public class CustomComboBox : ComboBox
    {
        public BitmapImage ImageSource { get; set; }
        public Double LabelWidth { get; set; }

        public Visibility LabelVisibility
        {
            get
            {
                // An unset width (0) or NaN collapses the label; any other value, even a negative
                // one, shows it.
                if (Double.IsNaN(LabelWidth) || LabelWidth == 0) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }
    }
}
