/*
 * Shows a collection's items as a horizontal slide show in a list control, one cell per item, and
 * moves the selection forward on timers. LoadContents starts a thread-pool task that waits for the
 * collection's view layout and copies it into m_layout, while CreateControls and
 * CreateBinderForObject block in 100 ms steps until that copy exists. CreateControls builds a XAML
 * DataTemplate as an XML tree from the first root layout, hands it to a template selector, and
 * binds a list data source whose OnObjectLoaded callback gives each item a binder. A 2 s timer
 * then starts the advance chain in ExecuteAutoslide. The selection also follows the settled
 * horizontal scroll position and taps, and programmatic moves run the collection's
 * "auto-selecteditem" node for the selected object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using WinRTXamlToolkit.Controls.Extensions;
using Dalvidex.Css;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;
using Dalvidex.Xml;

namespace Dalvidex.Ui.Common
{
    public sealed partial class CDalvidexSlideViewPage : CDalvidexMultipleItemViewPage
    {
        /// <summary>
        /// Passed with the property data and name to build the CSS object in CreateControls when no
        /// visual data is given.
        /// </summary>
        private IDalvidexDataHolder m_host;
        private string m_strPropName;
        /// <summary>
        /// Created in CreateControls and null before it; OnScrollViewChanged and ExecuteAutoslide
        /// read its Count, while RefreshControlsAsync checks it for null first.
        /// </summary>
        private CDalvidexListDataSource m_listSource;
        /// <summary>
        /// Horizontal scroll bar found inside the list's ScrollViewer once the page has loaded; its
        /// Value minus Minimum is read as a slide index. It stays null if the lookup finds none.
        /// </summary>
        private Windows.UI.Xaml.Controls.Primitives.ScrollBar m_hScroll;
        private ScrollViewer m_lvScrollView;
        /// <summary>
        /// Holds the same delegate that is assigned to m_listSource.OnObjectLoaded.
        /// </summary>
        private ObjectLoaded m_objLoaded;
        private bool m_bAllowEdit;
        /// <summary>
        /// Seconds between slides, read from the CSS object; when it is 0 or less, a slide that
        /// moved does not schedule another periodic tick.
        /// </summary>
        private int m_nAutoslideDelay;
        /// <summary>
        /// When true, the advance from the last slide wraps to index 0 instead of staying put.
        /// </summary>
        private bool m_bSlideCircular;
        /// <summary>
        /// Set by RunAutoslide and cleared when that tick reaches the UI thread, so
        /// RefreshControlsAsync can cancel only a tick that is still pending.
        /// </summary>
        private ThreadPoolTimer m_slideTimer;
        /// <summary>
        /// True only around the selection change in OnScrollViewChanged; a ViewChanged handled
        /// while it is set does not select again.
        /// </summary>
        private bool m_bInternalSelect;
        /// <summary>
        /// NaN means no cell width came from the collection, so the template falls back to the list
        /// width, the page width or Auto.
        /// </summary>
        private double m_dCellWidth;
        /// <summary>
        /// CSS object built or passed in CreateControls; it supplies the autoslide delay, circular
        /// flag and resolution width.
        /// </summary>
        private CDalvidexCssContent m_cssObj;

        /// <summary>
        /// A slide show of the contents field PropData of Host; the scroll bars are looked up once
        /// the page has loaded.
        /// </summary>
        public CDalvidexSlideViewPage(CDalvidexWrtAppBase UiApp, IDalvidexDataHolder Host, CDalvidexPropData PropData, bool AllowEdit)
            : base(UiApp, PropData, Utils.MASK_CONTENT_VISIBLE)
        {
            this.InitializeComponent();
            m_host = Host;
            m_strPropName = PropData.PropName;
            m_bAllowEdit = AllowEdit;
            // Cell width stays unset until CreateControls reads the collection's cell-width
            // property.
            m_dCellWidth = double.NaN;
            // The list's inner ScrollViewer and scroll bars exist only after the template is
            // applied, so the lookup waits for Loaded.
            Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Takes the first ScrollViewer below the list and the first horizontal ScrollBar
                // below it; if either is missing the null-conditional chain leaves the fields null
                // and ViewChanged is not hooked.
                var sv = contents.GetFirstDescendantOfType<ScrollViewer>();
                var list = sv?.GetDescendantsOfType<Windows.UI.Xaml.Controls.Primitives.ScrollBar>().ToList();
                var hor = list?.FirstOrDefault(x => x.Orientation == Orientation.Horizontal);

                if (sv != null)
                    sv.ViewChanged += OnScrollViewChanged;
                m_hScroll = hor;
                m_lvScrollView = sv;
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged; the page still works without scroll-driven
                // selection.
                LoggerManager.DebugLog(GetType(), "Error: " + ex.Message);
            }
        }

        protected override void OnPointerPressed(PointerRoutedEventArgs e)
        {
            var src = VisualTreeHelper.FindElementsInHostCoordinates(new Point(e.GetCurrentPoint(this).Position.X, e.GetCurrentPoint(this).Position.Y), this);
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            var hs = m_hScroll;
            // Moves the horizontal scroll bar by the gesture's X translation in pixels for this
            // delta.
            hs.Value += e.Delta.Translation.X;
        }

        private void OnScrollViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
        {
            LoggerManager.DebugLog(GetType(), "View Changed...INT=" + Convert.ToString(e.IsIntermediate));
            try
            {
                // Only the final view of a scroll counts; intermediate frames during panning or
                // inertia are ignored, as is any change made while this handler is selecting.
                if (!e.IsIntermediate && !m_bInternalSelect)
                {
                    var min = (int)m_hScroll.Minimum;
                    var val = Convert.ToInt32(m_hScroll.Value);
                    // Convert.ToInt32 rounds to the nearest integer, ties to even. Example:
                    // Minimum 0 and Value 2.6 give val 3 and idx 3, so the fourth slide is
                    // selected.
                    var idx = val - min;
                    // A negative index, the current index, or an index at or past Count leaves the
                    // selection as it is.
                    if (idx >= 0 && idx != contents.SelectedIndex)
                    {
                        if (idx < m_listSource.Count)
                        {
                            m_bInternalSelect = true;
                            contents.SelectedIndex = idx;
                            contents.ScrollIntoView(contents.SelectedItem, ScrollIntoViewAlignment.Leading);
                            // Runs the selected object's auto-selecteditem node, the same step
                            // ExecuteAutoslide takes after it advances.
                            ItemSelectionChanged();
                            m_bInternalSelect = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexSlideViewPage::OnScrollViewChanged failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the selected list entry to a data object: used directly if it is one, looked up
        /// in m_coll by Key if it is a data holder, otherwise null.
        /// </summary>
        private CDalvidexDataObject GetSelectedItem()
        {
            CDalvidexDataObject retVal = null;
            var obj = contents.SelectedItem;
            if (obj is CDalvidexDataObject)
                return obj as CDalvidexDataObject;
            if (obj is IDalvidexDataHolder)
                retVal = m_coll[(obj as IDalvidexDataHolder).Key];
            return retVal;
        }

        private void OnScrollbarValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            LoggerManager.DebugLog(GetType(), "Scroll value changed...");
            var sb = sender as Windows.UI.Xaml.Controls.Primitives.ScrollBar;
        }

        public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
        {
            // The base call loads the collection first, so the private overload below can read the
            // collection's view layout and properties.
            base.LoadContents(Collection, Mask);
            LoadContents();
        }

        private void LoadContents()
        {
            // Waiting for the view layout blocks, so it runs on the thread pool; CopyLayout runs
            // even if the wait throws, after the error is logged, which is what releases the
            // polling loops that wait on m_layout.
            Task.Run(() =>
            {
                try
                {
                    m_coll.ViewLayout.Wait();
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(GetType(), ex.Message);
                }
                CopyLayout();
            });

            // These run at once on the calling thread without waiting for the layout task.
            m_bLoadAll = CheckLoadAll();
            CreateDataSource();
        }

        /// <summary>
        /// Called by the list source as each object loads. An item without a binder gets one built
        /// over the first root layout entry, and every call re-syncs the selection flag, the size
        /// and the company colours.
        /// </summary>
        private void CreateBinderForObject(IDalvidexDataHolder Item)
        {
            if (Item.Binder == null)
            {
                // Blocks the calling thread in 100 ms steps until the background CopyLayout has
                // set m_layout; there is no time limit.
                while (m_layout == null)
                    CDalvidexThreadingUtils.Wait(100);
                var rl = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
                Item.Binder = new CDalvidexUiListAttrBinder(m_uiapp, Item, rl, Utils.MASK_CONTENT_VISIBLE);
            }

            // The selected flag is updated only when a selected key exists, compared
            // case-insensitively; with no key each binder keeps its previous flag.
            if (!m_strSelectedKey.IsEmptyString())
            {
                if (m_strSelectedKey.Equals(Item.Key, StringComparison.OrdinalIgnoreCase))
                    Item.Binder.IsSelected = true;
                else
                    Item.Binder.IsSelected = false;
            }
            // Page width and list height are copied as they stand, so either may be NaN when not
            // set explicitly.
            Item.Binder.Width = Width;
            Item.Binder.Height = contents.Height;
            Item.Binder.BackgroundCompanyColor = m_uiapp.CompanyBakColor;
            Item.Binder.ForegroundCompanyColor = m_uiapp.CompanyForeColor;
        }

        /// <summary>
        /// The collection-properties XML node's attribute takes precedence; if that node is absent
        /// or the value empty, the collection property is used, and a missing or unparsable value
        /// means false.
        /// </summary>
        private bool CheckLoadAll()
        {
            string str = null;
            if (m_xcollPropsNode != null)
                str = m_xcollPropsNode.getAttrValue(Utils.COLL_LOADALL);
            if (str.IsEmptyString())
                str = m_coll.CollPropertyValue(Utils.COLL_LOADALL);
            return str.ParseBoolValue(false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CopyLayout()
        {
            // Clones with the content-visible mask so this page owns its copy; assigning m_layout
            // ends the waits in CreateControls and CreateBinderForObject.
            m_layout = m_coll.ViewLayout.Clone(Utils.MASK_CONTENT_VISIBLE);
        }

        public override void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            m_dCellWidth = double.NaN;
            // VisualData is used when given; otherwise the object is built with the edit-visible
            // mask, and the as-cast yields null if the built object is another type.
            m_cssObj = VisualData ?? m_uiapp.BuildCssObj(m_host, m_propData, m_strPropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;
            var str = m_coll.CollPropertyValue(Utils.COLL_CELL_WIDTH);
            // The cell-width string is resolved against the CSS resolution width, the available
            // width and the window width, with NaN passed as the last argument; a NaN result
            // leaves the fallbacks below in charge.
            if (!str.IsEmptyString())
                m_dCellWidth = CStringUtils.GetDimesionFromString(str, m_cssObj.ResolutionWidth, m_dAvailableWidth, Window.Current.Bounds.Width, double.NaN);
            // Waits on the UI thread until the layout copy exists. The event is created only if a
            // wait is needed and is never signalled, so each WaitOne lasts its full 100 ms.
            AutoResetEvent evt = null;
            while (m_layout == null)
            {
                if (evt == null)
                    evt = new AutoResetEvent(false);
                evt.WaitOne(100);
                LoggerManager.DebugLog(GetType(), "SlideViewPage waiting for layout...");
            }

            evt?.Dispose();

            var xdoc = new XmlDocument();
            // The template is built as XML in the XAML presentation namespace and serialized into
            // the selector at the end of this method.
            xdoc.LoadXml("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'></DataTemplate>");
            var root = xdoc.getRootNode();
            var itemTemp = new XmlNode("ListViewItem");
            itemTemp.setAttrValue("HorizontalAlignment", "Stretch");
            itemTemp.setAttrValue("HorizontalContentAlignment", "Stretch");
            // Items_Tapped climbs to this ListViewItem and reads this Tag to find which item was
            // tapped.
            itemTemp.setAttrValue("Tag", "{Binding Path=Binder.Key}");
            var itemRoot = new XmlNode("Grid");
            itemRoot.setAttrValue("HorizontalAlignment", "Stretch");
            itemTemp.AddChild(itemRoot);
            // Height comes from the list, then the page, else Auto. Example: list height NaN and
            // page height 300 give Height "300".
            if (!double.IsNaN(contents.Height))
                itemRoot.setAttrValue("Height", contents.Height.SafeToString());
            else if (!double.IsNaN(Height))
                itemRoot.setAttrValue("Height", Height.SafeToString());
            else
                itemRoot.setAttrValue("Height", "Auto");
            // Width prefers the collection's cell width, then the list width, then the page width,
            // else Auto.
            if (!double.IsNaN(m_dCellWidth))
                itemRoot.setAttrValue("Width", m_dCellWidth.SafeToString());
            else if (!double.IsNaN(contents.Width))
                itemRoot.setAttrValue("Width", contents.Width.SafeToString());
            else if (!double.IsNaN(Width))
                itemRoot.setAttrValue("Width", Width.SafeToString());
            else
                itemRoot.setAttrValue("Width", "Auto");
            itemRoot.setAttrValue("Background", "{Binding Path=ColorView}");

            var border = new XmlNode("Border");
            border.setAttrValue("CornerRadius", "4");
            border.setAttrValue("HorizontalAlignment", "Stretch");
            border.setAttrValue("BorderBrush", "{Binding Path=Binder.CellBorderColor}");
            border.setAttrValue("BorderThickness", "{Binding Path=Binder.CellBorderThickness}");

            // Finished shape: DataTemplate, ListViewItem, Grid with one star row and column,
            // Border, then a vertical StackPanel whose horizontal rows hold the fields.
            root.AddChild(itemTemp);
            var rowsNode = new XmlNode("Grid.RowDefinitions");
            itemRoot.AddChild(rowsNode);
            var sub = new XmlNode("RowDefinition");
            sub.setAttrValue("Height", "*");
            rowsNode.AddChild(sub);
            var colsNode = new XmlNode("Grid.ColumnDefinitions");
            itemRoot.AddChild(colsNode);
            var subcol = new XmlNode("ColumnDefinition");
            subcol.setAttrValue("Width", "*");
            colsNode.AddChild(subcol);
            var stackRoot = new XmlNode("StackPanel");
            stackRoot.setAttrValue("Orientation", "Vertical");
            stackRoot.setAttrValue("Grid.Row", "0");
            stackRoot.setAttrValue("Grid.Column", "0");
            stackRoot.setAttrValue("HorizontalAlignment", "Stretch");

            itemRoot.AddChild(border);
            border.AddChild(stackRoot);

            // panel is the current horizontal row; setting it to null makes the next field open a
            // new row.
            XmlNode panel = null, templ = null;
            // Only the first entry of the root layout shapes the template, matching the layout
            // CreateBinderForObject uses.
            var layout = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
            foreach (var elt in layout.OrderedKeys)
            {
                var dl = layout[elt];
                // The newline property defaults to true when missing or unparsable, so each field
                // starts its own row unless the collection sets newline false for it.
                if (m_coll.FieldPropertyValue(elt, "newline").ParseBoolValue(true))
                    panel = null;
                if (panel == null)
                {
                    panel = new XmlNode("StackPanel");
                    panel.setAttrValue("Orientation", "Horizontal");
                    panel.setAttrValue("HorizontalAlignment", "Left");
                    stackRoot.AddChild(panel);
                }
                // Containers become nested frames; leaf fields get a view template that is
                // read-only when editing is not allowed, and a null template adds nothing.
                if (dl.IsContainer)
                {
                    var framenode = CreateFrame(dl);
                    panel.AddChild(framenode);
                }
                else
                {
                    templ = CDalvidexViewTemplateFactory.GetViewTemplate(m_uiapp, dl, m_coll, !m_bAllowEdit);
                    if (templ != null)
                    {
                        templ.setAttrValue("VerticalAlignment", "Top");
                        panel.AddChild(templ);
                    }
                }
                // An element that is not laid out horizontally closes its row, so the next field
                // starts a new one.
                if (!dl.HorizontalLayout)
                {
                    panel = null;
                }
            }

            var selector = new CDalvidexDataTemplateSelector();
            selector.Template = xdoc.GetXml();
            selector.Layout = m_layout.RootLayout;
            contents.ItemTemplateSelector = selector;
            // A new list source wraps the base data source and the dispatcher on every call.
            contents.ItemsSource = m_listSource = new CDalvidexListDataSource(m_dataSource, Dispatcher);
            m_listSource.CollectionChanged += m_listSource_CollectionChanged;
            // From here on each object the source loads passes through CreateBinderForObject.
            m_listSource.OnObjectLoaded = m_objLoaded = CreateBinderForObject;
            m_nAutoslideDelay = m_cssObj.AutoslideDelay;
            m_bSlideCircular = m_cssObj.SlideCircular;

            // The first advance runs 2 s after the controls are built; this timer is held only in
            // a local.
            var timer = ThreadPoolTimer.CreateTimer((t) => { SelectFirstItem(); }, TimeSpan.FromMilliseconds(2000));
        }

        /// <summary>
        /// Marshals to the UI thread and runs one non-periodic advance; with nothing selected
        /// (index -1) the advance lands on index 0, otherwise it moves one slide on.
        /// </summary>
        private async void SelectFirstItem()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                ExecuteAutoslide(null, false);
            });
        }

        /// <summary>
        /// One advance step. It returns at once once the page is unloaded; otherwise it queues the
        /// step on the UI thread.
        /// </summary>
        private async void ExecuteAutoslide(ThreadPoolTimer Timer, bool Periodic)
        {
            if (m_bUnloaded)
                return;
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async() =>
            {
                // The pending periodic tick, if any, has now fired, so there is nothing left to
                // cancel.
                m_slideTimer = null;
                try {
                    var sel = contents.SelectedIndex;
                    var max = m_listSource.Count;
                    var upd = false;

                    if (max > 0)
                    {
                        // Example: 5 items with index 2 selected go to index 3. At index 4 the
                        // step first asks the source for up to 5 more items.
                        if (sel < max - 1)
                        {
                            contents.SelectedIndex = ++sel;
                            contents.ScrollIntoView(contents.SelectedItem, ScrollIntoViewAlignment.Leading);
                            upd = true;
                        }
                        else
                        {
                            if (m_listSource.HasMoreItems)
                            {
                                await m_listSource.LoadMoreItemsAsync(5);
                            }
                            // If loading grew the list, the next tick is scheduled and this one
                            // returns without running the selection node; that tick then moves
                            // onto the new items.
                            if (max < m_listSource.Count)
                            {
                                RunAutoslide();
                                return;
                            }
                            // With nothing more to load, a circular show wraps to 0; otherwise the
                            // selection stays and upd remains false.
                            if (m_bSlideCircular)
                            {
                                contents.SelectedIndex = 0;
                                contents.ScrollIntoView(contents.SelectedItem, ScrollIntoViewAlignment.Leading);
                                upd = true;
                            }
                        }
                        // Runs for any non-empty list, including a tick that stayed on the last
                        // slide.
                        ItemSelectionChanged();
                    }
                    else
                        upd = Periodic;

                    // A tick that moved no slide retries after 2 s through SelectFirstItem, which
                    // runs this same advance step. This covers an empty list and the last slide
                    // when not circular. With a delay of 0 a slide that moved stays put.
                    if (upd && !m_bUnloaded && m_nAutoslideDelay > 0)
                        RunAutoslide();
                    else if (!upd)
                        ThreadPoolTimer.CreateTimer((t) => { SelectFirstItem(); }, TimeSpan.FromMilliseconds(2000));
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(GetType(), $"SlideViewPage::ExecuteAutoslide failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Schedules one periodic tick after m_nAutoslideDelay seconds; each tick that moves
        /// schedules the next, so the chain continues until the page unloads or the delay drops to
        /// 0.
        /// </summary>
        private void RunAutoslide()
        {
            m_slideTimer = ThreadPoolTimer.CreateTimer((t) => { ExecuteAutoslide(t, true); }, TimeSpan.FromSeconds(m_nAutoslideDelay));
        }

        /// <summary>
        /// After the list contents change, reselects the first item whose binder is marked
        /// selected; items without a binder are passed over.
        /// </summary>
        private void m_listSource_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (IDalvidexDataHolder obj in m_listSource)
            {
                if (obj.Binder != null && obj.Binder.IsSelected)
                {
                    contents.SelectedItem = obj;
                    break;
                }
            }
        }

        /// <summary>
        /// Turns a nested container layout into a Border around a vertical StackPanel whose size,
        /// alignment and background bind to the binder indexer keyed by the property name,
        /// recursing for inner containers. Example: property "addr" gives Width "{Binding
        /// Path=Binder[addr.Width]}".
        /// </summary>
        private XmlNode CreateFrame(CDalvidexDataLayout Layout)
        {
            XmlNode ret = new XmlNode("Border");
            ret.setAttrValue("BorderBrush", "Red");
            XmlNode root = new XmlNode("StackPanel");
            root.setAttrValue("Background", "Transparent");
            root.setAttrValue("Orientation", "Vertical");
            var propName = Layout.PropData.PropName;
            root.setAttrValue("HorizontalAlignment", "Stretch");
            root.setAttrValue("Margin", "0");
            root.setAttrValue("Width", $"{{Binding Path=Binder[{propName}.Width]}}");
            root.setAttrValue("Height", $"{{Binding Path=Binder[{propName}.Height]}}");
            root.setAttrValue("VerticalAlignment", $"{{Binding Path=Binder[{propName}.VerticalAlignment]}}");
            root.setAttrValue("Background", $"{{Binding Path=Binder[{propName}.Background]}}");

            root.setAttrValue("Grid.Column", "0"); 
            ret.AddChild(root);
            XmlNode panel = null, templ;
            var idx = 0;
            foreach (var elt in Layout.OrderedKeys)
            {
                var dl = Layout[elt];
                // A leaf field that is not horizontal starts a new row before itself, except the
                // last field. Example: three such fields put the first alone and the last two in
                // one row.
                if (!dl.IsContainer && !dl.HorizontalLayout && idx < Layout.OrderedKeys.Count - 1)
                    panel = null;
                if (panel == null)
                {
                    panel = new XmlNode("StackPanel");
                    panel.setAttrValue("Orientation", "Horizontal");
                    // Rows take their alignment from the container's HorizontalAlignment value on
                    // the binder.
                    panel.setAttrValue("HorizontalAlignment", $"{{Binding Path=Binder[{propName}.HorizontalAlignment]}}");
                    root.AddChild(panel);
                }
                if (dl.IsContainer)
                {
                    var framenode = CreateFrame(dl);
                    panel.AddChild(framenode);
                }
                else
                {
                    templ = CDalvidexViewTemplateFactory.GetViewTemplate(m_uiapp, dl, m_coll, !m_bAllowEdit);
                    if (templ != null)
                    {
                        panel.AddChild(templ);
                    }
                }
                // A container that is not horizontal closes the row after itself.
                if (dl.IsContainer && !dl.HorizontalLayout)
                    panel = null;
                idx++;
            }
            return ret;
        }

        /// <summary>
        /// First applies a changed autoslide delay by cancelling any pending tick and starting a
        /// new one when the delay is positive. Then, for a visible page with a list, it detaches
        /// the source, refreshes it, reattaches it and restores the selection from the collection's
        /// selected-item variable.
        /// </summary>
        public override async void RefreshControlsAsync(List<string> FieldList)
        {
            if (m_cssObj != null)
            {
                var autoslide = m_cssObj.AutoslideDelay;
                if (autoslide != m_nAutoslideDelay)
                {
                    m_nAutoslideDelay = autoslide;
                    m_slideTimer?.Cancel();
                    if (m_nAutoslideDelay > 0)
                        m_slideTimer = ThreadPoolTimer.CreateTimer((t) => { ExecuteAutoslide(t, true); }, TimeSpan.FromSeconds(m_nAutoslideDelay));
                }
            }
            if (m_listSource != null && Visibility == Visibility.Visible)
            {
                // Prevent layout problems...
                contents.SelectedIndex = -1;
                contents.ItemsSource = null;
                // OwnerPage is cleared while the source refreshes and set back after it is bound
                // again.
                m_listSource.OwnerPage = null;
                var selvar = m_coll.Variables[Utils.SELECTED_ITEM];
                int selidx = -1;
                if (selvar != null)
                {
                    // A negative index clears the source's selected item; the variable is then
                    // cleared so the index is applied only once.
                    selidx = selvar.SafeToInt();
                    if (selidx < 0)
                        m_listSource.SelectedItem = null;
                }
                m_coll.Variables[Utils.SELECTED_ITEM] = null;
                m_listSource.Refresh();
                contents.ItemsSource = m_listSource;
                m_listSource.OwnerPage = this;
                if (selidx >= 0)
                {
                    // Loads one item at a time until the index exists or nothing is left. Example:
                    // variable 3 with 2 items loaded loads two more, then selects index 3.
                    while (selidx >= m_listSource.Count && m_listSource.HasMoreItems)
                    {
                        await m_listSource.LoadMoreItemsAsync(1);
                    }
                    if (selidx < m_listSource.Count)
                    {
                        contents.SelectedIndex = selidx;
                        contents.ScrollIntoView(contents.SelectedItem, ScrollIntoViewAlignment.Leading);
                    }
                }

                selvar = null;
            }
        }

        private void Items_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Climbs the Parent chain from the tapped element to its ListViewItem; if the chain
            // ends first, the tap is ignored.
            var root = e.OriginalSource as FrameworkElement;
            while (!(root is ListViewItem))
            {
                root = root.Parent as FrameworkElement;
                if (root == null)
                {
                    break;
                }
            }
            if (root == null) return;
            if (root.Tag == null) return;
            try
            {
                CDalvidexDataObject item = null;
                // A string Tag is the bound Binder.Key and becomes the selected key; any other Tag
                // is read as an index and the key is cleared.
                if (root.Tag is string)
                {
                    m_strSelectedKey = root.Tag.SafeToString();
                    item = m_coll[root.Tag.SafeToString()];
                }
                else
                {
                    m_strSelectedKey = null;
                    var idx = root.Tag.SafeToInt();
                    item = m_coll[idx];
                }

                if (m_listSource != null)
                {
                    // The source's selected item is set to the key, which is null for an index
                    // Tag.
                    m_listSource.SelectedItem = m_strSelectedKey;
                }
                root.InvalidateArrange();
                // Listeners receive the collection and the raw Tag, key or index.
                OnSelectedItem?.Invoke(m_coll, root.Tag);
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexContentsPage::Items_Tapped() error. " + ex.Message);
                // The message box is shown from the thread pool so the tap handler returns without
                // waiting on it.
                Task.Run(() =>
                {
                    m_app.DoMessageBox(ex.Message, m_app.ApplicationName, 0);
                });
            }
        }

        /// <summary>
        /// This page adds no app bar buttons.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void SetupAppBarButtons()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override async Task Relayout()
        {
            // Queues an empty callback at normal priority; the task completes once the dispatcher
            // has run it.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { });
        }

        public override void SetVisualProperty(string Name, object Value)
        {
            // Names are matched in lower case and unknown names are ignored; a non-brush value
            // sets the brush to null.
            switch (Name.ToLower())
            {
                case "background":
                    Background = Value as Brush;
                    break;
                case "foreground":
                    Foreground = Value as Brush;
                    break;
                case "width":
                    Width = Value.SafeToDouble();
                    break;
                case "height":
                    Height = Value.SafeToDouble();
                    break;
            }
        }

        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var o in e.AddedItems)
            {
                var typ = o.GetType().Name;
            }
        }

        /// <summary>
        /// Resolves the selection as GetSelectedItem does and runs its auto-selecteditem node; no
        /// selection or an unresolved object does nothing, and failures are only logged.
        /// </summary>
        private void ItemSelectionChanged()
        {
            try
            {
                if (contents.SelectedItem != null)
                {
                    CDalvidexDataObject obj = null;
                    if (contents.SelectedItem is CDalvidexDataObject)
                        obj = contents.SelectedItem as CDalvidexDataObject;
                    else if (contents.SelectedItem is IDalvidexDataHolder)
                        obj = m_coll[(contents.SelectedItem as IDalvidexDataHolder).Key];
                    if (obj != null)
                        m_uiapp.ExecuteNodeForObject(obj, "auto-selecteditem", null, null);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexSlideViewPage::ItemSelectionChanged failed: " + ex.Message);
            }
        }
    }
}
