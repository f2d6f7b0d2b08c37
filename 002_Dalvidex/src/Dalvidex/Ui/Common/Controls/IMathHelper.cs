/*
 * Geometry contract using Windows.Foundation.Point: an angle between two lines that share a centre
 * point, and a point placed at an angle and radius from an origin.
 */
namespace Dalvidex.Ui.Common.Controls
{
    public interface IMathHelper
    {
        double AngleBetweenLine(Windows.Foundation.Point centrePoint, Windows.Foundation.Point line1End, Windows.Foundation.Point line2End, double radius);
        Windows.Foundation.Point ScaleUnitCirclePoint(Windows.Foundation.Point origin, double angle, double radius);
    }
}
