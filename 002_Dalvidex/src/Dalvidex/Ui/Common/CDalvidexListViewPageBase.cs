/*
 * Shows the rows of a data collection in a XAML ListView as an abstract page that subclasses
 * complete with their own visual elements. LoadContents records the collection's filter and sort,
 * copies the list-visible layout on a background task and creates the data source. CreateControls
 * then waits for that layout and builds a DataTemplate XAML string, or reuses one cached under the
 * collection name. It binds a CDalvidexListDataSource whose object-loaded callback gives every
 * loaded row a list binder. Taps, app bar buttons and the sort and filter flyouts report through
 * OnSelectedItem, OnButtonPressed or the link resolver, or rewrite the collection's Sort and
 * Filter and refresh. Unload writes the recorded filter and sort back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Common.Filter;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Windows.UI.Xaml.Markup;
using Dalvidex.Ui.Common;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Subclasses must assign the protected element properties before CreateControls, Relayout, the
    /// wait UI methods or SetupAppBarButtons run, because most of these use them directly;
    /// CreateControls also polls for m_layout, so LoadContents must be called first.
    /// </summary>
    public abstract class CDalvidexListViewPageBase : CDalvidexMultipleItemViewPage
    {
        /// <summary>
        /// A list of the rows of a collection, with the list mask.
        /// </summary>
        public CDalvidexListViewPageBase(CDalvidexWrtAppBase OwnerApp) : base(OwnerApp, Utils.MASK_LIST_VISIBLE)
        {
        }

        /// <summary>
        /// Called by SetupAppBarButtons when the collection belongs to an owner object;
        /// implementations take the app bar actions away for such pages.
        /// </summary>
        protected abstract void HideAndDisableAppBars();

        /// <summary>
        /// Root grid that Relayout sizes to the window bounds and that the Background setter
        /// paints.
        /// </summary>
        protected Grid LayoutRootProp
        {
            get;
            set;
        }

        protected TextBlock CaptionProp
        {
            get;
            set;
        }

        /// <summary>
        /// The ListView that CreateControls gives the template selector and the items source
        /// binding; RefreshControlsAsync and Unload reset its ItemsSource.
        /// </summary>
        protected ListView ItemsProp
        {
            get;
            set;
        }

        /// <summary>
        /// Popup opened and closed by ShowWaitUi and HideWaitUi; OnSizeChanged centres it on the
        /// window.
        /// </summary>
        protected Popup WaitUiProp
        {
            get;
            set;
        }

        /// <summary>
        /// SetupAppBarButtons sets the visibility of this button and of the edit, delete, filter,
        /// sort and clear buttons below.
        /// </summary>
        protected Button AddButtonProp
        {
            get;
            set;
        }

        protected Button EditButtonProp
        {
            get;
            set;
        }

        protected Button DeleteButtonProp
        {
            get;
            set;
        }

        protected Button FilterButtonProp
        {
            get;
            set;
        }

        protected Button SortButtonProp
        {
            get;
            set;
        }

        protected Button ClearButtonProp
        {
            get;
            set;
        }

        /// <summary>
        /// When set, the page works as a picker: a tap hands the tapped object to the resolver
        /// instead of raising OnSelectedItem, and the clear button sends a null pick.
        /// </summary>
        public CDalvidexLinkResolverItem LinkResolver
        {
            get
            {
                return m_linkResolver;
            }

            set
            {
                m_linkResolver = value;
                // Recomputing the buttons here makes the clear button appear or disappear as soon
                // as a resolver is attached or removed.
                SetupAppBarButtons();
            }
        }

        /// <summary>
        /// Reports whether the caption is visible; assigning a value has no effect.
        /// </summary>
        public bool HasTitle
        {
            get
            {
                return CaptionProp.Visibility == Visibility.Visible;
            }

            set
            {
                
            }
        }

        /// <summary>
        /// Hides the base Background; reading returns the list's brush, while writing paints the
        /// root grid, the list and the page with the same brush.
        /// </summary>
        public new Brush Background
        {
            get
            {
                return ItemsProp.Background;
            }

            set
            {
                LayoutRootProp.Background = ItemsProp.Background = base.Background = value;
            }
        }

        /// <summary>
        /// Same pattern as Background, but only the list and the page receive the brush, since the
        /// root grid has no Foreground.
        /// </summary>
        public new Brush Foreground
        {
            get
            {
                return ItemsProp.Foreground;
            }

            set
            {
                ItemsProp.Foreground = base.Foreground = value;
            }
        }

        /// <summary>
        /// Fixed cell height read from COLL_CELL_HEIGHT in CreateControls; it stays 0 when the
        /// property is empty, and anything at or below 1e-06 leaves the template cell without a
        /// Height. Each binder also receives it as its Height.
        /// </summary>
        protected double m_dCellHeight;
        /// <summary>
        /// Fixed cell width from COLL_CELL_WIDTH; at or below 1e-06 the template writes
        /// Width="Auto".
        /// </summary>
        private double m_dCellWidth;
        /// <summary>
        /// Created in CreateControls, re-bound and refreshed by RefreshControlsAsync, disposed in
        /// Unload.
        /// </summary>
        protected CDalvidexListDataSource m_listSource;
        /// <summary>
        /// Holds the same delegate that CreateControls assigns to the list source's OnObjectLoaded.
        /// </summary>
        protected ObjectLoaded m_objLoaded;
        /// <summary>
        /// Together with m_strOldSort, records the collection's Filter and Sort before this page
        /// changes them, so that Unload can write them back on the collection.
        /// </summary>
        protected string m_strOldFilter;
        protected string m_strOldSort;
        protected CDalvidexLinkResolverItem m_linkResolver;
        /// <summary>
        /// Unload does its work only while this is true and clears it first, so a repeated Unload
        /// returns at once.
        /// </summary>
        protected bool m_bIsValid;

        /// <summary>
        /// Navigation itself loads nothing; content arrives through the LoadContents overloads.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnBackButtonClick(Object sender, RoutedEventArgs e)
        {
            // The owner tells the actions apart by these literal tokens; the other handlers send
            // ##EDIT##, ##DELETE## and ##ADD##.
            if (OnButtonPressed != null)
                OnButtonPressed("##BACK##", this);
        }

        public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
        {
            // m_coll is read right after the base call, so the base call has to leave it set.
            base.LoadContents(Collection, Mask);

            // Recorded before any sort or filter flyout changes the collection; Unload restores
            // these values.
            m_strOldFilter = m_coll.Filter;
            m_strOldSort = m_coll.Sort;

            // The two Collect calls come before SetupAppBarButtons, whose visibility checks read
            // the counts of m_sortFields and m_filter.
            LoadContents();

            CollectSortFields();
            CollectFilterData();

            SetupAppBarButtons();
        }

        /// <summary>
        /// Starts the layout copy on a thread pool task without waiting for it; CreateControls and
        /// CreateBinderForObject poll m_layout until CopyLayout assigns it.
        /// </summary>
        protected virtual void LoadContents()
        {
            /*
             * Now, just copy values from collection view layout, but only 
             * those entries which are marked visible in lists.
             */
            Task.Run(() =>
             {
                 try
                 {
                     // Blocks the pool thread until the collection's view layout is ready; if
                     // waiting throws, the message is logged and the copy is still attempted.
                     m_coll.ViewLayout.Wait();
                 }
                 catch (Exception e)
                 {
                     LoggerManager.DebugLog(GetType(), e.Message);
                 }

                 CopyLayout();
             });

            /*
             * We need a flag whether to load all data or we should wait for newline fields.
            */
            m_coll.OnObjectLoaded = null; // we can not make sure we would not push two fetches where the second one would fetch nothing
            // The load-all flag is computed before CreateDataSource runs.
            m_bLoadAll = CheckLoadAll();
            CreateDataSource();
        }

        public override void LoadContents(XmlNode MenuItemNode)
        {
            // Unlike the collection overload, this path leaves m_strOldFilter and m_strOldSort as
            // they are, so Unload writes back whatever they already hold.
            base.LoadContents(MenuItemNode);

            LoadContents();

            CollectSortFields();
            CollectFilterData();

            SetupAppBarButtons();
        }

        /// <summary>
        /// Runs in order: wait for the layout, resolve the cell sizes, size the root, set the list
        /// colour, get or build the row template, then bind the data source.
        /// </summary>
        public override async void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            AutoResetEvent layoutWaiter = null;
            // The event is never signalled, so WaitOne(5) acts as a 5 ms sleep that repeats,
            // logging each time, until the background CopyLayout assigns m_layout; the calling
            // thread is held for that time. The event is created only when a wait is needed and
            // disposed afterwards.
            while (m_layout == null)
            {
                if (layoutWaiter == null)
                    layoutWaiter = new AutoResetEvent(false);
                layoutWaiter.WaitOne(5);

                LoggerManager.DebugLog(GetType (), "ListViewPage waiting for layout...");
            }

            if (layoutWaiter != null)
                layoutWaiter.Dispose();


            // Without caller-supplied visual data, CSS data is built for the collection with the
            // edit mask; only its resolution width and height are used below, as references for
            // the cell dimensions.
            if (VisualData == null)
                VisualData = m_uiapp.BuildCssObj(m_coll.OwnerObject, m_propData, m_coll.Name, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;

            {
                string value;
                // The cell size string is converted with the resolution, the available size and
                // the window size as references, with NaN as the last argument; an empty property
                // leaves the field at its earlier value.
                value = m_coll.CollPropertyValue(Utils.COLL_CELL_HEIGHT);
                if (!CStringUtils.IsEmptyString(value))
                    m_dCellHeight = CStringUtils.GetDimesionFromString(value, VisualData.ResolutionHeight, m_dAvailableHeight, Window.Current.Bounds.Height, Double.NaN);

                value = m_coll.CollPropertyValue(Utils.COLL_CELL_WIDTH);
                if (!CStringUtils.IsEmptyString(value))
                    m_dCellWidth = CStringUtils.GetDimesionFromString(value, VisualData.ResolutionWidth, m_dAvailableWidth, Window.Current.Bounds.Width, Double.NaN);
            }

            // Awaited so the root grid is sized to the window before the template is built.
            await Relayout();

            // The list background stays white unless the collection sets PROP_ATTR_BGCOLOR.
            Color color = Colors.White;
            string strTmp;

            strTmp = m_coll.CollPropertyValue(Utils.PROP_ATTR_BGCOLOR);
            if (!CStringUtils.IsEmptyString(strTmp))
                color = ColorFromString.parseColor(strTmp);

            ItemsProp.Background = CDalvidexColorUtils.GetSolidColorBrush(color);
            /*
             * An view can have multiple instances. But, they all should share that same template.
             * So, before create an open-ended situation, where user can create unlimited pages of the same
             * collection, we have to setup a cache for templates we already generated. If we have a template from the
             * same collection name we can simply take it from the cache, which is empty when the application starts.
             */
            string newTemplate = null;
            // The lock serialises access to m_templates; a hit for this collection name skips the
            // whole XML build below.
            lock (m_cacheLocker)
            {
                if (m_templates.TryGetValue(m_coll.Name, out CDalvidexTemplateCache val))
                    newTemplate = val.Value;
            }
            
            // The template is built on a cache miss or when the cached value is empty.
            if (CStringUtils.IsEmptyString(newTemplate))
            {
                XmlDocument doc = new XmlDocument();
                // The default XAML namespace on the root DataTemplate is inherited by every
                // element added below when the document is serialised.
                doc.LoadXml("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'></DataTemplate>");

                XmlNode rootNode = doc.getRootNode();
    
                /*
                 * Cell root
                 */
                XmlNode viewNode = new XmlNode("ListViewItem");
                viewNode.setAttrValue("HorizontalAlignment", "Stretch");
                viewNode.setAttrValue("HorizontalContentAlignment", "Stretch");
                // Binds Tag to the item Key; OnItemsTapped reads it to look the tapped object up
                // in the collection.
                viewNode.setAttrValue("Tag", "{Binding Path=Key}");

                XmlNode gridNode = new XmlNode("Grid");
                gridNode.setAttrValue("HorizontalAlignment", "Stretch");
                // Example: m_dCellWidth of 120 gives Width "120", while the default 0 gives
                // "Auto".
                gridNode.setAttrValue("Width", m_dCellWidth > 1e-06 ? CStringUtils.SafeToString(m_dCellWidth) : "Auto");
                viewNode.AddChild(gridNode);

                if (m_dCellHeight > 1e-06)
                    gridNode.setAttrValue("Height", CStringUtils.SafeToString (m_dCellHeight));

                // Each row paints its own background from the item's ColorView.
                gridNode.setAttrValue("Background", "{Binding Path=ColorView}");

                /*
                 * A logical cell border - for easier differentiation, could only have a StackPanel child
                 */
                string strColorTmp;
                XmlNode logicalCellNode = new XmlNode("Border");
                logicalCellNode.setAttrValue("CornerRadius", "4");
                logicalCellNode.setAttrValue("HorizontalAlignment", "Stretch");
                // Border colour falls back to Black and thickness to 2 when COLL_CELL_BORDER_COLOR
                // or COLL_CELL_BORDER_WIDTH is empty; strColorTmp is reused for both lookups.
                logicalCellNode.setAttrValue("BorderBrush", !CStringUtils.IsEmptyString((strColorTmp = m_coll.CollPropertyValue(Utils.COLL_CELL_BORDER_COLOR)))
                    ? strColorTmp : "Black");
                logicalCellNode.setAttrValue("BorderThickness", !CStringUtils.IsEmptyString((strColorTmp = m_coll.CollPropertyValue(Utils.COLL_CELL_BORDER_WIDTH)))
                    ? strColorTmp : "2");

                rootNode.AddChild(viewNode);


                /*
                 * One row and one column within the cell grid.
                 */
                XmlNode rowDefsNode = new XmlNode("Grid.RowDefinitions");
                gridNode.AddChild(rowDefsNode);
                XmlNode rowDefNode = new XmlNode("RowDefinition"); // only on row for now
                rowDefNode.setAttrValue("Height", "*");
                rowDefsNode.AddChild(rowDefNode);

                XmlNode colDefsNode = new XmlNode("Grid.ColumnDefinitions");
                gridNode.AddChild(colDefsNode);
                XmlNode colDefNode = new XmlNode("ColumnDefinition"); // only one column for now
                colDefNode.setAttrValue("Width", "*");
                colDefsNode.AddChild(colDefNode);


                /*
                 * Main StackPanel only, not a sub grid - since we have only one line per item.
                 */
                XmlNode containerNode = new XmlNode("StackPanel");
                containerNode.setAttrValue("Orientation", "Vertical");
                containerNode.setAttrValue("Grid.Row", "0");
                containerNode.setAttrValue("Grid.Column", "0");
                containerNode.setAttrValue("HorizontalAlignment", "Stretch");

                // The rounded border goes into the grid after the row and column definitions, and
                // the vertical StackPanel becomes its single child.
                gridNode.AddChild(logicalCellNode);
                logicalCellNode.AddChild(containerNode);

                /*
                 * For each entry, we create a nested field layout. If its nested, we add it into the horisontal/vertical 
                 * alignment stuff.
                 */
                XmlNode groupNode = null, viewTemplate = null;
                // Only the first entry of the root layout is used as the row layout, so it needs
                // at least one key; CreateBinderForObject uses the same entry.
                CDalvidexDataLayout viewLayout = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
                if (viewLayout != null)
                {
                    foreach (string keys in viewLayout.OrderedKeys)
                    {
                        CDalvidexDataLayout elem = viewLayout[keys];

                        // newline defaults to true, so each field starts a new group unless it
                        // sets newline false. Example: A (default), B (false), C (default) give
                        // the groups {A, B} and {C}.
                        if (CStringUtils.ParseBoolValue(m_coll.FieldPropertyValue(keys, "newline"), true))
                            groupNode = null;

                        // A field that is not a horizontal layout and joins an existing group with
                        // fewer than two children switches that group to horizontal and
                        // left-aligned. Example: with {A} open, B with newline false turns the
                        // group horizontal before B is added.
                        if (!elem.HorizontalLayout)
                        {
                            if (groupNode != null)
                            {
                                if (groupNode.getChildren ().Count < 2)
                                {
                                    groupNode.setAttrValue("Orientation", "Horizontal");
                                    groupNode.setAttrValue("HorizontalAlignment", "Left");
                                }
                            }
                        }

                        // A new group starts vertical and stretched and is appended to the cell's
                        // main StackPanel.
                        if (groupNode == null)
                        {
                            groupNode = new XmlNode("StackPanel");
                            groupNode.setAttrValue("Orientation", "Vertical");
                            groupNode.setAttrValue("HorizontalAlignment", "Stretch");
                            containerNode.AddChild(groupNode);
                        }

                        // Containers expand recursively through CreateFrame; other fields come
                        // from the view template factory, and a null result adds nothing, which
                        // can leave an empty group.
                        if (elem.IsContainer)
                        {
                            XmlNode frameNode = CreateFrame(elem);

                            groupNode.AddChild(frameNode);
                        }
                        else if ((viewTemplate = CDalvidexViewTemplateFactory.GetViewTemplate(m_uiapp, elem, m_coll, true)) != null)
                        {
                            groupNode.AddChild(viewTemplate);
                        }
                    }
                }

                // A final group holding fewer than two children is reset to vertical and
                // stretched.
                if (groupNode != null)
                {
                    if (groupNode.getChildren().Count < 2)
                    {
                        groupNode.setAttrValue("Orientation", "Vertical");
                        groupNode.setAttrValue("HorizontalAlignment", "Stretch");
                    }
                }

                // Stored only under the collection name, so every later page of a collection with
                // that name reuses this string as it is.
                newTemplate = doc.GetXml();
                lock (m_cacheLocker)
                    m_templates[m_coll.Name] = new CDalvidexTemplateCache() { CollName = m_coll.Name, Value = newTemplate };

                doc = null;
                rootNode = null;


                viewNode = null;
                gridNode = null;
                containerNode = null;
                logicalCellNode = null;

                rowDefsNode = null;
                rowDefNode = null;
                colDefsNode = null;
                colDefNode = null;

                groupNode = null;
                viewTemplate = null;

                viewLayout = null;
            } // end of the XML template generation.

            // The selector gets the template string and the root layout and supplies the item
            // template for every row.
            CDalvidexDataTemplateSelector dts = new CDalvidexDataTemplateSelector();
            dts.Template = newTemplate;
            dts.Layout = m_layout.RootLayout;

            {
                ItemsProp.ItemTemplateSelector = dts;
                ItemsProp.SetBinding(ItemsControl.ItemsSourceProperty, new Binding
                {
                    Source = m_listSource = new CDalvidexListDataSource(m_dataSource, Dispatcher)
                    {
                        OwnerPage = this
                    }
                });

                // Track changes, track objects being loaded when player keep swiping.
                m_listSource.CollectionChanged += OnSourceCollectionChanged;
                // Every object the source reports as loaded gets a list binder, which the
                // template's Binder bindings and the scrolling in OnSourceCollectionChanged depend
                // on.
                m_listSource.OnObjectLoaded = m_objLoaded = CreateBinderForObject;
            }
        }

        /// <summary>
        /// Builds a comma-separated sort expression in list order, with " DESC" after descending
        /// fields. Example: Date descending then Name ascending give "Date DESC,Name"; an empty
        /// list gives an empty string. The result is stored in m_strSort and m_coll.Sort, and the
        /// list is refreshed.
        /// </summary>
        protected void ApplySort(List<CDalvidexPropData> FieldList)
        {
            m_strSort = String.Empty;

            StringBuilder strSort = new StringBuilder();

            foreach (CDalvidexPropData data in FieldList)
            {
                if (strSort.Length > 0)
                    strSort.Append(",");

                strSort.Append(data.PropName);
                if (data.SortState == FieldSortType.SortDescending)
                    strSort.Append(" DESC");
            }

            m_strSort = strSort.ToString();

            m_coll.Sort = m_strSort;
            RefreshControlsAsync(null);
        }

        protected void OnClearButtonClick(Object sender, RoutedEventArgs e)
        {
            // Clearing is possible only in picker mode and reports a null pick to the application.
            if (LinkResolver == null)
                return;

            LinkResolver.Pick = null;
            m_uiapp.ItemPicked(LinkResolver);
        }

        protected void OnEditButtonClick(Object sender, RoutedEventArgs e)
        {
            // The app bars are hidden even when nothing is selected; the edit token goes out only
            // with a selection and a handler.
            HideAppBars();
            if (m_objSelected != null && OnButtonPressed != null)
                OnButtonPressed("##EDIT##", this);
        }

        protected void OnDeleteButtonClick(Object sender, RoutedEventArgs e)
        {
            HideAppBars();
            if (m_objSelected != null && OnButtonPressed != null)
                OnButtonPressed("##DELETE##", this);
        }

        protected void OnAddButtonClick(Object sender, RoutedEventArgs e)
        {
            if (OnButtonPressed != null)
                OnButtonPressed("##ADD##", this);
        }

        /// <summary>
        /// Sets the root grid to the window bounds on the UI thread; the children are expected to
        /// follow from their parent, so they are not touched.
        /// </summary>
        public override async Task Relayout()
        {
            /*
             * We pre-calculate available sizes when the size of main window changes.
             * Also, should faster if we only update the root panel, cause child manager (container) should depend only
             * on its parent and never change its own size constraints.
             */
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    LayoutRootProp.Width = Window.Current.Bounds.Width;
                    LayoutRootProp.Height = Window.Current.Bounds.Height;
                });
        }

        /// <summary>
        /// As an async void method, callers continue before the popup is open; the change is queued
        /// at high priority on the page dispatcher.
        /// </summary>
        public override async void ShowWaitUi()
        {
            /*
             * All changes in visual elements should launch in the UI thread.
             */
            await Dispatcher.RunAsync(CoreDispatcherPriority.High,
                    () =>
                    {
                        WaitUiProp.IsOpen = true;
                    });
        }

        public override async void HideWaitUi()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.High,
                    () =>
                    {
                        WaitUiProp.IsOpen = false;
                    });
        }

        protected void OnItemsTapped(Object sender, TappedRoutedEventArgs e)
        {
            // The selection is cleared first, so a tap that does not land on a row leaves nothing
            // selected.
            m_objSelected = null;

            /*
             * The OriginalSource must be some descendant where its parent claims itself as any cell.
             */

            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            // Climbs the Parent chain from the tapped element to the ListViewItem at the root of
            // the row template, whose Tag holds the item key; reaching a null parent ends the tap.
            while (!(fe is ListViewItem))
            {
                fe = fe.Parent as FrameworkElement;
                if (fe == null)
                {
                    break;
                }
            }

            if (fe == null)
                return;

            if (fe.Tag == null)
                return;

            // Looks the object up by the key's string form; the selected key is kept only when Tag
            // really is a string, and CreateBinderForObject uses it to mark the selected row
            // again.
            CDalvidexDataObject xObject = m_coll[(CStringUtils.SafeToString (fe.Tag))];
            m_objSelected = xObject;

            if (fe.Tag is String)
                m_strSelectedKey = CStringUtils.SafeToString (fe.Tag);
            else
                m_strSelectedKey = null;

            /*
             * If this page is requested by any link resolver route, we should return the result immediatelly. Otherwise, just handle the
             * OnSelectedItem event and let the application do its job.
             */
            if (LinkResolver != null)
            {
                // In picker mode the tapped object, which may be null if the key is not found,
                // goes straight to the resolver without the wait UI or OnSelectedItem.
                LinkResolver.Pick = xObject;
                m_uiapp.ItemPicked(LinkResolver);
                return;
            }

            // The wait UI is opened before OnSelectedItem receives the collection and the raw Tag.
            ShowWaitUi();
            if (OnSelectedItem != null)
                OnSelectedItem(m_coll, fe.Tag);
        }

        /// <summary>
        /// Runs for every object the list source loads; an item that already has a binder is
        /// skipped, so repeated loads do not replace it.
        /// </summary>
        protected void CreateBinderForObject(IDalvidexDataHolder Item)
        {
            /*
             * Once the object has been loaded, we must immediatelly create the binder
             * since the ObjectLoaded is still in the critical section... but cause
             * we do not want to hold that critical section up until all binders are 
             * created (in case we have long list loaded), we do the critical section 
             * per separate item - which is very quick.
             */
            if (Item.Binder != null)
                return;

            /*
             * Here we may get an problem: the task list might not be constructed yet, so
             * wait for the layout to be loaded.
             */
            while (m_layout == null)
                CDalvidexThreadingUtils.Wait(1);

            // Polls in 1 ms steps until CopyLayout has assigned m_layout, then waits on the layout
            // itself.
            m_layout.Wait();

            CDalvidexDataLayout layout = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];

            CDalvidexUiListAttrBinder binder;
            Item.Binder = binder = new CDalvidexUiListAttrBinder(m_uiapp, Item,
                    layout, DalvidexUtils.Utils.MASK_LIST_VISIBLE);

            // Ordinal key match restores the selection on reload; OnSourceCollectionChanged then
            // scrolls such an item into view.
            if (!CStringUtils.IsEmptyString(m_strSelectedKey))
            {
                if (m_strSelectedKey.Equals(Item.Key, StringComparison.Ordinal))
                    binder.IsSelected = true;
            }

            // Width is NaN unless set explicitly, in which case the page's current ActualWidth is
            // used for the binder.
            if (!Double.IsNaN(Width))
                binder.Width = Width;
            else
                binder.Width = ActualWidth;

            binder.Height = m_dCellHeight;
            binder.BackgroundCompanyColor = m_uiapp.CompanyBakColor;
            binder.ForegroundCompanyColor = m_uiapp.CompanyForeColor;
        }

        /// <summary>
        /// The attribute on m_xcollPropsNode wins; when it is missing or empty the collection
        /// property is used, and false is the default. Example: empty attribute and property "true"
        /// give true.
        /// </summary>
        protected bool CheckLoadAll()
        {
            string strValue = null;
            if (m_xcollPropsNode != null) // obsolate, both should be available, yet...
                strValue = m_xcollPropsNode.getAttrValue(DalvidexUtils.Utils.COLL_LOADALL);

            if (CStringUtils.IsEmptyString(strValue))
                strValue = m_coll.CollPropertyValue(DalvidexUtils.Utils.COLL_LOADALL);

            return CStringUtils.ParseBoolValue(strValue, false);
        }

        protected void CopyLayout()
        {
            // Keeps only the layout entries visible in lists; CreateControls and
            // CreateBinderForObject wait for this assignment.
            m_layout = m_coll.ViewLayout.Clone(DalvidexUtils.Utils.MASK_LIST_VISIBLE);
        }

        protected CDalvidexFilterPage CreateFilterPage()
        {
            // The filter page edits the same m_filter object that SetupAppBarButtons counts.
            return new CDalvidexFilterPage() { FilterData = m_filter };
        }

        protected void OnClickSortButton(object sender, RoutedEventArgs e)
        {
            // Each opening starts from an empty sort list and every combo at its first entry, so a
            // sort applied earlier is not shown and must be chosen again.
            List<CDalvidexPropData> lstSort = new List<CDalvidexPropData>();

            Flyout f = new Flyout();
            Border frame;
            StackPanel stack = new StackPanel() as StackPanel;
            {
                stack.Orientation = Orientation.Vertical;

                frame = new Border() as Border;
                {
                    frame.HorizontalAlignment = HorizontalAlignment.Stretch;
                    frame.VerticalAlignment = VerticalAlignment.Stretch;
                    frame.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
                    frame.BorderThickness = new Thickness(2);
                    frame.Margin = new Thickness(1);
                    frame.Background = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
                }

                frame.Child = stack;

                foreach (CDalvidexPropData data in m_sortFields)
                {
                    StackPanel item = new StackPanel() as StackPanel;
                    {
                        item.Orientation = Orientation.Horizontal;
                        item.HorizontalAlignment = HorizontalAlignment.Right;
                        item.Margin = new Thickness(0, 0, 0, 2);

                        TextBlock title = new TextBlock() as TextBlock;
                        {
                            title.Text = data.PropTitle;
                            title.Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
                            title.FontSize = 14;
                        }

                        item.Children.Add(title);

                        ComboBox combo = new ComboBox() as ComboBox;
                        combo.FontFamily = new FontFamily("Segoe UI Symbol");
                        combo.Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
                        combo.Tag = data;
                        // By the switch below, index 0 takes the field out of the sort, 1 sorts
                        // ascending and 2 descending.
                        combo.Items.Add('\xe10a'); // NE;
                        combo.Items.Add('\xe1c7'); // Asc;
                        combo.Items.Add('\xe1c6'); // Desc;

                        combo.SelectedIndex = 0;

                        item.Children.Add(combo);
                        stack.Children.Add(item);

                        combo.SelectionChanged += (s, a) =>
                            {
                                // Fields enter lstSort in the order they are first chosen, and
                                // that order is the sort priority. Changing a chosen field between
                                // ascending and descending keeps its place and only updates
                                // SortState, which is written on the shared m_sortFields entry as
                                // soon as the choice is made.
                                CDalvidexPropData p = (combo.Tag as CDalvidexPropData);
                                switch (combo.SelectedIndex)
                                {
                                    case 0:
                                        {
                                            if (lstSort.Contains(p))
                                                lstSort.Remove(p);
                                            break;
                                        }
                                    case 1:
                                        {
                                            p.SortState = FieldSortType.SortAscending;
                                            if (!lstSort.Contains(p))
                                                lstSort.Add(p);
                                            break;
                                        }
                                    case 2:
                                        {
                                            p.SortState = FieldSortType.SortDescending;
                                            if (!lstSort.Contains(p))
                                                lstSort.Add(p);
                                            break;
                                        }
                                }
                            };
                    }
                }

                StackPanel box = new StackPanel();
                {
                    box.Orientation = Orientation.Horizontal;
                    box.HorizontalAlignment = HorizontalAlignment.Center;

                    Button button = new Button() as Button;
                    {
                        button.FontFamily = new FontFamily("Segoe UI Symbol");
                        button.Content = '\xe081'; // Check
                        button.Margin = new Thickness(3, 0, 0, 3);

                        button.Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.DarkGreen);
                        button.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
                        button.BorderThickness = new Thickness(2);

                        // The check button applies the collected list and closes the flyout; the
                        // other button only closes it.
                        button.Click += (s, a) =>
                        {
                            ApplySort (lstSort);
                            f.Hide();
                        };
                    }

                    box.Children.Add(button);

                    button = new Button() as Button;
                    {
                        button.FontFamily = new FontFamily("Segoe UI Symbol");
                        button.Content = '\xe0a4'; // Cancel
                        button.Margin = new Thickness(3, 0, 0, 3);

                        button.Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Red);
                        button.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
                        button.BorderThickness = new Thickness(2);

                        button.Click += (s, a) =>
                        {
                            f.Hide();
                        };
                    }

                    box.Children.Add(button);
                }

                stack.Children.Add(box);
            }

            f.Content = frame;
            f.Placement = FlyoutPlacementMode.Top;

            // A new flyout is attached to the sort button on every click, replacing the one
            // before.
            FlyoutBase.SetAttachedFlyout(SortButtonProp, f);
            FlyoutBase.ShowAttachedFlyout(SortButtonProp);
        }


        protected void OnClickFilterButton(object sender, RoutedEventArgs e)
        {
            CDalvidexFilterPage p = CreateFilterPage();

            Flyout f = new Flyout();

            // The MaxWidth setter of the FlyoutPresenterStyle1 resource is kept equal to the
            // current window width so the filter flyout can span the window.
            var width = Window.Current.Bounds.Width;
            // Width may change, thus we must re-update MaxWidth at every call...
            bool changed = false;
            var itemStyle = Application.Current.Resources["FlyoutPresenterStyle1"] as Windows.UI.Xaml.Style;
            try
            {
                // Each MaxWidth setter whose value differs from the window width is removed, and
                // one with the current width is added only after such a removal; if the style has
                // no MaxWidth setter, none is added. Example: 800 with a 1024 wide window becomes
                // 1024. Errors are logged and the style is still used.
                foreach (var item in itemStyle.Setters.Cast<Setter>().Where(item => item.Property == FrameworkElement.MaxWidthProperty))
                {
                    if (CNumberUtils.SafeToDouble (item.Value) != width)
                    {
                        itemStyle.Setters.Remove(item);
                        changed = true;
                    }
                }

                if (changed)
                    itemStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, width));
            }
            catch (Exception ex2)
            {
                LoggerManager.DebugLog(GetType(), "Style modification error: {0}", ex2.Message);
            }

            f.FlyoutPresenterStyle = itemStyle;
            // Applying writes the generated filter string to the collection, closes the flyout and
            // both app bars, refreshes the list and unloads the filter page.
            p.ApplyFilter += (s, a) =>
                {
                    string filter = p.FilterData.GenerateFilterString();

                    m_coll.Filter = filter;
                    f.Hide();

                    if (TopAppBar != null)
                        TopAppBar.IsOpen = false;
                    if (BottomAppBar != null)
                        BottomAppBar.IsOpen = false;

                    RefreshControlsAsync(null);
                    p.Unload();
                };

            // Dismissing closes the same elements but leaves the collection filter unchanged.
            p.DismissFilter += (s, a) =>
                {
                    f.Hide();

                    if (TopAppBar != null)
                        TopAppBar.IsOpen = false;
                    if (BottomAppBar != null)
                        BottomAppBar.IsOpen = false;

                    p.Unload();
                };

            f.Content = p;
            f.Placement = FlyoutPlacementMode.Top;

            FlyoutBase.SetAttachedFlyout(FilterButtonProp, f);
            FlyoutBase.ShowAttachedFlyout(FilterButtonProp);
        }

        protected void OnSourceCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            // For added rows, scrolls to the first one whose binder is marked selected; this reads
            // Binder on every new item, relying on CreateBinderForObject having run for it.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                int nCount = m_listSource.Count;
                foreach (IDalvidexDataHolder itm in e.NewItems)
                {
                    if (itm.Binder.IsSelected)
                    {
                        ItemsProp.ScrollIntoView(itm);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a frame for a container layout: a Border holding a StackPanel whose alignments,
        /// size and background bind to the Binder indexer keyed by the property name. Example: the
        /// name Address gives "{Binding Path=Binder[Address.Width]}".
        /// </summary>
        protected XmlNode CreateFrame(CDalvidexDataLayout Layout)
        {
            XmlNode node = new XmlNode("Border");
            node.setAttrValue("BorderBrush", "Red");

            /*
             * Create the logical container for a frame - with bound
             * width, height and alignments.
             */
            string key = Layout.PropData.PropName;

            XmlNode panel = new XmlNode("StackPanel");
            panel.setAttrValue("Background", "Transparent");
            panel.setAttrValue("Orientation", "Vertical");
            panel.setAttrValue("HorizontalAlignment", "{Binding Path=Binder[" + key + ".HorizontalAlignment]}");
            panel.setAttrValue("Margin", "0");
            panel.setAttrValue("Width", "{Binding Path=Binder[" + key + ".Width]}");
            panel.setAttrValue("Height", "{Binding Path=Binder[" + key + ".Height]}");
            panel.setAttrValue("VerticalAlignment", "{Binding Path=Binder[" + key + ".VerticalAlignment]}");
            panel.setAttrValue("Background", "{Binding Path=Binder[" + key + ".Background]}");
            panel.setAttrValue("Grid.Column", "0");

            node.AddChild(panel);

            /*
             * Create the fields inside
             */
            XmlNode hPanel = null;
            // Row rule: a field that is not a horizontal layout opens a new horizontal row, a
            // horizontal field joins the current row, and a container joins the current row and
            // closes it unless it is horizontal. Example: A (vertical), B (horizontal), C
            // (vertical) give the rows {A, B} and {C}.
            foreach (string childKey in Layout.OrderedKeys)
            {
                CDalvidexDataLayout child = Layout[childKey];
                if ( !child.IsContainer && !child.HorizontalLayout)
                    hPanel = null;

                if (hPanel == null)
                {
                    hPanel = new XmlNode("StackPanel");
                    hPanel.setAttrValue("Orientation", "Horizontal");
                    hPanel.setAttrValue("HorizontalAlignment", "Left");
                    panel.AddChild(hPanel);
                }

                if (child.IsContainer)
                {
                    // Nested containers recurse, so frames can nest as deeply as the layout does.
                    XmlNode childFrame = CreateFrame(child);
                    hPanel.AddChild(childFrame);
                }
                else
                {
                    XmlNode value;

                    if ((value = CDalvidexViewTemplateFactory.GetViewTemplate(m_uiapp, child, m_coll, true)) != null)
                    {
                        hPanel.AddChild(value);
                    }
                }

                if (child.IsContainer && !child.HorizontalLayout)
                    hPanel = null;
            }

            return node;
        }

        /// <summary>
        /// FieldList is not read; the whole list is rebuilt.
        /// </summary>
        public override void RefreshControlsAsync(List<string> FieldList)
        {
            ShowWaitUi();

            if (m_listSource != null)
            {
                // Setting ItemsSource to null and back makes the ListView drop and rebind all rows
                // before the source refreshes its data; the wait UI show and hide calls are both
                // queued on the dispatcher.
                ItemsProp.ItemsSource = null;
                ItemsProp.ItemsSource = m_listSource;

                m_listSource.Refresh();
            }

            HideWaitUi();
        }

        protected virtual void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WaitUiProp != null)
            {
                Rect bounds = Window.Current.Bounds;
                // Centres a 64-pixel square: a 1024 by 768 window gives offsets 480 and 352.
                WaitUiProp.HorizontalOffset = (bounds.Width - 64) / 2;
                WaitUiProp.VerticalOffset = (bounds.Height - 64) / 2;
            }
        }

        protected override void SetupAppBarButtons()
        {
            // Nothing is set up before a collection is loaded.
            if (m_coll == null)
                return;

            // A collection with an owner object gets no edit, filter or sort buttons at all.
            if (m_coll.OwnerObject != null)
            {
                /*
                 * This page is opened for a property collection, such as PoiExtSource.Args
                 * or similar. Such page does not have any possible edit mask or filter
                 * capabilities.
                 */
                HideAndDisableAppBars();
                return;
            }

            // Each button shows only when its bit is in m_nEditMask. Example: a mask with only
            // MENU_MASK_ADD shows Add and hides Edit and Delete.
            AddButtonProp.Visibility = (m_nEditMask & DalvidexUtils.Utils.MENU_MASK_ADD) == 0
                ? Visibility.Collapsed : Visibility.Visible;
            EditButtonProp.Visibility = (m_nEditMask & DalvidexUtils.Utils.MENU_MASK_EDIT) == 0
                ? Visibility.Collapsed : Visibility.Visible;
            DeleteButtonProp.Visibility = ((m_nEditMask & DalvidexUtils.Utils.MENU_MASK_DELETE) == 0)
                ? Visibility.Collapsed : Visibility.Visible;

            if (m_filter != null)
            {
                // Filter shows only with the MENU_MASK_FILTRAR bit and at least one filter entry;
                // sort likewise needs MENU_MASK_SORT and at least one sort field.
                FilterButtonProp.Visibility = ((m_nEditMask & DalvidexUtils.Utils.MENU_MASK_FILTRAR) == 0)
                    || m_filter.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                FilterButtonProp.Visibility = Visibility.Collapsed;
            }

            SortButtonProp.Visibility = ((m_nEditMask & DalvidexUtils.Utils.MENU_MASK_SORT) == 0)
                || m_sortFields.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            ClearButtonProp.Visibility = (LinkResolver != null ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Visual properties set by name are ignored on this page.
        /// </summary>
        public override void SetVisualProperty(string Name, Object Value)
        {

        }

        public override void Unload()
        {
            if (!m_bIsValid)
                return;

            m_bIsValid = false;

            // Each step has its own try block, so a failure in one still lets the later steps run:
            // restore the recorded filter and sort, detach the ListView, then dispose the list
            // source.
            try
            {
                m_coll.Filter = m_strOldFilter;
                m_coll.Sort = m_strOldSort;
            }
            catch
            {

            }

            try
            {
                ItemsProp.ItemsSource = null;
            }
            catch
            {

            }

            try
            {
                m_listSource.Dispose();
            }
            catch
            {

            }

            LoggerManager.DebugLog(GetType(), "DalvidexListViewPage::Unload ()");
        }
    }
}
