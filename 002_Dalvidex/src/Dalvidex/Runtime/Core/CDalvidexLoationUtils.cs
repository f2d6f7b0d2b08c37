using System;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Great-circle distances between two positions given in degrees.
    /// </summary>
    public static class CDalvidexLoationUtils
    {
        private const double EARTH_RADIUS_KM = 6371.0088;

        /// <summary>
        /// The haversine distance in kilometres ('K'), statute miles ('M') or nautical miles
        /// ('N'); any other unit gives kilometres.
        /// </summary>
        public static double DistanceTo(double Lat1, double Lon1, double Lat2, double Lon2, char Unit)
        {
            double dLat = ToRadians(Lat2 - Lat1);
            double dLon = ToRadians(Lon2 - Lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRadians(Lat1)) * Math.Cos(ToRadians(Lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double km = 2 * EARTH_RADIUS_KM * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));

            switch (char.ToUpperInvariant(Unit))
            {
                case 'M': return km / 1.609344;
                case 'N': return km / 1.852;
                default: return km;
            }
        }

        private static double ToRadians(double Degrees)
        {
            return Degrees * Math.PI / 180.0;
        }
    }
}
