namespace Dalvidex.SqlManage
{
    /// <summary>
    /// The states of the SELECT parser in CSqlParser, named after the clause being read.
    /// </summary>
    public static class ReservedWordSelectStatement
    {
        public const int PARSER_SELECT_START = 0;
        public const int PARSER_SELECT_SELECT = 1;
        public const int PARSER_SELECT_TOP = 2;
        public const int PARSER_SELECT_TABLE = 3;
        public const int PARSER_SELECT_WHERE = 4;
        public const int PARSER_SELECT_GROUPBY = 5;
        public const int PARSER_SELECT_GROUPBYFIELD = 6;
        public const int PARSER_SELECT_HAVING = 7;
        public const int PARSER_SELECT_ORDERBY = 8;
        public const int PARSER_SELECT_ORDERBYFIELD = 9;
        public const int PARSER_SELECT_UNION = 10;
        public const int PARSER_SELECT_ALLUNION = 11;
    }
}
