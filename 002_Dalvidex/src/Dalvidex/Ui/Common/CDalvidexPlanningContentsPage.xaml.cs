/*
 * Shows a monthly planning grid with a header row of column titles, then one horizontal row of
 * bordered cells for each data object in the collection. Columns come from the first group of a
 * cloned view layout. A column with a day index becomes a calendar day of the month chosen by the
 * owner object, weekends are marked, and days past the end of the month get no cell. LoadContents
 * must run before CreateControls can finish, because CreateControls waits for the layout it
 * copies. A tap highlights a cell and runs the collection's selection node; a refresh either
 * rebuilds the whole grid or rewrites the text of one row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.Css;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
	public sealed partial class CDalvidexPlanningContentsPage : CDalvidexMultipleItemViewPage
	{
		private double m_dWidth;
		private double m_dHeight;
		private double m_dScreenWidth;
		private double m_dScreenHeight;
		/// <summary>
		/// First day of the displayed month; every day index is counted from this date.
		/// </summary>
		private DateTime m_date;
		/// <summary>
		/// Data row containers in the order RenderRows created them, excluding the header row, so
		/// PartialRefresh can reach a row by its collection index.
		/// </summary>
		private List<StackPanel> m_items;
		/// <summary>
		/// Selection highlight brush; when it stays null, tapping a cell does nothing.
		/// </summary>
		private Brush m_selcolor;
		private CDalvidexCssContent m_cssObj;
        private string m_strRedColor;
        private string m_strBlueColor;
        private string m_strGrayColor;
 
        /// <summary>
        /// Currently highlighted cell and the background it had before, restored when another cell
        /// is tapped.
        /// </summary>
        private Border m_selected;
        private Brush m_oldselbr;

        public CDalvidexPlanningContentsPage(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData)
			: base(UiApp, PropData, Utils.MASK_CONTENT_VISIBLE)
		{
			this.InitializeComponent();
			m_items = new List<StackPanel>();
		}

        private bool m_bMousePresent = false;

        private StackPanel m_lines;

        #region Properties
        /// <summary>
        /// Setting the background also applies it to the rows panel, the layout root and the base
        /// page so they match.
        /// </summary>
        public Brush Background { get { return lines.Background; } set { lines.Background = LayoutRoot.Background = base.Background = value; } }
        public Brush Foreground { get { return border.BorderBrush; } set { border.BorderBrush = base.Foreground = value; } }
		/// <summary>
		/// The stored width is also the base for relative column widths and the width of every row.
		/// </summary>
		public double Width { get { return m_dWidth; } set { lines.Width = m_dWidth = value; } }
		public double Height { get { return m_dHeight; } set { lines.Height = m_dHeight = value; } }
		#endregion

		public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
		{
			base.LoadContents(Collection, Mask);
			// The layout must be copied here, because CreateControls polls until m_layout is set.
			LoadContents();
			SetupAppBarButtons();
		}
		private void LoadContents()
		{
			try
			{
				// Waits for the collection's view layout task; a failure is only logged and the
				// copy still runs.
				m_coll.ViewLayout.Wait();
			}
			catch (Exception ex) { LoggerManager.DebugLog(GetType(), ex.Message); }
			CopyLayout();

			m_bLoadAll = CheckLoadAll();
			CreateDataSource();
		}
		private bool CheckLoadAll()
		{
			string strLoadAll = null;
			// A value on the collection's property node wins; the collection's own property is
			// read only when that value is empty, and a missing or unparsable value means false.
			if (m_xcollPropsNode != null)
				strLoadAll = m_xcollPropsNode.getAttrValue(Utils.COLL_LOADALL);
			if (CStringUtils.IsEmptyString(strLoadAll))
				strLoadAll = m_coll.CollPropertyValue(Utils.COLL_LOADALL);
			return CStringUtils.ParseBoolValue(strLoadAll, false);
		}
		private void CopyLayout()
		{
			m_layout = m_coll.ViewLayout.Clone(Utils.MASK_CONTENT_VISIBLE);
		}
		public override void SetVisualProperty(string Name, object Value)
		{
			// Names are matched case-insensitively and unknown names are ignored.
			switch (Name.ToLower())
			{
                case "background": Background = Value as Brush; break;
                case "foreground": Foreground = Value as Brush; break;
				case "width": Width = CNumberUtils.SafeToDouble(Value); break;
				case "height": Height = CNumberUtils.SafeToDouble(Value); break;
			}
		}
		public override void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
		{
			// Tooltips are attached to cells only when this global macro parses as true.
			m_bMousePresent = CStringUtils.ParseBoolValue(m_app.GetGlobalMacro("##MOUSE_PRESENT##"), false);

			while (m_layout == null) CDalvidexThreadingUtils.Wait(1);

			// Screen size is kept as the base for dimension strings that are relative to the
			// screen.
			Rect rc = Window.Current.Bounds;
			m_dScreenHeight = rc.Height;
			m_dScreenWidth = rc.Width;

			m_lines = new StackPanel() { Orientation = Orientation.Vertical };
			GetCurrentDate();
			ReadHeaderColors();
			string color = m_coll.CollPropertyValue(Utils.COLL_CELL_SELECTED_BGCOLOR);
			if (!CStringUtils.IsEmptyString(color))
				m_selcolor = CDalvidexColorUtils.GetBrushFromColorString(color);
			m_cssObj = VisualData;
			FillGrid();
		}
        private void ReadHeaderColors()
        {
            // Fills any color left empty with a default value, so brushes can always be parsed.
            if (CStringUtils.IsEmptyString(m_strRedColor))
                m_strRedColor = "#8f2626";
            if (CStringUtils.IsEmptyString(m_strBlueColor))
                m_strBlueColor = "#29296e";
            if (CStringUtils.IsEmptyString(m_strGrayColor))
                m_strGrayColor = "#a4a4a4";
        }
        private void FillGrid()
		{
			// Only the first group of the root layout is rendered; each key in that group becomes
			// one column.
			CDalvidexDataLayout layOut = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
			// Clear runs before anything is built, so a repeated call replaces the rows instead of
			// adding to them.
			Clear();
			CreateHeader(layOut, m_cssObj);
			RenderRows(layOut);
		}
		private void RenderRows(CDalvidexDataLayout Group)
		{
			m_items.Clear();
			// In load-all mode the whole collection is reloaded when it is not full or its model
			// has changed, then read by index; otherwise rows are added while the collection is
			// browsed item by item.
			if (m_bLoadAll)
			{
				if (!m_coll.Full || m_coll.ModelChanged)
					m_coll.LoadAll();
                for (int idx = 0; idx < m_coll.CountProp; idx++)
                {
                    CDalvidexDataObject dataItem = m_coll[(object)idx];
                    RenderRow(Group, dataItem);
                }
			}
			else
			{
				m_coll.StartBrowse();
				while (m_coll.CurrentItem != null)
				{
					RenderRow(Group, m_coll.CurrentItem);
					m_coll.MoveNext();
				}
				m_coll.EndBrowse();
			}
			// Resets the change flag so the next load-all render skips reloading until the model
			// changes again.
			m_coll.ModelChanged = false;
		}
		private void RenderRow(CDalvidexDataLayout Group, CDalvidexDataObject Item)
        {
			// Brushes are built per row; the gray one marks weekend days that have no explicit
			// color.
			Brush brush = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strGrayColor));
			Brush brush1 = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
			Brush brushBlue = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strBlueColor));
			Brush brushRed = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strRedColor));
			Brush brushWhite = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);

			double width = 20, height = 20;
 			// The container's Tag holds the object id string that OnCellTapped uses to find the
 			// object again.
 			StackPanel container = new StackPanel() { Tag = Item.GetObjectIdString(), Width = m_dWidth, Orientation = Orientation.Horizontal };

			foreach (string propName in Group.OrderedKeys)
			{
				CDalvidexDataLayout propGroup = Group[propName];
				string fieldName = propGroup.PropData.PropName;
				string propWidth = propGroup.PropData.GetVisualAttribute(null, Utils.MASK_LIST_VISIBLE, "Width");
				double gwidth = CStringUtils.GetDimesionFromString(propWidth, m_uiapp.ResolutionWidth, m_dWidth, m_dScreenWidth);
				// A width or height that does not resolve to a positive value keeps the previous
				// column's size, starting at 20 for the first column.
				if (gwidth > 0) width = gwidth;
				// propWidth now holds the Height attribute, and later the day index text.
				double gheight = CStringUtils.GetDimesionFromString(propWidth = propGroup.PropData.GetVisualAttribute(null, Utils.MASK_LIST_VISIBLE, "Height"), m_uiapp.ResolutionHeight, m_dHeight, m_dScreenHeight);
				if (gheight > 0)
					height = gheight;
                Border border = new Border();
				// The cell's Tag is the field name, which is used for the selection event and by
				// RefreshCells.
				border.Tag = fieldName;
				border.Width = width; 
				border.Height = height;
				border.BorderBrush = brush1;
				border.BorderThickness = new Thickness(1d);
                border.Background = brushWhite;
                border.CornerRadius = new CornerRadius(2d);
				border.VerticalAlignment = VerticalAlignment.Center;
				border.HorizontalAlignment = HorizontalAlignment.Center;
                // Cells whose Locked attribute parses as true get no tap handler and cannot be
                // selected.
                if (!CStringUtils.ParseBoolValue(propGroup.PropData.GetVisualAttribute(null, Utils.MASK_LIST_VISIBLE, "Locked"), false))
                    border.Tapped += OnCellTapped;
                if (m_bMousePresent)
				{
                   string tooltip = Item.FieldPropertyValue(propGroup.PropData.PropName, Utils.PROP_ATTR_TOOLTIP);
					if (!CStringUtils.IsEmptyString(tooltip))
						ToolTipService.SetToolTip(border, tooltip);
				}

				StackPanel row = new StackPanel() { Orientation = Orientation.Vertical };
				row.HorizontalAlignment = HorizontalAlignment.Center;
				row.VerticalAlignment = VerticalAlignment.Center;
				border.Child = row;
			 

				int index = 0;
				// A field with a day index is a calendar column. Example: index 31 in a 30-day
				// month gives m_date plus 30 days, which falls in the next month, so the loop
				// continues and no cell is added to the row.
				if (!CStringUtils.IsEmptyString(propWidth = m_coll.FieldPropertyValue(fieldName, Utils.PROP_ATTR_DAY_INDEX)))
				{
					index = CNumberUtils.SafeToInt(propWidth);
					if (index > 0) {
						DateTime dt = m_date.AddDays(index - 1);
						if (dt.Month != m_date.Month)
							continue;
					}
				}
				else
				{
	                // A column without a day index takes the item's background color for that
	                // field, or white when none is set.
	                string color = Item.FieldPropertyValue(fieldName, Utils.PROP_ATTR_BGCOLOR);
					Brush brush1a = brushWhite;
                    if (!CStringUtils.IsEmptyString(color))
                        brush1a = CDalvidexColorUtils.GetBrushFromColorString(color);
					border.Background = brush1a;
				}
			 
                TextBlock text2 = new TextBlock();
 				// The text block is always the first child of the cell panel; RefreshCells depends
 				// on this position.
 				text2.Text = Item.GetRawStringField(fieldName);
                text2.Foreground = brush1;
                text2.Width = row.Width;
                text2.TextAlignment = TextAlignment.Center;
             	row.Children.Add(text2);
				if (index > 0) {
					DateTime dt = m_date.AddDays(index - 1);
					Color cr = Colors.Transparent;
					string color = Item.fieldPropertyValue(fieldName, Utils.PROP_ATTR_BGCOLOR);
					if (!CStringUtils.IsEmptyString(color))
						cr = ColorFromString.parseColor(color);
				    // A day cell with no color, or a fully transparent one, turns gray with blue
				    // text on Saturday or Sunday. A cell with a visible color keeps it, and only
				    // its text turns blue on weekends.
				    if (cr.A == 0) {
						if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday) {
							text2.Foreground = brushBlue;
					        border.Background = brush;
						}
					} else {
					    border.Background = CDalvidexColorUtils.GetSolidColorBrush(cr);
						if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday)
						 	text2.Foreground = brushBlue;
					}
				}
				container.Children.Add(border);
			}
		 
			lines.Children.Add(container);
    		m_items.Add(container);
		}

        private void GetCurrentDate()
        {
			// Starts with the first day of the current month, which stays in place when there is
			// no owner object.
			int year = DateTime.Now.Year, month = DateTime.Now.Month;
            m_date = new DateTime(year, month, 1);
			CDalvidexDataObject obj = m_coll.OwnerObject;
			if (obj == null)
				return;
			string month1 =  obj.FieldPropertyValue(m_propData.PropName, Utils.PROP_ATTR_YEAR_VIEWMODE);
			if (!CStringUtils.IsEmptyString(month1))
				year = CNumberUtils.SafeToInt(month1);
			// A missing or non-positive year falls back to the current year; a month outside 1 to
			// 12, such as 13, falls back to the current month.
			if (year <= 0)
				year = DateTime.Now.Year;
			if (!CStringUtils.IsEmptyString(month1 = obj.FieldPropertyValue(m_propData.PropName, Utils.PROP_ATTR_MONTH_VIEWMODE))) {
                month = CNumberUtils.SafeToInt(month1);
            }
			if (month < 1 || month > 12)
				month = DateTime.Now.Month;
            m_date = new DateTime(year, month, 1);
        }

        /// <summary>
        /// Builds header cells with the same width and height rules as RenderRow, so the columns
        /// line up with the data rows.
        /// </summary>
        private void CreateHeader(CDalvidexDataLayout Group, CDalvidexCssContent VisualData)
		{
			Brush brush = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strGrayColor));
			Brush brush1 = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
            Brush brushBlue = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strBlueColor));
            Brush brushRed = CDalvidexColorUtils.GetSolidColorBrush(ColorFromString.parseColor(m_strRedColor));
            double width = 20, height = 20;

			StackPanel row = new StackPanel() { Width = m_dWidth, Orientation = Orientation.Horizontal };
			foreach (string propName in Group.OrderedKeys)
			{
				CDalvidexDataLayout propGroup = Group[propName];
				string fieldName = propGroup.PropData.PropName;
				string propWidth = propGroup.PropData.GetVisualAttribute(null, Utils.MASK_LIST_VISIBLE, "Width");
				double gwidth = CStringUtils.GetDimesionFromString(propWidth, m_uiapp.ResolutionWidth, m_dWidth, m_dScreenWidth);
				if (gwidth > 0) width = gwidth;
				double gheight = CStringUtils.GetDimesionFromString(propWidth = propGroup.PropData.GetVisualAttribute(null, Utils.MASK_LIST_VISIBLE, "Height"), m_uiapp.ResolutionHeight, m_dHeight, m_dScreenHeight);
				if (gheight > 0)
					height = gheight;
				Border border = new Border();
                border.Width = width;
				border.Height = height;
				border.BorderBrush = brush1;
				border.BorderThickness = new Thickness(1d);
				border.Background = brush;
				border.VerticalAlignment = VerticalAlignment.Bottom;	 	
				border.HorizontalAlignment = HorizontalAlignment.Center;

				// The inner grid is 2 units smaller than the border, which leaves room for the
				// 1-unit border on each side.
				var bdrs = new Grid() { Width = border.Width - 2.0, Height = border.Height - 2.0 };
 				var cell = new StackPanel() { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom};
				bdrs.Children.Add(cell);
				border.Child = bdrs;

				int index = 0;
				if (!CStringUtils.IsEmptyString(propWidth = m_coll.FieldPropertyValue(fieldName, Utils.PROP_ATTR_DAY_INDEX)))
				{
					index = CNumberUtils.SafeToInt(propWidth);
				}

				TextBlock text2 = new TextBlock();
				text2.Text = m_coll.PropertyTitle(fieldName);
				text2.Foreground = brushRed;
				text2.Width = cell.Width;
				text2.TextAlignment = TextAlignment.Center;
				text2.FontWeight = FontWeights.Bold;
				text2.VerticalAlignment = VerticalAlignment.Bottom;
				cell.Children.Add(text2);
 				// A day column adds a second line holding one upper-cased character taken from
 				// position 1 of the formatted weekday, in red on weekends. As in RenderRow, a day
 				// outside the month skips the whole header cell.
 				if (index > 0) {
 					DateTime dt = m_date.AddDays(index - 1);
					if (dt.Month != m_date.Month)
						continue;
					TextBlock text3 = new TextBlock();
					text3.HorizontalAlignment = HorizontalAlignment.Center;
					text3.VerticalAlignment = VerticalAlignment.Bottom;
					text3.Foreground = brushBlue;
					text3.Width = cell.Width;
					text3.TextAlignment = TextAlignment.Center;
					text3.FontWeight = FontWeights.Bold;
					text2 = text3;
 					text2.Text = PlatformUtils.CObjectDeveloper.WeekDayFormatter.Format(dt).Substring(1, 1).ToUpper();
					if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday)
						text2.Foreground = brushRed;
					cell.Children.Add(text2);
				}
	        	row.Children.Add(border);
			}
			lines.Children.Add(row);
		}
        private void OnCellTapped(object sender, TappedRoutedEventArgs e)
        {
            // Selection is off when no highlight color is configured.
            if (m_selcolor == null)
                return;
            if (m_selected != null)
            {
                // Restores the previous cell's background before the new one is highlighted, so
                // only one cell is highlighted at a time.
                m_selected.Background = m_oldselbr;
                m_selected = null; m_oldselbr = null;
            }

            var border = sender as Border;
            if (border == null)
                return;
            m_oldselbr = border.Background;
            m_selected = border;

            border.Background = m_selcolor;
            if (border.Parent is StackPanel)
            {
                CDalvidexDataObject obj = null;
                StackPanel sp = border.Parent as StackPanel;
                var tag = sp.Tag;
                // The parent row's Tag is the object id, and the cell's Tag is the field name
                // passed to the ONPROPSELECTED node as propName.
                if (tag != null)
                    obj = m_coll[tag];
                if (obj != null)
                {
                    string propName = border.Tag as string;
					m_uiapp.ExecuteNodeForObject(obj, Utils.ONPROPSELECTED, new object[] { new CDalvidexNameValuePair("propName", propName) }, null);
                }
            }
        }
		public override void RefreshControlsAsync(List<string> FieldList )
		{
            // When a row index was posted in the collection variables, it is cleared and only that
            // row is refreshed; otherwise the month is read again and the grid is rebuilt.
            object refreshID = m_coll.Variables[Utils.REFRESH_INDEX];
            if (refreshID != null)
            {
                m_coll.Variables[Utils.REFRESH_INDEX] = null;
				PartialRefresh(CNumberUtils.SafeToInt(refreshID));
			}
            else
            {
                GetCurrentDate();
                FillGrid();
            }
        }
		/// <summary>
		/// Index is used both for the collection and for m_items, which assumes the row order from
		/// RenderRows still matches the collection.
		/// </summary>
		private void PartialRefresh(int Index)
		{
			CDalvidexDataObject obj = m_coll[(object)Index];
			if (obj != null)
			{
				StackPanel row = m_items[Index];
				RefreshCells(row, obj);
			}
		}
        /// <summary>
        /// Expects each child to be a Border holding a StackPanel whose first child is a TextBlock,
        /// the structure RenderRow creates; only the text is rewritten, and colors stay as they
        /// were.
        /// </summary>
        private void RefreshCells(StackPanel Container, CDalvidexDataObject DataItem)
		{
			foreach (FrameworkElement element in Container.Children)
			{
				var tag = element.Tag;
				string name = CStringUtils.SafeToString(tag);
				Border border = element as Border; StackPanel cc = border.Child as StackPanel;
				TextBlock text =cc.Children[0] as TextBlock;
				text.Text = DataItem.GetRawStringField(name);
			}
		}
		public async override Task Relayout()
		{
			// Only waits until the dispatcher has run an empty callback queued at normal priority;
			// no layout is changed.
			await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate() { });
		}
		 
		protected override void SetupAppBarButtons()
		{
		}
		public override void Unload()
		{
			Clear();
			base.Unload();
		}
        private void Clear()
        {
			// Drops the selection, detaches tap handlers from every data row and removes all rows,
			// including the header, from the panel.
			m_selected = null; m_oldselbr = null;
            foreach (StackPanel s in m_items)
            {
                DisconnectCells(s);
            }
            m_items.Clear();
            lines.Children.Clear();
        }
		private void DisconnectCells(StackPanel Row)
		{
			// Non-Border children are skipped; header cells are never in m_items and have no
			// handler to detach.
			foreach (FrameworkElement element in Row.Children)
			{
				Border border = element as Border;
				if (border == null)
					continue;
				border.Tapped -= OnCellTapped;
			}
		}
    }
}
