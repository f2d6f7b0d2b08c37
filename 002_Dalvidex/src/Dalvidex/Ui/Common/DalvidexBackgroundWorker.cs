using System.ComponentModel;
using Dalvidex.Runtime.Core;
using Dalvidex.Xml;

namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// BackgroundWorker that carries per-job context: data object, node name, extra field and XML
	/// node. Handlers can read it by casting the sender.
	/// </summary>
	public class DalvidexBackgroundWorker : BackgroundWorker
    {
    	#region public CDalvidexDataObject Item{get;set;}
    	/// <summary>Gets/sets the value for CDalvidexDataObject public Item</summary>
    	public CDalvidexDataObject Item { get; set; }
    	#endregion

		#region public string NodeName{get;set;}
    	/// <summary>Gets/sets the value for string public NodeName</summary>
    	public string NodeName { get; set; }
    	#endregion
    	
    	#region public string ExtraField{get;set;}
    	/// <summary>Gets/sets the value for string public ExtraField</summary>
    	public string ExtraField { get; set; }
    	#endregion

		#region public XmlNode Node{get;set;}
    	/// <summary>Gets/sets the value for XmlNode public Node</summary>
    	public XmlNode Node { get; set; }
    	#endregion
    }
}
