/*
 * Shows a month calendar grid backed by a CDalvidexCalendarModel. It sizes square cells to the
 * available space, styles the weekday headers and cells from a CSS content object, and reports the
 * chosen date to the app through the collection's DATECALENDAR variable and the page-selected and
 * date-selected events. LoadContents builds the model from m_cssObj's view mode, which it expects
 * CreateControls to have already set. CreateControls then sizes, fills and styles the grid, and
 * month buttons, swipes, refresh, relayout and cross-month selection all run it again. Two flags,
 * m_bInternalSelect and m_bSelectionRan, stop a programmatic selection, or the tap that follows a
 * selection change, from raising the date event a second time.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;
using Windows.Globalization.DateTimeFormatting;

namespace Dalvidex.Ui.Common
{
	public sealed partial class CDalvidexCalendarContentsPage : CDalvidexMultipleItemViewPage, IDisposable
	{
		#region Fields

		/// <summary>
		/// Calendar state (current date, LastDay, generated items), replaced on every LoadContents
		/// and read by every handler below.
		/// </summary>
		CDalvidexCalendarModel m_model;
		/// <summary>
		/// Start position of a manipulation, recorded when the gesture begins.
		/// </summary>
		Point m_startPoint;

        /// <summary>
        /// True only while CreateControls selects LastDay itself, so SelectionChanged and Tapped
        /// raise no date event and RefreshControlsAsync returns at once.
        /// </summary>
        bool m_bInternalSelect = false;
		/// <summary>
		/// When true, the toolbar is shown and 70 units are taken off the height available to the
		/// grid.
		/// </summary>
		bool m_bToolbar = true;

        /// <summary>
        /// Makes the first CreateControls that gets past layout raise the page-selected and
        /// date-selected events once.
        /// </summary>
        bool m_bFirstTime = true;

        IDalvidexDataHolder m_host;
		String m_strPropName;
		CDalvidexCssContent m_cssObj = null;

		/// <summary>
		/// Set when SelectionChanged has already raised the date event, so the Tapped that follows
		/// skips it; Tapped always clears it.
		/// </summary>
		bool m_bSelectionRan = false;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Keeps the host and property name so CreateControls can build the CSS object later, and
        /// allows X/Y translation so the grid receives swipe manipulation events.
        /// </summary>
        public CDalvidexCalendarContentsPage(CDalvidexWrtAppBase UiApp, IDalvidexDataHolder Host, CDalvidexPropData PropData)
			: base(UiApp, PropData, Dalvidex.DalvidexUtils.Utils.MASK_CONTENT_VISIBLE)
		{
			m_host = Host;
			m_strPropName = PropData.PropName;

			// Initialize the XAML stuff
			this.InitializeComponent();

            CalendarGrid.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY;
        }

		#endregion Constructors

		#region Event Methods

		/// <summary>
		/// Hides the base property so that one assignment also recolours the navigation buttons,
		/// month label and all seven weekday headers.
		/// </summary>
		public new Windows.UI.Xaml.Media.Brush Foreground
		{
			get
			{
				return base.Foreground;
			}
			set
			{
				base.Foreground = value;
				PrevMonth.Foreground = Today.Foreground = NextMonth.Foreground = MonthName.Foreground = value;
				Day07.Foreground = Day06.Foreground = Day05.Foreground = Day04.Foreground = 
					Day03.Foreground = Day02.Foreground = Day01.Foreground = value;
			}
		}

		#endregion Event Methods

		#region CDalvidexPage implementation

		protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
		{
        }

		public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
		{
			base.LoadContents(Collection, Mask);

			LoadContents();
		}

		private void LoadContents()
		{
			LoggerManager.DebugLog(GetType(), "DalvidexCalendarPage::LoadContents ({0}) starting", m_coll.Name);

			m_model = new CDalvidexCalendarModel(m_coll, m_cssObj.CalendarViewMode);
			m_model.Build();
		}

		public override void SetVisualProperty(String Name, object Value)
		{
			// Names are matched case-insensitively and unknown names are ignored. The expected and
			// desired sizes both land in the same available-size fields, which take effect only on
			// the next CreateControls.
			switch (Name.ToLower())
			{
				case "background":
					border.Background = Value as Windows.UI.Xaml.Media.Brush;
					break;
				case "foreground":
					MonthName.Foreground = Value as Windows.UI.Xaml.Media.Brush;
					Foreground = Value as Windows.UI.Xaml.Media.Brush;
					break;
				case "width":
					double dValue = CNumberUtils.SafeToDouble(Value);

					CalendarGrid.Width = LayoutRoot.Width = border.Width = dValue;
					base.Width = dValue;
					break;
				case "height":
					dValue = CNumberUtils.SafeToDouble(Value);

					CalendarGrid.Height = LayoutRoot.Height = border.Height = dValue;
					base.Height = dValue;
					break;
				case "expectedwidth":
					m_dAvailableWidth = CNumberUtils.SafeToDouble(Value);
					break;
				case "expectedheight":
					m_dAvailableHeight = CNumberUtils.SafeToDouble(Value);
					break;
				case "desiredwidth":
					m_dAvailableWidth = CNumberUtils.SafeToDouble(Value);
					break;
				case "desiredheight":
					m_dAvailableHeight = CNumberUtils.SafeToDouble(Value);
					break;
				case "toolbar":
					m_bToolbar = CNumberUtils.SafeToBool(Value);
					break;
			}
		}

		/// <summary>
		/// Exceptions are caught and only logged, so a failed layout raises no events and leaves
		/// the grid as far as it got.
		/// </summary>
		public override void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
		{
			try
            {
				LoggerManager.DebugLog(GetType(), "Entering DalvidexCalendarPage::CreateControls ()");

				m_cssObj = VisualData;
                // With no VisualData, the CSS object is built from the host using the edit-visible
                // mask.
                if (m_cssObj == null)
                    m_cssObj = m_uiapp.BuildCssObj(m_host, m_propData, m_strPropName, Dalvidex.DalvidexUtils.Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;

                RelayoutPending = false;

				// A NaN available size falls back to the current window bounds.
				if (Double.IsNaN(m_dAvailableWidth))
					m_dAvailableWidth = Window.Current.Bounds.Width;
				if (Double.IsNaN(m_dAvailableHeight))
					m_dAvailableHeight = Window.Current.Bounds.Height;

				double dAvailableWidth = m_dAvailableWidth;
				double dAvailableHeight = m_dAvailableHeight;

				if (m_bToolbar)
				{
					toolbar.Visibility = Visibility.Visible;
					dAvailableHeight -= 70;
				}
				else
					toolbar.Visibility = Visibility.Collapsed;

				// Cells are square and sized to fit 7 across. Example: width 700 and height 600
				// with the toolbar leaves 530; dCell is 100, but 7 rows need 700 > 530, so dCell
				// becomes 530/7 − 5 ≈ 70.7.
				double dCell = dAvailableWidth / 7.0;
				double dCalendarHeight = dCell * 7.0;
				if (dCalendarHeight > dAvailableHeight)
				{
					dCell = (((dAvailableHeight / 7.0)) - 5.0);
				}

				// Kept collapsed while data and styling are regenerated, and shown again once
				// BuildCalendar has run.
				CalendarGrid.Visibility = Visibility.Collapsed;
				m_model.CellHeight = m_model.CellWidth = dCell;
				var formatter = CObjectDeveloper.MonthAbbreviatedFormatter;
				// The regex uppercases the first character of each word in the month name, then
				// "/" and the year are appended.
				MonthName.Text = Regex.Replace(formatter.Format(m_model.CurrentDate), @"\b.", m => m.Value.ToUpper()) +
					"/" + Convert.ToString(m_model.CurrentDate.Year);

				m_model.GenerateData();
				CalendarGrid.ItemsSource = m_model.Items;

				// Headers are 12 units wider than the cells they sit above.
				Day01.Width = Day02.Width = Day03.Width = Day04.Width = Day05.Width = Day06.Width = Day07.Width =  dCell + 12.0;

				// Steps back at most six days to the most recent Monday, or stays on today if it
				// is Monday, so Day01–Day07 read Monday to Sunday; only the weekday of each date
				// is used.
				DateTime dtNow = DateTime.Now;
				while (dtNow.DayOfWeek != DayOfWeek.Monday)
					dtNow = dtNow.Subtract(TimeSpan.FromDays(1));
				if (!CStringUtils.IsEmptyString(m_cssObj.WeekdaysBgColor))
				{
					Windows.UI.Xaml.Media.Brush bshWeekDaysBk = CDalvidexColorUtils.GetBrushFromColorString(m_cssObj.WeekdaysBgColor);
					Headers.Background = bshWeekDaysBk;
				}
				FormatHeader(Day01, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day02, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day03, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day04, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day05, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day06, m_cssObj, dtNow);
				dtNow = dtNow.Add(TimeSpan.FromDays(1));
				FormatHeader(Day07, m_cssObj, dtNow);

				// Cell text defaults to the page foreground; each empty CSS colour below leaves
				// its brush null for BuildCalendar.
				Brush bshCells = this.Foreground;

				if (!CStringUtils.IsEmptyString(m_cssObj.CellForeColor))
					bshCells = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_cssObj.CellForeColor));

				Brush bshSelected = null;

				if (!CStringUtils.IsEmptyString(m_cssObj.CellForeColorSelected))
					bshSelected = CDalvidexColorUtils.GetBrushFromColorString(m_cssObj.CellForeColorSelected);

				Brush bshCellBg = null;
				if (!CStringUtils.IsEmptyString(m_cssObj.CellBgColor))
					bshCellBg = CDalvidexColorUtils.GetBrushFromColorString(m_cssObj.CellBgColor);

				Brush bshCellSelectBg = null;
				if (!CStringUtils.IsEmptyString(m_cssObj.CellBgColorSelected))
					bshCellSelectBg = CDalvidexColorUtils.GetBrushFromColorString(m_cssObj.CellBgColorSelected);

				m_model.BuildCalendar(bshCells, bshSelected, bshCellBg, bshCellSelectBg, m_cssObj);

				CalendarGrid.Visibility = Visibility.Visible;

				// Programmatic selection: the flag stops SelectionChanged from raising the date
				// event here.
				m_bInternalSelect = true;
				SelectItem(m_model.LastDay);
				m_bInternalSelect = false;

                // On the first run, DATECALENDAR is set, then page-selected is raised before
                // date-selected, both carrying CurrentDate.
                if (m_bFirstTime)
                {
                    m_bFirstTime = false;
                    m_coll.Variables["DATECALENDAR"] = m_model.CurrentDate;
                    m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONPAGESELECTED, new object[] { m_model.CurrentDate });
                    m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONDATESELECTED, new object[] { m_model.CurrentDate });
                }
            }
			catch (Exception err)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexCalendarPage::CreateControls() error: {0}", err.Message);
			}
			finally
			{
				LoggerManager.DebugLog(GetType(), "Exiting DalvidexCalendarPage::CreateControls ()");
			}
		}

		/// <summary>
		/// Writes the weekday name; font size and colour change only when the CSS gives a non-empty
		/// value, so otherwise the XAML defaults remain.
		/// </summary>
		private void FormatHeader(TextBlock Header, CDalvidexCssContent CssData, DateTime Value)
		{
			Header.Text = CObjectDeveloper.WeekDayFormatter.Format(Value);
			if (!CStringUtils.IsEmptyString(CssData.WeekdaysFontSize))
			{
				double dFontSize = CDalvidexCss.CalculateFontSize(CNumberUtils.SafeToDouble(CssData.WeekdaysFontSize));
				Header.FontSize = dFontSize;
			}
            if (!CStringUtils.IsEmptyString(CssData.WeekdaysForeColor))
            {
                Brush bshForeColor = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(CssData.WeekdaysForeColor));
                Header.Foreground = bshForeColor;
            }
        }

		/// <summary>
		/// Does nothing when the model has no item for Day. Setting SelectedIndex raises
		/// SelectionChanged, which updates LastDay and CurrentDate, and the item is also flagged
		/// and refreshed here directly.
		/// </summary>
		public void SelectItem(int Day)
		{
			var item = m_model.FindItemForDay(Day);
			if (item != null)
			{
				CalendarGrid.SelectedIndex =
					m_model.Items.IndexOf(item);
				item.IsSelected = true;
				item.Refresh();
			}
		}

		/// <summary>
		/// Ignored during an internal selection; otherwise clears the collection and rebuilds with
		/// the CSS object already held.
		/// </summary>
		public override void RefreshControlsAsync(List<string> FieldList)
		{
			if (m_bInternalSelect)
				return;

			m_coll.Clear();
			CreateControls(m_cssObj);
		}

		/// <summary>
		/// Clears the collection, then rebuilds on the UI dispatcher without passing CSS, so
		/// CreateControls builds a new CSS object from the host.
		/// </summary>
		public override async Task Relayout()
		{
			m_coll.Clear();
			await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
			() =>
			{
				CreateControls();
			});
		}
		protected override void SetupAppBarButtons()
		{
		}

		#endregion CDalvidexPage implementation

		/// <summary>
		/// Covers a tap that causes no selection change, such as a tap on the day already selected,
		/// by raising the date event itself; the finally block resets m_bSelectionRan even if the
		/// event throws.
		/// </summary>
		private void CalendarGrid_Tapped(object sender, TappedRoutedEventArgs e)
		{
			try
			{
				if (!m_bInternalSelect && !m_bSelectionRan)
				{
				    m_coll.Variables["DATECALENDAR"] = m_model.CurrentDate;
				    m_uiapp.ExecuteNodeForCollection(m_coll, "ondateselected", new object[] { m_model.CurrentDate });
				}
			}
			catch
			{ }
			finally
			{
				m_bSelectionRan = false;
			}
		}

		/// <summary>
		/// Deselects removed items and selects the first added one. A day from a neighbouring month
		/// switches the view: while viewing March, picking February 27 sets CurrentDate to February
		/// 1 and LastDay to 27, rebuilds, then reselects day 27.
		/// </summary>
		private async void CalendarGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			CDalvidexCalendarItem ccItem = null;
			m_objSelected = null;
			if (e.RemovedItems.Count > 0)
			{
				foreach (var item in e.RemovedItems)
				{
					if (item is CDalvidexCalendarItem)
					{
						ccItem = item as CDalvidexCalendarItem;
						ccItem.IsSelected = false;
						ccItem.Refresh();
					}
				}
			}
			if (e.AddedItems.Count > 0)
			{
				ccItem = e.AddedItems[0] as CDalvidexCalendarItem;
				ccItem.IsSelected = true;
				ccItem.Refresh();

				{
					m_model.LastDay = ccItem.ItemDate.Day;
					if (ccItem.ItemDate.Month != m_model.CurrentDate.Month)
					{
						m_model.CurrentDate = 
							new DateTime(ccItem.ItemDate.Year, ccItem.ItemDate.Month, 1);
						CreateControls();

						SelectItem(m_model.LastDay);
					}
					else
						m_model.CurrentDate = ccItem.ItemDate;
				}

				// Only user selections report. m_bSelectionRan is set before the await so the
				// Tapped that follows does not report the same date again.
				if (!m_bInternalSelect)
				{
					m_bSelectionRan = true;

                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
			            () =>
			            {
				            m_coll.Variables["DATECALENDAR"] = m_model.CurrentDate;
				            m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONDATESELECTED, new object[] { m_model.CurrentDate });
				        }
                    );
				}
			}
		}

		/// <summary>
		/// Keeps the date from before the move, so after the rebuild page-selected is always raised
		/// but date-selected only when CurrentDate actually changed.
		/// </summary>
		private async void PrevMonth_Click(object sender, RoutedEventArgs e)
		{
			DateTime currentDate = m_model.CurrentDate;
			m_model.PreviousMonth();
			await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
				() =>
				{
					CreateControls();
					m_coll.Variables["DATECALENDAR"] = m_model.CurrentDate;
					m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONPAGESELECTED, new object[] { m_model.CurrentDate });
					if (currentDate != m_model.CurrentDate)
						m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONDATESELECTED, new object[] { m_model.CurrentDate });
				});
		}

		/// <summary>
		/// Mirrors PrevMonth_Click, moving forward one month.
		/// </summary>
		private async void NextMonth_Click(object sender, RoutedEventArgs e)
		{
			DateTime currentDate = m_model.CurrentDate;

			m_model.NextMonth();
			await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
				() =>
				{
					CreateControls();
					m_coll.Variables["DATECALENDAR"] = m_model.CurrentDate;
					m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONPAGESELECTED, new object[] { m_model.CurrentDate });
					if (m_model.CurrentDate != currentDate)
						m_uiapp.ExecuteNodeForCollection(m_coll, Utils.EVENT_ONDATESELECTED, new object[] { m_model.CurrentDate });
				});
		}

		/// <summary>
		/// Raises no event directly. Because m_bInternalSelect is false here, the SelectItem call
		/// can reach the date event through SelectionChanged when the selected index changes.
		/// </summary>
		private void Today_Click(object sender, RoutedEventArgs e)
		{
			m_model.Today();
			CreateControls();
			SelectItem(m_model.LastDay);
		}

		private void CalendarGrid_ManipulationStarted(object sender, ManipulationStartedRoutedEventArgs e)
		{
			// Get the starting point of the gesture.
			m_startPoint = e.Position;
		}

		/// <summary>
		/// The sign of the horizontal velocity picks the direction: positive goes to the previous
		/// month, negative to the next, and zero does nothing. The grid is snapped back to offset 0
		/// before the month changes.
		/// </summary>
		private async void CalendarGrid_ManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
		{
			var velocities = e.Velocities;

			if (velocities.Linear.X > 0)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexCalendarContentsPage::ManipulationCompleted: right {0} Inertial: {1}",
					velocities.Linear.X, e.IsInertial);

				// Right Swipe
				Canvas.SetLeft(CalendarGrid, 0);
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
				() =>
				{
					PrevMonth_Click(PrevMonth, null);
				});
			}
			else if (velocities.Linear.X < 0)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexCalendarContentsPage::ManipulationCompleted: left {0} Inertial: {1}",
					velocities.Linear.X, e.IsInertial);

				// Left Swipe
				Canvas.SetLeft(CalendarGrid, 0);
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
				() =>
				{
					NextMonth_Click(NextMonth, null);
				});
			}
		}

		/// <summary>
		/// Shifts the grid 20 units toward the drag direction, or to 0 when there is no horizontal
		/// movement, as feedback until ManipulationCompleted resets it.
		/// </summary>
		private void CalendarGrid_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
		{
			double x = e.Delta.Translation.X;
			double slideDirection = 20 * Math.Sign(x);

            Canvas.SetLeft(CalendarGrid, slideDirection);
		}

        #region IDisposable implementation

        /// <summary>
        /// Releases the model if one was built; finalization is suppressed because no unmanaged
        /// cleanup is done here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if(disposing)
            {
                // get rid of managed resources
                if(m_model != null)
                    m_model.Dispose();
            }
        }

        #endregion IDisposable implementation
    }
}
