using System.Collections.Generic;

namespace Dalvidex.SqlManage
{
    /// <summary>
    /// The traffic rules of one table, in the order they are applied.
    /// </summary>
    public class CTrafficRuleList : List<CTrafficRule>
    {
    }
}
