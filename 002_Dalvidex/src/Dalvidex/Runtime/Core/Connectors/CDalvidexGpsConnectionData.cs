using Dalvidex.Interfaces;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// The connection for the "CGSSocketCE.ConnectCE" ProgId: a GPS device socket that this platform
    /// does not have. Like the feed provider's, every capability and data operation is refused with
    /// NotSupportedException.
    /// </summary>
    public class CDalvidexGpsConnectionData : CDalvidexRssConnectionData
    {
        public CDalvidexGpsConnectionData(string Name, IDalvidexApp Owner) : base(Name, Owner)
        {
        }
    }
}
