/*
 * Declares the enums used by the SQL handling code: statement kinds, the states of a
 * token-by-token statement parser, traffic-rule actions and directions, and join types.
 */
using Dalvidex.Runtime.Core;

namespace Dalvidex.SqlManage
{
    /// <summary>
    /// SQLTYPE_ERROR is -1, so SQLTYPE_UNKNOWN gets 0 and is the default. INSERT, DELETE, UPDATE
    /// and SELECT follow as 1 to 4.
    /// </summary>
    public enum SqlType : int
    {
        SQLTYPE_ERROR = -1,
        SQLTYPE_UNKNOWN,
        SQLTYPE_INSERT,
        SQLTYPE_DELETE,
        SQLTYPE_UPDATE,
        SQLTYPE_SELECT
    };

    /// <summary>
    /// Each state names the token expected next for one statement kind. Values are implicit from 0,
    /// so inserting a member renumbers every later one.
    /// </summary>
    internal enum ParserStatus : int
    {
        PARSER_KEYWORD = 0,
        PARSER_COMPLETE,
        PARSER_DELETE_EXPECTING_FROM,
        PARSER_DELETE_EXPECTING_TABLE,
        PARSER_DELETE_EXPECTING_WHERE,
        PARSER_DELETE_WHERE,
        PARSER_INSERT_EXPECTING_INTO,
        PARSER_INSERT_EXPECTING_TABLE,
        PARSER_INSERT_EXPECTING_FIELDS_BEGIN,
        PARSER_INSERT_EXPECTING_FIELD_NAME,
        PARSER_INSERT_EXPECTING_FIELD_SEPARATOR,
        PARSER_INSERT_EXPECTING_VALUES,
        PARSER_INSERT_EXPECTING_VALUES_BEGIN,
        PARSER_INSERT_EXPECTING_VALUE,
        PARSER_INSERT_EXPECTING_VALUE_SEPARATOR,
        PARSER_UPDATE_EXPECTING_TABLE,
        PARSER_UPDATE_EXPECTING_SET,
        PARSER_UPDATE_EXPECTING_FIELD_NAME,
        PARSER_UPDATE_EXPECTING_EQUAL_SIGN,
        PARSER_UPDATE_EXPECTING_FIELD_VALUE,
        PARSER_UPDATE_EXPECTING_SEPARATOR,
        PARSER_UPDATE_EXPECTING_WHERE,
        PARSER_UPDATE_WHERE,
        SELECT_EXPECTING_TABLE,
        SELECT_EXPECTING_ALL,
        SELECT_EXPECTING_ORDER_BY,
        SELECT_EXPECTING_FIELDS,
        SELECT_EXPECTING_TABLES,
        SELECT_EXPECTING_WHERE,
        SELECT_EXPECTING_GROUP_BY,
        SELECT_TABLE_EXPECTING_NAME,
        SELECT_TABLE_EXPECTING_JOIN,
        SELECT_TABLE_EXPECTING_JOIN_CONDITION
    };

    /// <summary>
    /// TR_SETVAL is 0 and so is the default action.
    /// </summary>
    public enum TrafficRuleAction:int
    {
        TR_SETVAL = 0,      // Set fields to a given value
        TR_REMOVE = 1,      // Remove all rows from a table
        TR_RENAME = 2       // Rename a table
    };

    /// <summary>
    /// TRD_UPLOAD is 0 and so is the default direction.
    /// </summary>
    public enum TrafficRuleDirection:int
    {
        TRD_UPLOAD = 0,
        TRD_DOWNLOAD = 1,
        TRD_BOTH = 2
    };

    public enum eJoinType : int
    {
        eLeftJoin = 0,
        eRightJoin = 1,
        eInnerJoin = 2
    };
}
