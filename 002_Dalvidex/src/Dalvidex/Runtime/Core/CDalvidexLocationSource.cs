using System;
using Dalvidex.Interfaces;

#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// The location source the application uses when its host has not set one (Initialize): it
	/// is not running and has no valid position.
	/// </summary>
	public class CDalvidexLocationSource : IDalvidexLocationSource
	{
		public bool IsRunning { get { return false; } }
		public double Latitude { get { return 0; } }
		public double Longitude { get { return 0; } }
		public double Altitude { get { return 0; } }
		public double Heading { get { return 0; } }
		public double Speed { get { return 0; } }
		public double Accuracy { get { return 0; } }
		public bool ValidPosition { get { return false; } }
		public DateTime PositionDateTime { get { return DateTime.MinValue; } }
	}
}
