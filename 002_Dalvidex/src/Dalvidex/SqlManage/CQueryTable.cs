/*
 * Models one table reference in an SQL FROM clause and renders it as text. A table's SecondTable
 * is the left side of its join, so a chain of joins is built by linking each table to the one
 * before it. Reading TableName walks that chain recursively. A table with no SecondTable renders
 * as just its name. A table with one renders the left side, then the join keyword, its own name
 * and alias, and the ON condition. When UsePrefix is set, the literal "##PREF##" marker is written
 * in front of table names.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.SqlManage
{
    public class CQueryTable
    {
        /// <summary>
        /// New tables start with the prefix on and a left join. The join condition, second table
        /// and parentheses stay unset until assigned.
        /// </summary>
        public CQueryTable(string Name, string Alias)
        {

            m_strTableName = Name;
            m_strTableAlias = Alias;
            m_bUsePrefix = true;
            m_joinType = eJoinType.eLeftJoin;
        }

        /// <summary>
        /// Gives the possibly prefixed name alone, with no alias or join text, even when a
        /// SecondTable is set.
        /// </summary>
        public string ActualName
        {
            get
            {
                if (!m_bUsePrefix)
                    return m_strTableName;
                else
                    return "##PREF##" + m_strTableName;
            }
        }

        public string Alias
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_strTableAlias;
            }
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_strTableAlias = value;
            }
        }

        public string TableName
        {
            get
            {
                StringBuilder strBld;
                // A table with no left side renders as its bare name, without its alias.
                if (m_secondTable == null)
                {
                    strBld = new StringBuilder();
                    if (m_bUsePrefix)
                        strBld.Append("##PREF##");
                    strBld.Append(m_strTableName);
                    return strBld.ToString();
                }
                else
                {

                    strBld = new StringBuilder();
                    if (m_bJoinParenthesis)
                        strBld.Append('(');
                    strBld.Append(m_secondTable.TableName);
                    // The left table's alias is added only when that table has no join condition.
                    // For example, left "a" with alias "x" and no condition, joined by inner join
                    // to "b" with alias "y" on "x.id=y.id", with prefixes off, gives "a x INNER
                    // JOIN b y ON x.id=y.id" followed by the line break and tabs.
                    if (CStringUtils.IsEmptyString(m_secondTable.JoinCondition))
                    {
                        strBld.Append(' ');
                        strBld.Append(m_secondTable.Alias);
                    }

                    switch (m_joinType)
                    {
                        case eJoinType.eRightJoin:

                            strBld.Append(" RIGHT JOIN ");

                            break;

                        case eJoinType.eInnerJoin:

                            strBld.Append(" INNER JOIN ");

                            break;

                        // Any join type other than right or inner, including eLeftJoin, falls
                        // through to LEFT OUTER JOIN.
                        default:
                            strBld.Append(" LEFT OUTER JOIN ");
                            break;
                    }

                    if (m_bUsePrefix)
                        strBld.Append("##PREF##");

                    strBld.Append(m_strTableName);

                    if (!CStringUtils.IsEmptyString(m_strTableAlias))
                    {
                        strBld.Append(' ');
                        strBld.Append(m_strTableAlias);
                    }

                    // ON is always written. A null condition appends nothing after it.
                    strBld.Append(" ON ");

                    strBld.Append(m_strJoinCondition);

                    // The parentheses enclose the whole join, including the nested left table's
                    // text.
                    if (m_bJoinParenthesis)
                        strBld.Append(')');
                    // Every join ends with this line break and tab run, so nested joins each start
                    // on a new indented line.
                    strBld.Append("\r\n\t\t\t");
                    return strBld.ToString();
                }
            }

            // Only the raw name is stored. Reading the property back returns the rendered text,
            // which differs whenever a prefix or SecondTable applies.
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_strTableName = value;
            }
        }

        public string JoinCondition
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_strJoinCondition;
            }
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_strJoinCondition = value;
            }
        }

        public bool JoinParenthesis
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bJoinParenthesis;
            }
            set
            {
                m_bJoinParenthesis = value;
            }
        }

        public eJoinType JoinType
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_joinType;
            }
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_joinType = value;
            }
        }

        public bool UsePrefix
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bUsePrefix;
            }
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_bUsePrefix = value;
            }
        }

        /// <summary>
        /// The TableName getter recurses through this link, so the chain must end at a table with
        /// no SecondTable and must not loop back on itself.
        /// </summary>
        public CQueryTable SecondTable
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_secondTable;
            }
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_secondTable = value;
            }
        }

        private bool m_bUsePrefix;
        private string m_strJoinCondition;
        private string m_strTableAlias;
        private string m_strTableName;
        private CQueryTable m_secondTable;
        private bool m_bJoinParenthesis;
        private eJoinType m_joinType;
    }
}
