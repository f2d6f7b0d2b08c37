/*
 * Shows a collection's records as a vertical list of cards, each card built from a cloned view
 * layout and coloured from the collection's properties. LoadContents starts two pool tasks. One
 * waits for the collection's layout, clones it into m_layout and signals m_layoutReady. The other
 * fills m_items and signals m_itemsLoaded. CreateControls runs on the dispatcher, waits for both
 * signals and then adds one ListViewItem per record, so LoadContents must run first. Unload
 * disposes both handles and sets them to null, and the loader tasks check for that before
 * signalling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// 多層清單檢視(主畫面)
    /// </summary>
    public sealed partial class CDalvidexMultilevelListPage : CDalvidexMultipleItemViewPage, IDisposable
    {
        /// <summary>
        /// Manual-reset event that is signalled after the layout clone has been attempted, whether
        /// or not it succeeded; CreateControls blocks on it before building any card.
        /// </summary>
        EventWaitHandle m_layoutReady;
        /// <summary>
        /// Signalled when LoadItems ends and reset when it starts; CreateControls polls it while
        /// pumping events.
        /// </summary>
        EventWaitHandle m_itemsLoaded;
        /// <summary>
        /// Light record collection that CreateControls enumerates; it is null until LoadItems
        /// builds it, and stays null if that construction throws.
        /// </summary>
        CDalvidexLightDataCollection m_items;

        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="UiApp">主程式</param>
        public CDalvidexMultilevelListPage(CDalvidexWrtAppBase UiApp) : base(UiApp, Utils.MASK_LIST_VISIBLE)
        {
            InitializeComponent();
            // Both handles start unsignalled and are manual-reset, so a signal stays set for every
            // later wait until LoadItems resets its own.
            m_layoutReady = new ManualResetEvent(false);
            m_itemsLoaded = new ManualResetEvent(false);
        }

        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="UiApp">主程式</param>
        /// <param name="PropData">屬性資料</param>
        public CDalvidexMultilevelListPage(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData) : base(UiApp, PropData, Utils.MASK_LIST_VISIBLE)
        {
            // Same handle setup as the other constructor; CreateControls depends on both handles
            // existing.
            InitializeComponent();
            m_layoutReady = new ManualResetEvent(false);
            m_itemsLoaded = new ManualResetEvent(false);
        }

        /// <summary>
        /// 取得所選取項目的Key
        /// </summary>
        public string SelectedItemKey { get { return m_strSelectedKey; } }

        /// <summary>
        /// 網頁被導向時觸發
        /// </summary>
        /// <param name="e">引數</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        /// <summary>
        /// 載入資料
        /// </summary>
        /// <param name="Collection">資料集合</param>
        /// <param name="Mask">遮罩</param>
        public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
        {
            // Runs before the two tasks below, which both read m_coll.
            base.LoadContents(Collection, Mask);
            Task.Run(() =>
            {
                try
                {
                    // Waits for the collection's layout to be ready; a failure here is only logged
                    // and the clone below is still attempted.
                    m_coll.ViewLayout.Wait();
                }
                catch (Exception e)
                {
                    LoggerManager.DebugLog(GetType(), e.Message);
                }
                // Set even when the clone throws, so CreateControls does not wait forever.
                try
                {
                    // The clone uses the content mask, and the card builders and FrameAttribute
                    // read only this clone.
                    m_layout = m_coll.ViewLayout.Clone(Utils.MASK_CONTENT_VISIBLE);
                }
                finally
                {
                    // Null once the page is unloaded.
                    m_layoutReady?.Set();
                }
            });

            // Runs at the same time as the layout task; each task signals its own handle, so they
            // can finish in either order.
            Task.Run(() =>
            {
                LoadItems();
            });
        }

        private async void LoadItems()
        {
            try
            {
                // Resetting here makes a repeated LoadContents hold CreateControls back until the
                // new load ends.
                m_itemsLoaded.Reset();
                try
                {
                    // Reads the load-all flag from the collection properties, passing true as the
                    // fallback to the parser.
                    bool blnLoadAll = CStringUtils.ParseBoolValue(m_coll.CollPropertyValue(Utils.COLL_LOADALL), true);
                    m_items = new CDalvidexLightDataCollection(m_coll, blnLoadAll, Utils.MASK_LIST_VISIBLE);
                    if (blnLoadAll == true)
                    {
                        // LoadAll is skipped when the collection reports itself already full.
                        if(!m_items.Full) m_items.LoadAll();
                    }
                    else
                    {
                        // Batch mode starts empty and fetches 5 records per round until IsEof. One
                        // pending event is processed between rounds when this runs on the UI thread;
                        // the dispatcher refuses the call from the pool thread LoadContents uses.
                        m_items.Clear();
                        while (!m_items.IsEof)
                        {
                            //載入作業等待完成
                            await m_items.GetMoreData(5);
                            //處理事件迴圈(Message loop)
                            if (Dispatcher.HasThreadAccess)
                                Dispatcher.ProcessEvents(CoreProcessEventsOption.ProcessOneIfPresent);
                        }
                    }
                }
                catch (Exception e)
                {
                    // After a failure m_items may be null or only partly filled; CreateControls
                    // shows whatever it holds.
                    LoggerManager.DebugLog(GetType(), "DalvidexPictureMapPage::LoadItems failed: {0}", e.Message);
                }
            }
            finally
            {
                // Always signalled, whether loading succeeded or failed, unless the page was
                // unloaded meanwhile.
                m_itemsLoaded?.Set();
            }

        }

        /// <summary>
        /// 設定Page的指定屬性
        /// </summary>
        /// <param name="Name">屬性名稱</param>
        /// <param name="Value">屬性值</param>
        public override void SetVisualProperty(string Name, object Value)
        {
            // Names are matched case-insensitively and unknown names are ignored; a null Name
            // throws here.
            switch (Name.ToLower())
            {
                case "background":
                    // A value that is not a Brush becomes null here, which clears the list
                    // background.
                    Items.Background = Value as Brush;
                    break;
                case "foreground":
                    this.Foreground = Value as Brush;
                    break;
                case "width":
                    double dblWidth = CNumberUtils.SafeToDouble(Value);
                    // The chained assignment gives the root, list, border and page the same width.
                    LayoutRoot.Width = Items.Width = border.Width = this.Width = dblWidth;
                    break;
                case "height":
                    double dblHeight = CNumberUtils.SafeToDouble(Value);
                    // Same chained assignment for the height.
                    LayoutRoot.Height = Items.Height = border.Height = this.Height = dblHeight;
                    break;
            }
        }

        /// <summary>
        /// 根據資料內容來建立Controls
        /// </summary>
        /// <param name="VisualData">版面配置資訊</param>
        /// <param name="callback">非同步作業完成時的回呼函式</param>
        public override async void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            LoggerManager.DebugLog(GetType(), "DalvidexMultilevelListPage::CreateControls() entering...");
            // GetForCurrentThread needs a thread that owns a CoreWindow, so CreateControls has to
            // be called from the UI thread.
            await Windows.UI.Core.CoreWindow.GetForCurrentThread().Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                // Blocks until the layout task signals, so m_layout has been cloned or attempted
                // before any card reads it.
                m_layoutReady.WaitOne();
                while (!m_itemsLoaded.WaitOne(5)) Windows.UI.Core.CoreWindow.GetForCurrentThread().Dispatcher.ProcessEvents(CoreProcessEventsOption.ProcessOneIfPresent);
                // Clearing first keeps a repeated CreateControls from adding duplicate cards.
                Items.Items.Clear();
                // A failed first load leaves no collection, and the list stays empty.
                using (IEnumerator<IDalvidexDataHolder> enumerator = m_items?.GetEnumerator())
                {
                    while (enumerator?.MoveNext() == true)
                    {
                        IDalvidexDataHolder item = enumerator.Current;
                        // Each card is queued as its own dispatcher call, and one event is
                        // processed after it, so the list fills one record at a time.
                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            ListViewItem oLVI = CreateListViewItem(item);
                            Items.Items.Add(oLVI);
                        });

                        Dispatcher.ProcessEvents(CoreProcessEventsOption.ProcessOneIfPresent);
                    }
                }
                // Called once every card is built.
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Builds one card: a ListViewItem tagged with the record, holding a Grid with the record's
        /// background, a rounded Border and a vertical stack of rows. The rows come from the fields
        /// under the first key of the root layout. A field with HorizontalLayout keeps the next
        /// field on its row, and any other field ends the row after itself. With A (horizontal), B
        /// (not) and C, the rows are [A, B] and [C].
        /// </summary>
        private ListViewItem CreateListViewItem(IDalvidexDataHolder SourceItem)
        {
            ListViewItem oLVI = new ListViewItem();
            oLVI.Tag = SourceItem;
            oLVI.HorizontalAlignment = HorizontalAlignment.Stretch;
            oLVI.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            Grid oBackGrid = new Grid();
            oLVI.Content = oBackGrid;
            oBackGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A NaN width leaves the grid auto-sized, so the stretch alignment sets its width.
            oBackGrid.Width = double.NaN;
            oLVI.Content = oBackGrid;

            oBackGrid.Background = GetColorView(SourceItem);
            RowDefinition oRow1 = new RowDefinition();
            oRow1.Height = new GridLength(1, GridUnitType.Star);
            oBackGrid.RowDefinitions.Add(oRow1);
            ColumnDefinition oColumn1 = new ColumnDefinition();
            oColumn1.Width = new GridLength(1, GridUnitType.Star);
            oBackGrid.ColumnDefinitions.Add(oColumn1);

            #region 產生外框
            Border oBackBorder = new Border();
            oBackBorder.CornerRadius = new CornerRadius(4);
            oBackBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            oBackBorder.BorderBrush = GetCellBorderColor(SourceItem);

            string strBorderWidth;
            // The thickness is the selected-cell width when the record is selected and that
            // property is set, otherwise the cell width, otherwise 2. An unselected record with a
            // cell width of "3" gets 3 on every side.
            if (IsSelected(SourceItem) && !CStringUtils.IsEmptyString(strBorderWidth = m_coll.CollPropertyValue(Utils.COLL_CELL_SELECTED_BORDER_WIDTH)))
                oBackBorder.BorderThickness = new Thickness(CNumberUtils.SafeToDouble(strBorderWidth));
            else if (!CStringUtils.IsEmptyString(strBorderWidth = m_coll.CollPropertyValue(Utils.COLL_CELL_BORDER_WIDTH)))
                oBackBorder.BorderThickness = new Thickness(CNumberUtils.SafeToDouble(strBorderWidth));
            else oBackBorder.BorderThickness = new Thickness(2);

            oBackGrid.Children.Add(oBackBorder);
            #endregion

            StackPanel oLayout = new StackPanel();
            oLayout.Orientation = Orientation.Vertical;
            Grid.SetRow(oLayout, 0);
            Grid.SetColumn(oLayout, 0);
            oLayout.HorizontalAlignment = HorizontalAlignment.Stretch;
            oBackBorder.Child = oLayout;

            // Only the first entry of the root layout is used; this needs m_layout set and the
            // root layout non-empty.
            CDalvidexDataLayout oDataLayout = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
            StackPanel oStackPanel = null;
            foreach (string strKey in oDataLayout.OrderedKeys)
            {
                CDalvidexDataLayout oItemLayout = oDataLayout[strKey];
                if (oStackPanel == null)
                {
                    oStackPanel = new StackPanel();
                    oStackPanel.Orientation = Orientation.Horizontal;
                    oStackPanel.HorizontalAlignment = HorizontalAlignment.Left;
                    oLayout.Children.Add(oStackPanel);
                }
                // Containers become nested frames built by CreateFrame, which recurses for deeper
                // containers.
                if (oItemLayout.IsContainer)
                {
                    UIElement oFrame = CreateFrame(SourceItem, oItemLayout);
                    oStackPanel.Children.Add(oFrame);
                }
                else
                {
                    UIElement oItemElement;
                    // A field for which the factory returns null adds nothing, but the row still
                    // follows its HorizontalLayout flag.
                    if ((oItemElement = CDalvidexViewFactory.GetViewInstanceLight(m_uiapp, oItemLayout, SourceItem)) != null)
                    {
                        oStackPanel.Children.Add(oItemElement);
                    }
                }

                if (!oItemLayout.HorizontalLayout)
                {
                    oStackPanel = null;
                }
            }
            return oLVI;
        }

        /// <summary>
        /// Builds a nested frame for a container layout: a Border around a vertical stack whose
        /// size, vertical alignment and background come from the frame's visual attributes for this
        /// record. Its row rule differs from the card's. A non-container field without
        /// HorizontalLayout opens a new row before itself, and a container without it closes the
        /// row after itself. For fields A (horizontal), B (not) and C (horizontal), the rows are
        /// [A] and [B, C].
        /// </summary>
        private UIElement CreateFrame(IDalvidexDataHolder SourceItem, CDalvidexDataLayout Layout)
        {
            Border oBackBorder = new Border();
            oBackBorder.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Red);

            StackPanel oLayout = new StackPanel();
            oLayout.Background = CDalvidexColorUtils.GetSolidColorBrush(Colors.Transparent);
            oLayout.Orientation = Orientation.Vertical;
            oLayout.HorizontalAlignment = HorizontalAlignment.Stretch;
            oLayout.Margin = new Thickness(0);
            string strName = Layout.PropData.PropName;
            // Width, height, alignment and background are all looked up by the frame's property
            // name.
            oLayout.Width = GetFrameWidth(SourceItem, strName);
            oLayout.Height = GetFrameHeight(SourceItem, strName);
            oLayout.VerticalAlignment = GetFrameVerticalAlignment(SourceItem, strName);
            oLayout.Background = GetItemBackground(SourceItem, strName);
            Grid.SetColumn(oLayout, 0);
            oBackBorder.Child = oLayout;

            StackPanel oStackPanel = null;
            UIElement oItemElement;
            foreach (string strKey in Layout.OrderedKeys)
            {
                CDalvidexDataLayout oItemLayout = Layout[strKey];
                // A plain field that is not horizontal always starts a fresh row.
                if (!oItemLayout.IsContainer && !oItemLayout.HorizontalLayout) oStackPanel = null;
                if (oStackPanel == null)
                {
                    oStackPanel = new StackPanel();
                    oStackPanel.Orientation = Orientation.Horizontal;
                    oStackPanel.HorizontalAlignment = HorizontalAlignment.Left;
                    oLayout.Children.Add(oStackPanel);
                }
                if (oItemLayout.IsContainer)
                {
                    UIElement oFrame = CreateFrame(SourceItem, oItemLayout);
                    oStackPanel.Children.Add(oFrame);
                }
                else
                {
                    if ((oItemElement = CDalvidexViewFactory.GetViewInstanceLight(m_uiapp, oItemLayout, SourceItem)) != null)
                    {
                        oStackPanel.Children.Add(oItemElement);
                    }
                }
                // A container that is not horizontal ends its row, so the next element starts a
                // new one.
                if(oItemLayout.IsContainer && !oItemLayout.HorizontalLayout) oStackPanel = null;
            }

            return oBackBorder;
        }

        /// <summary>
        /// A frame's visual attribute for the record, as the page's mask reads it; empty when the
        /// layout has no such frame.
        /// </summary>
        private string FrameAttribute(IDalvidexDataHolder SourceItem, string FrameName, string AttrName)
        {
            // When there is no layout or no matching frame, the result is an empty string;
            // attributes are read with the page's visibility mask.
            CDalvidexDataLayout ly = m_layout?.FindFieldLayout(FrameName);
            return (ly != null) ? ly.PropData.GetVisualAttribute(SourceItem, m_nVisibilityMask, AttrName) : string.Empty;
        }

        /// <summary>
        /// An empty, unusable or negative size is NaN, so the frame sizes itself.
        /// </summary>
        private double GetFrameWidth(IDalvidexDataHolder SourceItem, string FrameName)
        {
            // The converter receives the app resolution, the page's available width and the window
            // width as reference sizes, with NaN as the fallback; a result such as -10 becomes
            // NaN.
            double d = CStringUtils.GetDimesionFromString(FrameAttribute(SourceItem, FrameName, "Width"), m_uiapp.ResolutionWidth, m_dAvailableWidth, Window.Current.Bounds.Width, double.NaN);
            return (double.IsNaN(d) || d < 0) ? double.NaN : d;
        }

        /// <summary>
        /// Height follows the same rules as GetFrameWidth, with the height reference sizes.
        /// </summary>
        private double GetFrameHeight(IDalvidexDataHolder SourceItem, string FrameName)
        {
            double d = CStringUtils.GetDimesionFromString(FrameAttribute(SourceItem, FrameName, "Height"), m_uiapp.ResolutionHeight, m_dAvailableHeight, Window.Current.Bounds.Height, double.NaN);
            return (double.IsNaN(d) || d < 0) ? double.NaN : d;
        }

        /// <summary>
        /// The vertical part of the frame's Align ("left|top"); top when it names none.
        /// </summary>
        private VerticalAlignment GetFrameVerticalAlignment(IDalvidexDataHolder SourceItem, string FrameName)
        {
            // The text is lower-cased before matching, so the Align constants match only in lower
            // case. A value containing ALIGN_BOTTOM anywhere gives Bottom. Otherwise the trimmed
            // second part after '|' must equal ALIGN_CENTER to give Center.
            string align = CStringUtils.SafeToString(FrameAttribute(SourceItem, FrameName, "Align")).ToLowerInvariant();
            if (align.Contains(Utils.ALIGN_BOTTOM)) return VerticalAlignment.Bottom;
            string[] parts = align.Split('|');
            if (parts.Length > 1 && parts[1].Trim() == Utils.ALIGN_CENTER) return VerticalAlignment.Center;
            return VerticalAlignment.Top;
        }

        /// <summary>
        /// The frame's background colour; transparent when it has none.
        /// </summary>
        private Brush GetItemBackground(IDalvidexDataHolder SourceItem, string FrameName)
        {
            string color = FrameAttribute(SourceItem, FrameName, "FrameBgColor");
            if (CStringUtils.IsEmptyString(color))
                return CDalvidexColorUtils.GetSolidColorBrush(Colors.Transparent);
            // Any non-empty colour string goes to GetStaticBrush with no further checks here.
            return CDalvidexColorUtils.GetStaticBrush(color, null);
        }

        /// <summary>
        /// Picks the border colour: the selected-cell colour for the selected record, then the cell
        /// border colour, then the app's company foreground colour. One parsed colour gives a solid
        /// brush. Any other count gives a top-to-bottom linear gradient along the vertical centre
        /// line.
        /// </summary>
        private Brush GetCellBorderColor(IDalvidexDataHolder SourceItem)
        {
            string strColor = string.Empty;
            if (IsSelected(SourceItem)) strColor = SourceItem.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BORDER_COLOR);
            if (CStringUtils.IsEmptyString(strColor)) strColor = SourceItem.Owner.CollPropertyValue(Utils.COLL_CELL_BORDER_COLOR);
            if (CStringUtils.IsEmptyString(strColor)) return m_uiapp.CompanyForeColor;

            Brush rtn = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            List<Color> oColors = ColorUtils.getColorsFromString(string.Empty, strColor, false);
            if (oColors.Count == 1) rtn = CDalvidexColorUtils.GetSolidColorBrush(oColors[0]);
            else
            {
                LinearGradientBrush oBrush = new LinearGradientBrush();
                oBrush.GradientStops = ColorUtils.convertColorsToGradient(oColors);
                oBrush.StartPoint = new Windows.Foundation.Point(0.5, 0);
                oBrush.EndPoint = new Windows.Foundation.Point(0.5, 1);
                rtn = oBrush;
            }
            return rtn;
        }

        /// <summary>
        /// Background colour for a card, falling back in order through the selected background, the
        /// record field named by ColorViewField, the cell background property, the company back
        /// colour and white. It turns the chosen string into a brush the same way
        /// GetCellBorderColor does.
        /// </summary>
        private Brush GetColorView(IDalvidexDataHolder SourceItem)
        {
            string strColor = string.Empty;

            //1.進入點--決定底色
            //  當點擊的項目就是目前選中的項目
            //  取得檢視屬件(CollCellSelectedBackColor)
            if (IsSelected(SourceItem)) strColor = SourceItem.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BGCOLOR);
            //若屬性值為非空字串則
            //　　使用屬性值
            //以上述作法決定顏色
            //2.取得項目的底色, 再依色碼設定底色
            if (CStringUtils.IsEmptyString(strColor))
            {
                //　　取得批次單頭建構子的顏色變數欄位-ColorViewField
                string strColorViewField = SourceItem.Owner.ViewLayout.ColorViewField;
                //　　若非變數欄位為空則取得品項顏色變數欄位的值
                if (!CStringUtils.IsEmptyString(strColorViewField))
                    strColor = SourceItem.GetRawStringField(strColorViewField);
            }
            //3.取得顯示色
            if (CStringUtils.IsEmptyString(strColor))
            {
                //取得檢視屬件(CollCellBackColor)
                //　　若屬性值為非空字串則
                //　　　　使用屬性值
                if (CStringUtils.IsEmptyString(strColor = SourceItem.Owner.CollPropertyValue(Utils.COLL_CELL_BGCOLOR)))
                {
                    //　　否則
                    //　　　　若在公司底色不空則
                    //　　　　　　使用公司底色
                    //　　　　否則
                    if ((object)m_uiapp.CompanyBakColor != null) return m_uiapp.CompanyBakColor;
                    //　　　　　　使用白色
                    strColor = "#FFFFFF";
                }
            }
            //以上作法決定底色
            Brush rtn = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            // The company back colour is returned above without parsing; every other choice,
            // including "#FFFFFF", is parsed here. Two colours give a vertical gradient.
            List<Color> oColors = ColorUtils.getColorsFromString(string.Empty, strColor, false);
            if (oColors.Count == 1) rtn = CDalvidexColorUtils.GetSolidColorBrush(oColors[0]);
            else
            {
                LinearGradientBrush oBrush = new LinearGradientBrush();
                oBrush.GradientStops = ColorUtils.convertColorsToGradient(oColors);
                oBrush.StartPoint = new Windows.Foundation.Point(0.5, 0);
                oBrush.EndPoint = new Windows.Foundation.Point(0.5, 1);
                rtn = oBrush;
            }
            return rtn;
        }

        /// <summary>
        /// An empty selected key means no record is selected; otherwise keys must match exactly,
        /// case included.
        /// </summary>
        private bool IsSelected(IDalvidexDataHolder SourceItem)
        {
            if (CStringUtils.IsEmptyString(m_strSelectedKey)) return false;
            return m_strSelectedKey.Equals(SourceItem.Key, StringComparison.Ordinal);
        }

        /// <summary>
        /// 根據資料集的異動欄位, 重新更新控制項內值
        /// </summary>
        /// <param name="FieldList">異動欄位</param>
        public override void RefreshControlsAsync(List<string> FieldList)
        {
        }

        /// <summary>
        /// 重新調整外觀
        /// </summary>
        /// <returns>執行緒工作</returns>
        public override async Task Relayout()
        {
            // Queues an empty call at Normal priority, so the task completes once the dispatcher
            // has run it.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
            });
        }

        /// <summary>
        /// 設定app bar
        /// </summary>
        protected override void SetupAppBarButtons()
        {
        }

        /// <summary>
        /// 卸載此Panel
        /// </summary>
        public override void Unload()
        {
            // The base page unloads first, and then the wait handles are released.
            base.Unload();

            Dispose();
        }

        #region IDisposable Support
        /// <summary>
        /// Declared with new, so it hides any inherited Dispose when it is called through this
        /// class's type.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting the fields to null makes later Set calls in the loader tasks skip their handles,
        /// and makes a second Dispose do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_layoutReady != null)
                {
                    m_layoutReady.Dispose();
                    m_layoutReady = null;
                }
                if (m_itemsLoaded != null)
                {
                    m_itemsLoaded.Dispose();
                    m_itemsLoaded = null;
                }
            }
        }
        #endregion
    }
}
