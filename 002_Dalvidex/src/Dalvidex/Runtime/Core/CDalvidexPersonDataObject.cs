#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// What the script API's login(parameters) hands back: the user name it was given and
	/// whether the logon succeeded.
	/// </summary>
	public class CDalvidexPersonDataObject
	{
		public string userName { get; set; }
		public bool loggedOn { get; set; }
	}
}
