/*
 * Renders one day of a calendar view as a rounded border around a horizontal stack holding the day
 * number and columns of small coloured squares. Each square stands for one data item, or for one
 * group when the cell was built with groups. Callers construct the cell, add items or groups, set
 * state such as CurrentMonth, IsSelected, ColorField, the brushes and the size, then call Build.
 * Refresh can be called again afterwards to recolour the cell after a state change. The background
 * depends on month membership and selection, and otherwise falls back to a gradient shared by all
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

using Windows.UI.Xaml.Controls;
using Dalvidex.Runtime.Core;

using Dalvidex.Css;
using Dalvidex.DalvidexUtils;
using Dalvidex.PlatformUtils;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// The data item that is being used to show Calendar View
    /// </summary>
    public class CDalvidexCalendarItem : ContentControl
    {
        /// <summary>
        /// The gradient is created once in Refresh and then shared by every cell; s_locker guards
        /// its creation.
        /// </summary>
        protected static Brush s_NormalColor = null;
        protected static object s_locker = new object();

        /// <summary>
        /// HasGroups decides whether the groups list exists at all. When it is false, AddGroup
        /// silently drops groups and Build draws squares for the data items instead.
        /// </summary>
        public CDalvidexCalendarItem(DateTime TargetDate,bool HasGroups)
        {
            ItemDate = TargetDate;
            m_contents = new List<CDalvidexDataObject>();
            if (m_bHasGroups = HasGroups)
                m_groups = new List<CDalvidexDataObject>();

            m_border = new Border { BorderThickness = new Thickness(2.0),
                BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.White), CornerRadius = new CornerRadius(4.0) };
            m_border.Child = m_layout = new StackPanel
            {
                Orientation = Orientation.Horizontal, Background = CDalvidexColorUtils.GetSolidColorBrush(Colors.Blue),
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch
            };
            base.Content = m_border;
            
            // White becomes both the foreground and the control's BorderBrush. Build later reuses
            // Foreground for the border fallback, the day text and the square outlines.
            Brush bgColor = Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            BorderBrush = bgColor;
        }

        public void Build()
        {
            // The control's Width and Height are copied into the inner layout, so the size must be
            // set before Build is called.
            m_layout.Width = base.Width;
            m_layout.Height = base.Height;

            m_border.BorderBrush = CellBorderColor ?? base.Foreground;

            //date header container
            StackPanel boxpanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // m_text is created here, and Refresh dereferences it, so Refresh only works once
            // Build has reached this point.
            m_text = new TextBlock
            {
                Text = Convert.ToString(ItemDate.Day),
                Foreground = base.Foreground,
                FontFamily = base.FontFamily,
                FontSize = base.FontSize,
                FontStyle = base.FontStyle,
                FontWeight = base.FontWeight
            };

            boxpanel.Children.Add(m_text);
            m_layout.Children.Add(boxpanel);
            
            Refresh();

            //don't put it into refresh call since it'll mess up any future status change..
            List<CDalvidexDataObject> datobj = m_contents;
            // By default each square is 10 units wide and a vertical panel holds up to 7 squares.
            // With groups, the squares are 20 units wide and a panel holds 3. For example, 9 items
            // give one panel of 7 squares and a second panel of 2, with the panels placed side by
            // side.
            int _objWidth = 10;
            int _colCount = 7;
            // m_groups is non-null exactly when the cell was constructed with HasGroups true.
            if (m_groups != null)
            {
                datobj = m_groups;
                _objWidth = 20;//slightly wider since it's for group..
                _colCount = 3;
            }

            if (datobj.Count > 0)
            {
                int i = 0;
                StackPanel aPanel = null;
                foreach (IDalvidexDataHolder obj in datobj)
                {
                    if (aPanel == null)
                        //We need a new panel now.
                        m_layout.Children.Add(aPanel = new StackPanel { Orientation = Orientation.Vertical,
                            Margin = new Thickness(5.0, 5.0, 0.0, 0.0) });

                    Brush _bgcolor = base.Foreground;
                    // With no ColorField, every object gets a white square. With a ColorField
                    // whose value is empty, the object gets no square and does not count toward
                    // the panel size.
                    string _colorval = "#FFFFFFFF"; //why not
                    if (!CStringUtils.IsEmptyString(ColorField))
                        _colorval = obj.GetRawStringField(ColorField);
                    if (!CStringUtils.IsEmptyString(_colorval))
                    { 
                        aPanel.Children.Add(new Rectangle
                        {
                            Width = _objWidth, Height = _objWidth, Fill = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(_colorval)),
                            Stroke = _bgcolor,
                            Margin = new Thickness(1.0, 0.0, 1.0, 0.0)
                        });

                        // Only drawn squares advance the counter. Setting aPanel to null makes the
                        // next drawn object start a new vertical panel.
                        if (++i >= _colCount)
                        {
                            //start a new row..
                            i = 0;
                            aPanel = null;
                        }
                    }
                }
                
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddItem(CDalvidexDataObject Item) { m_contents.Add(Item); }
        /// <summary>
        /// Does nothing when the cell was built without groups.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddGroup(CDalvidexDataObject GroupItem) { if(m_groups!=null) m_groups.Add(GroupItem); }
    
        public void Refresh()
        {

            // Out-of-month is checked before selection, so a selected day from another month still
            // uses the out-of-month colours. CopyBrush receives a 0.1 factor, which the inline
            // comment calls diluting.
            if (!CurrentMonth)
            {
                if (CellBgColor == null)
                    m_layout.Background = CDalvidexColorUtils.GetSolidColorBrush50(Colors.Blue);
                else
                    m_layout.Background = CDalvidexColorUtils.CopyBrush(CellBgColor, 0.1);//slightly diluted
                
                m_text.Foreground = base.Foreground;
            }
            else if (IsSelected)
            {
                if (CellBgColorSelected == null)
                    m_layout.Background = CDalvidexColorUtils.GetSolidColorBrush50(Colors.Cyan);
                else
                    m_layout.Background = CellBgColorSelected;

                if (CellForeColorSelected == null)
                    m_text.Foreground = base.Foreground;
                else
                    m_text.Foreground = CellForeColorSelected;
            }
            else
            {
                m_text.Foreground = base.Foreground;

                if(CellBgColor!=null)
                    m_layout.Background = CellBgColor;
                else
                {
                    // The lock ensures that concurrent callers create only one shared brush. The
                    // brush is a two-stop gradient at a 45 degree angle, and every later call just
                    // assigns it.
                    lock (s_locker)
                    {
                        if (s_NormalColor == null)
                        {
                            var colors = new List<Color> {
                                new Color(){A=255,B=210,G=0,R=0},
                                new Color(){A=250,B=80,G=80,R=0}
                            };

                            GradientStopCollection gradientStops = ColorUtils.convertColorsToGradient(colors);

                            s_NormalColor = new LinearGradientBrush
                                (
                                    gradientStops,
                                    45
                                );
                        }
                        m_layout.Background = s_NormalColor;
                    }
                }
            }
        }

        #region properties
        public DateTime ItemDate { get; set; }
        public bool CurrentMonth { get; set; }
        public string ColorField { get; set; }
        /// <summary>
        /// These are public fields rather than properties; null makes Build and Refresh use their
        /// built-in colours.
        /// </summary>
        public Brush CellBgColor, CellBgColorSelected,CellForeColorSelected, CellBorderColor;
        public bool IsSelected { get; set; }

        /// <summary>
        /// Supplies the field names CDalvidexCalendarDetail reads for colour, dates and subject.
        /// </summary>
        public CDalvidexVisualLayout ViewLayout { get; set; }

        /// <summary>
        /// Returns the live list, so changes made through it show up at the next Build.
        /// </summary>
        public List<CDalvidexDataObject> DataItems { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_contents; } }
        /// <summary>
        /// Null when the cell was constructed without groups.
        /// </summary>
        public List<CDalvidexDataObject> Groups  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_groups; } }
        public bool HasGroups  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_bHasGroups; } }
        #endregion
        
        #region data members
        protected StackPanel m_layout;
        protected TextBlock m_text;
        protected Border m_border;
        protected List<CDalvidexDataObject> m_contents,m_groups;
        protected bool m_bHasGroups;
        #endregion
    }
}
