namespace Dalvidex.SqlManage
{
    /// <summary>
    /// One replication traffic rule, applied to a parsed statement by CSqlParser.ApplyTrafficRules.
    /// Operation SQLTYPE_UNKNOWN matches every statement type. For TR_RENAME, FieldName is the
    /// field that is renamed and FieldValue its new name.
    /// </summary>
    public class CTrafficRule
    {
        public TrafficRuleDirection RuleDirection { get; set; }
        public TrafficRuleAction RuleAction { get; set; }
        public SqlType Operation { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
