/*
 * Shows one of the host object's data collections inside a bordered box with an optional add,
 * edit, delete and refresh toolbar, and picks the page that renders the collection from the CSS
 * view mode or class id. CreateView works out the box size and margins from the CSS object against
 * the parent and screen sizes, then fetches the collection. CreateItemList builds the page on the
 * UI dispatcher through DoCreateItemList. The page is kept in m_list, placed inside contents,
 * loaded with the collection and sized through SetVisualProperty, and SetContentsBackground gives
 * it colours and a background image that may be scaled. Selections come back through
 * OnListItemSelected, toolbar clicks become command strings sent to the app, Refresh re-reads lock
 * state, background and filter, and Unload releases the page and collection and removes the button
 * handlers.
 */
namespace Dalvidex.Ui.Common.Controls
{
    using System;
    using Dalvidex.Css;
    using Dalvidex.Runtime.Core;
    using Dalvidex.DalvidexUtils;

    public sealed partial class CDalvidexContentControl : CDalvidexUiXamlControl, IDalvidexContentControl, IBinderContentControl
    {
        /// <summary>
        /// Passes default as the app to the base constructor; the other constructor takes the app
        /// explicitly. Both must call InitializeComponent before ConnectEvents, because the buttons
        /// that the handlers attach to exist only once the XAML has loaded.
        /// </summary>
        public CDalvidexContentControl()
        : base(default)
        {
            this.InitializeComponent();
            this.ConnectEvents();
        }

        /// <summary>
        /// Attaches one handler to each of the four toolbar buttons. DisconnectEvents removes the
        /// same four, so any handler added here needs its matching removal there.
        /// </summary>
        private void ConnectEvents()
        {
            // Wire up events to controls should occur after XAML has been
            // initialized when components are instantiated via XAML.
            this.AddButton.Click += new Windows.UI.Xaml.RoutedEventHandler(this.AddButton_Click);       
            this.DeleteButton.Click += new Windows.UI.Xaml.RoutedEventHandler(this.DeleteButton_Click);      
            this.EditButton.Click += new Windows.UI.Xaml.RoutedEventHandler(this.EditButton_Click);
            this.RefreshButton.Click += new Windows.UI.Xaml.RoutedEventHandler(this.RefreshButton_Click);
        }

        /// <summary>
        /// Removal works with a new delegate instance because delegates compare equal by target and
        /// method. Unload calls this method.
        /// </summary>
        private void DisconnectEvents()
        {
            this.AddButton.Click -= new Windows.UI.Xaml.RoutedEventHandler(this.AddButton_Click);
            this.DeleteButton.Click -= new Windows.UI.Xaml.RoutedEventHandler(this.DeleteButton_Click);
            this.EditButton.Click -= new Windows.UI.Xaml.RoutedEventHandler(this.EditButton_Click);
            this.RefreshButton.Click -= new Windows.UI.Xaml.RoutedEventHandler(this.RefreshButton_Click);
        }

        /// <summary>
        /// Builds the hosted page only when CreateView found a collection; otherwise the box stays
        /// empty. The work is queued on the UI dispatcher at normal priority, and any exception
        /// from DoCreateItemList is caught and dropped, so CreateView still goes on to set
        /// visibility.
        /// </summary>
        private async System.Threading.Tasks.Task CreateItemList(
            double width,
            double height)
        {
            if (this.m_coll != null)
            {
                // The handler is an async lambda passed where a plain dispatched handler is
                // expected, so awaiting RunAsync completes once the handler first yields, not when
                // DoCreateItemList has finished.
                await this.Dispatcher.RunAsync(
                    Windows.UI.Core.CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        await this.DoCreateItemList(width, height);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        /// <summary>
        /// After DoCreateItemList has run, this is the page held in m_list.
        /// </summary>
        public Windows.UI.Xaml.UIElement ContentVisualChild
        {
           get
           {
                return this.contents.Child;
           }
        }

        /// <summary>
        /// Re-encodes an image stream at exactly width by height pixels into a new in-memory
        /// stream. The transcoding encoder keeps the source format, the scale sets the target size,
        /// and the bounds crop from the origin to that same size, so nothing is cut away. The uint
        /// casts truncate fractions, so 299.7 becomes 299. Returns null when flushing fails, and
        /// the caller then keeps the unscaled image.
        /// </summary>
        private async System.Threading.Tasks.Task<Windows.Storage.Streams.IRandomAccessStream> ResizeBitmapAsync(
            Windows.Storage.Streams.IRandomAccessStream source,
            double width,
            double height)
        {
            Windows.Graphics.Imaging.BitmapDecoder Decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
            Windows.Storage.Streams.InMemoryRandomAccessStream tempImageStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            Windows.Graphics.Imaging.BitmapEncoder Encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateForTranscodingAsync(tempImageStream, Decoder);

            Encoder.BitmapTransform.ScaledWidth = (uint)width;
            Encoder.BitmapTransform.ScaledHeight = (uint)height;

            Windows.Graphics.Imaging.BitmapBounds bounds = new Windows.Graphics.Imaging.BitmapBounds();
            bounds.Height = (uint)height;
            bounds.Width = (uint)width;
            bounds.X = 0;
            bounds.Y = 0;

            Encoder.BitmapTransform.Bounds = bounds;

            try
            {
                await Encoder.FlushAsync();
            }
            catch
            {
                return null;
            }

            // Rewinds so that the caller's BitmapImage.SetSource reads the encoded data from its
            // start and not from its end.
            tempImageStream.Seek(0);
            return tempImageStream;
        }

        private void AddButton_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            this.OnAddButtonClick();
        }

        private void EditButton_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            this.OnEditButtonClick();
        }

        private void DeleteButton_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            this.OnDeleteButtonClick();
        }

        /// <summary>
        /// Calls Refresh directly and not through an On...Click method, so it doesn't check
        /// m_bEnabled and also works on a locked control.
        /// </summary>
        private void RefreshButton_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            this.Refresh();
        }


        /// <summary>
        /// Asks the hosted page to redraw one row by index. Does nothing before DoCreateItemList
        /// has created the page, or after Unload has cleared it.
        /// </summary>
        public void refreshContentRow(int idx)
        {
            if (this.m_list != null)
            {
                this.m_list.refreshItem(idx);
            }
        }

        /// <summary>
        /// A hosted map draws the route between the two points; other contents ignore it.
        /// </summary>
        public async void refreshViewEventData(string latitudTarget, string longitudTarget, string latitudOrigen, string longitudOrigen)
        {
            if (this.m_list is CDalvidexMapsPageBase maps)
                await maps.DrawMapRouteAsync(latitudTarget, longitudTarget, latitudOrigen, longitudOrigen);
        }

        /// <summary>
        /// Bit mask of allowed commands that SetupToolbarButtons tests. The value -1 sets every bit
        /// until CreateView copies in the CSS edit mask.
        /// </summary>
        private int m_nEditMask = -1;
        /// <summary>
        /// Collection that Host.Contents returns for the CSS contents name. While it is null,
        /// CreateItemList builds nothing.
        /// </summary>
        private CDalvidexDataCollection m_coll = null;

        #region m_list
        /// <summary>
        /// Page that renders the collection. DoCreateItemList chooses its concrete type from the
        /// view mode or the class id.
        /// </summary>
        private CDalvidexMultipleItemViewPage m_list = null;
        #endregion

        #region m_selectedItem
        /// <summary>
        /// Raw key or index that the page passes on selection. GetSelectedItem uses a string as a
        /// key and anything else as an index.
        /// </summary>
        private object m_selectedItem = null;
        #endregion

        #region m_strBakImage
        /// <summary>
        /// Name of the background image applied last, so SetContentsBackground reloads the image
        /// only when the name changes.
        /// </summary>
        private string m_strBakImage = null;
        #endregion

        #region m_cssObj
        /// <summary>
        /// CreateView builds this once and then reuses it; Refresh updates its dynamic properties
        /// in place.
        /// </summary>
        private CDalvidexCssContent m_cssObj = null;
        #endregion

        #region m_bAllowEdit
        /// <summary>
        /// Value of the EditInRow attribute. It is passed to pages that take an edit flag, and when
        /// true it stops a selection from triggering the edit command.
        /// </summary>
        private bool m_bAllowEdit = false;
        #endregion

        #region m_strCntFilter
        /// <summary>
        /// Link filter seen at the last load or refresh. Refresh compares the current filter
        /// against it to detect a change.
        /// </summary>
        private string m_strCntFilter = null;
        #endregion

        #region m_bEnabled
        /// <summary>
        /// False when the layout, the owner or the lock property disables the control. It gates the
        /// add and delete buttons and their commands.
        /// </summary>
        private bool m_bEnabled = true;
        #endregion

        #region m_bAllowView
        /// <summary>
        /// Copied from the CSS AllowView flag. It keeps the edit button visible even when the mask
        /// lacks the edit bit.
        /// </summary>
        private bool m_bAllowView = false;
        #endregion

        #region m_dControlWidth
        /// <summary>
        /// Resolved control width. It stays NaN when neither the CSS nor the parent or screen gives
        /// one, and SetContentsBackground treats NaN as -1.
        /// </summary>
        private double m_dControlWidth = Double.NaN;
        #endregion

        #region m_dControlHeight
        private double m_dControlHeight = Double.NaN;
        #endregion

        #region m_bStretchHeight
        /// <summary>
        /// Cleared when the CSS height is exactly "100%". The background image is then shrunk only
        /// when it is taller than the control, instead of always being fitted to the control's
        /// height.
        /// </summary>
        private bool m_bStretchHeight = true;
        #endregion

        #region m_bStretchWidth
        /// <summary>
        /// Cleared when the CSS width is exactly "100%". The background image is then shrunk only
        /// when it is wider than the control, instead of always being fitted to the control's
        /// width.
        /// </summary>
        private bool m_bStretchWidth = true;
        #endregion

        public CDalvidexContentControl(CDalvidexWrtAppBase UiApp)
        : base(UiApp)
        {
            this.InitializeComponent();
            this.ConnectEvents();
        }

        /// <summary>
        /// The setter ignores any assignment. Reading returns the same collection as
        /// DataCollection.
        /// </summary>
        public override Object Value
        {
            set
            {
            }
            get
            {
                return this.m_coll;
            }
        }

        public CDalvidexDataCollection DataCollection
        {
            get
            {
                return this.m_coll;
            }
        }

        #region Background
        /// <summary>
        /// Hides the inherited Background. Once a page exists, the brush is read from and written
        /// to the page instead of this control; before that, the base property is used.
        /// </summary>
        public new Windows.UI.Xaml.Media.Brush Background
        {
            get
            {
                if (this.m_list == null)
                {
                    return base.Background;
                }

                return ((Windows.UI.Xaml.Controls.Control)this.m_list).Background;
            }
            set
            {
                if (this.m_list == null)
                {
                    base.Background = value;
                }
                else
                {
                    ((Windows.UI.Xaml.Controls.Control)this.m_list).Background = value;
                }
            }
        }
        #endregion

        #region EditMask
        /// <summary>
        /// A new value changes which buttons the next SetupToolbarButtons call shows, but
        /// CreateView overwrites it with the CSS mask.
        /// </summary>
        public int EditMask
        {
            get
            {
                return this.m_nEditMask;
            }
            set
            {
                this.m_nEditMask = value;
            }
        }
        #endregion

        /// <summary>
        /// Left empty; the constructors attach the button handlers instead.
        /// </summary>
        public override void Wire()
        {
        }

        /// <summary>
        /// Lays out the control from its CSS object and then builds the page. The steps run in this
        /// order: base setup, CSS object, enabled state, width and height, collection and edit
        /// mask, margins, page creation, visibility. Any exception is logged and the remaining
        /// steps are skipped, which can leave the control without a page. Because the method is
        /// async void, callers can't await the page build.
        /// </summary>
        public override async void CreateView(
            IEditBaseContent Parent, 
            CDalvidexDataObject Host, 
            CDalvidexDataLayout Layout, 
            bool Start, 
            bool End, 
            bool Last, 
            bool DisableEdit, 
            Double ParentWidth, 
            Double ParentHeight, 
            Double ScreenWidth, 
            Double ScreenHeight, 
            int Factor,
            string ParentAlign)
        {
            try
            {
                base.CreateView(
                   Parent,
                   Host,
                   Layout,
                   Start,
                   End,
                   Last,
                   DisableEdit, ParentWidth, ParentHeight, ScreenWidth, ScreenHeight, Factor, ParentAlign);

                // after base.createView need to reassign the css object for User Framework
                if (this.m_cssObj == null)
                {
                    this.m_cssObj = this.m_uiapp.BuildCssObj(
                    Host,
                     this.m_propData,
                     this.m_strPropName,
                     Utils.MASK_EDIT_VISIBLE,
                     typeof(CDalvidexCssContent)) as CDalvidexCssContent;
                }

                // The control is enabled only when neither the layout, nor the owner, nor the lock
                // property disables it.
                this.m_bEnabled = !this.m_layout.IsDisabled && !this.IsOwnerDisabled && !this.m_bLocked;
                this.m_bAllowView = this.m_cssObj.AllowView;

                double width;
                String strWidth = this.m_cssObj.Width;

                // Only an exact, case-sensitive "100%" turns off width stretching for the
                // background image; any other spelling leaves it on.
                if (strWidth.Equals("100%", StringComparison.Ordinal))
                {
                    this.m_bStretchWidth = false;
                }

                width = CStringUtils.GetDimesionFromString(
                    strWidth,
                    this.m_cssObj.ResolutionWidth,
                    this.m_dParentWidth,
                    this.m_dScreenWidth,
                    Double.NaN);

                double height;
                String strHeight = this.m_cssObj.Height;

                if (strHeight.Equals("100%", StringComparison.Ordinal))
                {
                    this.m_bStretchHeight = false;
                }

                // Height starts unresolved. Below, both NaN and negative values count as
                // unresolved.
                height = Double.NaN;
                Double dParentHeight = this.m_dParentHeight;
                IDalvidexFramePage framePage = this.m_ownerPage;

                // When this control's parent height is unknown, walks up the owning frame pages
                // until one reports a height; a NaN parent inside a frame of 600 gets 600. The
                // loop stops at the top frame and leaves NaN if no frame has a height.
                while (Double.IsNaN(dParentHeight) && framePage != null)
                {
                    dParentHeight = framePage.Height;
                    framePage = framePage.ParentFrame;
                }

                // An empty CSS height skips resolution and leaves height NaN for the fallback
                // below.
                if (!CStringUtils.IsEmptyString(strHeight))
                {
                    height = CStringUtils.GetDimesionFromString(
                    strHeight,
                    this.m_cssObj.ResolutionHeight,
                    dParentHeight,
                    this.m_dScreenHeight,
                    Double.NaN);
                }

                // When no usable CSS height exists, takes the whole parent height, or the screen
                // height when the parent has none, so a parent of 500 gives 500. If neither is
                // positive, height stays unresolved and the later height steps are skipped.
                if ((height < 0 || Double.IsNaN(height)) && 
                    (dParentHeight > 0 || this.m_dScreenHeight > 0))
                {
                    Int32 lineCount = this.m_cssObj.Lines;

                    double lineHeight = dParentHeight > 0 ?
                                        dParentHeight : this.m_dScreenHeight;

                    height = lineHeight;

                    if (lineCount < 8)
                    {
                        lineHeight /= 2;
                    }
                }

                // Stored before the fallbacks. A negative CSS width is replaced below, while a NaN
                // width stays NaN.
                this.m_dControlWidth = width;
                this.m_dControlHeight = height;

                // A negative width falls back to the parent width, or to the screen width when the
                // parent has none. NaN is not negative, so a NaN width leaves the contents width
                // automatic.
                if (width < 0)
                {
                    if (this.m_dParentWidth > 0 || ScreenWidth > 0)
                    {
                        this.m_dControlWidth = width =
                        this.m_dParentWidth > 0 ?
                        this.m_dParentWidth : this.m_dScreenWidth;
                    }
                }

                // The contents border takes a width only when it is positive.
                if (width > 0)
                {
                    this.contents.Width = width;
                }

                string strCntName = this.m_cssObj.ContentsName;
                // Fetches the collection named by the CSS. CreateItemList skips page creation when
                // this is null.
                this.m_coll = Host.Contents(strCntName);
                this.m_nEditMask = this.m_cssObj.EditMask;

                // A positive height sizes both the root and the contents border. DoCreateItemList
                // later shrinks contents to make room for the toolbar.
                if (height > 0)
                {
                    this.LayoutRoot.Height = height;
                    this.contents.Height = this.m_dControlHeight = height;
                }

                // Each margin stays 0 unless the CSS gives it. Left and right resolve against
                // widths, top and bottom against heights.
                Double left = 0;
                Double top = 0;
                Double right = 0;
                Double bottom = 0;

                if (!CStringUtils.IsEmptyString(this.m_cssObj.lMargin))
                {
                    left = CStringUtils.GetDimesionFromString(
                               this.m_cssObj.lMargin,
                               this.m_cssObj.ResolutionWidth,
                               this.m_dParentWidth,
                               this.m_dScreenWidth,
                               Double.NaN);
                }

                if (!CStringUtils.IsEmptyString(this.m_cssObj.tMargin))
                {
                    top = CStringUtils.GetDimesionFromString(
                               this.m_cssObj.tMargin,
                               this.m_cssObj.ResolutionHeight,
                               this.m_dParentHeight,
                               this.m_dScreenHeight,
                               Double.NaN);
                }

                if (!CStringUtils.IsEmptyString(this.m_cssObj.rMargin))
                {
                    right = CStringUtils.GetDimesionFromString(
                               this.m_cssObj.rMargin,
                               this.m_cssObj.ResolutionWidth,
                               this.m_dParentWidth,
                               this.m_dScreenWidth,
                               Double.NaN);
                }

                if (!CStringUtils.IsEmptyString(this.m_cssObj.bMargin))
                {
                    bottom = CStringUtils.GetDimesionFromString(
                               this.m_cssObj.bMargin,
                               this.m_cssObj.ResolutionHeight,
                               this.m_dParentHeight,
                               this.m_dScreenHeight,
                               Double.NaN);
                }

                Windows.UI.Xaml.Thickness thick = new Windows.UI.Xaml.Thickness(left, top, right, bottom);
                this.LayoutRoot.Margin = thick;

                // Runs after sizing because DoCreateItemList reads the contents width and height
                // to size the page.
                await this.CreateItemList(width, height);

                // A hidden layout collapses the control so it takes no space, and Refresh then
                // skips its visible-only work.
                this.Visibility = this.m_layout.IsHidden ? 
                    Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible;

            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(
                    this.GetType(),
                    "DalvidexContentControl::CreateView error: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Creates the page for the collection and connects it. The view mode is compared ignoring
        /// case. Each special mode collapses the toolbar, and every mode except expanview also
        /// clears handlesShowToolbar, so the CSS ShowToolbar flag can't bring the toolbar back.
        /// Unknown modes get the default contents page. With no view mode, a matching class id
        /// picks the planning page and anything else the default page. The page is then loaded,
        /// sized, styled and given its controls, in that order.
        /// </summary>
        private async System.Threading.Tasks.Task DoCreateItemList(
            double width, 
            double height)
        {
            // Reads EditInRow as a boolean, with false as the default value.
            this.m_bAllowEdit = CStringUtils.ParseBoolValue(
                this.m_propData.GetVisualAttribute(
                    this.m_objItem, 
                    Utils.MASK_EDIT_VISIBLE, 
                    "EditInRow"),
                false);

            String strViewMode = this.m_cssObj.ViewMode;
            String CalendarViewMode = this.m_cssObj.CalendarViewMode;
            // Stays true for expanview and the default pages, where the CSS ShowToolbar flag
            // decides whether the toolbar shows.
            bool handlesShowToolbar = true;

            if (!CStringUtils.IsEmptyString(strViewMode))
            {
                if (strViewMode.Equals("picturemap", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = new CDalvidexPictureMapPage(this.m_uiapp, this.m_propData);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else if (strViewMode.Equals("expanview", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = new CDalvidexMultilevelListPage(this.m_uiapp, this.m_propData);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                }
                else if (strViewMode.Equals("calendarview", StringComparison.OrdinalIgnoreCase))
                {
                    // The calendar page also receives the CSS calendar view mode.
                    this.m_list = new CDalvidexSlidingCalendarContentsPage(this.m_uiapp, this.m_objItem, this.m_propData, CalendarViewMode);
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else if(strViewMode.Equals("mapview", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = this.m_uiapp.CreateContentsPage("CDalvidexMapsPage", this.m_objItem, this.m_propData);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else if (strViewMode.Equals("slideview", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = new CDalvidexSlideViewPage(this.m_uiapp, this.m_objItem, this.m_propData, this.m_bAllowEdit);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else if (strViewMode.Equals("piechart", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("piechart2", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("barchart", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("3dbarchart", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("timeserieschart", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("linechart", StringComparison.OrdinalIgnoreCase)
                    || strViewMode.Equals("xylinechart", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = this.m_uiapp.CreateContentsPage("CDalvidexChartPage", this.m_objItem, this.m_propData);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else if (strViewMode.Equals("gridview", StringComparison.OrdinalIgnoreCase))
                {
                    this.m_list = new CDalvidexGridViewPage(this.m_uiapp, this.m_objItem, this.m_propData, this.m_bAllowEdit);
                    this.m_list.ContentControl = this;
                    this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                    handlesShowToolbar = false;
                }
                else
                {
                    // Default view mode
                    this.m_list = new CDalvidexContentsPage(this.m_uiapp, this.m_propData, this.m_bAllowEdit);
                    this.m_list.ContentControl = this;
                }
            }
            else
            {
                String classId = this.m_cssObj.ClassId;

                if (!CStringUtils.IsEmptyString(classId))
                {
                    // The class id is compared ignoring case, and only this one id selects a
                    // special page.
                    if (classId.Equals("com.dalvidex.android.xonegridpropcontent.xonegridpropcontentview", StringComparison.OrdinalIgnoreCase))
                    {
                        this.m_list = new CDalvidexPlanningContentsPage(this.m_uiapp, this.m_propData);
                        this.m_list.ContentControl = this;
                        this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                        handlesShowToolbar = false;
                    }
                }

                // A class id that doesn't match, or no class id at all, ends with the default
                // contents page.
                if (this.m_list == null)
                {
                    this.m_list = new CDalvidexContentsPage(this.m_uiapp, this.m_propData, this.m_bAllowEdit);
                    this.m_list.ContentControl = this;
                }
            }

            // The toolbar shows only when the CSS asks for it and the page type allows it. The
            // contents box then gives up twice the button height: 400 minus 2 times 20 leaves 360
            // for the page.
            if (this.m_cssObj.ShowToolbar & handlesShowToolbar)
            {
                // Extract the height of the buttons
                Dalvidex.Css.FontMetrics buttonMetrics = new Dalvidex.Css.FontMetrics(this.AddButton);

                this.contents.Height = this.contents.Height - (buttonMetrics.height * 2.0);
                this.toolbar.Visibility = Windows.UI.Xaml.Visibility.Visible;
                this.SetupToolbarButtons();
            }

            // Puts the page inside the contents border, replacing any previous child.
            this.contents.Child = this.m_list;

            this.m_list.LoadContents(
                this.m_coll, 
                Utils.MASK_CONTENT_VISIBLE);

            this.m_list.EditMask = this.m_cssObj.EditMask;
            // Snapshot of the link filter, which Refresh compares against to notice a change.
            this.m_strCntFilter = this.m_coll.DevelopedLinkFilter;

            // Selections in the page call back into OnListItemSelected.
            this.m_list.OnSelectedItem = 
                new ListItemSelected(this.OnListItemSelected);

            // The page gets a size only when it is positive. It receives the contents sizes, and
            // the height already has the toolbar space removed.
            if (width > 0)
            {
                this.m_list.SetVisualProperty(
                   CDalvidexUiXamlControlBase.VISUAL_PROPERTY_WIDTH,
                   this.contents.Width);
            }

            if (height > 0)
            {
                this.m_list.SetVisualProperty(
                  CDalvidexUiXamlControlBase.VISUAL_PROPERTY_HEIGHT,
                  this.contents.Height);
            }

            // Desired sizes are passed every time and may be NaN when the CSS, parent and screen
            // gave no size.
            this.m_list.SetVisualProperty(
                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_DESIRED_WIDTH, 
                this.m_dControlWidth);

            this.m_list.SetVisualProperty(
                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_DESIRED_HEIGHT, 
                this.m_dControlHeight);

            this.m_list.SetVisualProperty(
                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_TOOLBAR,
                this.m_cssObj.ShowToolbar);

            this.m_list.SetVisualProperty(
                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_VIEWMODE,
                strViewMode);

            this.m_uiapp.CheckPostOnchanges(
                this, true );

            // The background needs m_list and the resolved control sizes, so it runs after the
            // page has been sized.
            await this.SetContentsBackground();

            this.m_list.CreateControls(this.m_cssObj, default);

            // Called last, after the page has its controls.
            this.CreateComplete();
        }

        /// <summary>
        /// Add and delete each need both their mask bit and the enabled state. Edit shows when its
        /// bit is set or AllowView is on, even while disabled, because OnEditButtonClick then sends
        /// the view command. With the default mask of -1 and the control enabled, all three buttons
        /// show.
        /// </summary>
        private void SetupToolbarButtons()
        {
            this.AddButton.Visibility =
            (((this.m_nEditMask & Utils.MENU_MASK_ADD) == 0) || 
            !this.m_bEnabled) ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible;

            this.EditButton.Visibility = 
            (((this.m_nEditMask & Utils.MENU_MASK_EDIT) == 0) && 
            !this.m_bAllowView) ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible;

            this.DeleteButton.Visibility =
            (((this.m_nEditMask & Utils.MENU_MASK_DELETE) == 0) ||
            !this.m_bEnabled) ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Stores the key or index, resolves it to an object and first offers that object to the
        /// SELECTED_ITEM node. If nothing handles it, it acts as an edit click, but only when the
        /// edit button is visible, the control is neither locked nor edit-disabled, delete is
        /// hidden and rows aren't edited in place. Exceptions are logged here and not thrown back
        /// into the page.
        /// </summary>
        private void OnListItemSelected(IDalvidexDataHolderCollection Collection, Object IndexOrKey)
        {
            this.m_selectedItem = IndexOrKey;

            try
            {
                var obj = this.GetSelectedItem();

                if (obj != null)
                {
                    bool done = this.m_uiapp.ExecuteNodeForObject(
                        obj,
                        Utils.SELECTED_ITEM, null, null);

                    if (!done)
                    {
                        if (this.EditButton.Visibility == 
                            Windows.UI.Xaml.Visibility.Visible &&
                            !this.m_bLocked && !this.m_bDisableEdit &&
                            this.DeleteButton.Visibility == 
                            Windows.UI.Xaml.Visibility.Collapsed &&
                            !this.m_bAllowEdit)
                            this.EditButton_Click(default, default);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(
                    this.GetType(),
                    "DalvidexContentControl::OnListItemSelected failed: " + 
                    ex.Message);
            }
        }

        /// <summary>
        /// Strings are used as collection keys and anything else is converted to an int index, so
        /// "5" is looked up as key "5" while 5 is index 5. Returns null when nothing has been
        /// selected.
        /// </summary>
        public CDalvidexDataObject GetSelectedItem()
        {
            if (this.m_selectedItem == null)
            {
                return null;
            }

            if (this.m_selectedItem is string)
            {
                return this.m_coll[CStringUtils.SafeToString(this.m_selectedItem)];
            }

            return this.m_coll[CNumberUtils.SafeToInt(this.m_selectedItem)];
        }

        /// <summary>
        /// Re-applies dynamic state. The visual state and the dynamic CSS properties update on
        /// every call. The rest runs only while the control is visible: the lock flag is read
        /// again, enabled state and toolbar are recomputed, the background image name is taken
        /// again from the host properties, and the page is refreshed. Depends on m_cssObj, which
        /// Unload sets to null.
        /// </summary>
        public async override void Refresh()
        {
            this.UpdateVisualState();

            this.m_cssObj.UpdateDynamicProperties(
                this.m_objItem,
                this.m_propData);

            if (this.Visibility == 
                Windows.UI.Xaml.Visibility.Visible)
            {
                // Reads the lock attribute with false as the default value.
                this.m_bLocked = CStringUtils.ParseBoolValue(
                    this.m_objItem.FieldPropertyValue(
                        this.m_strPropName,
                        Utils.PROP_ATTR_LOCKED),
                    false);

                this.m_bEnabled = !this.m_layout.IsDisabled && !this.IsOwnerDisabled && !this.m_bLocked;
                this.SetupToolbarButtons();

                // Rebuilds the image name from the bkimagen and PROP_ATTR_IMAGENBK properties
                // through getStringValueFromMultipleValues. SetContentsBackground reloads only
                // when the name differs from m_strBakImage.
                this.m_cssObj.sBKImagen = Dalvidex.Css.CDalvidexCssContent.getStringValueFromMultipleValues(
                    new string[3]{
                                this.Host.FieldPropertyValue(this.m_strPropName, "bkimagen"),
                                this.Host.FieldPropertyValue(this.m_strPropName, Utils.PROP_ATTR_IMAGENBK),
                                default});

                await this.SetContentsBackground();

                if (this.m_list != null &&
                this.Visibility == Windows.UI.Xaml.Visibility.Visible)
                {
                    String strCntFilter = this.m_coll.DevelopedLinkFilter;

                    // When the link filter differs from the last one seen, it is remembered and
                    // the collection is marked as changed before the page refreshes.
                    if (CStringUtils.CompareStrings(strCntFilter, this.m_strCntFilter, StringComparison.Ordinal) != 0)
                    {
                        this.m_strCntFilter = this.m_coll.DevelopedLinkFilter;
                        this.m_coll.ModelChanged = true;
                    }

                    // Not awaited, so Refresh returns before the page finishes refreshing.
                    this.m_list.RefreshControlsAsync(null);
                }
            }
        }

        /// <summary>
        /// The base unload runs first, then the page unloads, then the references are dropped and
        /// the button handlers removed. After this, m_list and m_cssObj are null, and Refresh
        /// depends on both.
        /// </summary>
        public override async System.Threading.Tasks.Task Unload()
        {
            await base.Unload();

            if (this.m_list != null)
            {
                this.m_list.Unload();
            }

            this.m_list = null;
            this.m_coll = null;
            this.m_selectedItem = null;

            try
            {
                this.DisconnectEvents();
                this.m_cssObj = null;                
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(
                    this.GetType(),
                    "DalvidexContentControl::Unload failed: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Applies colours, background image and border to the page. The background defaults to
        /// white and the foreground to black, and a colour that fails to parse is logged while its
        /// default is kept. With no image name, the page gets a solid background brush. Otherwise
        /// the image is loaded and, when it is larger than the control less a 6 pixel allowance,
        /// scaled first. Any other exception is logged by the outer catch.
        /// </summary>
        private async System.Threading.Tasks.Task SetContentsBackground()
        {
            try
            {
                Windows.UI.Color bgColor = Windows.UI.Colors.White;

                try
                {
                    if (!CStringUtils.IsEmptyString(this.m_cssObj.sBGcolor))
                    {
                        bgColor = PlatformUtils.ColorFromString.parseColor(this.m_cssObj.sBGcolor);
                    }
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(
                        this.GetType(),
                        "DalvidexContentControl::SetContentsBackground error: {0}",
                        ex.Message);
                }

                Windows.UI.Color fgColor = Windows.UI.Colors.Black;

                try
                {
                    fgColor = PlatformUtils.ColorFromString.parseColor(this.m_cssObj.sForecolor);
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(
                        this.GetType(),
                        "DalvidexContentControl::SetContentsBackground error: {0}",
                        ex.Message);
                }
                
                if (CStringUtils.IsEmptyString(this.m_cssObj.sBKImagen))
                {
                    this.m_list.SetVisualProperty(
                        CDalvidexUiXamlControlBase.VISUAL_PROPERTY_BACKGROUND,
                        CDalvidexColorUtils.GetSolidColorBrush(bgColor));
                }
                else
                {
                    // An image is reloaded only when its name differs, ignoring case, from the
                    // last one applied. m_strBakImage changes only after a successful load, so a
                    // failed load is tried again next time.
                    bool changed = true;
                    if (!CStringUtils.IsEmptyString(this.m_strBakImage))
                    {
                        if (this.m_cssObj.sBKImagen.Equals(this.m_strBakImage, StringComparison.OrdinalIgnoreCase))
                        {
                            changed = false;
                        }
                    }

                    if (changed)
                    {
                        // Looks for the image among the icons first, and falls back to the files
                        // path when that file doesn't exist.
                        String stValue = this.Host.OwnerApp.GetAbsoluteIconPath(
                            this.m_cssObj.sBKImagen);

                        if (!this.m_uiapp.FileExists(stValue))
                        {
                            stValue = this.m_uiapp.GetAbsoluteFilesPath(
                            this.m_cssObj.sBKImagen);
                        }

                        Windows.Storage.Streams.IRandomAccessStream stream = null;

                        // A failure to open the image is logged and leaves stream null.
                        try
                        {
                            stream = (await this.m_objItem.OwnerApp.OpenImageStreamAsync(stValue).AsAsyncOperation())
                                as Windows.Storage.Streams.IRandomAccessStream;
                        }
                        catch (Exception ex)
                        {
                            LoggerManager.DebugLog(
                                this.GetType(),
                                "DalvidexContentControl::LoadBackground'{0}' failed. {1}",
                                stValue,
                                ex.Message);
                        }

                        // When no stream opens, the previous background stays in place.
                        if (stream != null)
                        {
                            LoggerManager.DebugLog(
                                this.GetType(),
                                "DalvidexButtonControl::SetContentsBackground'{0}'",
                                stValue);

                            Windows.UI.Xaml.Media.Imaging.BitmapImage backgroundImg = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
                            backgroundImg.SetSource(stream);
                            // The original pixel sizes are sent to the page as expected sizes
                            // before any scaling.
                            double originalWidth = backgroundImg.PixelWidth;
                            double originalHeight = backgroundImg.PixelHeight;

                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_EXPECTED_WIDTH,
                                originalWidth);

                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_EXPECTED_HEIGHT,
                                originalHeight);

                            bool scaleImage = false;
                            // The 6 pixel allowance is taken from both limits. newHeight comes
                            // from the contents box, which already excludes the toolbar, and falls
                            // back to the control height when it is NaN.
                            double newWidth = this.m_dControlWidth - 6;
                            double newHeight = this.contents.Height;

                            if (Double.IsNaN(newHeight))
                            {
                                newHeight = this.m_dControlHeight;
                            }

                            newHeight -= 6;
                            Windows.UI.Xaml.Media.ImageBrush backgroundImage = new Windows.UI.Xaml.Media.ImageBrush();

                            // Scales when either limit is negative or the image is bigger in
                            // either dimension. For a 300 by 200 control and a 600 by 400 image,
                            // the limits 294 and 194 are exceeded and the aspect ratio is 1.5.
                            // Height stretching then sets the height to 200, the width becomes
                            // 300, and the image is re-encoded at 300 by 200.
                            if (newWidth < 0 || newHeight < 0 ||
                                 originalWidth > newWidth || originalHeight > newHeight)
                            {
                                double desiredWidth = this.m_dControlWidth;
                                double desiredHeight = this.m_dControlHeight;
                                double aspectRatio = originalWidth / originalHeight;

                                // NaN sizes are turned into -1 before they are compared or used as
                                // target sizes.
                                if (Double.IsNaN(desiredWidth))
                                {
                                    desiredWidth = -1;
                                }

                                if (Double.IsNaN(desiredHeight))
                                {
                                    desiredHeight = -1;
                                }

                                // Height is fitted first: always when height stretching is on,
                                // otherwise only when the image is taller than the control. The
                                // width then follows from the aspect ratio.
                                if (this.m_bStretchHeight ||
                                (!this.m_bStretchHeight && originalHeight > desiredHeight))
                                {
                                    originalHeight = desiredHeight;
                                    scaleImage = true;
                                }

                                originalWidth = originalHeight * aspectRatio;

                                // Width is fitted only when the height step didn't scale. With
                                // height stretching off, a 600 by 150 image in a 300 by 200
                                // control keeps height 150 and width 600. Width stretching then
                                // sets the width to 300, and the height becomes 75.
                                if (!scaleImage)
                                {
                                    if (this.m_bStretchWidth ||
                                    (!this.m_bStretchWidth && originalWidth > desiredWidth))
                                    {
                                        originalWidth = desiredWidth;
                                        scaleImage = true;
                                    }

                                    originalHeight = originalWidth / aspectRatio;
                                }

                                // The first SetSource has read the stream, so it is rewound before
                                // being decoded again.
                                stream.Seek(0);

                                Windows.Storage.Streams.IRandomAccessStream scaledImageStream = await this.ResizeBitmapAsync(
                                        stream, originalWidth, originalHeight);

                                // If re-encoding fails, the unscaled image stays, while the sizes
                                // computed above are still reported as the actual sizes.
                                if (scaledImageStream != null)
                                {
                                    backgroundImg = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
                                    backgroundImg.SetSource(scaledImageStream);
                                }
                                scaledImageStream = null;
                            }

                            if (backgroundImg != null)
                            {
                                backgroundImage.ImageSource = backgroundImg;
                            }

                            // Stretch.None shows the image at its pixel size, which is why it is
                            // resized beforehand.
                            backgroundImage.Stretch = Windows.UI.Xaml.Media.Stretch.None;

                            // The background is cleared before the new image brush is set.
                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_BACKGROUND,
                                null);

                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_BACKGROUND,
                                backgroundImage);

                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_ACTUAL_WIDTH,
                                originalWidth);

                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_ACTUAL_HEIGHT,
                                originalHeight);

                            // Tells the page whether the reported actual size came from scaling.
                            this.m_list.SetVisualProperty(
                                CDalvidexUiXamlControlBase.VISUAL_PROPERTY_SCALE,
                                scaleImage);

                            this.m_strBakImage = this.m_cssObj.sBKImagen;
                            backgroundImg = null;
                            backgroundImage = null;
                        }
                        stValue = null;
                        stream = null;
                    }
                }
                // The same foreground brush also becomes the contents border colour, through the
                // assignment inside the argument.
                this.m_list.SetVisualProperty(
                    CDalvidexUiXamlControlBase.VISUAL_PROPERTY_FOREGROUND,
                    this.contents.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(fgColor));

                // The CSS content-box flag chooses between a 2 pixel border and no border.
                bool border = this.m_cssObj.bContentBox;

                if (!border)
                {
                    this.contents.BorderThickness = new Windows.UI.Xaml.Thickness(0);
                }
                else
                {
                    this.contents.BorderThickness = new Windows.UI.Xaml.Thickness(2);
                }

                bgColor = default;
                fgColor = default;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(
                    this.GetType(),
                    "DalvidexButtonControl::SetContentsBackground failed: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Add requires the control to be enabled. The command string goes to the app with this
        /// control as the source.
        /// </summary>
        private void OnAddButtonClick()
        {
            if (this.m_uiapp != null && this.m_bEnabled)
            {
                this.m_uiapp.OnContentsCommandClick("##ADD##", this);
            }
        }

        /// <summary>
        /// Edit works even while the control is disabled: a locked or edit-disabled control sends
        /// the view command instead of the edit command.
        /// </summary>
        private void OnEditButtonClick()
        {
            if (this.m_uiapp != null)
            {
                this.m_uiapp.OnContentsCommandClick(
                    (this.m_bLocked || this.m_bDisableEdit) ? "##VIEW##" : "##EDIT##",
                    this);
            }
        }

        /// <summary>
        /// Delete, like add, is ignored while the control is disabled.
        /// </summary>
        private void OnDeleteButtonClick()
        {
            if (this.m_uiapp != null && this.m_bEnabled)
            {
                this.m_uiapp.OnContentsCommandClick("##DELETE##", this);
            }
        }

        /// <summary>
        /// Reflects the lock flag as Refresh last read it.
        /// </summary>
        public Boolean IsLocked
        { 
            get
            {
                return this.m_bLocked;
            }
        }
    }
}
