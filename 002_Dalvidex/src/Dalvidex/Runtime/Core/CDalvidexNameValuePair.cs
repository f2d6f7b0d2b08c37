#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// A simple Name,value pair, for use in name:value lists, like the filters to a CDalvidexDataCollection object
	/// </summary>
	public class CDalvidexNameValuePair
	{
		public string Name;
		public object Value;

		/// <summary>
		/// Both name and value are stored exactly as given, null included.
		/// </summary>
		public CDalvidexNameValuePair(string name, object value)
		{
			Name = name;
			Value = value;
		}
	}
}
