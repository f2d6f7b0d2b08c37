/*
 * Builds a bordered row for one data object in a calendar cell, showing a date-range line and a
 * subject line side by side. The constructor only stores references. CreateControls builds the
 * visuals and reads the field names from the calendar item's ViewLayout, so that layout must be
 * set before the call. The background comes from the layout's colour field, then the owner
 * collection's cell background property, then its background attribute, and otherwise stays white.
 * Each text line's colour comes from a field forecolor property and defaults to black.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;

using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Controls;
using Windows.Globalization.DateTimeFormatting;

using Dalvidex.Css;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.PlatformUtils;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexCalendarDetail : ContentControl,IEditBaseContent
    {
        public CDalvidexCalendarDetail(CDalvidexWrtAppBase UiApp, CDalvidexDataObject Host, CDalvidexCalendarItem CalItem)
        {
            this.m_obj = Host;
            this.m_item = CalItem;
            this.m_uiapp = UiApp;
        }

        public IDalvidexDataHolder Host { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_obj; } }

        public CDalvidexCalendarItem CalendarItem { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_item; } }

        public void CreateControls()
        {
            Brush bgcolor = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            string colorstr = null;
            
            // Reads the colour field only when one is configured; colorstr stays null otherwise.
            if (!CStringUtils.IsEmptyString(m_item.ViewLayout.ColorViewField))
                //set the background color based on particular field's value
                colorstr = m_obj.GetRawStringField(m_item.ViewLayout.ColorViewField);
            // Reached both when no colour field is configured and when that field's value is
            // empty, so either case falls back to the collection-level properties.
            if (CStringUtils.IsEmptyString(colorstr))
            {
                //a bit slow but stilll..
                colorstr = m_obj.OwnerCollection.CollPropertyValue(Utils.COLL_CELL_BGCOLOR);
                if (CStringUtils.IsEmptyString(colorstr))
                    colorstr = m_obj.OwnerCollection.CollPropertyValue(Utils.PROP_ATTR_BGCOLOR);
            }
            if (!CStringUtils.IsEmptyString(colorstr))
                bgcolor = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(colorstr));

            Border bordercontainer = new Border { BorderThickness = new Thickness(1.0), BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black), HorizontalAlignment = HorizontalAlignment.Stretch, Background = bgcolor };

            // The border is attached before its width is copied from this control, so a Width set
            // before CreateControls carries over; an unset Width passes along XAML's automatic
            // size.
            base.Content = bordercontainer;
            //Horizontal size
            bordercontainer.Width = base.Width;
            Grid G = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            G.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            bordercontainer.Child = G;
            // m_layout is a horizontal stack, so the date text and the subject text appear side by
            // side in that order.
            G.Children.Add(this.m_layout = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch });

            StringBuilder _text = new StringBuilder();
            //[datefrom - dateto]
            DateTimeFormatter formatterLongDate = CObjectDeveloper.LongDateFormatter;
            DateTimeFormatter formatterLongTime = CObjectDeveloper.LongTimeFormatter;

            // A DateTime value is written as long date, a space, then long time; any other value
            // goes through SafeToString. The " - " separator is appended either way, so a missing
            // start value still yields a line beginning with " - ".
            object valueObj = m_obj[m_item.ViewLayout.DateFromField];
            if (valueObj is DateTime)
            {
                DateTime dateVal = Convert.ToDateTime(valueObj);
                _text.Append(formatterLongDate.Format(dateVal))
                    .Append(' ')
                    .Append(formatterLongTime.Format(dateVal))
                    .Append(" - ");
            }
            else
                _text.Append(CStringUtils.SafeToString(valueObj)).Append(" - ");

            valueObj = m_obj[m_item.ViewLayout.DateToField];
            if (valueObj is DateTime)
            {
                DateTime dateVal = Convert.ToDateTime(valueObj);
                _text.Append(formatterLongDate.Format(dateVal))
                    .Append(' ')
                    .Append(formatterLongTime.Format(dateVal));
            }
            else
                _text.Append(CStringUtils.SafeToString(valueObj));
            
            // bgcolor is reused here as the text foreground brush. Only DateFromField's forecolor
            // is checked, and it colours the whole date line, including the end date.
            bgcolor = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
           //only need to involve the first column for text color...
            if (!CStringUtils.IsEmptyString(colorstr = m_obj.FieldPropertyValue(m_item.ViewLayout.DateFromField, Utils.PROP_ATTR_FORECOLOR)))
                bgcolor = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(colorstr));
            m_layout.Children.Add(new TextBlock { Text = _text.ToString(), HorizontalAlignment = HorizontalAlignment.Stretch, Foreground = bgcolor });

            //Subjects..
            _text = new StringBuilder();
            bgcolor = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
            colorstr = null;
            // Each subject value is followed by a space, so fields A and B give "a b ". The first
            // subject field with a non-empty forecolor sets the colour for the whole line, and
            // later fields cannot override it.
            foreach (string fieldname in m_item.ViewLayout.SubjectFieldNames)
            {
                _text.Append(m_obj.GetRawStringField(fieldname)).Append(" ");
                if (CStringUtils.IsEmptyString(colorstr))
                    colorstr = m_obj.FieldPropertyValue(fieldname, Utils.PROP_ATTR_FORECOLOR);
            }
            if (!CStringUtils.IsEmptyString(colorstr))
                bgcolor = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(colorstr));
            m_layout.Children.Add(new TextBlock { Text = _text.ToString(), Foreground = bgcolor }); 
                
            // The margin is 4 on every side, and the stretch settings let the row fill the width
            // of its container.
            base.Margin = new Thickness( 4.0);
            base.HorizontalAlignment = HorizontalAlignment.Stretch;
            base.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }

        /// <summary>
        /// Reads the current window's bounds on every access rather than caching them.
        /// </summary>
        public double ScreenWidth { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Window.Current.Bounds.Width; } }
        public double ScreenHeight { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Window.Current.Bounds.Height; } }

        #region data members..
        /// <summary>
        /// The data that represents this guy..
        /// </summary>
        protected CDalvidexDataObject m_obj;
        /// <summary>
        /// The calendar item that shows relevant data object
        /// </summary>
        protected CDalvidexCalendarItem m_item;
        /// <summary>
        /// The visual layout of the current item
        /// </summary>
        protected StackPanel m_layout;
        protected CDalvidexWrtAppBase m_uiapp;
        #endregion
    }
}
