using System.Collections.Generic;

namespace Dalvidex.Ui.Common
{

	/// <summary>
	/// Data structure used by CDalvidexEditGridBase after successful update/create/delete operation to refresh thumbnail
	/// </summary>
	public class PostRefreshData
	{
		/// <summary>
		/// Update the thumbnail only if the 'num_element' is set otherwise it may cause a server side error
		/// </summary>
		public CDalvidexEditPage page;

		/// <summary>
		/// If set will temporarlly override the Grid fields to be refreshed using these fields instead, it must contain the 
		/// 'num_element' field amongst the others otherwise will just ignore 'fields'
		/// </summary>
		public List<string> fields;
	}
}
