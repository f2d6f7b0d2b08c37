/*
 * Shows the rows of the page's data collection as a LiveCharts chart, with the kind of chart
 * picked by a view-mode string. SetVisualProperty records the size and the view mode.
 * CreateControls then builds either a pie chart or a cartesian chart, sizes it and hands off to
 * SetupChartSeries. That method dispatches to one setup routine per mode. Each routine looks up
 * property nodes flagged with a "chart-…" key to learn which row fields hold the title, value,
 * color and width, falling back to fixed field names. It then loads all rows and turns them into
 * series, so the view mode and sizes must be set before CreateControls runs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Uwp;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Networking.Connectivity;
using Microsoft.Toolkit.Uwp.UI.Controls;
using Dalvidex.Css;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;
using Dalvidex.Ui.Common;
using Dalvidex.Xml;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;
using Windows.UI.Popups;
using Windows.UI.Text;
using Dalvidex.Runtime;
using WinRTXamlToolkit.Controls.Extensions;

namespace Dalvidex.Ui.Core
{
    public sealed partial class CDalvidexChartPage : CDalvidexMultipleItemViewPage
    {
        /// <summary>
        /// Data holder given to the constructor; it is only read when CreateControls has to build
        /// its own CSS object.
        /// </summary>
        IDalvidexDataHolder m_host = null;
        /// <summary>
        /// Property name copied from PropData at construction and passed to BuildCssObj.
        /// </summary>
        String m_strPropName = null;
        /// <summary>
        /// CSS content in use, either supplied to CreateControls or built there.
        /// </summary>
        CDalvidexCssContent m_cssObj = null;
        /// <summary>
        /// Selects both the chart class and the series layout; it is compared lower-cased, and a
        /// value no setup routine knows yields a cartesian chart with no series.
        /// </summary>
        private string m_strViewMode = "piechart";
        
        /// <summary>
        /// Typed as the common base so it can hold either a PieChart or a CartesianChart;
        /// CreateControls replaces it with a fresh chart on every call and makes it the border's
        /// child.
        /// </summary>
        LiveCharts.Uwp.Charts.Base.Chart m_chart;

        /// <summary>
        /// The base receives the content-visible mask, while CreateControls later builds CSS with
        /// the edit-visible mask.
        /// </summary>
        public CDalvidexChartPage(CDalvidexWrtApplication UiApp, IDalvidexDataHolder Host, CDalvidexPropData PropData)
            : base(UiApp, PropData, Utils.MASK_CONTENT_VISIBLE)
        {
            this.InitializeComponent();
            m_host = Host;
            m_strPropName = PropData.PropName;
        }
        
        /// <summary>
        /// Only delegates to the base; chart data is read later from the collection by the setup
        /// routines, not here.
        /// </summary>
        public override void LoadContents(CDalvidexDataCollection Collection, int Mask)
        {
            base.LoadContents(Collection, Mask);
        }
        
        // This method will handle all the supported View attributes only
        public override void SetVisualProperty(String Name, Object Value)
        {
            // Lower-casing makes names like "Width" and "width" equivalent; names not listed are
            // ignored, and a null Name throws on ToLower.
            switch (Name.ToLower())
            {
                case "background":
                    border.Background = Value as Brush;
                    break;
                case "foreground":
                    this.Foreground = Value as Brush;
                    break;
                case "width":
                    // Width is applied to the page, border and layout root at once, but
                    // CreateControls later sets the border width again from the available width.
                    this.Width = border.Width = LayoutRoot.Width = CNumberUtils.SafeToDouble(Value);
                    break;
                case "height":
                    this.Height = border.Height = LayoutRoot.Height = CNumberUtils.SafeToDouble(Value);
                    break;
                case "expectedwidth":
                    // The expected and desired variants write the same field, so whichever is set
                    // last wins; CreateControls reads it to size the chart.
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
                case "viewmode":
                    // Only has an effect if set before CreateControls, because that is where the
                    // chart type and series are chosen.
                    m_strViewMode = CStringUtils.SafeToString(Value);
                    break;
            }
        }

        public override void CreateControls(CDalvidexCssContent VisualData = null, Action callback = null)
        {
            m_cssObj = VisualData;
            // Without supplied visual data, a CSS object is built for this page's host and
            // property using the edit-visible mask.
            if (m_cssObj == null)
                m_cssObj = m_uiapp.BuildCssObj(m_host, m_propData, m_strPropName, Utils.MASK_EDIT_VISIBLE, typeof(CDalvidexCssContent)) as CDalvidexCssContent;

            RelayoutPending = false;

            // Both pie modes need a PieChart; every other mode gets a CartesianChart. Animations
            // are off and zoom works on both axes.
            if ((m_strViewMode.ToLower() == "piechart") ||
                (m_strViewMode.ToLower() == "piechart2"))
            {
                m_chart = new PieChart()
                {
                    LegendLocation = LegendLocation.Bottom,
                    DisableAnimations = true,
                    Zoom = ZoomingOptions.Xy
                };
            }
            else
            {
                m_chart = new CartesianChart()
                {
                    LegendLocation = LegendLocation.Bottom,
                    DisableAnimations = true,
                    Zoom = ZoomingOptions.Xy
                };
            }

            // A NaN size means none was provided, so the current window bounds are used instead.
            if (Double.IsNaN(m_dAvailableWidth)) m_dAvailableWidth = Window.Current.Bounds.Width;
            if (Double.IsNaN(m_dAvailableHeight)) m_dAvailableHeight = Window.Current.Bounds.Height;

            // Five units are taken off each side of the area: a 1280 by 720 window gives a 1275 by
            // 715 chart and border.
            m_chart.Width = border.Width = m_dAvailableWidth - 5;
            m_chart.Height = border.Height =  m_dAvailableHeight - 5;
            
            border.Child = m_chart;
            
            // Runs after the chart is attached and sized, because every setup routine adds axes
            // and series to m_chart.
            SetupChartSeries();
        }

        void SetupChartSeries()
        {
            // "3dbarchart" is drawn the same as "barchart"; any unmatched mode leaves the chart
            // without series.
            switch (m_strViewMode.ToLower())
            {
                case "piechart":
                case "piechart2":
                    SetupPieChartSeries();
                    break;
                case "barchart":
                case "3dbarchart":
                    SetupBarChartSeries();
                    break;
                case "timeserieschart":
                    SetupTimeChartSeries();
                    break;
                case "xylinechart":
                    SetupLineXYChartSeries();
                    break;
                case "linechart":
                    SetupLineChartSeries();
                    break;
            }
        }

        void SetupLineChartSeries()
        {
            // The line chart gets titled X and Y axes with white separators; a second, untitled X
            // axis carrying the column labels is added further down.
            m_chart.AxisX.Add(new Axis
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                },
                Title = "Eje X"
            });

            m_chart.AxisY.Add(new Axis
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                },
                Title = "Eje Y"
            });

            // Points are dynamic objects: Y comes from their value member cast to double at run
            // time, and fill and stroke come from their color string.
            m_chart.Series.Configuration =
                    Mappers.Xy<dynamic>().Y(observ => (double)observ.value)
                        .Fill(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)))
                        .Stroke(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)));

            // Rows must be loaded before the property nodes and row count below are read.
            m_coll.LoadAll();

            // Each lookup finds the flagged property node and uses its name attribute as the row
            // field to read; without the node, the field is named "Title", "Color" or "LineWidth".
            String strSeriesTitle = "Title";
            XmlNode propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-title", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesTitle = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesColor = "Color";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-color", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesColor = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesLineWidth = "LineWidth";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-line-width", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesLineWidth = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // This list is shared by reference with the axis, so labels added inside the loop show
            // up on that axis.
            List<String> labels = new List<string>();
            m_chart.AxisX.Add(new Axis()
            {
                LabelFormatter = value => value.ToString("N"),
                Labels = labels
            });

            // Each row becomes one line, and each "chart-serie-column" node becomes one point on
            // it in node order. For example, two rows and columns Jan, Feb and Mar give two lines
            // of three points, labelled Jan, Feb, Mar.
            for (int i = 0; i < m_coll.Count(); i++)
            {
                IDalvidexDataHolder IHolder = m_coll[i];

                // Zero smoothness draws straight segments and a transparent fill draws no area;
                // ToString on the title value throws if the row has none.
                LineSeries serie = new LineSeries
                {
                    Title = IHolder[strSeriesTitle].ToString(),
                    LineSmoothness = 0,
                    Fill = new SolidColorBrush(Colors.Transparent),
                    Values = new ChartValues<object>(),
                    Stroke = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(IHolder[strSeriesColor])),
                    StrokeThickness = CNumberUtils.SafeToDouble(IHolder[strSeriesLineWidth])
                };

                m_chart.Series.Add(serie);

                foreach (XmlNode propItem in m_coll.GetNodeList(Utils.COLL_PROP, "chart-serie-column", Utils.TRUE_VALUE, new XmlNodeList()))
                {
                    // Column names are added once, on the first row, so the labels stay in column
                    // order however many rows follow.
                    if (!labels.Contains(propItem.getAttrValue(Utils.PROP_ATTR_NAME)))
                        labels.Add(propItem.getAttrValue(Utils.PROP_ATTR_NAME));
                    
                    // The expando carries named members so the mapper above can read value and
                    // color by name.
                    dynamic measure = new ExpandoObject();
                    measure.value = IHolder[propItem.getAttrValue(Utils.PROP_ATTR_NAME)];
                    measure.color = IHolder[strSeriesColor];
                    measure.lineWidth = IHolder[strSeriesLineWidth];

                    serie.Values.Add(measure);
                }
            }
        }
        
        void SetupLineXYChartSeries()
        {
            // Same axes as the line chart, but both X and Y come from row fields rather than
            // column positions.
            m_chart.AxisX.Add(new Axis
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                },
                Title = "Eje X"
            });

            m_chart.AxisY.Add(new Axis
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                },
                Title = "Eje Y"
            });

            // X and Y are read from the point's x and y members, each cast to double at run time.
            m_chart.Series.Configuration =
                    Mappers.Xy<dynamic>().X(observ => (double)observ.x)
                        .Y(observ => (double)observ.y)
                        .Fill(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)))
                        .Stroke(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)));

            String strSeriesTitle = "Title";
            XmlNode propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-title", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesTitle = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // Default field names are "EJE_X" and "EJE_Y" when no "chart-serie-x" or
            // "chart-serie-y" node exists.
            String strSeriesX = "EJE_X";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-x", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesX = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesY = "EJE_Y";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-y", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesY = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesColor = "Color";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-color", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesColor = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesLineWidth = "LineWidth";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-line-width", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesLineWidth = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            ObservableCollection<IDalvidexDataHolder> collection = new ObservableCollection<IDalvidexDataHolder>();
            m_coll.LoadAll();

            LineSeries serie = null;
            String strTitleValue = "";

            // Adjacent rows with the same title share one series, and a new series starts whenever
            // the title changes. Rows must therefore be grouped by title: titles A, A, B, A give
            // three series, two of them titled A.
            for (int i = 0; i < m_coll.Count(); i++)
            {
                IDalvidexDataHolder IHolder = m_coll[i];
                collection.Add(IHolder);

                if (serie == null || strTitleValue != IHolder[strSeriesTitle].ToString())
                {
                    strTitleValue = IHolder[strSeriesTitle].ToString();

                    // Color and line width for the whole series come from the first row of each
                    // run of equal titles.
                    serie = new LineSeries
                    {
                        Title = IHolder[strSeriesTitle].ToString(),
                        Fill = new SolidColorBrush(Colors.Transparent),
                        Values = new ChartValues<object>(),
                        Stroke = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(IHolder[strSeriesColor])),
                        StrokeThickness = CNumberUtils.SafeToDouble(IHolder[strSeriesLineWidth])
                    };

                    m_chart.Series.Add(serie);
                }

                dynamic measure = new ExpandoObject();
                measure.x = IHolder[strSeriesX];
                measure.y = IHolder[strSeriesY];
                measure.color = IHolder[strSeriesColor];
                measure.lineWidth = IHolder[strSeriesLineWidth];

                serie.Values.Add(measure);
            }
        }

        void SetupTimeChartSeries()
        {
            // Axis values are day counts; multiplying by the ticks in a day (864,000,000,000)
            // rebuilds a DateTime, shown in short-date format.
            m_chart.AxisX.Add(new Axis
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                },
                LabelFormatter = value => new System.DateTime((long) (value*TimeSpan.FromDays(1).Ticks)).ToString("d")
            });

            m_chart.AxisY.Add(new Axis()
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.White)
                }
            });

            // The date is turned into ticks and divided by the ticks in a day, so X is the day
            // count since DateTime's zero. The label formatter above undoes this.
            m_chart.Series.Configuration = Mappers.Xy<dynamic>()
                .X((observ, index) => (double) (CObjUtils.SafeToDateTicks(observ.date)/TimeSpan.FromDays(1).Ticks))
                .Y(observ => (double)observ.value)
                    .Fill(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)))
                    .Stroke(observe => CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(observe.color)))
                ;

            String strSeriesTitle = "Title";
            XmlNode propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-title", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesTitle = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // Default field names are "Value" and "Date" when no "chart-value" or "chart-date"
            // node exists.
            String strAxisValue = "Value";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-value", Utils.TRUE_VALUE);
            if (propNode != null)
                strAxisValue = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strAxisDate = "Date";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-date", Utils.TRUE_VALUE);
            if (propNode != null)
                strAxisDate = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesColor = "Color";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-color", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesColor = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesLineWidth = "LineWidth";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-line-width", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesLineWidth = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            ObservableCollection<IDalvidexDataHolder> collection = new ObservableCollection<IDalvidexDataHolder>();
            m_coll.LoadAll();

            LineSeries serie = null;
            String strTitleValue = "";

            for (int i = 0; i < m_coll.Count(); i++)
            {
                IDalvidexDataHolder IHolder = m_coll[i];
                collection.Add(IHolder);

                // Series are split on title changes between adjacent rows, as in the XY chart, so
                // rows for one series must be contiguous and ideally in date order.
                if (serie == null || strTitleValue != IHolder[strSeriesTitle].ToString())
                {
                    strTitleValue = IHolder[strSeriesTitle].ToString();

                    serie = new LineSeries
                    {
                        Title = IHolder[strSeriesTitle].ToString(),
                        Fill = new SolidColorBrush(Colors.Transparent),
                        Values = new ChartValues<object>(),
                        Stroke = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(IHolder[strSeriesColor])),
                        StrokeThickness = CNumberUtils.SafeToDouble(IHolder[strSeriesLineWidth])
                    };

                    m_chart.Series.Add(serie);
                }

                // Each point keeps the raw date and value; conversion to numbers happens only in
                // the mapper.
                dynamic measure = new ExpandoObject();
                measure.date = IHolder[strAxisDate];
                measure.value = IHolder[strAxisValue];
                measure.color = IHolder[strSeriesColor];
                measure.lineWidth = IHolder[strSeriesLineWidth];

                serie.Values.Add(measure);
            }
        }

        void SetupBarChartSeries()
        {
            // Shared by reference with the X axis; it is filled with row titles while the series
            // are built.
            List<String> labels = new List<string>();
            m_chart.AxisX.Add(new Axis()
            {
                LabelFormatter = value => value.ToString("N"),
                Labels = labels
            });

            // The Y axis gets dark gray dashed separators: 4 units drawn, 1 unit gap.
            m_chart.AxisY.Add(new Axis()
            {
                Separator = new LiveCharts.Uwp.Separator()
                {
                    Stroke = new SolidColorBrush(Colors.DarkGray),
                    StrokeDashArray = new DoubleCollection() { 4, 1 }
                }
            });

            String strSeriesTitle = "Title";
            XmlNode propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-title", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesTitle = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // All rows are copied first, so each category below walks the same list in the same
            // order.
            ObservableCollection<IDalvidexDataHolder> collection = new ObservableCollection<IDalvidexDataHolder>();
            m_coll.LoadAll();
            for (int i = 0; i < m_coll.Count(); i++)
                collection.Add(m_coll[i]);

            // Note: for each category.. create a serie of colSeries
            foreach (XmlNode category in m_coll.GetNodeList(Utils.COLL_PROP, "chart-category", Utils.TRUE_VALUE, new XmlNodeList()))
            {
                // Each "chart-category" node becomes one column series named by that node, with
                // stroke and fill from its category color attribute. For example, categories Sales
                // and Costs over three rows give two series of three columns each.
                var series = new ColumnSeries()
                {
                    Title = category.getAttrValue(Utils.PROP_ATTR_NAME),
                    Values = new ChartValues<double>(),
                    Stroke = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(category.getAttrValue(Utils.PROP_ATTR_CHART_CATEGORY_COLOR))),
                    Fill = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(category.getAttrValue(Utils.PROP_ATTR_CHART_CATEGORY_COLOR)))
                };

                collection.ToList().ForEach(x =>
                    {
                        // The category's name attribute is also the row field holding this series'
                        // value.
                        series.Values.Add(x[category.getAttrValue(Utils.PROP_ATTR_NAME)]);

                        // The raw title object is compared against the string labels, so each
                        // title is added once, during the first category's pass. Later categories
                        // find it already present.
                        if (!labels.Contains<object>(x[strSeriesTitle]))
                            labels.Add(CStringUtils.SafeToString(x[strSeriesTitle]));
                    }
                );

                m_chart.Series.Add(series);
            }
        }
        
        void SetupPieChartSeries()
        {
            // Holders at indices below CountProp are copied, after loading all rows.
            ObservableCollection<IDalvidexDataHolder> collection = new ObservableCollection<IDalvidexDataHolder>();
            m_coll.LoadAll();
            for (int i = 0; i < m_coll.CountProp; i++)
                collection.Add(m_coll[i]);

            String strSeriesTitle = "Title";
            XmlNode propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-title", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesTitle = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // Default field names are "Title", "Id" and "Color" when the matching "chart-…" nodes
            // are missing.
            String strSeriesValue = "Id";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-value", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesValue = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            String strSeriesColor = "Color";
            propNode = m_coll.GetNode(Utils.COLL_PROP, "chart-serie-color", Utils.TRUE_VALUE);
            if (propNode != null)
                strSeriesColor = propNode.getAttrValue(Utils.PROP_ATTR_NAME);

            // Every row becomes its own single-value PieSeries, so each slice is one row with that
            // row's color. The data label shows the value and its share: values 30 and 10 read as
            // 30 with about 75% and 10 with about 25%.
            collection.ToList().ForEach(x => 
                m_chart.Series.Add(new PieSeries
                {
                    Title = CStringUtils.SafeToString(x[strSeriesTitle]),
                    Values = new ChartValues<double> { (double)CNumberUtils.SafeToDouble(x[strSeriesValue]) },
                    Fill = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(x[strSeriesColor])),
                    Stroke = CDalvidexColorUtils.GetBrushFromColorString(CStringUtils.SafeToString(x[strSeriesColor])),
                    DataLabels = true,
                    LabelPoint = chartPoint => string.Format("{0} ({1:P})", chartPoint.Y, chartPoint.Participation)
                })
            );
        }

        public override void RefreshControlsAsync(List<string> FieldList)
        {
        }
        
        public async override Task Relayout()
        {
            await Windows.ApplicationModel.Core.CoreApplication.MainView.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
            {
            });
        }

        protected override void SetupAppBarButtons()
        {
        }
    }
}
