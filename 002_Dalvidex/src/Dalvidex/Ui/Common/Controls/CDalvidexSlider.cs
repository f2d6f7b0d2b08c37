using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Dalvidex.Css;

namespace Dalvidex.Ui.Common.Controls
{
    /// <summary>
    /// Each brush default is one brush created at registration and shared by every slider that
    /// doesn't set its own, so changing that brush affects them all.
    /// </summary>
    public class CDalvidexSlider : Slider
    {
        public CDalvidexSlider() : base()
        {
            // Makes the platform look up a default style keyed on CDalvidexSlider instead of Slider;
            // if none is defined, the control gets no template.
            this.DefaultStyleKey = typeof(CDalvidexSlider);
        }

        //
        // Summary:
        //     Identifies the CDalvidexSlider.ThumbSize dependency property.
        //
        // Returns:
        //     The identifier for the CDalvidexSlider.ThumbSize dependency
        //     property.
        public static readonly DependencyProperty ThumbSizeProperty = DependencyProperty.Register("ThumbSize", typeof(double), typeof(CDalvidexSlider), new PropertyMetadata(20.0));

        //
        // Summary:
        //     Identifies the CDalvidexSlider.LeftBarColor dependency property.
        //
        // Returns:
        //     The identifier for the CDalvidexSlider.LeftBarColor dependency
        //     property.
        public static readonly DependencyProperty LeftBarColorProperty = DependencyProperty.Register("LeftBarColor", typeof(Brush), typeof(CDalvidexSlider), new PropertyMetadata(CDalvidexColorUtils.GetSolidColorBrush(Colors.Black)));
        //
        // Summary:
        //     Identifies the CDalvidexSlider.RightBarColor dependency property.
        //
        // Returns:
        //     The identifier for the CDalvidexSlider.RightBarColor dependency
        //     property.
        public static readonly DependencyProperty RightBarColorProperty = DependencyProperty.Register("RightBarColor", typeof(Brush), typeof(CDalvidexSlider), new PropertyMetadata(CDalvidexColorUtils.GetSolidColorBrush(Colors.Black)));
        //
        // Summary:
        //     Identifies the CDalvidexSlider.ThumbSource dependency property.
        //
        // Returns:
        //     The identifier for the CDalvidexSlider.ThumbSource dependency
        //     property.
        public static readonly DependencyProperty ThumbSourceProperty = DependencyProperty.Register("ThumbSource", typeof(Brush), typeof(CDalvidexSlider), new PropertyMetadata(CDalvidexColorUtils.GetSolidColorBrush(Colors.Black)));
        //
        // Summary:
        //     Gets or sets the Brush used for the Thumb of the Slider
        //     object.
        //
        // Returns:
        //     The Brush used for the Thumb of the Slider object. The default is a black brush.
        public Brush ThumbSource
        {
            // Bindings and XAML call GetValue and SetValue directly, so logic added to these
            // accessors would be skipped.
            get
            {
                return (Brush)GetValue(ThumbSourceProperty);
            }
            set
            {
                SetValue(ThumbSourceProperty, value);
            }
        }

        /// <summary>
        /// Defaults to 20.0; the default must be a double literal because its type has to match the
        /// registered type.
        /// </summary>
        public double ThumbSize
        {
            get { return (double)GetValue(ThumbSizeProperty); }
            set { SetValue(ThumbSizeProperty, value); }
        }

        //
        // Summary:
        //     Gets or sets the color of the left bar of the Slider control.
        //
        // Returns:
        //     The color of the left bar of the Slider control.
        public Brush LeftBarColor
        {
            // LeftBarColor and RightBarColor accept any Brush, not only a solid colour.
            get
            {
                return (Brush)GetValue(LeftBarColorProperty);
            }
            set
            {
                SetValue(LeftBarColorProperty, value);
            }
        }
        //
        // Summary:
        //     Gets or sets the color of the right bar of the Slider control.
        //
        // Returns:
        //     The color of the right bar of the Slider control.
        public Brush RightBarColor
        {
            get
            {
                return (Brush)GetValue(RightBarColorProperty);
            }
            set
            {
                SetValue(RightBarColorProperty, value);
            }
        }
    }
}
