#region

using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

#endregion

namespace Dalvidex.Ui.Common.Controls
{
    public sealed partial class EditableComboBox : UserControl
    {
        public EditableComboBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets go of the owner's handlers and of the items when the owner unloads.
        /// </summary>
        public void Unload()
        {
            SelectionChanged = null;
            TextChanged = null;
            ItemsSource = null;
        }

        /// <summary>
        ///     Gets or sets the selected index.
        /// </summary>
        public int SelectedIndex
        {
            get => comboBox.SelectedIndex;
            set => comboBox.SelectedIndex = value;
        }

        /// <summary>
        ///     Gets or sets the combo box items source.
        /// </summary>
        public object ItemsSource
        {
            get => comboBox.ItemsSource;
            set => comboBox.ItemsSource = value;
        }

        /// <summary>
        ///     Gets or sets the selected item.
        /// </summary>
        public object SelectedItem
        {
            get => comboBox.SelectedItem;
            set => comboBox.SelectedItem = value;
        }

        /// <summary>
        ///     Gets or sets the font family.
        /// </summary>
        public FontFamily FontFamily
        {
            // Getters read the combo box only, and setters write both parts so they stay alike.
            get => comboBox.FontFamily;
            set => textBox.FontFamily = comboBox.FontFamily = value;
        }

        /// <summary>
        ///     Gets or sets the font weight.
        /// </summary>
        public FontWeight FontWeight
        {
            get => comboBox.FontWeight;
            set => textBox.FontWeight = comboBox.FontWeight = value;
        }

        /// <summary>
        ///     Gets or sets the font style.
        /// </summary>
        public FontStyle FontStyle
        {
            get => comboBox.FontStyle;
            set => textBox.FontStyle = comboBox.FontStyle = value;
        }

        /// <summary>
        ///     Gets or sets the font size.
        /// </summary>
        public double FontSize
        {
            get => comboBox.FontSize;
            set => textBox.FontSize = comboBox.FontSize = value;
        }

        /// <summary>
        ///     Gets or sets the brush used to fill the background of the content area.
        /// </summary>
        public Brush Background
        {
            get => comboBox.Background;
            set => textBox.Background = comboBox.Background = value;
        }

        /// <summary>
        ///     Gets or sets a brush that describes the foreground color.
        /// </summary>
        public Brush Foreground
        {
            get => comboBox.Foreground;
            set => textBox.Foreground = comboBox.Foreground = value;
        }

        /// <summary>
        ///     Gets or sets the width of the comboBox and textBox.
        /// </summary>
        public new double Width
        {
            get => LayoutRoot.Width;
            set
            {
                LayoutRoot.Width = value;
                // The text box sits over the combo box in the same grid cell, so making it
                // narrower leaves the combo box's right-hand part uncovered. Width 200 gives a
                // combo box of 168 and a text box of 158.
                comboBox.Width = value - 32;
                textBox.Width = comboBox.Width - 10;
            }
        }

        /// <summary>
        ///     Gets or sets the height of the comboBox and textBox.
        /// </summary>
        public new double Height
        {
            get => comboBox.Height;
            set => textBox.Height = comboBox.Height = value;
        }

        /// <summary>
        ///     Gets or sets whether this control is enabled.
        /// </summary>
        public new bool IsEnabled
        {
            get => comboBox.IsEnabled;
            set
            {
                comboBox.IsEnabled = value;
                // The text box turns read-only rather than disabled, while the combo box itself is
                // disabled.
                textBox.IsReadOnly = !value;
            }
        }

        /// <summary>
        ///     Gets or sets the current caret position.
        /// </summary>
        public int SelectionStart
        {
            get => textBox.SelectionStart;
            set => textBox.SelectionStart = value;
        }

        /// <summary>
        ///     Gets or sets the length of the selected text.
        /// </summary>
        public int SelectionLength
        {
            get => textBox.SelectionLength;
            set => textBox.SelectionLength = value;
        }

        internal ComboBox combo => comboBox;

        /// <summary>
        ///     Gets or sets the content of an EditableComboBox.
        /// </summary>
        public new object Content
        {
            get => textBox.Text;
            set
            {
                try
                {
                    // Marks this assignment as internal so textBox_TextChanged skips forwarding;
                    // the finally block clears the flag even when an assignment throws.
                    m_bInternalChange = true;

                    // A value that is not a string sets the text to null.
                    textBox.Text = value as string;

                    try
                    {
                        comboBox.SelectedItem = value;
                    }
                    catch
                    {
                        // If the value cannot be selected, the selection is cleared rather than
                        // letting the exception escape.
                        comboBox.SelectedIndex = -1;
                    }
                }
                finally
                {
                    m_bInternalChange = false;
                }
            }
        }

        public object ComboBoxTextItems
        {
            // Expects a Binding, not a list, and binds it to the combo box's ItemsSource.
            set => comboBox.SetBinding(ItemsControl.ItemsSourceProperty, value as Windows.UI.Xaml.Data.Binding);
        }

        public object SelectedComboBoxTextItem
        {
            // Expects a Binding for the text box's Text.
            set => textBox.SetBinding(TextBox.TextProperty, value as Windows.UI.Xaml.Data.Binding);
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public event TextChangedEventHandler TextChanged;

        /// <summary>
        ///     Handles the comboBox SelectionChanged event.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        /// <summary>
        ///     Handles the textBox TextChanged event.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Forwarded only when no Content assignment is in progress.
            if (!m_bInternalChange)
                TextChanged?.Invoke(this, e);
        }

        private bool m_bInternalChange;

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            textBox.Text = string.Empty;
            // Subscribers receive null event data when the text is cleared this way.
            TextChanged?.Invoke(this, null);
        }
    }
}
