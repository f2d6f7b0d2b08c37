/*
 * Builds and holds a scrolling strip of calendar pages for a list control that loads items as it
 * scrolls. Each page is a Border tagged with the first date it shows, and holds a GridView of day
 * cells drawn for either one week or a whole month. Prefill loads pages around the start date.
 * Incremental loading appends pages at the end, and GenerateLeft prepends one, so the strip stays
 * bounded in size. A tap on a cell raises OnCalendarDaySelected, and SelectItem recolours one cell
 * and remembers it. The static helpers add or remove extra content rows inside a single day cell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using Windows.Foundation;

using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

using Dalvidex.Css;
using Dalvidex.DalvidexUtils;
using Dalvidex.PlatformUtils;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexCalendarMonthSource : ObservableCollection<Border>, ISupportIncrementalLoading , IDisposable
    {
        protected int m_nCurrent;
        protected double m_dItemWidth;
        protected double m_dItemHeight;
        protected int m_nMaxMonth;
        protected string m_strCalendarViewMode;
        /// <summary>
        /// First page date: the first of the month in month mode, or the result of
        /// CObjUtils.StartOfWeek in week mode. Prefill counts pages outward from this date.
        /// </summary>
        protected DateTime m_startDate;
        /// <summary>
        /// Maps a page's tag date, in the form made by GenerateCacheKey, to that page's Border.
        /// Entries are added and removed alongside items in the collection.
        /// </summary>
        protected Dictionary<string, Border> m_cache;
        /// <summary>
        /// The day cell currently drawn with the selected brushes, or null; SelectItem sets it.
        /// </summary>
        protected Border m_selected;
        protected Brush m_brForeground;
        protected Brush m_brNoMonthForeground;
        protected Brush m_brCellSelectedForeground;
        protected Brush m_brCellSelectedBackground;
        protected Brush m_brCellBorder;
        protected Brush m_brCellBackground;
        protected Brush m_brNoMonthCellBackground;
        protected Brush m_brWeekdaysBackground;
        protected Brush m_brWeekdaysForeground;
        protected Brush m_brCellBorderSel;
        /// <summary>
        /// Only the start date is normalised here. No pages exist until Prefill runs.
        /// </summary>
        public CDalvidexCalendarMonthSource(double Width, double Height, string CalendarViewMode, DateTime date)
        {
            m_dItemWidth = Width;
            m_dItemHeight = Height;
            m_startDate = CalendarViewMode == "week" ? CObjUtils.StartOfWeek(date) : new DateTime(date.Year, date.Month, 1);
            m_cache = new Dictionary<string, Border>();
            m_strCalendarViewMode = CalendarViewMode;
            InitDefaultValues();
        }

        /// <summary>
        /// Sets default colours. Cells copy these brush references when they are built, so later
        /// changes through the brush properties reach only cells built afterwards.
        /// </summary>
        private void InitDefaultValues()
        {
            //# settings
            m_brForeground = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            // One brush instance serves as text colour, cell border and selected-text colour.
            // Assigning a new Foreground later replaces only the foreground field.
            m_brCellBorder = m_brCellSelectedForeground = m_brForeground;
            // The faded brushes for days outside the shown month and for the selected background
            // come from CopyBrush applied to the base brushes.
            m_brNoMonthForeground = CDalvidexColorUtils.CopyBrush(m_brForeground, 0.5); //foreground
            m_brCellBackground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Blue);
            m_brCellSelectedBackground = CDalvidexColorUtils.CopyBrush(m_brCellBackground, 0.5);
            m_brNoMonthCellBackground = CDalvidexColorUtils.CopyBrush(m_brCellBackground, 0.1);
            m_brWeekdaysBackground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
            m_brWeekdaysForeground = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            m_brCellBorderSel = m_brCellBorder;
        }
        /// <summary>
        /// Invoked from OnItemTapped with the tapped day cell Border, whose Tag holds the day's
        /// DateTime.
        /// </summary>
        public CalendarDaySelected OnCalendarDaySelected { get; set; }

        /// <summary>
        /// Setting either size rebuilds the grids of all loaded pages through ResizeElements.
        /// </summary>
        public double ItemWidth
        {
            get { return m_dItemWidth; }
            set { m_dItemWidth = value; ResizeElements(); }
        }

        public double ItemHeight
        {
            get { return m_dItemHeight; }
            set { m_dItemHeight = value; ResizeElements(); }
        }

        /// <summary>
        /// Current selected calendarDay
        /// </summary>
        public FrameworkElement SelectedDate { get { return m_selected; } }

        /// <summary>
        /// These setters only store the brush; nothing is redrawn until pages are rebuilt.
        /// </summary>
        public Brush Foreground { get { return m_brForeground; } set { m_brForeground = value; } }
        public Brush CellBgColor { get { return m_brCellBackground; } set { m_brCellBackground = value; } }
        public Brush CellSelectedBgColor { get { return m_brCellSelectedBackground; } set { m_brCellSelectedBackground = value; } }
        public Brush CellBorderColor { get { return m_brCellBorder; } set { m_brCellBorder = value; } }
        public Brush CellBorderColorSelected { get { return m_brCellBorderSel; } set { m_brCellBorderSel = value; } }
        public Brush CellSelectedForeColor { get { return m_brCellSelectedForeground; } set { m_brCellSelectedForeground = value; } }
        public Brush WeekdayForeground { get { return m_brWeekdaysForeground; } set { m_brWeekdaysForeground = value; } }
        public Brush WeekdayBackground { get { return m_brWeekdaysBackground; } set { m_brWeekdaysBackground = value; } }
        /// <summary>
        /// Returns the system clock time while nothing is selected, otherwise the date tagged on
        /// the selected cell.
        /// </summary>
        public DateTime CurrentDate
        {
            get
            {
                if (m_selected == null) return DateTime.Now;
                else return (DateTime)m_selected.Tag;
            }
        }

        /// <summary>
        /// Rebuilds each page's GridView from scratch at the new size. Any cell references held
        /// outside, including the one in m_selected, then point to cells that are no longer
        /// displayed.
        /// </summary>
        public void ResizeElements()
        {
            foreach (Border el in this)
            {
                el.Width = m_dItemWidth;
                el.Height = m_dItemHeight;
                GenerateItemData(el);
            }
            // A Reset notification makes bound views re-read the whole collection, because the
            // children were replaced in place and no add or remove event was raised.
            this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
        /// <summary>
        /// Zero-padded year, month and day joined without separators, so keys for different days
        /// never collide.
        /// </summary>
        private string GenerateCacheKey(DateTime Item) { return String.Format("{0:0000}{1:00}{2:00}", Item.Year, Item.Month, Item.Day); }
        /// <summary>
        /// Loads Items pages centred on the start date. For example, Items = 5 moves back 5/2 = 2
        /// periods and then builds offsets 0 to 4, giving start-2 through start+2. Items = 4 also
        /// moves back 2 and gives start-2 through start+1.
        /// </summary>
        public void Prefill(int Items)
        {
            var date = m_startDate;
            //desplazamos el comienzo de la fecha
            date = IsWeek ? CObjUtils.SubtractWeeks(date, Items/2) : CObjUtils.SubtractMonths(date, Items / 2);

            //cargamos los primeros meses/semanas (+ / -)
            for (int n = 0; n < Items; ++n)
            {
                // Each offset is measured from the shifted date, not chained from the previous
                // page. m_nMaxMonth ends up holding the last offset used.
                var item = GenerateItem(date, m_nMaxMonth = n);
                Add(item);
                var idate = (DateTime)item.Tag; m_cache[GenerateCacheKey(idate)] = item;
            }
        }
        /// <summary>
        /// Runs for Clear() and Dispose. It unhooks tap handlers and empties the cache before the
        /// items themselves are dropped.
        /// </summary>
        protected override void ClearItems()
        {
            for (int n = 0; n < Count; n++)
            {
                var item = base[n];
                this.DisconnectAsync(item);
            }
            m_cache.Clear();
            base.ClearItems();
        }

        ~CDalvidexCalendarMonthSource()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposal only clears the collection.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Virtual dispose method
        protected virtual void Dispose(bool disposing)
        {
            // Dispose
            this.Clear();
        }

        /// <summary>
        /// Always true, so the bound list keeps asking for more pages as the user scrolls forward.
        /// </summary>
        public bool HasMoreItems
        {
            get { return true; }
        }

        /// <summary>
        /// Ignores the requested count and appends exactly one page, one week or month after the
        /// last loaded page, reporting a count of 1. At least one page must already exist, because
        /// the last item is read.
        /// </summary>
        public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count)
        {
            return AsyncInfo.Run(async c =>
            {
                //generamos la siguiente semana / mes
                var Current = this[Count-1];
                var date = (DateTime)Current.Tag;
                var genObj = GenerateItem(date, 1);
                Add(genObj);
                var idate = (DateTime)genObj.Tag; m_cache[GenerateCacheKey(idate)] = genObj;

                //si tenemos mas de 20 elementos, quitamos los primeros
                var retain = 20;
                // Caps the strip at 20 pages by dropping the oldest pages from the front, together
                // with their cache entries and tap handlers. After a Prefill of 25, the first call
                // trims the strip from 26 pages to 20.
                while (Count > retain)
                {
                    var Item = base[0];
                    this.DisconnectAsync(Item);
                    var kdate = (DateTime)Item.Tag;
                    m_cache.Remove(GenerateCacheKey(kdate));
                    base.RemoveAt(0);
                }

                return new LoadMoreItemsResult { Count = 1 };
            });
        }

        /// <summary>
        /// Unhooking runs on the window's UI dispatcher without being awaited by callers. When
        /// there is no current window, the handler stays attached.
        /// </summary>
        private async void DisconnectAsync(Border Item)
        {
            if (Window.Current != null)
            {
                await Window.Current.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    var grid = Item.Child as GridView;
                    if (grid != null)
                    {
                        grid.Tapped -= OnItemTapped;
                    }
                });
            }
        }

        /// <summary>
        /// Scrolls the strip back one period: it inserts the page before the first one and drops
        /// the last page, so Count stays the same. The collection must not be empty.
        /// </summary>
        public void GenerateLeft()
        {
            //obtenemos el primero de la lista y retrocedemos una semana/mes
            var Current = base[0];
            var date = ((DateTime)Current.Tag);
            var genObj = GenerateItem(date, -1);
            Insert(0, genObj);

            //quitamos el ultimo elemento
            var Item = base[Count - 1];
            DisconnectAsync(Item);
            var kdate = (DateTime)Item.Tag;
            m_cache.Remove(GenerateCacheKey(kdate));
            // Removing through base skips any override of RemoveAt in this class, while the change
            // notifications of ObservableCollection still fire.
            base.RemoveAt(Count - 1);

            //llamamos para refrescar el calendario
            this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Offset 0 keeps BaseDate; a positive offset moves forward and a negative one moves back,
        /// by weeks or months depending on the view mode. The Border's Tag is the only source of
        /// its date for later lookups.
        /// </summary>
        protected Border GenerateItem(DateTime BaseDate, int Offset)
        {
            DateTime date;
            //calculamos la fecha a generar
            if (Offset == 0) date = BaseDate;
            else if (Offset > 0) date = IsWeek ? CObjUtils.AddWeeks(BaseDate, Offset) : BaseDate.AddMonths(Offset);
            else date = IsWeek ? CObjUtils.SubtractWeeks(BaseDate, Math.Abs(Offset)) : CObjUtils.SubtractMonths(BaseDate, Math.Abs(Offset));

            Border element = new Border
            {
                Width = m_dItemWidth, Height = m_dItemHeight,
                Background = CDalvidexColorUtils.GetSolidColorBrush(Colors.Transparent),
                Tag = date
            };
            GenerateItemData(element);
            return element;
        }
        /// <summary>
        /// Replaces the page content with a new GridView. With m_dItemWidth 706, each cell is (700
        /// / 7) - 15 = 85 wide, drawn at 83. In month mode with m_dItemHeight 681, cells are (681 -
        /// 6 - 75) / 6 - 15 = 85 high. Week mode uses one row, giving 585.
        /// </summary>
        private void GenerateItemData(Border Item)
        {
            //lista de semanas a mostrar
            var maxWeek = IsWeek ? 1 : 6;

            //ancho de los calendarDays
            var width = (((m_dItemWidth - 6) / 7) - 15);
            //alto de los calendarDays
            var height = ((m_dItemHeight - 6 - 75) / maxWeek) - 15;

            //recogemos el dia y creamos el objeto contenedor
            var date = (DateTime)Item.Tag;

            // The 6-unit inset matches the 6 subtracted in the cell size sums.
            var grid = new GridView { Width = m_dItemWidth - 6, Height = m_dItemHeight - 6 };
            Item.Child = grid;
            grid.Tapped += OnItemTapped;
            // Both resources are looked up in application resources by key; a missing key leaves
            // the value null and the GridView falls back to its defaults.
            grid.ItemsPanel = Application.Current.Resources["CalendarPanelTemplate"] as ItemsPanelTemplate;
            grid.ItemContainerStyle = Application.Current.Resources["CalendarGridViewItemStyle"] as Style;

            //obtenemos el dia inicial del mes
            var firstOfMonth = date;

            //desplazamos la fecha de inicio hacie atras, hasta la primera semana del mes completa
            while (date.DayOfWeek != DayOfWeek.Monday) date = date.Subtract(TimeSpan.FromDays(1));

            //creamos el objeto temporal para los WEEKDAYS
            var lblYear = date;
            // The 75-high header matches the 75 subtracted from the height before rows are sized.
            // The header runs from the same Monday as the first cell row, so each label lines up
            // with its column.
            StackPanel stkWeekDays = new StackPanel { Orientation = Orientation.Horizontal, Height = 75 };

            //generamos los dias de la semana
            for (int week = 0; week < 7; ++week)
            {
                var bdays = new Border
                {
                    Width = width - 2,
                    Height = 75,
                    BorderBrush = m_brCellBorder,
                    BorderThickness = new Thickness(1),
                    Background = m_brWeekdaysBackground,
                    Margin = new Thickness(12, 0, 0, 0)
                };

                var sc = new StackPanel { Orientation = Orientation.Vertical };

                //generamos el dia
                var day = new TextBlock { Foreground = m_brWeekdaysForeground, Text = CObjectDeveloper.WeekDayFormatter.Format(lblYear) };
                sc.Children.Add(day);

                //continuamos con el index
                bdays.Child = sc;
                // Each weekday label is formatted from consecutive real dates starting on a
                // Monday.
                lblYear = lblYear.Add(TimeSpan.FromDays(1));
                stkWeekDays.Children.Add(bdays);
            }
            grid.Header = stkWeekDays;

            //iteramos entre las semanas
            for (int i = 0; i < maxWeek; ++i)
            {
                //generamos los dias de la semana
                for (int w = 0; w < 7; ++w)
                {
                    //creamos el contenedor del dia
                    var b = new Border { Width = width - 2, Height = height - 2, BorderBrush = m_brCellBorder, BorderThickness = new Thickness(1) };
                    b.Tag = date;
                    // Days whose month differs from the tag date's month, such as leading days of
                    // the previous month, get the faded background and text.
                    b.Background = date.Month == firstOfMonth.Month ? m_brCellBackground : m_brNoMonthCellBackground;
                    grid.Items.Add(b);

                    //creamos el dia
                    var sc = new StackPanel { Orientation = Orientation.Vertical };

                    //generamos el objeto dia
                    var day = new TextBlock { Foreground = date.Month == firstOfMonth.Month ? m_brForeground : m_brNoMonthForeground, Text = Convert.ToString(date.Day) };
                    sc.Children.Add(day);

                    //continuamos con el index
                    b.Child = sc;
                    // The date runs straight on across rows, so six rows cover 42 days, enough for
                    // any month starting on any weekday.
                    date = date.Add(TimeSpan.FromDays(1));
                }
            }
        }

        /// <summary>
        /// The sender is a page's GridView. The chosen cell is read from its SelectedItem, so taps
        /// that leave nothing selected, or that land on an item without a date tag, raise no event.
        /// </summary>
        private void OnItemTapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            var CalendarDay = sender as FrameworkElement;
            var control = CalendarDay as GridView;

            if (control.SelectedItem == null) return;
            var Item = control.SelectedItem as Border;
            if (!(Item.Tag is DateTime)) return;
            
            if (CalendarDay.Parent is FrameworkElement) CalendarDay = CalendarDay.Parent as FrameworkElement; //esto es por si usamos un grid, en el que el objeto que recibe es el Child del GridView
            if (OnCalendarDaySelected != null) OnCalendarDaySelected(Item);
        }

        /// <summary>
        /// Clears the previous highlight, then looks for the cell matching Target's day inside
        /// Container's grid, or compares against Container itself when it has no GridView child. If
        /// no cell matches, nothing stays selected.
        /// </summary>
        public void SelectItem(FrameworkElement Container, DateTime Target)
        {
            // Restores the normal in-month brushes to the old cell before it is forgotten.
            if (m_selected != null)
            {
                SetForeColor(m_selected, m_brForeground);
                SetBackground(m_selected, m_brCellBackground);
                SetBorder(m_selected, m_brCellBorder);
            }
            m_selected = null;
            var card = Container as Border;
            var grid = card.Child as GridView;
            if (grid != null)
            {
                foreach (var el in grid.Items)
                {
                    var Item = (el as Border);
                    if (!(Item.Tag is DateTime)) continue;
                    var date = (DateTime)Item.Tag;
                    // Only the calendar day is compared, so the time part of either value plays no
                    // role.
                    if (date.Date.Equals(Target.Date))
                    {
                        m_selected = Item;
                        break;
                    }
                }
            }else
            {
                //si el container no es un grid, podemos comparar la fecha directamente
                if(((DateTime)Container.Tag).Date.Equals(Target.Date))
                {
                    // Here the container itself is the matching day cell.
                    m_selected = Container as Border;
                }
            }

            //si existe el item, aplicamos los cambios seleccionados
            if (m_selected != null)
            {
                SetForeColor(m_selected, m_brCellSelectedForeground);
                SetBackground(m_selected, m_brCellSelectedBackground);
                SetBorder(m_selected, m_brCellBorderSel);
            }
        }

        private void SetBorder(Border Item, Brush TargetColor)
        {
            Item.BorderBrush = TargetColor;
        }

        /// <summary>
        /// Relies on the cell layout built by GenerateItemData: a StackPanel child whose first
        /// element is the day-number TextBlock.
        /// </summary>
        private void SetForeColor(Border Item, Brush TargetColor)
        {
            var child = Item.Child as StackPanel;
            var label = child.Children[0] as TextBlock;
            label.Foreground = TargetColor;
        }

        /// <summary>
        /// The day number sits at index 0 of the cell's StackPanel, and the optional row container
        /// sits at index 1. Null means no rows have been added yet.
        /// </summary>
        public static StackPanel GetRowContainer(FrameworkElement CalendarDay)
        {
            var border = CalendarDay as Border;
            var child = border.Child as StackPanel;
            if (child.Children.Count > 1) return child.Children[1] as StackPanel;
            else return null;
        }
        /// <summary>
        /// Returns a new, empty panel that the caller fills: stacked vertically for week pages, and
        /// wrapping horizontally for month pages, where cells are small. The row container is
        /// created on first use.
        /// </summary>
        public static Panel AddRowToCalendarDay(FrameworkElement CalendarDay, bool IsWeek = false)
        {
            var container = GetRowContainer(CalendarDay);
            if (container == null) container = CreateRowContainer(CalendarDay);

            if(IsWeek)
            {
                var described = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2, 2, 0, 0) };
                container.Children.Add(described);
                return described;
            }else
            {
                var described = new WinRTXamlToolkit.Controls.WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 2, 0, 0) };
                
                container.Children.Add(described);
                return described;
            }
        }
        /// <summary>
        /// Removes everything after the day number, which drops the row container and all rows
        /// inside it.
        /// </summary>
        public static void RemoveAllRows(FrameworkElement CalendarDay)
        {
            var border = CalendarDay as Border;
            var child = border.Child as StackPanel;
            while (child.Children.Count > 1) child.Children.RemoveAt(child.Children.Count - 1);
        }
        /// <summary>
        /// Returns the existing container when present, so repeated calls never add a second one.
        /// </summary>
        private static StackPanel CreateRowContainer(FrameworkElement CalendarDay)
        {
            var border = CalendarDay as Border;
            var child = border.Child as StackPanel;
            if (child.Children.Count > 1) return child.Children[1] as StackPanel;
            else
            {
                var container = new StackPanel { Orientation = Orientation.Vertical };
                child.Children.Add(container);
                return container;
            }
        }

        private void SetBackground(Border Item, Brush TargetColor)
        {
            Item.Background = TargetColor;
        }
        /// <summary>
        /// Any view mode other than "week" is treated as month mode.
        /// </summary>
        private bool IsWeek { get { return m_strCalendarViewMode == "week"; } }
        /// <summary>
        /// Normalises Key to the start of its week or month, then scans the loaded pages linearly.
        /// Returns null when that period is not currently loaded.
        /// </summary>
        public Border GetCalendar(DateTime Key)
        {
            Border rtrn = null;
            DateTime date = IsWeek ? CObjUtils.StartOfWeek(Key) : new DateTime(Key.Year, Key.Month, 1);
            foreach(var obj in this)
            {
                var item = obj as Border;
                if (((DateTime)item.Tag).Date.Equals(date.Date)) return item;
            }
            return rtrn;
        }
    }
}
