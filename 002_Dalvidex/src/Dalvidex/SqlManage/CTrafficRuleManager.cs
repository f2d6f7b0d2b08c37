using System;
using System.Collections.Generic;

namespace Dalvidex.SqlManage
{
    /// <summary>
    /// Holds the application's traffic rules by table name (case is ignored).
    /// </summary>
    public class CTrafficRuleManager
    {
        private Dictionary<string, CTrafficRuleList> m_lstRules = new Dictionary<string, CTrafficRuleList>(StringComparer.OrdinalIgnoreCase);

        public void AddRule(string TableName, CTrafficRule Rule)
        {
            CTrafficRuleList list;
            if (!m_lstRules.TryGetValue(TableName, out list))
                m_lstRules[TableName] = list = new CTrafficRuleList();
            list.Add(Rule);
        }

        /// <summary>
        /// Returns null when the table has no rules.
        /// </summary>
        public CTrafficRuleList GetRules(string TableName)
        {
            CTrafficRuleList list = null;
            if (TableName != null)
                m_lstRules.TryGetValue(TableName, out list);
            return list;
        }
    }
}
