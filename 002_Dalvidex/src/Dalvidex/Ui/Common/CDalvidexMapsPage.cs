using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Maps;
using Windows.UI.Xaml.Media;
using Dalvidex.Css;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// The "mapview" contents of a form: a Bing map with one pin per record of the collection,
    /// the route through the records marked for it, and, when the records carry a timestamp,
    /// a timeline that cuts the route at the chosen point. The map key comes from the app's
    /// ##BING_MAPS_KEY## macro.
    /// </summary>
    public sealed class CDalvidexMapsPage : CDalvidexMapsPageBase
    {
        private MapPolyline m_routeLine;

        public CDalvidexMapsPage(CDalvidexWrtAppBase UiApp, IDalvidexDataHolder Host, CDalvidexPropData PropData)
            : base(UiApp, Host, PropData)
        {
            m_map = new MapControl();
            m_rootCanvas = new Canvas();
            m_rootCanvas.Children.Add(m_map);
            Content = m_rootCanvas;

            m_lstLocations = new CDalvidexLocationCollection();
            m_routepoints = new CDalvidexLocationCollection();
            m_nRouteLimit = -1;
        }

        public string BingMapsKey
        {
            get { return m_strBingMapsKey; }
            set { m_map.MapServiceToken = m_strBingMapsKey = value; }
        }

        public override void SetVisualProperty(string Name, object Value)
        {
            switch (Name.ToLower())
            {
                case "background":
                    m_rootCanvas.Background = Value as Brush;
                    break;
                case "width":
                    m_rootCanvas.Width = m_map.Width = Width = CNumberUtils.SafeToDouble(Value);
                    break;
                case "height":
                    m_rootCanvas.Height = m_map.Height = Height = CNumberUtils.SafeToDouble(Value);
                    break;
                case "expectedwidth":
                case "desiredwidth":
                    m_dAvailableWidth = CNumberUtils.SafeToDouble(Value);
                    break;
                case "expectedheight":
                case "desiredheight":
                    m_dAvailableHeight = CNumberUtils.SafeToDouble(Value);
                    break;
            }
        }

        /// <summary>
        /// Sizes the map, builds the timeline, loads the pins and then, after they are on the
        /// map, draws the route and fits the view to the points.
        /// </summary>
        public override async void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            try
            {
                m_cssObj = VisualData ?? m_uiapp.BuildCssObj(m_host, m_propData, m_strPropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;
                RelayoutPending = false;

                m_dScreenWidth = Window.Current.Bounds.Width;
                m_dScreenHeight = Window.Current.Bounds.Height;
                if (double.IsNaN(m_dAvailableWidth)) m_dAvailableWidth = m_dScreenWidth;
                if (double.IsNaN(m_dAvailableHeight)) m_dAvailableHeight = m_dScreenHeight;
                m_rootCanvas.Width = m_map.Width = m_dAvailableWidth;
                m_rootCanvas.Height = m_map.Height = m_dAvailableHeight;

                CreateTimeLineControls();
                await LoadLocationData();

                // The pins are queued on the dispatcher at normal priority; the route waits
                // behind them.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Low, async () =>
                {
                    if (m_routepoints != null && m_routepoints.Count > 1)
                    {
                        BuildRoute();
                        UpdatePointList(true);
                        if (m_tmslider != null)
                            SetTimelineBounds(m_routepoints.Count - 1, m_routepoints.Count - 1);
                    }
                    await FitView();
                    callback?.Invoke();
                });
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexMapsPage::CreateControls() error: {0}", ex.Message);
            }
        }

        private async Task FitView()
        {
            if (m_lstLocations.Count == 0)
                return;
            var positions = m_lstLocations.Select(l => new BasicGeoposition() { Latitude = l.Latitude, Longitude = l.Longitude }).ToList();
            if (positions.Count == 1)
                await m_map.TrySetViewAsync(new Geopoint(positions[0]), 15);
            else
                await m_map.TrySetViewBoundsAsync(GeoboundingBox.TryCompute(positions), null, MapAnimationKind.None);
        }

        /// <summary>
        /// A pin titled by the record's description (or its order), with the record's icon when
        /// it names one. Records marked for the route also become route points.
        /// </summary>
        protected override void AddPushPin(WaypointData Item)
        {
            CDalvidexLocation loc = new CDalvidexLocation() { Id = Item.Id, Latitude = Item.Latitude, Longitude = Item.Longitude, Timestamp = Item.Timestamp };
            m_lstLocations.Add(loc);
            if (Item.InRoute && m_routepoints != null)
                m_routepoints.Add(loc);

            MapIcon pin = new MapIcon()
            {
                Location = new Geopoint(new BasicGeoposition() { Latitude = Item.Latitude, Longitude = Item.Longitude }),
                NormalizedAnchorPoint = new Windows.Foundation.Point(0.5, 1.0),
                Title = !CStringUtils.IsEmptyString(Item.Description) ? Item.Description : ((Item.Order >= 0) ? Item.Order.ToString() : string.Empty)
            };

            if (Item.HasIcon && !CStringUtils.IsEmptyString(Item.IconMark) && m_host.FileUtils != null && Item.IconMark.IndexOf('.') > 0)
            {
                try
                {
                    string strPath = m_host.FileUtils.GetAbsoluteIconPath(Item.IconMark);
                    pin.Image = RandomAccessStreamReference.CreateFromUri(new Uri(strPath, UriKind.Absolute));
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(GetType(), "DalvidexMapsPage::AddPushPin icon {0} error: {1}", Item.IconMark, ex.Message);
                }
            }
            m_map.MapElements.Add(pin);
        }

        /// <summary>
        /// Draws the route up to the timeline's point (all of it when none is chosen). Clear
        /// starts a new line.
        /// </summary>
        protected override void UpdatePointList(bool Clear)
        {
            if (Clear && m_routeLine != null)
            {
                m_map.MapElements.Remove(m_routeLine);
                m_routeLine = null;
            }
            if (m_route == null || m_route.Count < 2)
                return;

            int count = (m_nRouteLimit >= 0) ? Math.Min(m_nRouteLimit + 1, m_route.Count) : m_route.Count;
            if (count < 2)
                return;

            if (m_routeLine == null)
            {
                Color color = Colors.Blue;
                if (m_cssObj != null && !CStringUtils.IsEmptyString(m_cssObj.CellForeColor))
                {
                    try { color = ColorFromString.parseColor(m_cssObj.CellForeColor); }
                    catch { }
                }
                m_routeLine = new MapPolyline() { StrokeColor = color, StrokeThickness = 3 };
                m_map.MapElements.Add(m_routeLine);
            }
            m_routeLine.Path = new Geopath(m_route.Take(count).Select(l => new BasicGeoposition() { Latitude = l.Latitude, Longitude = l.Longitude }));
        }
    }
}
