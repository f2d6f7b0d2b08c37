#region

using Windows.Foundation;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

#endregion

namespace Dalvidex.Ui.Common.Controls
{
    public class GeometryHelper : IGeometryHelper
    {
        private readonly IMathHelper _mathHelper = new MathHelper();

        /// <summary>
        ///     The stroke brush
        /// </summary>
        private SolidColorBrush _strokeBrush;

        /// <summary>
        ///     Sets the stroke brush.
        /// </summary>
        public void SetColours(SolidColorBrush strokeBrush)
        {
            _strokeBrush = strokeBrush;
        }

        /// <summary>
        ///     Gets the circle segment.
        /// </summary>
        /// <param name="centrePoint">The centre point.</param>
        /// <param name="currentPoint">The current point.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="stripWidth">Width of the strip.</param>
        /// <param name="angle">The angle.</param>
        public Path GetCircleSegment(Point centrePoint, Point currentPoint, double radius, double stripWidth, double angle)
        {
            // Until SetColours is called the stroke is null and nothing is drawn.
            var path = new Path { Stroke = _strokeBrush };

            var geometry = new PathGeometry();
            // Since Y grows downward, the arc starts at the top of the circle and runs clockwise
            // from there.
            var startPoint = new Point(centrePoint.X, centrePoint.Y - radius);

            // The angle is in degrees. Beyond 180 the large-arc flag is needed, or the shorter arc
            // between the same two points would be drawn.
            var arcSegment = new ArcSegment
            {
                IsLargeArc = angle > 180.0,
                Point = _mathHelper.ScaleUnitCirclePoint(centrePoint, angle, radius),
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise
            };

            var figure = new PathFigure
            {
                StartPoint = startPoint,
                IsClosed = false
            };

            figure.Segments.Add(arcSegment);

            geometry.Figures.Add(figure);

            path.Data = geometry;
            // The stroke is centred on the arc, so radius 50 with strip 10 covers 45 to 55.
            path.StrokeThickness = stripWidth;

            return path;
        }
    }
}
