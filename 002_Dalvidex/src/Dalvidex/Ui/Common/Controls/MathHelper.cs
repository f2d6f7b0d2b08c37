using System;
using Windows.Foundation;

namespace Dalvidex.Ui.Common.Controls
{
    /// <summary>
    /// Circle geometry of the radial slider, in screen coordinates (Y grows downward). Angles are
    /// degrees, measured clockwise from the top of the circle.
    /// </summary>
    public class MathHelper : IMathHelper
    {
        /// <summary>
        /// The clockwise angle, 0 to 360, from the line centre-line1End to the line
        /// centre-line2End. The radius does not change the angle.
        /// </summary>
        public double AngleBetweenLine(Point centrePoint, Point line1End, Point line2End, double radius)
        {
            double a1 = Math.Atan2(line1End.X - centrePoint.X, centrePoint.Y - line1End.Y);
            double a2 = Math.Atan2(line2End.X - centrePoint.X, centrePoint.Y - line2End.Y);
            double angle = (a2 - a1) * 180.0 / Math.PI;
            angle %= 360.0;
            if (angle < 0) angle += 360.0;
            return angle;
        }

        /// <summary>
        /// The point at the given angle on the circle of the given radius around origin.
        /// </summary>
        public Point ScaleUnitCirclePoint(Point origin, double angle, double radius)
        {
            double rad = angle * Math.PI / 180.0;
            return new Point(origin.X + radius * Math.Sin(rad), origin.Y - radius * Math.Cos(rad));
        }
    }
}
