/*
 * Builds a XAML menu page from an XML application description, with an optional info panel above
 * the menu list that is bound to a data collection. LoadMenus records the app name and caption,
 * picks a "menus" node (preferring one whose user property matches the current user) and takes the
 * first "panel" it finds under that node's items. It then sizes and fills the info panel, creates
 * one radio-button tab per top-level item and activates the first tab. Tabs and list entries keep
 * their XmlNode in Tag, and tapping an entry either raises OnMenuButton or descends into that
 * node. OnBackButton walks back up through ParentNode and raises "##EXIT##" at the top. TabsProp,
 * MenuItemsProp and InfoPanelProp are used without null checks, so they must be assigned before
 * LoadMenus or Relayout run.
 */
using System;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI;
using Dalvidex.Css;
using Dalvidex.Interfaces;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexStandardMenuBase : Page, IEditBaseContent
    {
        protected CDalvidexWrtAppBase m_uiapp;
        protected string m_strAppName;
        protected string m_strCaption;
        /// <summary>
        /// Starts as the selected "menus" node, then ActivateRootMenu replaces it with the active
        /// tab's item node. OnBackButton stops climbing when it reaches this node.
        /// </summary>
        protected XmlNode m_root;
        /// <summary>
        /// Menu node whose "item" children are currently listed in MenuItemsProp.
        /// </summary>
        protected XmlNode m_current;
        /// <summary>
        /// First "panel" child found under the root items; when it is null, no info panel is set up
        /// and the list gets the full height.
        /// </summary>
        protected XmlNode m_panel;
        protected IDalvidexFileUtils m_loader;
        /// <summary>
        /// Subtracted from the window height in Relayout; the constructor sets it to 0.
        /// </summary>
        protected double m_nScrollBarGap;
        /// <summary>
        /// Collection named by the panel's "coll" attribute; CreatePanelData adds an object to it,
        /// and RefreshMenus reads the object at index 0.
        /// </summary>
        protected CDalvidexDataCollection m_panelColl;
        protected CDalvidexApplication m_app;
        /// <summary>
        /// Cloned only on the first CreatePanelData call and reused afterwards.
        /// </summary>
        protected CDalvidexVisualLayout m_layout;
        protected CDalvidexFramePage m_frmPanel;

        /// <summary>
        /// Receives "##EXIT##" from Exit_Click.
        /// </summary>
        public ButtonPressed OnAppBarButton { get; set; }
        /// <summary>
        /// Raised with the tapped item's node when that node has a collection child.
        /// </summary>
        public MenuItemPressed OnMenuButton { get; set; }
        public Brush TabsBakColor { get; set; }

        public CDalvidexStandardMenuBase(IDalvidexFileUtils Loader, CDalvidexWrtAppBase UiApp)
        {
            TabsBakColor = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);
            m_loader = Loader;
            m_nScrollBarGap = 0;
            m_uiapp = UiApp;
            m_app = UiApp.DalvidexApp;
        }

        public string AppNameName
        {
            // Set only by LoadMenus from the "app" node; it stays null if the document has no such
            // node.
            get { return m_strAppName; }
        }

        public string Caption
        {
            get { return m_strCaption; }
        }

        protected StackPanel TabsProp { get; set; }

        protected ListView MenuItemsProp { get; set; }

        protected Border InfoPanelProp { get; set; }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        /// <summary>
        /// OnBackButton also calls this with null arguments when it is already at the root.
        /// </summary>
        protected virtual void Exit_Click(object sender, RoutedEventArgs e)
        {
            if (OnAppBarButton != null)
                OnAppBarButton("##EXIT##");
        }

        /// <summary>
        /// Returns false when no menus node is found or the root has no "item" children, and in
        /// that case no tabs are built. The app name and caption are still recorded either way.
        /// </summary>
        public bool LoadMenus(XmlDocument Source)
        {
            XmlNodeList items;
            XmlNode root = Source.SelectSingleNode("app");

            if (root != null)
            {
                m_strAppName = root.getAttrValue(Utils.PROP_ATTR_NAME);
                m_strCaption = root.getAttrValue("caption");
            }

            if ((m_root = GetRootMenu(Source)) == null)
                return false;

            if ((items = m_root.SelectNodes("item", new XmlNodeList())).Count <= 0)
                return false;

            // Only the first item that has a "panel" child is used; any later panels are ignored.
            foreach (XmlNode item in items)
            {
                XmlNode panel = item.selectSingleNode("panel");
                if (panel != null)
                {
                    m_panel = panel;
                    break;
                }
            }

            // The panel is set up before the tabs are built, and ActivateRootMenu(0) then checks
            // the first tab and fills the list. CreateTabHeaders reads m_root before activation
            // replaces it with the first item node.
            SetupInfoPanel();
            CreateTabHeaders();
            ActivateRootMenu(0);

            return true;
        }

        private void SetupInfoPanel()
        {
            if (m_panel == null)
                return;

            // The panel needs a "coll" attribute naming a collection the application knows;
            // otherwise the method returns without relayout and the panel is left empty.
            string strColl = m_panel.getAttrValue("coll");

            if ((m_panelColl = m_app.GetCollection(strColl)) == null)
                return;

            Relayout();

            CreatePanelData();
        }

        /// <summary>
        /// Because this is async void, SetupInfoPanel and LoadMenus return before the frame is
        /// built. Each call creates a new object, appends it to the collection and runs the
        /// BEFORE_EDIT node on it before building the frame.
        /// </summary>
        private async void CreatePanelData()
        {
            XmlNode coll = m_panel.selectSingleNode(Utils.COLL_COLL);

            if (coll != null)
            {
                CDalvidexDataObject obj = m_panelColl.CreateObject();
                m_panelColl.AddItem(obj);

                m_uiapp.ExecuteNodeForObject(obj, Utils.BEFORE_EDIT, null, null);

                if (m_layout == null)
                {
                    // Waits for the collection's view layout before cloning it with the
                    // edit-visibility mask.
                    m_panelColl.ViewLayout.Wait();
                    m_layout = m_panelColl.ViewLayout.Clone(Utils.MASK_EDIT_VISIBLE);
                }

                if (m_frmPanel != null)
                {
                    InfoPanelProp.Child = null; // Detach the panel from grid first.

                    // The previous frame is unloaded and dropped before a new one is built, so
                    // InfoPanelProp holds one frame page at a time.
                    await m_frmPanel.Unload();
                    m_frmPanel = null;
                }

                // Only the first root layout, taken in OrderedKeys order, is shown in the panel.
                CDalvidexDataLayout layout = m_layout.RootLayout[m_layout.RootLayout.OrderedKeys[0]];
                
                // The frame is sized to the width and height that Relayout gave InfoPanelProp.
                CDalvidexFramePage framepage = new CDalvidexFramePage(m_uiapp, layout, this, obj, InfoPanelProp.Width, InfoPanelProp.Height, 1);

                m_frmPanel = framepage;

                InfoPanelProp.Child = m_frmPanel;

                await m_frmPanel.ApplyLayout(null, true);

                // RefreshPanelData is async void, so the AFTER_EDIT node below can run before the
                // control refresh finishes.
                RefreshPanelData();

                m_uiapp.ExecuteNodeForObject(obj, Utils.AFTER_EDIT, null, null);
            }
        }

        private async void RefreshPanelData()
        {
            await m_frmPanel.RefreshControls(null);
        }

        /// <summary>
        /// Reruns BEFORE_EDIT on the first panel object and refreshes the existing frame without
        /// rebuilding it. RefreshPanelData uses m_frmPanel, so the panel frame must already exist.
        /// </summary>
        public void RefreshMenus()
        {
            if (m_panelColl != null)
            {
                CDalvidexDataObject obj = m_panelColl[0];
                m_uiapp.ExecuteNodeForObject(obj, Utils.BEFORE_EDIT, null, null);

                RefreshPanelData();
            }
        }

        /// <summary>
        /// Walks up the ParentFrame chain from the given frame and returns true if the frame itself
        /// or any ancestor is the panel frame. The walk ends when ParentFrame is not a
        /// CDalvidexFramePage.
        /// </summary>
        public bool IsPanel(CDalvidexFramePage FramePage)
        {
            if (m_frmPanel != null)
            {
                CDalvidexFramePage framepage = FramePage;

                while (framepage != null)
                {
                    if (((Object)m_frmPanel).Equals(framepage))
                        return true;

                    framepage = framepage.ParentFrame as CDalvidexFramePage;
                }
            }

            return false;
        }

        /// <summary>
        /// Defaults to the first "menus" node. When the current user is a CDalvidexDataObject, it
        /// returns the first "menus" node whose user/prop value matches that user's property of the
        /// same name. The value string is converted with the collection's type for that property
        /// before the comparison. For example, a prop with name "level" and value "2" matches a
        /// user whose "level" equals the converted 2.
        /// </summary>
        private XmlNode GetRootMenu(XmlDocument Source)
        {
            XmlNodeList nodelist = Source.SelectNodes("menus", new XmlNodeList());
            XmlNode node = nodelist[0];
            CDalvidexDataObject appuser = m_app.User as CDalvidexDataObject;

            if (appuser != null)
            {
                for (int n = 0; n < nodelist.Count; n++)
                {
                    XmlNode amenu = nodelist[n];
                    XmlNode amenuuser = amenu.SelectSingleNode("user");

                    if (amenuuser != null)
                    {
                        XmlNode amenuuserprop = amenuuser.selectSingleNode("prop");

                        if (amenuuserprop != null)
                        {
                            string strPropName = amenuuserprop.getAttrValue(Utils.PROP_ATTR_NAME);
                            string strPropType = appuser.OwnerCollection.PropType(strPropName);
                            string strPropVal = amenuuserprop.getAttrValue(Utils.PROP_ATTR_VALUE);
                            object objPropVal = appuser.GetValueFromString(strPropVal, strPropType);
                            object objVal = appuser[strPropName];

                            if (CObjUtils.Equal(objPropVal, objVal))
                                return amenu;
                        }
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// An index outside the tab range does nothing; otherwise the tab is checked and the item
        /// node it carries is activated.
        /// </summary>
        protected virtual void ActivateRootMenu(int Index)
        {
            if (Index >= 0 && Index < TabsProp.Children.Count)
            {
                RadioButton aRadio = TabsProp.Children[Index] as RadioButton;
                aRadio.IsChecked = true;

                ActivateRootMenu(aRadio.Tag as XmlNode);
            }
  
        }

        /// <summary>
        /// Replacing m_root here makes the active tab's node the level at which OnBackButton stops
        /// going up.
        /// </summary>
        protected virtual void ActivateRootMenu(XmlNode Node)
        {
            m_root = Node;
            ActivateMenu(m_root);
        }

        /// <summary>
        /// Creates one radio button per root item. The caption comes from the props caption, then
        /// the item's own caption attribute, then its index, so an untitled third item is labelled
        /// "2". Each button keeps its node in Tag for Tab_Click.
        /// </summary>
        private void CreateTabHeaders()
        {
            TabsProp.Background = TabsBakColor;
            XmlNodeList nodelist = m_root.SelectNodes("item", new XmlNodeList());

            for (int n = 0; n < nodelist.Count; n++)
            {
                XmlNode node = nodelist[n];
                string strCaption = null;
                XmlNode nodecaption = node.SelectSingleNode("props");

                if (nodecaption != null)
                {
                    strCaption = nodecaption.getAttrValue(Utils.PROP_ATTR_CAPTION);
                }

                if (CStringUtils.IsEmptyString(strCaption))
                    strCaption = node.getAttrValue(Utils.PROP_ATTR_CAPTION);

                if (CStringUtils.IsEmptyString(strCaption))
                    strCaption = Convert.ToString(n);

                RadioButton aradio = new RadioButton();

                aradio.Content = strCaption;
                aradio.Margin = new Thickness(25, 5, 5, 5);
                aradio.Tag = node;
                aradio.Click += Tab_Click;

                object res = Application.Current.Resources[@"TabRadioButtonStyle"];

                // The style is applied only when the application resources return a value for
                // "TabRadioButtonStyle".
                if (res != null)
                    aradio.Style = res as Style;

                TabsProp.Children.Add(aradio);
            }
        }

        protected virtual void Tab_Click(object sender, RoutedEventArgs e)
        {
            RadioButton aradio = sender as RadioButton;
            XmlNode node = aradio.Tag as XmlNode;

            ActivateRootMenu(node);
        }

        /// <summary>
        /// Clears the list and resets the background to white, then tries to load the "imgbk" image
        /// from props as a UniformToFill brush. Any failure while loading is swallowed, and the
        /// white background stays. The items are added only after the image load finishes, because
        /// the loop comes after the await.
        /// </summary>
        protected virtual async void ActivateMenu(XmlNode Menu)
        {
            MenuItemsProp.Items.Clear();

            string settingsBackSource = null;
            XmlNode settingsNode = null;

            m_current = Menu as XmlNode;
            settingsNode = m_current.SelectSingleNode("props");

            if (settingsNode != null)
            {
                settingsBackSource = settingsNode.getAttrValue("imgbk");
            }

            try
            {
                MenuItemsProp.Background = CDalvidexColorUtils.GetSolidColorBrush(Colors.White);

                if (!CStringUtils.IsEmptyString(settingsBackSource))
                {
                    object stream = await m_loader.OpenImageStreamAsync(settingsBackSource);

                    // Any result other than an IRandomAccessStream is ignored and the background
                    // stays white.
                    if (stream is IRandomAccessStream)
                    {
                        BitmapImage image = new BitmapImage();
                        image.SetSource(stream as IRandomAccessStream);

                        ImageBrush brush = new ImageBrush();
                        brush.Stretch = Stretch.UniformToFill;
                        brush.ImageSource = image;

                        MenuItemsProp.Background = brush;
                        image = null;
                        brush = null;
                    }
                }
            }
            catch
            {
            }

            // Every "item" child gets a list entry, whether it opens a collection or a submenu.
            XmlNodeList nodes = m_current.SelectNodes("item", new XmlNodeList());

            for (int n = 0; n < nodes.Count; n++)
            {
                XmlNode node = nodes[n];

                AddMenuItem(node);
            }
        }

        /// <summary>
        /// Builds a Border holding a grid 110 high, with an auto-width icon column and a star-width
        /// text column. The ListViewItem is added to the list before the icon await, so list order
        /// matches XML order even when the icon loads finish later.
        /// </summary>
        protected virtual async void AddMenuItem(XmlNode ItemNode)
        {
            XmlNode propsnode = ItemNode.SelectSingleNode("props");

            string iconSource = null;
            string strcaption = null;
            // The font size defaults to 12 unless props has a font-size attribute, which SafeToInt
            // converts. The result is then passed through CDalvidexCss.CalculateFontSize.
            int nFontSize = 12;

            if (propsnode != null)
            {
                strcaption = propsnode.getAttrValue("caption");
                iconSource = propsnode.getAttrValue("icon");

                string strFontSize = propsnode.getAttrValue(Utils.PROP_ATTR_FONTSIZE);
                if (!CStringUtils.IsEmptyString(strFontSize))
                    nFontSize = CNumberUtils.SafeToInt(strFontSize);
            }

            // When props gives no caption, the item's name attribute is used instead.
            if (CStringUtils.IsEmptyString(strcaption))
                strcaption = ItemNode.getAttrValue(Utils.PROP_ATTR_NAME);

            Border border = new Border();
            border.BorderBrush = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
            border.CornerRadius = new CornerRadius(4);
            border.BorderThickness = new Thickness(2);
            border.HorizontalAlignment = HorizontalAlignment.Stretch;

            ListViewItem MenuItem;

            MenuItem = new ListViewItem();
            MenuItem.HorizontalAlignment = HorizontalAlignment.Stretch;
            MenuItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            MenuItem.Content = border;
            MenuItem.Tag = ItemNode;

            MenuItemsProp.Items.Add(MenuItem);

            Grid grid = new Grid();

            grid.Height = 110;
            grid.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.Margin = new Thickness(1);

            // Create columns
            ColumnDefinition column;

            column = new ColumnDefinition();
            column.Width = new GridLength(1, GridUnitType.Auto);
            grid.ColumnDefinitions.Add(column);
            column = new ColumnDefinition();
            column.Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions.Add(column);

            RowDefinition row;

            row = new RowDefinition();
            row.Height = new GridLength(1, GridUnitType.Star);
            grid.RowDefinitions.Add(row);

            StackPanel panel;

            // Picture panel
            panel = new StackPanel();
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Margin = new Thickness(10);
            panel.Orientation = Orientation.Horizontal;
            Grid.SetColumn(panel, 0);
            Grid.SetRow(panel, 0);
            grid.Children.Add(panel);

            Border iconborder = new Border();
            Image icon = new Image();

            // With no icon source, or a source that is not a random-access stream, the empty
            // iconborder is still added so the layout stays the same.
            if (!CStringUtils.IsEmptyString(iconSource))
            {
                object stream = await m_loader.OpenImageStreamAsync(iconSource);

                if (stream is IRandomAccessStream)
                {
                    BitmapImage image = new BitmapImage();
                    image.SetSource(stream as IRandomAccessStream);

                    icon.Source = image;
                    iconborder.Width = icon.Width;
                    iconborder.Height = icon.Height;
                    icon.Stretch = Stretch.Fill;
                    iconborder.Child = icon;

                    image = null;
                }
            }

            panel.Children.Add(iconborder);

            // Text panel
            panel = new StackPanel();
            panel.Margin = new Thickness(15);
            panel.Orientation = Orientation.Vertical;
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.Children.Add(panel);
            Grid.SetColumn(panel, 1);

            TextBlock text;

            text = new TextBlock();
            text.TextWrapping = TextWrapping.NoWrap;
            text.Text = strcaption;
            text.FontSize = CDalvidexCss.CalculateFontSize(nFontSize);

            object res = Application.Current.Resources[@"TitleTextStyle"];

            if (res != null)
                text.Style = (Style)res;

            text.Foreground = CDalvidexColorUtils.GetSolidColorBrush(Colors.Black);
            panel.Children.Add(text);

            text = new TextBlock();
            panel.Children.Add(text);

            border.Child = grid;
        }

        protected virtual void MenuItems_Tapped(object sender, TappedRoutedEventArgs e)
        {
            DoMenuItemTapped();
        }

        /// <summary>
        /// Does nothing without a selection. An item with a collection child is handed to
        /// OnMenuButton, and any other item is shown as a submenu.
        /// </summary>
        private void DoMenuItemTapped()
        {
            if (MenuItemsProp.SelectedItem == null)
                return;

            ListViewItem item = MenuItemsProp.SelectedItem as ListViewItem;

            XmlNode itemnode = item.Tag as XmlNode;
            XmlNode itemcoll = itemnode.SelectSingleNode(Utils.COLL_COLL);

            if (itemcoll != null)
            {
                if (OnMenuButton != null)
                    OnMenuButton(itemnode);
            }
            else
            {
                ActivateMenu(itemnode);
            }
        }

        public virtual void OnBackButton(Object sender, RoutedEventArgs e)
        {
            // Below the active tab's node, this moves one level up. At the tab level it raises
            // exit only when sender is null, so with a non-null sender the call does nothing
            // there.
            if (!m_current.Equals(m_root))
            {
                ActivateMenu(m_current.ParentNode);
            }
            else
            {
                if (sender == null)
                    Exit_Click(null, null);
            }
        }

        /// <summary>
        /// Both the panel and the list take the full window width. With a panel, the list gets the
        /// height the panel leaves over; for example, a window 800 high with a gap of 0 gives the
        /// panel 320 and the list 480.
        /// </summary>
        public virtual void Relayout()
        {
            ListView listview = MenuItemsProp;
            double width;

            InfoPanelProp.Width = (width = ScreenWidth);
            listview.Width = width;

            if (m_panel == null)
                MenuItemsProp.Height = ScreenHeight - m_nScrollBarGap;
            else
            {
                InfoPanelProp.Height = GetMaxPanelHeight();
                InfoPanelProp.Visibility = Visibility.Visible;
                MenuItemsProp.Height = ScreenHeight - m_nScrollBarGap - InfoPanelProp.Height;
            }
        }

        /// <summary>
        /// Gives 40% of the window height, capped at 400; a 1200-high window would give 480, which
        /// is clamped to 400.
        /// </summary>
        protected virtual double GetMaxPanelHeight()
        {
            double dRet;

            dRet = ScreenHeight * 0.4;

            if (dRet > 400)
                dRet = 400;

            return dRet;
        }

        public double ScreenWidth
        {
            get
            {
                // Window.Current.Bounds gives the current window size, so these values follow the
                // window whenever Relayout is called again.
                return Window.Current.Bounds.Width;
            }
        }

        public double ScreenHeight
        {
            get
            {
                return Window.Current.Bounds.Height;
            }
        }
    }
}
