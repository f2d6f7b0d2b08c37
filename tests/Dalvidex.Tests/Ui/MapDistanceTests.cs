using Dalvidex.Runtime.Core;
using Xunit;

namespace Dalvidex.Tests.Ui
{
	public class MapDistanceTests
	{
		// The map page drops GPS outliers and measures speeds with these great-circle distances.
		[Fact]
		public void DistanceBetweenTwoCitiesInEachUnit()
		{
			// Madrid (Puerta del Sol) to Barcelona (Plaça de Catalunya): about 505 km.
			double km = CDalvidexLoationUtils.DistanceTo(40.4169, -3.7035, 41.3870, 2.1701, 'K');

			Assert.InRange(km, 500, 510);
			Assert.Equal(km / 1.609344, CDalvidexLoationUtils.DistanceTo(40.4169, -3.7035, 41.3870, 2.1701, 'M'), 6);
			Assert.Equal(km / 1.852, CDalvidexLoationUtils.DistanceTo(40.4169, -3.7035, 41.3870, 2.1701, 'N'), 6);
			Assert.Equal(0, CDalvidexLoationUtils.DistanceTo(40.4169, -3.7035, 40.4169, -3.7035, 'K'), 9);
		}

		[Fact]
		public void OneDegreeOfLatitudeIsAbout111Kilometres()
		{
			Assert.InRange(CDalvidexLoationUtils.DistanceTo(0, 0, 1, 0, 'K'), 111.0, 111.4);
		}
	}
}
