namespace Dalvidex.SqlManage
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Runtime.CompilerServices;
    using Dalvidex.DalvidexUtils;

    //______________________________________________________________________________________
    /// <summary>
    /// Clase para el an lisis de las sentencias SQL
    /// </summary>
    public class CSqlParser
    {
        /// <summary>
        /// Characters that end a token in GetNextToken and PeekNextToken; each is also returned as
        /// a token of its own. Carriage return and line feed are not in the set, so they stay
        /// inside the surrounding token.
        /// </summary>
        private static string   s_strSeparatorChars = " ,\t()+-*/=|&";
        /// <summary>
        /// These are the one-character tokens the SELECT parser treats as separators through
        /// IsSeparator(string). The comma is one of them, so states that skip separators also skip
        /// commas; the field list handles depth-zero commas before that skip.
        /// </summary>
        private static List<string> s_strSeparators = new List<string> { "\r", "\n", "\t", " ", "," };

        //--------------------------------------------------------------------
        // Miembros privados de la clase
        //--------------------------------------------------------------------
        private string                          m_strRowIdFieldName;    // Nombre del campo identificador de la fila
        private SqlType                         m_sqlType;              // Tipo de Query (INSERT, UPDATE o DELETE)

        private string                          m_strWhere;             // Sentencia WHERE (para UPDATE y DELETE)
        private Dictionary<string, string>      m_lstFields;            // Lista de Pares FieldName-Value (para INSERT y UPDATE)
        private List<string>                    m_lstFieldsInOrder;     // Lista en orden de aparicion para inserts
        private string                          m_strTable;             // Nombre de la tabla
        private string                          m_strRowId;             // Valor del ROWID
        private int                             m_nParserIndex;         // Indice de an lisis
        private string                          m_strCurrentToken;      // Token que se est  analizando
        private string                          m_strSentence;          // Sentencia SQL complete
        private ParserStatus                    m_status;               // Estado del an lisis

        // Variables para sentencias SELECT
        private bool                            m_bIsUnionQuery;        // Determina si una sentencia es UNIONIZADA
        private List<CQueryField>               m_lstSelectFields;      // Campos recuperados en el SELECT
        private CQueryTable                     m_tableFrom = null;     // FROM
        private bool                            m_bDistinct;            // DISTINCT
        private string                          m_strGroupBy;           // GROUP  BY
        private string                          m_strOrderBy;           // ORDER BY
        private string                          m_strHaving;            // HAVING
        private bool                            m_bUsePrefix = false;   // Usar el Prefijo de tablas en la sentencia SQL
        private string                          m_strTop;               // Sentencia TOP
        private string                          m_strLimit;             // Sentencia LIMIT
        
        // Lista de SqlUnions
        private List<CSqlParser>                m_lstUnionQueries;      // Lista de sentencias SQL parseadas que conforman una sentencia UNION

        private bool                            m_bSurroundUnions = false; // Indica si se deben dar los parentesis a sentencias UNION o no
        private bool                            m_bTopReceived = false; // Si se ha recibido la palabra 'top'

        /// <summary>
        /// Words that end an INSERT or UPDATE value when they follow a space outside parentheses
        /// (see GetNextValueToken). They are matched ignoring case.
        /// </summary>
        private string[] m_strReservedWords = { "insert", "update", "delete", "into", "values", "set", "where", "from", "having", "group", "by", "order", "top" };

        //--------------------------------------------------------------------
        // Constructores
        //--------------------------------------------------------------------
        public CSqlParser(string RowIdFieldName)
        {
            // Fields starts empty; table, WHERE and the union list stay null until parsing or a
            // setter fills them.
            m_strRowIdFieldName = RowIdFieldName;

            m_sqlType       = SqlType.SQLTYPE_UNKNOWN;
            m_lstFields     = new Dictionary<string, string>();
            m_lstFieldsInOrder = new List<string>();
            m_lstSelectFields = new List<CQueryField>();

            m_lstSelectFields = new List<CQueryField>();
        }

        public CSqlParser(CSqlParser Source)
        {
            // Copies the row id name, type, table, WHERE, sentence, and a new map holding Source's
            // fields. The cached row id, FieldsInOrder, SELECT parts and union members are not
            // copied; AddUnionQuery and CopyData fill those afterwards.
            m_strRowIdFieldName = Source.RowIdFieldName;
            m_sqlType = Source.SqlType;
            m_lstFields         = new Dictionary<string, string>();
            m_lstFieldsInOrder  = new List<string>();

            m_strTable = Source.TableName;
            m_strWhere = Source.WhereSentence;

            IDictionaryEnumerator en = (IDictionaryEnumerator)Source.Fields.GetEnumerator();
            while (en.MoveNext())
            {
                string strKey = en.Key.ToString();
                string strValue = (string)en.Value;
                m_lstFields[strKey] = strValue;
            }
            m_strSentence = Source.Sentence;
            m_lstSelectFields = new List<CQueryField>();
        }

        /// <summary>
        /// Metodo para agregar un campo a la seleccion
        /// </summary>
        public CQueryField AddField(string FieldName, string FieldAlias)
        {
            // When a field with the same name and alias (ordinal) is already listed, that entry is
            // returned, so a repeat keeps its first position.
            CQueryField field = null;

            // Buscar por campos repetidos
            foreach(CQueryField query_field in m_lstSelectFields)
            {
                if(query_field.Name.Equals(FieldName,StringComparison.Ordinal) && 
                   query_field.Alias.Equals(FieldAlias, StringComparison.Ordinal))
                    return query_field;
            }
            
            field = new CQueryField(FieldName, FieldAlias);
            m_lstSelectFields.Add(field);
            return field;
        }

        /// <summary>  Nombre del campo ID de la fila en la BD. Default es ROWID pero puede ser otro.</summary>
        public string RowIdFieldName
        {
            // Changing the name does not clear a row id already cached by RowId.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_strRowIdFieldName; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strRowIdFieldName = value; }
        }

        /// <summary>Sentencia WHERE en caso de UPDATE o DELETE</summary>
        public string WhereSentence
        {
            // For UPDATE and DELETE the text starts with " WHERE ", as the parsers and Normalize
            // store it; for SELECT it holds only the condition.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_strWhere; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_strWhere = value; }
        }

        /// <summary>Retorna el campo y valor del Id de la fila en la sentencia</summary>
        public string RowId
        {
            get
            {
                // The first non-empty result is cached in m_strRowId and returned from then on,
                // even if the fields, the WHERE text or RowIdFieldName change later. Lookup order:
                // the row id field in Fields with single quotes removed, then the WHERE text.
                string strValue = null;
                if (!CStringUtils.IsEmptyString(m_strRowId))
                    return m_strRowId;

                // Si alguna vez el campo Identificador de la fila estuvo en el where, escapcalo
                m_lstFields.TryGetValue(m_strRowIdFieldName, out strValue);
                if (CStringUtils.IsEmptyString(strValue))
                {
                    // Se supone que es un formato:
                    //      Tabla_Control=X ROWID=Y ....
                    // Asi que la busqueda la hacemos desde la clausula WHERE
                    strValue = this.WhereSentence;
                    // The WHERE search takes the last case-insensitive occurrence of the field
                    // name and skips the character right after it (normally '='). It returns the
                    // text between the next pair of single quotes. Example: " WHERE ROWID='77'"
                    // with name ROWID gives 77. If the WHERE text (absent on an INSERT), the name
                    // or the quotes are not found, the result is null and nothing is cached.
                    int nIdx, nIdx1, nIdx2;
                    // ROWID
                    nIdx = strValue?.LastIndexOf(m_strRowIdFieldName, StringComparison.OrdinalIgnoreCase) ?? -1;
                    if (nIdx < 0)
                        return null;

                    if (!CStringUtils.IsEmptyString(strValue))
                    {
                        if (0 > (nIdx1 = strValue.IndexOf("'", nIdx + m_strRowIdFieldName.Length+1, StringComparison.Ordinal)))
                            return null;
                        if (0 > (nIdx2 = strValue.IndexOf("'", nIdx1 + 1, StringComparison.Ordinal)))
                            return null;
                        strValue = strValue.Substring(nIdx1 + 1, nIdx2 - nIdx1 - 1);
                    }
                }
                else
                {
                    // Se encontro el Id de la fila
                    strValue = strValue.Replace("'", "");
                }

                // Solo guardalo si se encontro un ID de fila
                if (!CStringUtils.IsEmptyString(strValue))
                    m_strRowId = strValue;
                    
                return m_strRowId;
            }
        }
        
        /// <summary>Lista de Campos a actualizar en caso de Insert</summary>
        public Dictionary<string, string> Fields
        {
            // Returns the live map, not a copy; BeginParse swaps in a new one.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_lstFields; }
        }

        public List<string> FieldsInOrder
        {
            // Filled only by SetFieldValue and the methods built on it; parsing and Deserialize
            // leave it alone.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_lstFieldsInOrder; }
        }

        /// <summary>Tipo de Sentencia (INSERT, UPDATE, DELETE</summary>
        public SqlType SqlType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_sqlType; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_sqlType = value; }
        }

        /// <summary>Nombre de la tabla afectada</summary>
        public string TableName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strTable; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strTable = value; }
        }

        /// <summary>Sentencia procesada</summary>
        public string Sentence
        {
            // The trimmed text given to ParseSqlString; Deserialize does not set it.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strSentence; }
        }

        /// <summary>Determina si la query es una Union</summary>
        public bool IsUnionQuery
        {
            // Becomes true once a UNION is parsed. Each stored member clears this object's own
            // fields and tables.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_bIsUnionQuery; }
        }

        /// <summary>Campos parseados del SELECT (no aplica para SQL Union)</summary>
        public List<CQueryField> QueryFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_lstSelectFields; }
        }

        /// <summary>FROM parseado de la Sentencia SQL (no aplica para SQL Union)</summary>
        public CQueryTable TableFrom
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_tableFrom; }
        }

        /// <summary>Indica si el query usa el prefijo '##PREF##' en las tablas del FROM</summary>
        public bool UsePrefix
        {
            // Set by AddTable when a table name starts with "##PREF##"; parsing never clears it.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_bUsePrefix; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_bUsePrefix = value; }
        }

        /// <summary>Returns the Having clause... empty if it doesn't contain</summary>
        public string HavingSentence
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strHaving; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strHaving = value; }
        }

        /// <summary>Retorna la sentencia TOP... Vacia si no la contiene</summary>
        public string TopSentence
        {
            // Holds the keyword too, e.g. "top 10" as written, and RegenerateSelect writes it
            // verbatim.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strTop; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strTop = value; }
        }

        /// <summary>Retorna la sentencia LIMIT... Vacia si no la contiene</summary>
        public string LimitSentence
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strLimit; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strLimit = value; }
        }

        /// <summary>Determina si la sentencia SELECT contiene DISTINCT</summary>
        public bool Distinct
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_bDistinct; }
        }

        /// <summary>Retorna la sentencia GROUP BY... Vacia si no la contiene</summary>
        public string GroupBySentence
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strGroupBy; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strGroupBy = value; }
        }

        /// <summary>Retorna la sentencia ORDER BY... Vacia si no la contiene</summary>
        public string OrderBySentence
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_strOrderBy; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_strOrderBy = value; }
        }

        /// <summary>Retorna la lista de queries parseadas de una sentencia UNION</summary>
        public List<CSqlParser> UnionQueries
        {
            // Null until the first union member is stored.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_lstUnionQueries; }
        }

        /// <summary>Indica si se deben rodear los queries de un union con parentesis o no</summary>
        public bool SurroundUnions
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get                                                                { return m_bSurroundUnions; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set                                                                { m_bSurroundUnions = value; }
        }


        //------------------------------------------------------
        // Regenerate SQL Sentence
        //------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string RegenerateSql()
        {
            return RegenerateSql(false);
        }

        /// <summary>
        /// Returns null for SQLTYPE_UNKNOWN or SQLTYPE_ERROR and whenever the generator for the type has nothing to
        /// write. PutFieldsInOrder matters only for INSERT and UPDATE.
        /// </summary>
        public string RegenerateSql(bool PutFieldsInOrder)
        {
            switch(m_sqlType)
            {
                case SqlType.SQLTYPE_INSERT:
                    return RegenerateInsert(PutFieldsInOrder);
                case SqlType.SQLTYPE_DELETE:
                    return RegenerateDelete();
                case SqlType.SQLTYPE_UPDATE:
                    return RegenerateUpdate(PutFieldsInOrder);
                case SqlType.SQLTYPE_SELECT:
                    return RegenerateSelect();
            }
            return null;
        }

        private string RegenerateSelect()
        {
            // Regenerate Distinct
            if (this.IsUnionQuery)
                return RegenerateUnionQuery();
            else
            {
                // No FROM table parsed means nothing can be rebuilt.
                if (null == m_tableFrom)
                    return null;

                // An empty DISTINCT or TOP leaves extra spaces between SELECT and the fields; only
                // the ends are trimmed.
                StringBuilder sbQuery = new StringBuilder();
                // SELECT [DISTINCT] [TOP ] ...
                sbQuery.AppendFormat("SELECT {0} {1} {2}\r\n\t\t\t FROM {3}",
                    m_bDistinct ? "DISTINCT" : "",
                    CStringUtils.IsEmptyString(m_strTop) ? "" : m_strTop,
                    GetFieldList(),
                    m_tableFrom.TableName);

                // Regenerar Tablas adicionales
                if (null == m_tableFrom.SecondTable)
                {
                    sbQuery.Append(' ').Append(m_tableFrom.Alias);
                }

                

                // Eliminar los espacios o tabuladores del final
                while (sbQuery[sbQuery.Length - 1] == '\t')
                    sbQuery.Length--;

                // Trailing tabs are removed first, then line breaks; any other last character
                // stops both loops.
                while (sbQuery[sbQuery.Length - 1] == '\r' || sbQuery[sbQuery.Length - 1] == '\n')
                    sbQuery.Length--;

                // Add WHERE Clause
                if (!CStringUtils.IsEmptyString(m_strWhere))
                {
                    // Unlike UPDATE and DELETE, a SELECT's m_strWhere holds only the condition, so
                    // the keyword is added here.
                    sbQuery.Append(" \r\n\t\t\t").Append("WHERE ").Append(m_strWhere);
                }

                // GroupBy
                if (!CStringUtils.IsEmptyString(m_strGroupBy))
                {
                    sbQuery.Append(" \r\n\t\t\t").Append("GROUP BY ").Append(m_strGroupBy);
                }

                // Having
                if (!CStringUtils.IsEmptyString(m_strHaving))
                {
                    sbQuery.Append(" \r\n\t\t\t").Append("HAVING ").Append(m_strHaving);
                }

                // OrderBy
                if (!CStringUtils.IsEmptyString(m_strOrderBy))
                {
                    sbQuery.Append(" \r\n\t\t\tORDER BY ").Append(m_strOrderBy);
                }

                if(!CStringUtils.IsEmptyString(m_strLimit))
                {
                    // LimitSentence is appended without a keyword, so it must carry its own; the
                    // parser never fills it. TopSentence is likewise written verbatim, holding the
                    // parsed text such as "top 10".
                    sbQuery.Append("\r\n\t\t\t").Append(m_strLimit);
                }
                return sbQuery.ToString().Trim();
            }
        }

        /// <summary>
        /// Fields are joined by commas, with AS before a non-empty alias. A line break follows
        /// every fifth field unless one field or none comes after it: 7 fields break after the
        /// fifth, 6 do not.
        /// </summary>
        private string GetFieldList()
        {
            int nFieldIndex = 0, nSpecialCharIndex = 0;
            int nCount = m_lstSelectFields.Count;
            StringBuilder sbFields = new StringBuilder();
            foreach (CQueryField field in m_lstSelectFields)
            {
                sbFields.Append(field.Name);
                if (!CStringUtils.IsEmptyString(field.Alias))
                {
                    sbFields.Append(" AS ").Append(field.Alias);
                }
                // Agregar "," si no se ha salido de la tabla
                if (nFieldIndex < nCount - 1)
                    sbFields.Append(',');
                if (++nSpecialCharIndex % 5 == 0 && nSpecialCharIndex < nCount - 1)
                    sbFields.Append("\r\n\t\t");
                nFieldIndex++;
            }
            // Regenerar Campos
            return sbFields.ToString();
        }

        /// <summary>
        /// Regenera la union de queries m_strUnionQueries
        /// </summary>
        private string RegenerateUnionQuery()
        {
            // Las sentencias de Union deben tener el mismo numero de elementos en el campo
            // SELECT y estos deben ser compatibles en tipos.
            string strRetSql = "";
            // Each member is regenerated on its own, wrapped in parentheses when SurroundUnions is
            // set, and joined with UNION ALL. The union's ORDER BY is written once at the end.
            string str;
            string strSelectSql;
            foreach(CSqlParser sql in m_lstUnionQueries)
            {
                strSelectSql = sql.RegenerateSql();
                if (!CStringUtils.IsEmptyString(strRetSql))
                    strRetSql += " \r\nUNION ALL\r\n ";
                str = m_bSurroundUnions ? "(" : string.Empty;
                str += strSelectSql;
                str += m_bSurroundUnions ? ")" : string.Empty;
                strRetSql += str;
            }
            if(!CStringUtils.IsEmptyString(m_strOrderBy))
            {
                str = string.Format("\r\nORDER BY {0}", m_strOrderBy);
                strRetSql += str;
            }
            return strRetSql;
        }

        /// <summary>
        /// Realiza una normalizacion de la sentencia SQL usando el campo identificador de la fila.
        /// </summary>
        public bool Normalize(bool bNormalize)
        {
            // Si es un "ROWID"... entonces no hay nada que hacer
            if (m_strRowIdFieldName == "ROWID")
                return true;

            // En caso de normalizar
            string strPrimaryId   = bNormalize ? "ROWID" : m_strRowIdFieldName;
            // With bNormalize true, the row id field is switched from RowIdFieldName to ROWID;
            // with false, from ROWID back to RowIdFieldName. A name already equal to "ROWID"
            // (exact match) returns earlier without changes.
            string strSecondaryId = bNormalize ? m_strRowIdFieldName : "ROWID";

            // Realizar la normalizacion
            switch (m_sqlType)
            {
                case SqlType.SQLTYPE_UPDATE:
                case SqlType.SQLTYPE_DELETE:
                    {
                        string strWhere = this.m_strWhere;
                        if (!CStringUtils.IsEmptyString(strWhere))
                        {
                            // The whole WHERE is replaced by a single equality on the row id, in
                            // the " WHERE ..." form the UPDATE and DELETE parsers produce. RowId
                            // is read here while m_strRowIdFieldName still holds the old name, so
                            // this must stay before the name is switched. Example: " WHERE ID='4'
                            // AND x=1" with name ID and bNormalize true becomes " WHERE
                            // ROWID='4'".
                            strWhere = string.Format(" WHERE {0}='{1}'", strPrimaryId, this.RowId);
                            // Actualizar la version normalizada
                            this.WhereSentence = strWhere;
                        }
                    } break;

                case SqlType.SQLTYPE_INSERT:
                    {
                        string strValue;
                        // Buscar la referencia al campo secundario
                        if (m_lstFields.TryGetValue(strSecondaryId, out strValue))
                        {
                            // The value moves under the new key; an INSERT without the old key is
                            // left unchanged.
                            m_lstFields.Remove(strSecondaryId);
                            m_lstFields[strPrimaryId] = strValue;
                        }
                    } break;
            }

            // From here on, RowId lookups use the new name.
            m_strRowIdFieldName = strPrimaryId;
            return true;
        }

        /// <summary>
        /// Parsea una sentencia SQL y actualiza la estructura interna identificando sus componentes
        /// </summary>
        public SqlType ParseSqlString(string Sentence)
        {
            int parenthesisCount = 0;
            string strFieldToken;
            bool bIsToken;
            bool bRet = false;

            // Guardar la sentencia SQL a parsear
            m_strSentence = Sentence.Trim();

            // Preparar los datos para procesamiento
            BeginParse();

            // Eliminar los parentesis que esten al principio
            do
            {
                // Leading "(" tokens are counted and skipped. GetNextToken returns every separator
                // as its own token, so only parentheses that follow each other directly are
                // counted. Anything else ends the loop and is taken as the keyword.
                bIsToken = false;
                strFieldToken = GetNextToken();

                if (strFieldToken == "(")
                {
                    parenthesisCount++;
                    bIsToken = true;
                    continue;
                }
            }
            while (bIsToken);


            m_status = ParserStatus.PARSER_KEYWORD;
            // The keyword picks the parser, and any other token, including a space after "(",
            // gives SQLTYPE_ERROR. INSERT, UPDATE and DELETE continue from the current position,
            // while the SELECT parser restarts at index 0.
            switch (strFieldToken.ToLower())
            {
                case "insert":
                    bRet = ParseInsertStatement();
                    break;
                case "update":
                    bRet = ParseUpdateStatement();
                    break;
                case "delete":
                    bRet = ParserDeleteStatement();
                    break;
                case "select":
                    bRet = ParseSelectStatement();
                    break;
                default:
                    return (m_sqlType = SqlType.SQLTYPE_ERROR);
            }

            // Si no se pudo parsear la sentencia salga...
            if (!bRet) 
                return (m_sqlType = SqlType.SQLTYPE_ERROR);

            // El numero de parentesis restantes debe ser igual al de parentesis al principio
            if (parenthesisCount > 0 && m_sqlType != SqlType.SQLTYPE_SELECT)
            {
                // Each leading "(" must be matched by a ")" token read right after the statement.
                // The first other token stops the matching, and any unmatched count makes the
                // result SQLTYPE_ERROR. A SELECT has matched them already, because its parser
                // reads the sentence from the start.
                do
                {
                    bIsToken = false;
                    strFieldToken = GetNextToken();
                    if (strFieldToken == ")")
                    {
                        parenthesisCount--;
                        bIsToken = true;
                        continue;
                    }
                }
                while (bIsToken);

                if (parenthesisCount > 0)
                    return (m_sqlType = SqlType.SQLTYPE_ERROR);
            }

            return m_sqlType;
        }
  

        //#########################################################################
        #region HELPERS
        //#########################################################################

        /// <summary>
        /// Determina si un Campo existe en la sentencia SQL
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool FieldExists(string Field)
        {
            return m_lstFields.ContainsKey(Field);            
        }

        /// <summary>
        /// Retorna la presencia de un campo en la sentencia SQL
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string GetFieldValue(string Field)
        {
            string strValue = null;
            m_lstFields.TryGetValue(Field, out strValue);
            return strValue;
        }

        /// <summary>
        /// Agrega un campo con un valor a la sentencia SQL
        /// </summary>
        public void SetFieldValue(string FieldName, string FieldValue)
        {
            // Set new field value... allocate dictionary if needed
            if (m_lstFields == null)
                m_lstFields = new Dictionary<string, string>(StringComparer.Ordinal);

            // A name joins FieldsInOrder only the first time it is set, so setting it again
            // changes the value but keeps its position.
            if (!m_lstFields.ContainsKey(FieldName))
                m_lstFieldsInOrder.Add(FieldName);

            m_lstFields[FieldName] = FieldValue;
        }

        /// <summary>
        /// Agrega un campo con un valor a la sentencia SQL
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetFieldValue(string FieldName, int FieldValue)
        {
            string strValue = CStringUtils.SafeToString(FieldValue);
            SetFieldValue(FieldName, strValue);
        }

        /// <summary>
        /// Agrega un campo con un valor a la sentencia SQL... Se asume un literal para insertar en BD del texto desde el lenguaje IntelliScript
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetFieldStringValue(string FieldName, string StringLiteral)
        {
            // The value is stored with its surrounding quotes and is written into INSERT or UPDATE
            // text unchanged.
            SetFieldValue(FieldName, "'" + ProcessStringLiteral(StringLiteral) + "'");
        }

        /// <summary>
        /// Doubles single quotes and backslashes so the text can sit between single quotes.
        /// </summary>
        private string ProcessStringLiteral(string StringLiteral)
        {
            // Si no contiene ninguno de los caracteres de validacion que se buscan, salga...
            if (!StringLiteral.Contains("\\") && !StringLiteral.Contains("'"))
                return StringLiteral;

            // The two replacements do not interact, so their order does not matter. Example: a'b\c
            // becomes a''b\\c, stored as 'a''b\\c'.
            StringBuilder sb = new StringBuilder(StringLiteral);
            sb.Replace("'", "''").Replace("\\", "\\\\");
            return sb.ToString();
        }

        /// <summary>
        /// Elimina los campos redundantes de la sentencia de origen 
        /// </summary>
        /// <returns>Retorna el numero de campos</returns>
        public int StripSqlFields(CSqlParser Source, int PriorityMap)
        {
            string strKey;
            string strValueSource;
            string strValueTarget;
            bool bHasFormula;
            bool bIsFormula;
            bool bFieldChanged;
            // Starts from this statement's field count and subtracts one for each field Source
            // also has, unless both values are formulas. Such a field is overwritten with Source's
            // value in an INSERT and removed otherwise. An INSERT whose row id equals that of a
            // Source UPDATE loses one more from the count. Example: this UPDATE with a=1, b=b+1,
            // c=3 and Source with a=2, b=b+2 removes a, keeps b and returns 2.
            int nCount = m_lstFields.Count;
            try
            {
                //
                // Elimina los campos que esten presentes en ambas tramas, pues el motor del servidor los ingresa como un insert de datos
                // y se produce el error de campos duplicados.
                //

                IDictionaryEnumerator en = (IDictionaryEnumerator)Source.Fields.GetEnumerator();
                while (en.MoveNext())
                {
                    strKey = en.Key.ToString();
                    strValueSource = (string)en.Value;

                    if (m_lstFields.ContainsKey(strKey))
                    {
                        // Compare
                        bFieldChanged = true;
                        strValueTarget = GetFieldValue(strKey);

                        bIsFormula = IsFormula(strValueSource);
                        bHasFormula = IsFormula(strValueTarget);

                        if (bIsFormula && bHasFormula)
                            bFieldChanged = false;

                        if (bFieldChanged)
                        {
                            if (m_sqlType == SqlType.SQLTYPE_INSERT)
                                SetFieldValue(strKey, strValueSource);
                            else
                                m_lstFields.Remove(strKey);
                            nCount--;
                        }
                    }
                }

                // Si las sentencias son de update, se debe verificar
                if (m_sqlType == SqlType.SQLTYPE_INSERT && Source.SqlType == SqlType.SQLTYPE_UPDATE &&
                    this.RowId == Source.RowId)
                {
                    // La sentencia insert local contiene el mismo Id de la fila... se debe considerar un campo duplicado
                    nCount--;
                }
                return nCount;
            }
            catch (Exception)
            {
                // Lanzar la excepcion de nuevo
                throw;
            }
        }
        
        /// <summary>
        /// Adiciona los campos de la fuente a la lista actual
        /// </summary>
        public bool AddFields(CSqlParser Source, bool Force)
        {
            // With Force, every Source field overwrites the one here; without it, only names
            // missing here are added. New names go through SetFieldValue and so also join
            // FieldsInOrder.
            try
            {
                string strKey;
                string strValue;
                IDictionaryEnumerator en = (IDictionaryEnumerator)Source.Fields.GetEnumerator();
                while (en.MoveNext())
                {
                    strKey = en.Key.ToString();
                    strValue = (string)en.Value;

                    if ((!Force && !m_lstFields.ContainsKey(strKey)) || Force)
                        SetFieldValue(strKey, strValue);
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }


        //---------------------------------------------------------------------
        // Serializar/Deserializar la clase
        //---------------------------------------------------------------------
        /// <summary>
        /// Serializa los datos de la clase CSqlParser a un arreglo de bytes
        /// </summary>
        public byte[] Serialize()
        {
            // The layout is "JL", the SqlType as one byte, then table name, row id and WHERE as
            // length-prefixed strings. A 4-byte field count follows, then each field name and
            // value, each ended by a zero byte. The buffer comes from CalculateSize, so any change
            // to what is written here must be mirrored there and in Deserialize.
            int nSize = CalculateSize();
            byte[] abBuf = new byte[nSize];
            MemoryStream stream = new MemoryStream(abBuf);

            BinaryWriter writer = new BinaryWriter(stream);

            // Signature (2 byte) 0x4a 0x4c
            writer.Write((byte)(char)'J');
            writer.Write((byte)(char)'L');

            // SqlType (1 byte)
            writer.Write((byte)m_sqlType);

            // TableName (n byte)
            CStringUtils.SerializeString(m_strTable,writer);

            // RowId (n byte)
            CStringUtils.SerializeString(m_strRowId, writer);

            // WhereClausule (n byte)
            CStringUtils.SerializeString(m_strWhere, writer);

            // FieldsCount (4 byte)
            IDictionaryEnumerator en = (IDictionaryEnumerator)m_lstFields.GetEnumerator();
            // The count goes before the pairs; Deserialize reads exactly this many name/value
            // pairs.
            writer.Write((UInt32)m_lstFields.Count);

            // Lista de campos
            while (en.MoveNext())
            {
                string strKey = en.Key.ToString();
                string strValue = (string)en.Value;

                // Each character up to U+00FF is written as its byte and any other as '?', and
                // Deserialize turns each byte back into a char. A zero byte ends the name on reading.
                for (int nIndex = 0; nIndex < strKey.Length; nIndex++)
                    writer.Write(CStringUtils.ToSingleByte(strKey[nIndex]));
                writer.Write((byte)0);

                // A value that IsEmptyString rejects writes only the terminator, and Deserialize
                // reads that back as string.Empty.
                if (!CStringUtils.IsEmptyString(strValue))
                {
                    for (int nIndex = 0; nIndex < strValue.Length; nIndex++)
                        writer.Write(CStringUtils.ToSingleByte(strValue[nIndex]));
                }
                writer.Write((byte)0);
            }
            return abBuf;
        }

        /// <summary>
        /// Desserializa los datos de un arreglo de bytes a la clase CSqlParser
        /// </summary>
        public bool Deserialize(byte[] Source)
        {
            // Prepare Data 
            BeginParse();

            // Falta data para parsear
            if (null == Source)
                throw new Exception("Error de datos. El buffer de origen es nulo.");

             //  SIGNATURE                2
             //  SQLTYPE                  1
             //  TABLE_NAME_LEN           4
             //  TABLE_NAME               X
             //  ROWID_LEN                4
             //  ROWID                    Y
             //  WHERE_LEN                4
             //  WHERE_CLAUSULE           Z
             //  FIELDS_COUNT             4
             //  FIELD_NAME               A ('\0')
             //  FIELD_VALUE              B ('\0')

            if (Source.Length < 2 + 1 + 4 + 1 + 4 + 1 + 4 + 1 + 4)
                return false;     // No hay suficiente data en el buffer de origen para parsear algo util

            // Reaching here means the buffer holds at least 22 bytes: the 2-byte signature, the
            // type byte, three empty strings of 4 length bytes plus a terminator each, and the
            // 4-byte field count. BeginParse has already run, so the previous contents are gone
            // even when false is returned.
            MemoryStream stream = new MemoryStream(Source);
            BinaryReader reader = new BinaryReader(stream);

            int nReaded = 0;
            try
            {

                // SIGNATURE Test
                byte bTe = reader.ReadByte();
                // Any other first two bytes reject the buffer before anything else is read.
                if ('J' != bTe)
                    return false;
                if ('L' != (bTe = reader.ReadByte()))
                    return false;

                // SQLTYPE
                m_sqlType = (SqlType)reader.ReadByte();

                nReaded = 3;

                // TABLE_NAME_LEN
                int nLen = (int)reader.ReadUInt32();
                nReaded += 4;
                // The table name is read up to its zero byte whatever the stored length says, and
                // the length is only compared afterwards; a mismatch rejects the buffer. The
                // do-while always reads at least one byte, which for an empty name is the
                // terminator.
                m_strTable = string.Empty;

                // TABLE_NAME
                do
                {
                    if (0 != (bTe = reader.ReadByte()))
                        m_strTable += ((char)bTe);
                    nReaded++;
                }
                while (bTe != 0);

                // Verificar longitud contra lo guardado
                if (nLen != m_strTable.Length)
                    return false;

                // ROWID_LEN
                nLen = (int)reader.ReadUInt32();
                nReaded += 4;
                // With a stored length of zero, exactly one byte (the terminator) is skipped.
                // Otherwise characters are read up to the zero byte, and their count must equal
                // the stored length.
                m_strRowId = string.Empty;

                // ROWID
                if (nLen > 0)
                {
                    do
                    {
                        if (0 != (bTe = reader.ReadByte()))
                            m_strRowId += ((char)bTe);
                        nReaded++;
                    }
                    while (bTe != 0);
                }
                else
                    reader.ReadByte();

                // Verificar longitud contra lo guardado
                if (nLen != m_strRowId.Length)
                    return false;

                // WHERE_LEN
                nLen = (int)reader.ReadUInt32();
                nReaded += 4;
                m_strWhere = string.Empty;

                // WHERE
                if (nLen > 0)
                {
                    do
                    {
                        if (0 != (bTe = reader.ReadByte()))
                            m_strWhere += ((char)bTe);
                        nReaded++;
                    }
                    while (bTe != 0);
                }
                else
                    reader.ReadByte();

                // Verificar longitud contra lo guardado
                if (nLen != m_strWhere.Length)
                    return false;

                // FieldsCount
                int nFieldCount = (int)reader.ReadUInt32();

                // Pairs are read as a zero-terminated name, then a zero-terminated value, and a
                // name seen twice keeps its last value. Running out of bytes raises
                // EndOfStreamException, which returns false below. The pairs go into Fields only,
                // never into FieldsInOrder. After the loop, an empty row id is rebuilt through
                // RowId using the current RowIdFieldName.
                for (int nIndex = 0; nIndex < nFieldCount; nIndex++)
                {
                    string strFieldName  = string.Empty;
                    string strFieldValue = string.Empty;
                    do
                    {
                        if (0 != (bTe = reader.ReadByte()))
                            strFieldName += ((char)bTe);
                    }
                    while (bTe != 0);

                    do
                    {
                        if (0 != (bTe = reader.ReadByte()))
                            strFieldValue += ((char)bTe);
                    }
                    while (bTe != 0);

                    m_lstFields[strFieldName] = strFieldValue;
                }

                // El ROWID puede ser borrado en la normalizacion, restablecer el valor
                if (CStringUtils.IsEmptyString(m_strRowId))
                    m_strRowId = this.RowId;

                return true;
            }
            catch (System.IO.EndOfStreamException)
            {
                // Truncated input gives false; any other exception reaches the caller.
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }


        #endregion HELPERS


        //#########################################################################
        #region REGENERATION...
        //#########################################################################

        //------------------------------------------------------
        // Regenerate SQL Sentence
        //------------------------------------------------------
        private string RegenerateUpdate(bool PutFieldsInOrder)
        {
            IDictionaryEnumerator en;
            string strSql = "";
            string strFields = "";

            // With PutFieldsInOrder false, Fields is written in dictionary order. With true,
            // FieldsInOrder is used, which holds only names added through SetFieldValue,
            // SetFieldStringValue or AddFields; fields from parsing or Deserialize exist only in
            // the map.
            if (m_lstFields.Count == 0)
                return null;

            string strFieldName;
            string strFieldValue;

            // Seleccionar en el orden que se encontraron o en el orden en q estan en el diccionario
            if (!PutFieldsInOrder)
            {
                en = m_lstFields.GetEnumerator();
                while (en.MoveNext())
                {
                    strFieldName = en.Key.ToString().Trim();
                    strFieldValue = ((string)en.Value).Trim();

                    if (!CStringUtils.IsEmptyString(strFieldName))
                    {
                        if (strFields.Length > 0)
                            strFields += ",";
                        strFields += string.Format("{0}={1}", strFieldName, strFieldValue);
                    }
                }
            }
            else
            {
                foreach(string field in this.m_lstFieldsInOrder)
                {
                    strFieldName = field;
                    strFieldValue = GetFieldValue(strFieldName);

                    if (!CStringUtils.IsEmptyString(strFieldName))
                    {
                        if (!CStringUtils.IsEmptyString(strFields))
                            strFields += ",";
                        strFields += string.Format("{0}={1}", strFieldName, strFieldValue);
                    }
                }
            }

            // For UPDATE, m_strWhere already starts with the WHERE keyword, so it is written as is
            // after the SET list. Example: a=1 and b='x' with " WHERE ROWID='9'" give "UPDATE t
            // SET a=1,b='x' WHERE ROWID='9'".
            if(strFields.Length == 0)
                return null;

            // Regenerar la trama
            strSql = string.Format("UPDATE {0} SET {1} {2}", m_strTable, strFields, m_strWhere?.TrimStart());
            return strSql;
        }

        private string RegenerateDelete()
        {
            if (CStringUtils.IsEmptyString(m_strTable))
                return null;

            // m_strWhere carries its own WHERE keyword, as the DELETE parser and Normalize store
            // it. Example: "DELETE FROM t WHERE ROWID='5'" is rebuilt unchanged.
            string strSql = string.Format("DELETE FROM {0} {1}", m_strTable, m_strWhere?.TrimStart());
            return strSql;
        }

        private string RegenerateInsert(bool PutFieldsInOrder)
        {
            IDictionaryEnumerator en;
            string strSql       = "";
            string strFields    = "";
            string strValues    = "";
            
            // Uses the same two orderings as RegenerateUpdate. Names and values are paired by
            // position, and an empty name skips both. Example: a=1 and b='x' give "INSERT INTO t
            // (a,b) VALUES (1,'x')".
            if (m_lstFields.Count == 0)
                return null;

            string strFieldName;
            string strFieldValue;

            // Seleccionar en el orden que se encontraron o en el orden en q estan en el diccionario
            if (!PutFieldsInOrder)
            {
                en = m_lstFields.GetEnumerator();
                while (en.MoveNext())
                {
                    strFieldName = en.Key.ToString().Trim();
                    strFieldValue = ((string)en.Value).Trim();

                    if (!CStringUtils.IsEmptyString(strFieldName))
                    {
                        if (strFields.Length > 0)
                        {
                            strFields += ",";
                            strValues += ",";
                        }
                        strFields += strFieldName;
                        strValues += strFieldValue;
                    }
                }
            }
            else
            {
                foreach (string field in this.m_lstFieldsInOrder)
                {
                    strFieldName = field;

                    if (!CStringUtils.IsEmptyString(strFieldName))
                    {
                        strFieldValue = GetFieldValue(strFieldName);
                        if (!CStringUtils.IsEmptyString(strFields))
                        {
                            strFields += ",";
                            strValues += ",";
                        }
                        strFields += strFieldName;
                        strValues += strFieldValue;
                    }
                }
            }

            if(strFields.Length == 0)
                return null;

            // Regenerar la trama
            strSql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})",m_strTable,strFields,strValues);
            return strSql;
        }
        		
        #endregion REGENERATION SQL

        //#########################################################################
        #region PARSING SQL SENTENCES
        //#########################################################################

        /// <summary>
        /// Parsea una sentencia SQL SELECT
        /// </summary>
        bool ParseSelectStatement()
        {
            // Depth of parentheses inside the clause being read; reset whenever a new clause
            // starts.
            int parenthesisCount = 0;       // Cuenta parentesis anidados en la sentencia
            // Parentheses opened before SELECT, around the whole statement or a union member. A
            // ")" met at depth zero in WHERE, GROUP BY, ORDER BY, HAVING, or after a FROM group,
            // closes one of these and sends the parser back to the start state.
            int nParenthesisCount = 0;       // Cuenta parentesis anidados en la subclausula FROM
            // Depth inside an ON condition.
            int nParenthesisCount2 = 0;      // Cuenta parentesis anidados en la condicion del JOIN
            bool bFieldFlag = false;
            bool bAsClausuleReceived = false;       // Indica que est  pendiente un AS
            bool bTableFlag = false;
            bool bIsCommandImmediate = false;       // Indica si se hace un parseo de la sentencia dentro de un immediate

            string strFieldToken;           // Es el token de campo actual
            string strField = "";           // Es el nombre de el campo actual
            string strFieldAlias = "";      // Alias del campo (AS)
            string strCurrentToken = "";
            string strTable = "";           // Nombre de la tabla actual
            string strTableAlias = "";      // Alias de la tabla
            string strJoinCondition = "";   // Condiciones de Join
            int nSubClausuleIndex = 0;      // Subestado de Join donde se buscan los Join, Left Join, Right Join, Where

            // Depth of a parenthesised table after JOIN, such as a derived table.
            int nParenthesisCount3 = 0;     // Cuenta parentesis anidados en la subclausula JOIN

            // ParseSqlString has already read past the keyword. The SELECT parser starts again at
            // 0 so the start state sees any leading parentheses and SELECT itself.
            m_nParserIndex = 0;

            // Join type given to the next table added; the first FROM table also receives this
            // default.
            eJoinType joinType = eJoinType.eLeftJoin;
            int nSentenceLen = m_strSentence.Length;
            parenthesisCount = nParenthesisCount = 0;
            int state = ReservedWordSelectStatement.PARSER_SELECT_START;// estado de an lisis

            while (m_nParserIndex < nSentenceLen)
            {
                // Look for next token
                strFieldToken = GetNextSqlToken();

                switch (state)
                {
                    //---------------------------------------------------------
                    // Buscar la sentencia Select
                    case ReservedWordSelectStatement.PARSER_SELECT_START:   // estado inicial

                        // Ignorar espacios
                        if (IsSeparator(strFieldToken))
                            continue;

                        // Parentesis
                        if (strFieldToken.Equals("(", StringComparison.Ordinal))
                        {
                            // A parenthesis before SELECT wraps the statement or a union member;
                            // its ")" is matched later by the clause states through
                            // nParenthesisCount.
                            nParenthesisCount++;
                        }
                        else if (strFieldToken.Equals("union", StringComparison.OrdinalIgnoreCase))
                        {
                            state = ReservedWordSelectStatement.PARSER_SELECT_UNION;
                        }
                        else if (strFieldToken.Equals("order", StringComparison.OrdinalIgnoreCase))
                        {
                            // Terminar el query anterior
                            if (this.IsUnionQuery)
                            {
                                // An ORDER BY after a union ends the last member. AddUnionQuery
                                // clears this object's clauses, so the ORDER BY read next belongs
                                // to the union as a whole, and RegenerateUnionQuery writes it once
                                // after all members.
                                AddUnionQuery();
                            }
                            
                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                            strCurrentToken = null;
                            parenthesisCount = 0;
                        }
                        else if (!strFieldToken.Equals("select", StringComparison.OrdinalIgnoreCase))
                            // No se econtro la palabra reservada
                            return false;
                        else
                        {
                            state = ReservedWordSelectStatement.PARSER_SELECT_SELECT;

                            parenthesisCount = 0;

                            bAsClausuleReceived = bFieldFlag = false;
                            strCurrentToken = strField = strFieldToken = strFieldAlias = "";
                        }
                        break;

                    //---------------------------------------------------------
                    // Ya se encontro un Token de tipo Select.
                    case ReservedWordSelectStatement.PARSER_SELECT_TOP:
                        // Espera encontrar solo un numero
                        if (IsSeparator(strFieldToken))
                            strCurrentToken += strFieldToken;
                        else
                        {
                            // Espera encontrar un numero
                            int nTop = CNumberUtils.SafeToInt(strFieldToken);
                            // A count of zero or less rejects the statement.
                            if (nTop <= 0)
                                return false;

                            m_strTop = strCurrentToken;
                            m_strTop += strFieldToken;
                            m_strTop = m_strTop.Trim();
                            m_bTopReceived = true;
                            strCurrentToken = "";
                            state = ReservedWordSelectStatement.PARSER_SELECT_SELECT;
                        }
                        break;

                    //---------------------------------------------------------
                    // Ya se encontro un Token de tipo Select.
                    case ReservedWordSelectStatement.PARSER_SELECT_SELECT:
                        // TOP is recognised only before any other word, because the first
                        // depth-zero token sets m_bTopReceived. SELECT DISTINCT TOP n is therefore
                        // not read as TOP.
                        if (!m_bTopReceived)
                        {
                            if (strFieldToken.Equals("top", StringComparison.OrdinalIgnoreCase))
                            {
                                m_bTopReceived = false;
                                strCurrentToken += strFieldToken;
                                state = ReservedWordSelectStatement.PARSER_SELECT_TOP;
                                continue;
                            }
                        }

                        // Everything except a depth-zero comma and the words AS, FROM and DISTINCT
                        // is collected into the current field text, spaces included. The text is
                        // trimmed when the field is stored. Inside parentheses even these words
                        // and commas are kept, so COUNT(a, b) stays one field.
                        if (!strFieldToken.Equals(",", StringComparison.Ordinal) ||
                            (strFieldToken.Equals(",", StringComparison.Ordinal) && parenthesisCount > 0))
                        {
                            if ((!(strFieldToken.Equals("as", StringComparison.OrdinalIgnoreCase)) 
                                 && !(strFieldToken.Equals("from", StringComparison.OrdinalIgnoreCase))
                                 && !(strFieldToken.Equals("distinct", StringComparison.OrdinalIgnoreCase))) || parenthesisCount > 0 )
                                strCurrentToken += strFieldToken;

                            // Ignorar espacios
                            if (IsSeparator(strFieldToken))
                                continue;
                        }

                        if (strFieldToken.Equals("(", StringComparison.Ordinal))
                            parenthesisCount++;

                        if (strFieldToken.Equals(")", StringComparison.Ordinal))
                        {
                            // A ")" with no matching "(" in the field list fails the parse.
                            if (--parenthesisCount < 0)
                                return false;
                        }

                        // Condicionar para cuando no hayan parentesis
                        if (parenthesisCount == 0)
                        {
                            this.m_bTopReceived = true;

                            // Example: "SELECT a.x AS X, COUNT(b) FROM t" stores the fields
                            // ("a.x", "X") and ("COUNT(b)", ""). A comma with no field before it
                            // fails.
                            if (strFieldToken.Equals(",", StringComparison.Ordinal))
                            {
                                if (!bFieldFlag) return false;
                                if (!bAsClausuleReceived)
                                {
                                    strField = strCurrentToken.Trim();
                                    strCurrentToken = "";
                                }

                                AddField(strField, strFieldAlias);
                                strCurrentToken = strField = strFieldToken = strFieldAlias = "";

                                bFieldFlag = bAsClausuleReceived = false;
                                
                                continue;
                            }
                            else if (String.Compare(strFieldToken, "distinct", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                m_bDistinct = true;
                                strCurrentToken = "";

                                continue;
                            }
                            else if (String.Compare(strFieldToken, "from", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // FROM stores the pending field, if there is one, and moves on to
                                // table parsing with a fresh depth.
                                if (bFieldFlag)
                                {
                                    if (!bAsClausuleReceived)
                                    {
                                        strField = strCurrentToken.Trim();
                                        strCurrentToken = "";
                                    }

                                    AddField(strField, strFieldAlias);
                                    bFieldFlag = bAsClausuleReceived = false;
                                    strCurrentToken = strField = strFieldToken = strFieldAlias = "";
                                }

                                state = ReservedWordSelectStatement.PARSER_SELECT_TABLE;
                                nSubClausuleIndex = 0;
                                bTableFlag = bAsClausuleReceived = false;
                                parenthesisCount = 0;
                                continue;
                            }
                            else if (String.Compare(strFieldToken, "as", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // AS with no expression before it, or a second AS for the same
                                // field, fails.
                                if (!bFieldFlag)
                                    return false;
                                if (bAsClausuleReceived)
                                    return false;

                                bAsClausuleReceived = true;
                                strField = strCurrentToken.Trim();
                                strCurrentToken = "";
                                continue;
                            }
                        }


                        // bFieldFlag marks that a field has started. After AS, each later
                        // non-space token overwrites the alias, so the last word before the comma
                        // or FROM wins.
                        if (!bFieldFlag)
                        {
                            strField = strFieldToken;
                            bFieldFlag = true;
                        }
                        else if( bAsClausuleReceived)
                            strFieldAlias = strFieldToken;
                        break;

                    //---------------------------------------------------------
                    // Esperando definicion de Tabla
                    case ReservedWordSelectStatement.PARSER_SELECT_TABLE:

                        // Sub-states: 0 reads the first table and alias; 1 follows
                        // LEFT/RIGHT/INNER and expects OUTER or JOIN; 2 follows OUTER and expects
                        // JOIN; 3 reads the joined table and alias; 4 reads the ON condition; 5
                        // follows a parenthesised FROM group that has closed.
                        switch (nSubClausuleIndex)
                        {
                            //-------------------------------------------------
                            case 0:
                                // A derived table, "(SELECT ...)", is kept whole as the table,
                                // spaces included, as the JOIN sub-state keeps one.
                                if (nParenthesisCount3 > 0)
                                {
                                    strCurrentToken += strFieldToken;
                                    if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                        nParenthesisCount3++;
                                    else if (strFieldToken.Equals(")", StringComparison.Ordinal) && --nParenthesisCount3 == 0)
                                    {
                                        strTable = strCurrentToken;
                                        bTableFlag = true;
                                        strCurrentToken = String.Empty;
                                    }
                                    continue;
                                }

                                // Ignorar espacios
                                if (IsSeparator(strFieldToken))
                                    continue;

                                if (!bTableFlag && parenthesisCount > 0 &&
                                    string.Compare(strFieldToken, "select", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // The "(" just read opens the derived table, not a FROM group.
                                    parenthesisCount--;
                                    nParenthesisCount3 = 1;
                                    strCurrentToken = "(" + strFieldToken;
                                    continue;
                                }

                                if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                {
                                    parenthesisCount++;
                                }
                                else
                                {
                                    // Identificar el ) en el FROM y aadirlo al nombre de la tabla
                                    if (strFieldToken.Equals(")", StringComparison.Ordinal) &&
                                        bTableFlag && parenthesisCount == 1 &&
                                        !CStringUtils.IsEmptyString(strTable))
                                    {
                                        // Aadir el parentesis de cierre a la tabla
                                        strTable += "()";
                                        // A name followed directly by "()" is kept as a call, e.g.
                                        // "FROM fn()" stores the table "fn()". The depth is reset
                                        // because the call's parentheses have been consumed.
                                        parenthesisCount = 0;
                                        continue;
                                    }

                                    // Palabras reservadas
                                    if (string.Compare(strFieldToken, "left", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "right", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "inner", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "where", StringComparison.OrdinalIgnoreCase) == 0 ||
                                         // Sentencia de Agrupacion
                                        string.Compare(strFieldToken, "group", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "union", StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // A join or clause keyword with no table before it fails.
                                        // The finished table is added with the join type read
                                        // before it. The keyword then sets the type for the next
                                        // table: RIGHT and INNER as named, LEFT by default.
                                        if (!bTableFlag) return false;
                                        AddTable(strTable, strTableAlias, strJoinCondition, joinType);
                                        strJoinCondition = strTableAlias = strTable = "";
                                        bTableFlag = bAsClausuleReceived = false;
                                        joinType = eJoinType.eLeftJoin;

                                        if (strFieldToken.Equals("right", StringComparison.OrdinalIgnoreCase)) joinType = eJoinType.eRightJoin;
                                        else if (strFieldToken.Equals("inner", StringComparison.OrdinalIgnoreCase)) joinType = eJoinType.eInnerJoin;

                                        if (strFieldToken.Equals("where", StringComparison.OrdinalIgnoreCase))
                                        {
                                            parenthesisCount = 0;
                                            state = ReservedWordSelectStatement.PARSER_SELECT_WHERE;
                                        }
                                        else if (strFieldToken.Equals("group", StringComparison.OrdinalIgnoreCase))
                                        {
                                            state = ReservedWordSelectStatement.PARSER_SELECT_GROUPBY;
                                        }
                                        else if (strFieldToken.Equals("order", StringComparison.OrdinalIgnoreCase))
                                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                                        else if (strFieldToken.Equals("union", StringComparison.OrdinalIgnoreCase))
                                            state = ReservedWordSelectStatement.PARSER_SELECT_UNION;
                                        else
                                            nSubClausuleIndex = 1;
                                    }
                                    else if (!bTableFlag)
                                    {
                                        // The first word is the table and the second its alias;
                                        // further words before a keyword are ignored.
                                        strTable = strFieldToken;
                                        bTableFlag = true;
                                    }
                                    else if (!bAsClausuleReceived)
                                    {
                                        strTableAlias = strFieldToken;
                                        bAsClausuleReceived = true;
                                    }
                                }
                                break;

                            //-------------------------------------------------
                            case 1:
                                // After LEFT, RIGHT or INNER, only OUTER or JOIN may follow.
                                if (IsSeparator(strFieldToken))
                                    continue;

                                // Buscar las palabras reservadas... JOIN LEFT RIGHT INNER OUTER
                                if (string.Compare(strFieldToken, "outer", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    nSubClausuleIndex = 2;
                                }
                                else if (string.Compare(strFieldToken, "join", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    nSubClausuleIndex = 3;
                                    strCurrentToken = "";
                                    nParenthesisCount3 = 0;
                                }
                                else
                                    return false;
                                break;

                            //-------------------------------------------------
                            case 2:
                                if (IsSeparator(strFieldToken))
                                    continue;

                                if (string.Compare(strFieldToken, "join", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    nSubClausuleIndex = 3;
                                    strCurrentToken = "";
                                    nParenthesisCount3 = 0;
                                }
                                else
                                    return true;
                                break;

                            //-------------------------------------------------
                            case 3:     // Estado de busqueda de la clausula JOIN

                                // Eliminar espacios
                                if (IsSeparator(strFieldToken))
                                {
                                    // Inside a parenthesised table spaces are kept, so a derived
                                    // table's text stays intact; outside they are skipped.
                                    if (nParenthesisCount3 == 0)
                                        continue;           
                                    // Si hubieron parentesis, guarde los espacios
                                    strCurrentToken += strFieldToken;                                    
                                }
                                else if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                {
                                    nParenthesisCount3++;           // Anidar parentesis
                                    strCurrentToken += strFieldToken;
                                }
                                else if (strFieldToken.Equals(")", StringComparison.Ordinal))
                                {
                                    if (--nParenthesisCount3 < 0)   // Desanidar parentesis
                                        return false;
                                    strCurrentToken += strFieldToken;

                                    // Si ya se encontro la tabla y el CONTEXTO es Igual a 0, terminar la tabla
                                    if (nParenthesisCount3 == 0)
                                    {
                                        // When the parentheses close, their whole text, brackets
                                        // included, becomes the table name, e.g. "(SELECT a FROM
                                        // b)".
                                        strTable = strCurrentToken;
                                        bTableFlag = true;
                                        strCurrentToken = String.Empty;
                                        continue;
                                    }
                                }
                                else if (nParenthesisCount3 > 0)
                                {
                                    strCurrentToken += strFieldToken;
                                }
                                else if (string.Compare(strFieldToken, "on", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // ON starts the join condition. Its text is gathered until a
                                    // join keyword at depth zero, or until WHERE, GROUP or ORDER.
                                    nSubClausuleIndex = 4;
                                    nParenthesisCount2 = 0;
                                    strJoinCondition = "";
                                    continue;
                                }
                                // Los joins pueden estar en la forma: a inner join b on (a.x=b.x)
                                else if (!bTableFlag)
                                {
                                    strTable = strFieldToken;
                                    bTableFlag = true;
                                }
                                else
                                {
                                    if (!bAsClausuleReceived)
                                    {
                                        strTableAlias = strFieldToken;
                                        bAsClausuleReceived = true;
                                    }
                                    else
                                        return false;
                                }
                                break;

                            //-------------------------------------------------
                            case 4: // Evaluar las condiciones de JOIN. Verificar si la condicion de JOIN esta
                                    // parentisada
                                if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                {
                                    // A "(" inside the condition marks it as parenthesised, so its
                                    // ")" closes that group instead of ending an enclosing FROM
                                    // group. Both brackets are still kept in the condition text.
                                    nParenthesisCount2++;
                                    bIsCommandImmediate = true;
                                }

                                if (strFieldToken.Equals(")", StringComparison.Ordinal))
                                {
                                    if (--nParenthesisCount2 <= 0)
                                    {
                                        // A ")" with no "(" open in the condition closes a
                                        // parenthesised FROM group; the table is stored and
                                        // sub-state 5 follows.
                                        if (!bIsCommandImmediate)
                                        {
                                            // Si no hay parentesis, el ) indica el fin de subquery
                                            if (--parenthesisCount < 0)
                                                return false;
                                            if (!bTableFlag)
                                                return false;
                                            AddTable(strTable, strTableAlias, strJoinCondition, joinType);
                                            strJoinCondition = strTableAlias = strTable = "";
                                            bTableFlag = bAsClausuleReceived = false;

                                            // El parentesis no es join con parentesis
                                            nSubClausuleIndex = 5;
                                            continue;
                                        }
                                        else
                                            bIsCommandImmediate = false;
                                    }
                                }
                                else
                                {
                                    // LEFT, RIGHT or INNER start a new join only outside all
                                    // parentheses; inside they are part of the condition text.
                                    if ((string.Compare(strFieldToken, "left", StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "right", StringComparison.CurrentCultureIgnoreCase) == 0 ||
                                        string.Compare(strFieldToken, "inner", StringComparison.CurrentCultureIgnoreCase) == 0) &&
                                        (parenthesisCount == 0 && nParenthesisCount2 == 0))
                                    {
                                        if (!bTableFlag)
                                            return false;
                                        AddTable(strTable, strTableAlias, strJoinCondition, joinType);
                                        strJoinCondition = strTableAlias = strTable = "";
                                        bTableFlag = bAsClausuleReceived = false;
                                        joinType = eJoinType.eLeftJoin;
                                        if (strFieldToken.Equals("right", StringComparison.OrdinalIgnoreCase)) 
                                            joinType = eJoinType.eRightJoin;
                                        else if (strFieldToken.Equals("inner", StringComparison.OrdinalIgnoreCase)) 
                                            joinType = eJoinType.eInnerJoin;
                                        
                                        nSubClausuleIndex = 1;

                                        // Si debe continuar en el ciclo
                                        continue;
                                    }
                                }

                                bool bIsEnd = false;

                                // Esperando fin de join
                                if (string.Compare(strFieldToken, "where", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    parenthesisCount = 0;
                                    state = ReservedWordSelectStatement.PARSER_SELECT_WHERE;
                                    bIsEnd = true;
                                }
                                else if (string.Compare(strFieldToken, "group", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    parenthesisCount = 0;
                                    state = ReservedWordSelectStatement.PARSER_SELECT_GROUPBY;
                                    bIsEnd = true;
                                }
                                else if (string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    parenthesisCount = 0;
                                    state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                                    bIsEnd = true;
                                }
                                // WHERE, GROUP or ORDER close the last join. Any other token,
                                // spaces included, is appended to the condition, and AddTable
                                // trims it. Example: "ON (a.id=b.id)" is stored as "(a.id=b.id)".
                                if (bIsEnd)
                                {
                                    // Aadir la tabla actual
                                    AddTable(strTable, strTableAlias, strJoinCondition, joinType);
                                    strJoinCondition = strTableAlias = strTable = "";
                                    bTableFlag = bAsClausuleReceived = false;
                                }
                                else
                                    strJoinCondition += strFieldToken;

                                break;
                                //-------------------------------------------------
                            case 5:
                                if (IsSeparator(strFieldToken))
                                    continue;

                                // A ")" at depth zero closes a parenthesis opened before SELECT.
                                // Otherwise it closes a nested FROM group and drops the condition
                                // text gathered so far.
                                if (strFieldToken.Equals(")", StringComparison.Ordinal))
                                {
                                    if (parenthesisCount == 0)
                                    {
                                        if (--nParenthesisCount < 0)
                                            return false;
                                    }
                                    else
                                    {
                                        strJoinCondition = string.Empty;
                                        parenthesisCount--;
                                        continue;
                                    }
                                }
                                if ((string.Compare(strFieldToken, "left", StringComparison.OrdinalIgnoreCase) == 0 ||
                                    string.Compare(strFieldToken, "right", StringComparison.OrdinalIgnoreCase) == 0 ||
                                    string.Compare(strFieldToken, "inner", StringComparison.OrdinalIgnoreCase) == 0))
                                {
                                    nSubClausuleIndex = 1;
                                    // Si debe continuar en el ciclo
                                    continue;
                                }
                                else if (string.Compare(strFieldToken, "where", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    parenthesisCount = 0;
                                    state = ReservedWordSelectStatement.PARSER_SELECT_WHERE;
                                }
                                else if (string.Compare(strFieldToken, "group", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    parenthesisCount = 0;
                                    state = ReservedWordSelectStatement.PARSER_SELECT_GROUPBY;
                                }
                                else if (string.Compare(strFieldToken, "union", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // Se cerraron los parentesis pero se encontro otra sentencia...
                                    if (parenthesisCount > 0)
                                        return false;

                                    state = ReservedWordSelectStatement.PARSER_SELECT_UNION;
                                }
                                else if (string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    if (parenthesisCount > 0)
                                        return false; 
                                    state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                                }
                                break;
                        }

                        break;

                    //---------------------------------------------------------
                    // Buscar la NEXT Sentencia WHERE
                    case ReservedWordSelectStatement.PARSER_SELECT_WHERE:

                        // The WHERE text runs until ORDER, GROUP or UNION. These words inside a
                        // quoted literal arrive within the literal's token and do not end it.
                        if (string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                            m_strWhere = strCurrentToken.Trim();
                        }
                        else if (string.Compare(strFieldToken, "group", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (parenthesisCount > 0)
                                return false;
                            state = ReservedWordSelectStatement.PARSER_SELECT_GROUPBY;
                            m_strWhere = strCurrentToken.Trim();
                        }
                        else if (string.Compare(strFieldToken, "union", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (parenthesisCount > 0)
                                return false;
                            m_strWhere = strCurrentToken.Trim();
                            state = ReservedWordSelectStatement.PARSER_SELECT_UNION;
                        }
                        else
                        {
                            // WHERE
                            if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                parenthesisCount++;
                            if (strFieldToken.Equals(")", StringComparison.Ordinal))
                            {
                                // A ")" at depth zero closes a parenthesis opened before SELECT.
                                // The WHERE is stored and the start state follows, where UNION,
                                // ORDER or another ")" may come. Closing more outer parentheses
                                // than were opened fails.
                                if (parenthesisCount == 0)
                                {
                                    if (--nParenthesisCount < 0)
                                        return false;
                                    m_strWhere = strCurrentToken.Trim();
                                    state = ReservedWordSelectStatement.PARSER_SELECT_START;
                                    continue;
                                }
                                else if (--parenthesisCount == 0)
                                {
                                    // When the depth returns to zero the WHERE is stored at once,
                                    // so one ending in ")" is kept even if the sentence ends
                                    // there. Later tokens keep extending the same text and
                                    // overwrite it.
                                    strCurrentToken += strFieldToken;
                                    m_strWhere = strCurrentToken.Trim();
                                    continue;
                                }
                            }
                            
                            // Guardar el token del WHERE LEVEL
                            strCurrentToken += strFieldToken;
                        }
                        break;

                    //---------------------------------------------------------
                    // Buscar la sentencia ORDER BY
                    case ReservedWordSelectStatement.PARSER_SELECT_ORDERBY:

                        // Ignorar espacios
                        if (IsSeparator(strFieldToken))
                            continue;

                        // ORDER must be followed by BY.
                        if (strFieldToken.Equals("by", StringComparison.OrdinalIgnoreCase))
                        {
                            strCurrentToken="";
                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBYFIELD;
                            parenthesisCount = 0;
                        }
                        else
                            return false;

                        break;

                    //---------------------------------------------------------
                    // Buscar la NEXT Sentencia UNION
                    case ReservedWordSelectStatement.PARSER_SELECT_UNION:

                        // Ignorar espacios
                        if (IsSeparator(strFieldToken))
                            continue;

                        // UNION
                        if (strFieldToken.Equals("all", StringComparison.OrdinalIgnoreCase))
                        {
                            // Se termino una subquery y se evalua si hay un ALL... Hay que parsear el siguiente
                            state = ReservedWordSelectStatement.PARSER_SELECT_ALLUNION;
                        }
                        else if (strFieldToken.Equals("select", StringComparison.OrdinalIgnoreCase) 
                            || strFieldToken.Equals("(", StringComparison.Ordinal))
                        {
                            // Se debe aadir el query en m_lstUnionQueries
                            AddUnionQuery();

                            // Hay que volver todo a su status inicial
                            parenthesisCount = 0;
                            // The finished member has been stored by AddUnionQuery; the field list
                            // of the next member is read from here.
                            state = ReservedWordSelectStatement.PARSER_SELECT_SELECT;
                            strTable = strJoinCondition = strTableAlias = strField = strFieldToken = strFieldAlias = strCurrentToken = "";
                        }
                        else
                            return false;

                        break;

                    //---------------------------------------------------------
                    // Es una UNION ALL... Crear una nueva sentencia partiendo de esta y continuar el parseo
                    // Se espera que las subsentencias sean practicamente identicas (con la misma estructura)
                    // Se espera que cada una de ellas no use subqueries
                    case ReservedWordSelectStatement.PARSER_SELECT_ALLUNION:
                        // The token read in this state is not examined; after ALL it is normally
                        // the separating space. The finished member is stored, and the clause
                        // buffers are emptied before the next SELECT.
                        AddUnionQuery();

                        state = parenthesisCount = 0;
                        strTable = strJoinCondition = strTableAlias = strField = strFieldToken = strFieldAlias =
                            strCurrentToken =            string.Empty;
                        break;

                    //---------------------------------------------------------
                    // Buscar la sentencia GROUP BY
                    case ReservedWordSelectStatement.PARSER_SELECT_GROUPBY:

                        // Ignorar espacios
                        if (IsSeparator(strFieldToken))
                            continue;

                        // GROUP must be followed by BY.
                        if (strFieldToken.Equals("by", StringComparison.OrdinalIgnoreCase))
                        {
                            parenthesisCount = 0;
                            state = ReservedWordSelectStatement.PARSER_SELECT_GROUPBYFIELD;
                            strCurrentToken="";
                        }
                        else
                            return false;

                        break;

                    //---------------------------------------------------------
                    // Buscar la sentencia GROUP BY FIELD
                    case ReservedWordSelectStatement.PARSER_SELECT_GROUPBYFIELD:
                        // GROUP BY text runs until HAVING or ORDER at depth zero. A ")" at depth
                        // zero closes a parenthesis opened before SELECT.
                        if (strFieldToken.Equals("having", StringComparison.OrdinalIgnoreCase))
                        {
                            if (parenthesisCount > 0)
                                return false;
                            state = ReservedWordSelectStatement.PARSER_SELECT_HAVING;
                            m_strGroupBy = strCurrentToken.Trim();
                            parenthesisCount = 0;
                            strCurrentToken = "";
                        }
                        else if (string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (parenthesisCount > 0)
                                return false;
                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                            m_strGroupBy = strCurrentToken.Trim();
                        }
                        else
                        {
                            // WHERE
                            if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                parenthesisCount++;
                            else if (strFieldToken.Equals(")", StringComparison.Ordinal))
                            {
                                if (parenthesisCount == 0)
                                {
                                    if (--nParenthesisCount < 0)
                                        return false;
                                    m_strGroupBy = strCurrentToken.Trim();
                                    state = ReservedWordSelectStatement.PARSER_SELECT_START;
                                    continue;
                                }
                                else if (--parenthesisCount == 0)
                                {
                                    strCurrentToken += strFieldToken;
                                    m_strGroupBy = strCurrentToken.Trim();
                                    continue;
                                }
                            }
                            strCurrentToken += strFieldToken;
                        }

                        break;

                    //---------------------------------------------------------
                    // Buscar la sentencia ORDER BY FIELD
                    case ReservedWordSelectStatement.PARSER_SELECT_ORDERBYFIELD:
                        // Only HAVING, or a ")" closing a parenthesis opened before SELECT, ends
                        // ORDER BY; otherwise it runs to the end of the sentence.
                        if (strFieldToken.Equals("having", StringComparison.OrdinalIgnoreCase))
                        {
                            if (parenthesisCount > 0)
                                return false;
                            state = ReservedWordSelectStatement.PARSER_SELECT_HAVING;
                            m_strOrderBy = strCurrentToken.Trim();
                            parenthesisCount = 0;
                            strCurrentToken = "";
                        }
                        else
                        {
                            // WHERE
                            if (strFieldToken.Equals("(", StringComparison.Ordinal))
                                parenthesisCount++;
                            else if (strFieldToken.Equals(")", StringComparison.Ordinal))
                            {
                                if (parenthesisCount == 0)
                                {
                                    if (--nParenthesisCount < 0)
                                        return false;
                                    m_strOrderBy = strCurrentToken.Trim();
                                    state = ReservedWordSelectStatement.PARSER_SELECT_START;
                                    continue;
                                }
                                else if (--parenthesisCount == 0)
                                {
                                    strCurrentToken += strFieldToken;
                                    m_strOrderBy = strCurrentToken.Trim();
                                    continue;
                                }
                            }
                            strCurrentToken += strFieldToken;
                        }

                        break;


                    //---------------------------------------------------------
                    // Buscar la sentencia HAVING
                    case ReservedWordSelectStatement.PARSER_SELECT_HAVING:

                        // HAVING text runs until ORDER at depth zero, or until a ")" that closes a
                        // parenthesis opened before SELECT.
                        if (strFieldToken.Equals("(", StringComparison.Ordinal))
                        {
                            parenthesisCount++;
                            strCurrentToken += strFieldToken;
                            continue;
                        }

                        if (strFieldToken.Equals(")", StringComparison.Ordinal))
                        {
                            if (parenthesisCount == 0)
                            {
                                if (--nParenthesisCount < 0)
                                    return false;

                                // La sentencia se terminar  cuando se cierra la que la engloba
                                m_strHaving = strCurrentToken.Trim();

                                state = ReservedWordSelectStatement.PARSER_SELECT_START;
                                continue;
                            }
                            else if (--parenthesisCount == 0)
                            {
                                strCurrentToken += strFieldToken;
                                m_strHaving = strCurrentToken.Trim();
                                continue;
                            }
                        }

                        if (string.Compare(strFieldToken, "order", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (parenthesisCount > 0)
                                return false;

                            m_strHaving = strCurrentToken.Trim();
                            strCurrentToken = "";
                            state = ReservedWordSelectStatement.PARSER_SELECT_ORDERBY;
                        }
                        else
                            strCurrentToken += strFieldToken;

                        break;
                }
            }

            // Si est pendiente el AS de la tabla...
            if (bTableFlag)
            {
                // A table still being read when the sentence ends is added here. Without this, a
                // SELECT with no WHERE or later clause would have no FROM table.
                AddTable(strTable,strTableAlias,strJoinCondition, joinType);
                strTable = strTableAlias = "";
                strJoinCondition = "";
                bTableFlag = bAsClausuleReceived = false;
            }

            // El WHERE puede estar al final y no hallarse la palabra ORDER
            if (state == ReservedWordSelectStatement.PARSER_SELECT_WHERE && strCurrentToken.Length > 0)
                m_strWhere = strCurrentToken;

            if(!CStringUtils.IsEmptyString(m_strWhere))
                m_strWhere = m_strWhere.Trim();

            // El GROUPBY puede estar al final y no hallarse la palabra ORDERBY
            if (state == ReservedWordSelectStatement.PARSER_SELECT_GROUPBYFIELD && strCurrentToken.Length > 0)
                m_strGroupBy = strCurrentToken;

            if (!CStringUtils.IsEmptyString(m_strGroupBy))
                m_strGroupBy = m_strGroupBy.Trim();
            
            // El ORDERBY puede estar al final y no hallarse mas nada
            if (state == ReservedWordSelectStatement.PARSER_SELECT_ORDERBYFIELD && strCurrentToken.Length > 0)
                m_strOrderBy = strCurrentToken;

            if (!CStringUtils.IsEmptyString(m_strOrderBy))
                m_strOrderBy = m_strOrderBy.Trim();
             
            // El HAVING puede estar al final... no habiendo nada mas
            if (state == ReservedWordSelectStatement.PARSER_SELECT_HAVING && strCurrentToken.Length > 0)
                m_strHaving = strCurrentToken;

            if (!CStringUtils.IsEmptyString(m_strHaving))
                m_strHaving = m_strHaving.Trim();
                

            // The last member of a union is stored only if it has fields. A union that ended in
            // ORDER BY has already stored it, which leaves the field list empty here.
            if (m_bIsUnionQuery && m_lstSelectFields.Count > 0)
                AddUnionQuery();

            // A "(" opened before SELECT and never closed fails.
            if (nParenthesisCount > 0)
                return false;
            m_sqlType = SqlType.SQLTYPE_SELECT;
            return true;
        }

        /// <summary>
        /// Para efectuar un ParseUnionQuery, prepara m_strSentence con la cadena de entrada
        /// y luego llama GetNextSqlToken() para obtener otro token (incrementando el pointer de parseo
        /// m_nParserIndex) hasta que se acabe el string. Mientras que se esta parseando los campos se buscan
        /// tokens de este tipo:
        ///		
        ///		x,	x AS y,	 x as y,  x,	 x AS	y,	 x as	y,
        ///	x	X	X		 X		  X		 X		X		 X		
        ///
        /// Cuando se encuentre la palabra FROM, entonces terminar             
        /// 
        /// * Sentencias soportadas .... nombre de tabla simple devolviendo muchos campos
        /// * Maneja funciones
        /// * No maneja subsentencias en los campos o en el where
        /// </summary>
        private string GetNextSqlToken()
        {
            // Unlike GetNextToken, a quote that is not at the start of the scan ends the pending
            // text, and | and & do not split tokens. Every character lands in some token, so
            // joining the tokens gives the sentence back unchanged. The SELECT clauses rely on
            // this when they rebuild WHERE, GROUP BY, ORDER BY and HAVING from tokens. Returns
            // null once nothing is left.
            bool bQuoted = false;
            int nLen = m_strSentence.Length;
            string strRetVal = null;
            int nIndex = m_nParserIndex;
            while (nIndex < nLen)
            {
                char chNext = m_strSentence[nIndex];

                // Caso +,-,* &&&
                // Antes de buscar las comillas buscar los signos + y -
                switch (chNext)
                {
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '=':
                        if (!bQuoted)
                        {
                            // An operator met at the start of the scan is returned alone;
                            // otherwise the text before it is returned and the operator waits for
                            // the next call. Example: "a+b" yields "a", "+", "b".
                            int nNextChar = (nIndex > nLen) ? nIndex - 1 : nIndex;
                            // Deben ser al menos 2 caracteres
                            if (nNextChar == m_nParserIndex)
                                nNextChar++;

                            strRetVal = m_strSentence.Substring(m_nParserIndex, nNextChar - m_nParserIndex );
                            m_nParserIndex = nNextChar;
                            return strRetVal;
                        }
                        else
                            nIndex++;
                        continue;

                    case '\'':
                        // A quote after other text ends that text. A quote at the start opens a
                        // literal, and the next quote closes it with both quotes included. A
                        // doubled quote therefore comes out as two adjacent literals: "'x''y'"
                        // yields "'x'" then "'y'", which still join back to the original text.
                        // Spaces inside a literal stay in its token.
                        if (!bQuoted)
                        {
                            if (nIndex > m_nParserIndex)    // Detecte una apertura de comillas
                            {
                                int nNextChar = nIndex;
                                strRetVal = m_strSentence.Substring(m_nParserIndex, nNextChar - m_nParserIndex);
                                m_nParserIndex = nNextChar;
                                return strRetVal;
                            }
                            else
                            {
                                bQuoted = true;
                            }
                        }
                        else
                        {
                            // Puede estar encontrando el cierre de comillas
                            if (nIndex > nLen)
                            {
                                int nNextChar = nIndex;
                                strRetVal = m_strSentence.Substring(m_nParserIndex, nNextChar - m_nParserIndex);
                                m_nParserIndex = nNextChar;
                                return strRetVal;
                            }
                            else
                            {
                                int nNextChar = nIndex + 1;
                                strRetVal = m_strSentence.Substring(m_nParserIndex, nNextChar - m_nParserIndex);
                                m_nParserIndex = nNextChar;
                                return strRetVal;
                            }
                        }
                        nIndex++;
                        continue;

                    // Detectar los separadores ... y esperar a que de nuevo encuentren texto 
                    // no-spacing positivo mas inmediatamente
                    case '\t':                    
						case '\n':
                    case '\r':
                    case ' ':                
						case '(':
						case ')':
						case ',':
                        // Whitespace, parentheses and the comma behave like the operators above:
                        // returned alone when first, otherwise they end the pending text.
                        if (!bQuoted)
                        {
                            int nNextChar = (nIndex > nLen) ? nIndex - 1 : nIndex;
                            // Deben ser al menos 2 caracteres
                            if (nNextChar == m_nParserIndex)
                                nNextChar++;

                            strRetVal = m_strSentence.Substring(m_nParserIndex, nNextChar - m_nParserIndex );
                            m_nParserIndex = nNextChar;
                            return strRetVal;
                        }
                        else
                            nIndex++;
                        continue;
                    default:
                        nIndex++;
                        continue;
                }
            }

            // Fin de la cadena...
			if(m_nParserIndex < nIndex)
            {
                strRetVal = m_strSentence.Substring(m_nParserIndex, nLen - m_nParserIndex);
                m_nParserIndex = nIndex;
            }
            return strRetVal;
        }
        
		/// <summary>
		/// Mete una tabla en el objecto de parseo... si hay un JOIN de segunda tabla tambien lo anida hacia
		/// el final de la lista
		/// </summary>
		private void AddTable(string TableName, string TableAlias, string JoinCondition, eJoinType JoinType)
		{
            // Determinar si contiene el prefijo... 
            string strTableName = TableName;
            // Tables form a chain with the newest first: each new table points through SecondTable
            // to those added before it. TableFrom is therefore the last table read, and the first
            // FROM table sits at the end. A name starting with "##PREF##" is stored without those
            // 8 characters ("##PREF##CLI" becomes "CLI"), marks the table, and sets UsePrefix for
            // the whole statement. Nothing here clears that flag.
            bool bUsePrefix = false;
            if (strTableName.StartsWith("##PREF##", StringComparison.Ordinal))
            {
                strTableName = strTableName.Substring(8, strTableName.Length - 8);
                m_bUsePrefix = bUsePrefix = true;
            }

            // Adicionar la tabla
			CQueryTable tableQuery = new CQueryTable(strTableName.Trim(), TableAlias.Trim());
			tableQuery.SecondTable = m_tableFrom;
			tableQuery.JoinCondition = JoinCondition.Trim();
			tableQuery.JoinType = JoinType;
            tableQuery.UsePrefix = bUsePrefix;
			m_tableFrom = tableQuery;
		}

        /// <summary>
        /// Aade los datos de la sentencia de union en la lista de uniones
        /// </summary>
        private bool AddUnionQuery()
        {
            // The member list is created on first use, so UnionQueries stays null until a union is
            // read.
            if(null == m_lstUnionQueries)
                m_lstUnionQueries = new List<CSqlParser>();

            CSqlParser queryToAdd = new CSqlParser(this);

            queryToAdd.SqlType = SqlType.SQLTYPE_SELECT;

            // La data de origen es una Sentencia normal
            m_bIsUnionQuery = false;
            // m_bIsUnionQuery has just been cleared so that CopyData copies this object's plain
            // SELECT parts instead of its union list. It is set again after the parts are cleared,
            // and Clear(false) keeps the members already stored.
            if (!queryToAdd.CopyData(this))
                return false;
            
            // Aadir el query a la lista
            m_lstUnionQueries.Add(queryToAdd);

            // Limpiar los datos de los actuales... pues los parseos anteriores ya estan guardados
            Clear(false);
            m_bIsUnionQuery = true;
            return true;
        }

        /// <summary>
        /// Limpiar los datos del CSqlParser
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// Resets the SELECT parts and WHERE. TOP, LIMIT, the INSERT/UPDATE field map,
        /// FieldsInOrder, UsePrefix and IsUnionQuery are left as they are. With ClearUnions false
        /// the stored union members survive, which AddUnionQuery depends on.
        /// </summary>
        public void Clear(bool ClearUnions)
        {
            // Limpia los campos
            if (m_tableFrom != null)
            {
                m_tableFrom = null;
            }
            
            if (m_lstSelectFields != null)
                m_lstSelectFields.Clear();

            // Limpiar fuerza el borrado de las referencias de Union
            if (ClearUnions)
            {
                if (m_lstUnionQueries != null)
                    m_lstUnionQueries.Clear();
            }

            m_bDistinct = false;
            m_strWhere = null;
            m_strGroupBy = null;
            m_strOrderBy = null;
            m_strHaving = null;
        }

        /// <summary>
        /// Copia los datos de UN SELECT en la actual sentencia
        /// </summary>
        public bool CopyData(CSqlParser Source)
        {
            // Clear() first drops any union members of this object. Members are rebuilt through
            // the copy constructor and a recursive CopyData, and fields and tables through
            // AddField and AddTable. The copy therefore shares no parser, field or table object
            // with Source.
            Clear();

            // Duplicar la structura de las uniones
            if (Source.IsUnionQuery)
            {
                m_lstUnionQueries = new List<CSqlParser>();
                m_bIsUnionQuery = true;

                foreach (CSqlParser union in Source.UnionQueries)
                {
                    CSqlParser to_add = new CSqlParser(union);
                    to_add.SqlType = union.SqlType;
                    if (!to_add.CopyData(union))
                        return false;
                    m_lstUnionQueries.Add(to_add);
                }
            }
            else
            {
                // Duplicar los campos recuperados
                foreach (CQueryField query_field in Source.QueryFields)
                {
                    AddField(query_field.Name, query_field.Alias);
                }

                // Duplicar la estructura de TABLAS
                CQueryTable queryTable = Source.TableFrom;
                CopyTable(queryTable);

                // Duplicar el DISTINCT
                m_bDistinct = Source.Distinct;
            }

            // Duplicar las condiciones
            m_strWhere     = Source.WhereSentence;
            m_strGroupBy   = Source.GroupBySentence;
            m_strOrderBy   = Source.OrderBySentence;
            m_strHaving    = Source.HavingSentence;
            m_strTop       = Source.TopSentence;
            m_strLimit     = Source.LimitSentence;

            return true;
        }

        /// <summary>
        /// Recursing to the end of the chain before adding restores the tables in their original
        /// order. AddTable prepends, so the copy's chain matches the source's.
        /// </summary>
        private bool CopyTable(CQueryTable Table)
        {
            CQueryTable secondTable;
            if (null != (secondTable = Table.SecondTable))
                CopyTable(secondTable);

            // Aadir al tabla actual
            AddTable(Table.ActualName, Table.Alias, Table.JoinCondition, Table.JoinType);
            return true;
        }

        /// <summary>
        /// Determina si un token de parsing es un separador
        /// </summary>
        bool IsSeparator(string Token)
        {
            // Tokens longer than one character are never separators.
            if (Token.Length != 1)
                return false;
            return s_strSeparators.Contains(Token);
        }

        /// <summary>
		/// Parsea una sentencia SQL DELETE
		/// </summary>
		private bool ParserDeleteStatement()
		{
			bool bRowIdFlag  = false;
			bool bEqualFlag  = false;
            string strFieldToken;
            

			// Valid only right after ParseSqlString has read the keyword.
			if (m_status != ParserStatus.PARSER_KEYWORD)
				return false;

			try
			{
				m_status = ParserStatus.PARSER_DELETE_EXPECTING_FROM;
				while (m_nParserIndex < m_strSentence.Length )
				{
					switch (m_status)
					{
						// Esperando la palabra reservada FROM
						case ParserStatus.PARSER_DELETE_EXPECTING_FROM:
							// Expects FROM, the table, then WHERE, each read skipping spaces; any
							// other word fails.
							strFieldToken = GetNextSpacedToken();
							if (string.Compare(strFieldToken,"from", StringComparison.OrdinalIgnoreCase) != 0)
								return false;
							m_status = ParserStatus.PARSER_DELETE_EXPECTING_TABLE;
							break;

						// Esperando el nombre de la tabla
						case ParserStatus.PARSER_DELETE_EXPECTING_TABLE:
							strFieldToken = GetNextSpacedToken();
							m_strTable = strFieldToken;
							m_status = ParserStatus.PARSER_DELETE_EXPECTING_WHERE;
							break;

						// Esperando la propio WHERE
						case ParserStatus.PARSER_DELETE_EXPECTING_WHERE:
							strFieldToken = GetNextSpacedToken();
							if (string.Compare(strFieldToken, "where", StringComparison.OrdinalIgnoreCase) != 0)
								return false;
							m_strWhere = "";
							m_status = ParserStatus.PARSER_DELETE_WHERE;
							break;

						// Siendo parseado el where
						case ParserStatus.PARSER_DELETE_WHERE:
							// Every token after WHERE is appended, so the WHERE text is kept as
							// written. The row id is taken from a quoted token longer than two
							// characters, once the row id field name and then "=" have been seen.
							// The name comparison is exact and case-sensitive, and the quotes are
							// removed.
							strFieldToken = GetNextToken();
							if (strFieldToken == m_strRowIdFieldName)
								bRowIdFlag = true;
							if(bRowIdFlag)
							{
								if(strFieldToken == "=")
									bEqualFlag = true;
							}
							if(bEqualFlag)
							{
								if(strFieldToken.Length > 2)
								{
									if(strFieldToken[0] == '\'' && strFieldToken[strFieldToken.Length-1] == '\'')
										m_strRowId = strFieldToken.Substring(1,strFieldToken.Length-2);
								}
							}
							m_strWhere += strFieldToken;
							break;

						// Hay un error de parseo
						default:
							return false;
					}
				}

                // The stored WHERE gets a leading " WHERE ", which the regenerators rely on.
                // Example: "DELETE FROM t WHERE ROWID='5'" gives m_strWhere " WHERE ROWID='5'" and
                // row id 5.
                if (!CStringUtils.IsEmptyString(m_strWhere))
                    m_strWhere = " WHERE " + m_strWhere.TrimStart();

				m_sqlType = SqlType.SQLTYPE_DELETE;
				return true;	
			}
			catch
			{
				// Any exception, such as an unterminated string from GetNextToken, is reported as
				// a failed parse.
				return false;
			}
		}

		/// <summary>
		/// Parsea una sentencia SQL UPDATE
		/// </summary>
		private bool ParseUpdateStatement()
		{
			string strFieldToken;
			string strKey   = null;
            string strValue = null;
			
			bool bRowIdFlag = false;
			bool bEqualFlag = false;
			
			try
			{
				if (m_status != ParserStatus.PARSER_KEYWORD)
					return false;

				m_status=ParserStatus.PARSER_UPDATE_EXPECTING_TABLE;
				while(m_nParserIndex < m_strSentence.Length)
				{
					switch(m_status)
					{

						// Esperando el nombre de la tabla
						case ParserStatus.PARSER_UPDATE_EXPECTING_TABLE:
							m_strTable = GetNextSpacedToken();
							m_status=ParserStatus.PARSER_UPDATE_EXPECTING_SET;
							break;
							
						// Esperando la palabra reservada SET
						case ParserStatus.PARSER_UPDATE_EXPECTING_SET:
							strFieldToken=GetNextSpacedToken();
							if(string.Compare(strFieldToken,"set", StringComparison.OrdinalIgnoreCase)!=0)
								return false;
							m_status=ParserStatus.PARSER_UPDATE_EXPECTING_FIELD_NAME;
							break;

						// Esperando el nombre de un campo
						case ParserStatus.PARSER_UPDATE_EXPECTING_FIELD_NAME:
							strKey=GetNextSpacedToken();
							m_status=ParserStatus.PARSER_UPDATE_EXPECTING_EQUAL_SIGN;
							break;

						// Esperando el signo Igual
						case ParserStatus.PARSER_UPDATE_EXPECTING_EQUAL_SIGN:
							strFieldToken=GetNextSpacedToken();
							if(strFieldToken != "=")
								return false;
							m_status=ParserStatus.PARSER_UPDATE_EXPECTING_FIELD_VALUE;
							break;

						// Esperando el valor de un campo
						case ParserStatus.PARSER_UPDATE_EXPECTING_FIELD_VALUE:
							// A value may span several tokens and keeps its quotes. A name
							// repeated in the same SET overwrites the earlier value. Example: "SET
							// a=1, b='x' WHERE ROWID='9'" gives a → 1 and b → 'x'.
							strValue=GetNextValueToken();
							m_lstFields[strKey]=strValue;
							m_status=ParserStatus.PARSER_UPDATE_EXPECTING_SEPARATOR;
							break;

						// Esperando un separador
						case ParserStatus.PARSER_UPDATE_EXPECTING_SEPARATOR:
							strFieldToken=GetNextSpacedToken();
							// After a value, only a comma (next field) or WHERE may follow.
							if(string.Compare(strFieldToken,"where", StringComparison.OrdinalIgnoreCase)==0)
							{
								m_status=ParserStatus.PARSER_UPDATE_WHERE;
							}
							else
							{
								if(strFieldToken != ",")
									return false;

								strValue=null;
								strKey=null;
								m_status=ParserStatus.PARSER_UPDATE_EXPECTING_FIELD_NAME;
							}
							break;

						// Esperando un where
						case ParserStatus.PARSER_UPDATE_EXPECTING_WHERE:
							strFieldToken=GetNextSpacedToken();
							if(string.Compare(strFieldToken,"where", StringComparison.OrdinalIgnoreCase)!=0)
								return false;
							m_status=ParserStatus.PARSER_UPDATE_WHERE;
							break;

						// Siendo parseado el where
						case ParserStatus.PARSER_UPDATE_WHERE:
							// Row id capture works as in the DELETE parser. m_strWhere starts as
							// null here, and += treats null as empty.
							strFieldToken=GetNextToken();
							if(strFieldToken == m_strRowIdFieldName)
								bRowIdFlag = true;
							if(bRowIdFlag)
							{
								if(strFieldToken == "=")
									bEqualFlag = true;
							}
							if(bEqualFlag)
							{
								if(strFieldToken.Length > 2)
								{
									if(strFieldToken[0] == '\'' && strFieldToken[strFieldToken.Length-1] == '\'')
										m_strRowId = strFieldToken.Substring(1,strFieldToken.Length-2);
								}
							}
							m_strWhere+=strFieldToken;
							break;					

						// Error de parseo
						default:
							return false;
					}
				}

                if (!CStringUtils.IsEmptyString(m_strWhere))
                    m_strWhere = " WHERE " + m_strWhere.TrimStart();
				m_sqlType=SqlType.SQLTYPE_UPDATE;
				return true;
			}
			catch
			{
				return false;
			}
		}

		
		/// <summary>
		/// Parsea una sentencia SQL INSERT
		/// </summary>
		private bool ParseInsertStatement()
		{
			string strFieldToken;
			List<string> strFields=null;
            List<string> strValues=null;
			
			if(m_status!=ParserStatus.PARSER_KEYWORD)
				return false;

			try
			{
				m_status=ParserStatus.PARSER_INSERT_EXPECTING_INTO;
				while(m_nParserIndex<m_strSentence.Length)
				{
					switch(m_status)
					{
						// Esperando la palabra reservada INTO
						case ParserStatus.PARSER_INSERT_EXPECTING_INTO:
							strFieldToken=GetNextSpacedToken();
							if(string.Compare(strFieldToken,"into", StringComparison.OrdinalIgnoreCase)!=0)
								return false;
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_TABLE;
							break;

						// Esperando el nombre de la tabla
						case ParserStatus.PARSER_INSERT_EXPECTING_TABLE:
							m_strTable=GetNextSpacedToken();
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_FIELDS_BEGIN;
							break;

						// Esperando el inicio de la lista de campos
						case ParserStatus.PARSER_INSERT_EXPECTING_FIELDS_BEGIN:
							strFieldToken=GetNextSpacedToken();
							if(strFieldToken != "(")
								return false;
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_FIELD_NAME;
							// The name and value lists are created at the opening "(" of the field
							// list. If the statement stops before it, they stay null, and the
							// resulting exception is caught as a failed parse.
							strFields=new List<string>();
                            strValues = new List<string>();
							break;

						// Esperando el nombre de un campo
						case ParserStatus.PARSER_INSERT_EXPECTING_FIELD_NAME:
							strFieldToken=GetNextSpacedToken();
							// A comma where a name or value is expected, i.e. an empty item,
							// fails.
							if(strFieldToken==",")
								return false;
							strFields.Add(strFieldToken.Trim());
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_FIELD_SEPARATOR;
							break;
						
						// Esperando un separador
						case ParserStatus.PARSER_INSERT_EXPECTING_FIELD_SEPARATOR:
							strFieldToken=GetNextSpacedToken();
							if(strFieldToken==",")
							{
								m_status=ParserStatus.PARSER_INSERT_EXPECTING_FIELD_NAME;
							}
							else if(strFieldToken==")")
							{
								m_status=ParserStatus.PARSER_INSERT_EXPECTING_VALUES;
							}
							else
								return false;
							break;
						
						// Esperando la palabra reservada VALUES
						case ParserStatus.PARSER_INSERT_EXPECTING_VALUES:
							strFieldToken=GetNextSpacedToken();
							if(string.Compare(strFieldToken,"values", StringComparison.OrdinalIgnoreCase)!=0)
								return false;
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_VALUES_BEGIN;
							break;

						// Esperando el inicio de la lista de valores
						case ParserStatus.PARSER_INSERT_EXPECTING_VALUES_BEGIN:
							strFieldToken=GetNextSpacedToken();
							if(strFieldToken != "(")
								return false;
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_VALUE;
							break;

						// Esperando el valor de un campo
						case ParserStatus.PARSER_INSERT_EXPECTING_VALUE:
							strFieldToken=GetNextValueToken();
							if(strFieldToken==",")
								return false;
							strValues.Add(strFieldToken.Trim());
							m_status=ParserStatus.PARSER_INSERT_EXPECTING_VALUE_SEPARATOR;
							break;

						// Esperando un separador
						case ParserStatus.PARSER_INSERT_EXPECTING_VALUE_SEPARATOR:
							strFieldToken=GetNextSpacedToken();
							if(strFieldToken==",")
							{
								m_status=ParserStatus.PARSER_INSERT_EXPECTING_VALUE;
							}
							else if(strFieldToken==")")
							{
								m_status=ParserStatus.PARSER_COMPLETE;
							}
							else
								return false;
							break;

						// Completado
						case ParserStatus.PARSER_COMPLETE:
							break;

						// Error de parseo
						default:
							return false;
					}
				}

				// Names and values are paired by position, so their counts must match.
				if(strFields.Count != strValues.Count)
					return false;

				string strName,strValue;
                for (int nIndex = 0; nIndex < strFields.Count; nIndex++)
				{
					strName=strFields[nIndex];
					strValue=strValues[nIndex];
					// The row id field's value loses its surrounding single quotes, and an
					// unquoted value is used as is. NULL, in any case, clears the row id and
					// leaves the field out.
					if(strName==m_strRowIdFieldName)
					{
						if(strValue[0] == '\'' && strValue[strValue.Length-1] == '\'')
							m_strRowId = strValue.Substring(1,strValue.Length-2);
						else if (strValue.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                        {
                            strValue = null;
                            m_strRowId = null;
                        }
						else
							m_strRowId = strValue;
					}

                    // Values IsEmptyString rejects are not stored, so the field is absent from
                    // Fields. Parsed fields are never added to FieldsInOrder.
                    if (!CStringUtils.IsEmptyString(strValue))
						m_lstFields[strName] = strValue;
				}
				m_sqlType = SqlType.SQLTYPE_INSERT;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Extrae el nextToken de un String SQL.
		/// </summary>
		private string GetNextToken()
		{
			// Returns the next token from m_nParserIndex and advances past it. A character from
			// s_strSeparatorChars outside quotes is a one-character token; other runs are returned
			// whole. Quoted text ('...' or "...") stays one token with its quotes, and a doubled
			// quote inside keeps both characters. Example: "a='x''y' " yields "a", "=", "'x''y'",
			// " ".
			char ch;
			bool quoted = false;
			char quoteChar=' ';
			StringBuilder strBuf=new StringBuilder();
            while (m_nParserIndex < m_strSentence.Length)
			{
				ch = m_strSentence[m_nParserIndex++];

				// Buscar caractere de comilla
				if (ch == '\'' || ch == '"' )
				{
					if(!quoted)
					{
						quoted=true;
						quoteChar=ch;
					}
					else
					{
						if(m_nParserIndex > m_strSentence.Length)
							throw new Exception("Error de sintaxis en la sentencia SQL");
						// Caso 'ABC''DEF'
						if(m_nParserIndex < m_strSentence.Length)
						{
							if(m_strSentence[m_nParserIndex] == ch && quoteChar == ch)
							{
								strBuf.Append(ch);
								m_nParserIndex++;
							}
							// Solo llegaba aqui en cadenas de la forma 'ABC'
							else if(ch == quoteChar)
							{
								strBuf.Append(ch);
								break;
							}

							// Cualquiera de los demas casos siga...						
						}
						else
						{
							strBuf.Append(ch);
							break;
						}
					}
				}
				else
				{
					if(!quoted)
					{
						// Si no se esta entrecomillado, reportar cualquier caracter separador
                        if((IsSeparator(ch)))
                        {
							if (strBuf.Length > 0)
							{
								// Regresar un caracter, puesto que encontro un separador...
								m_nParserIndex--;
								return (m_strCurrentToken = strBuf.ToString());
							}
							else	// Caractere de separador puro
								return (m_strCurrentToken= new string(ch,1));
						}
					}
				}
				strBuf.Append(ch);
			}

            // Error de sintaxis en caso de no cerrar la cadena
			if(quoted)
			{
				// A quote still open at the end throws. The INSERT, UPDATE and DELETE parsers
				// catch this and return false.
				if(strBuf.Length < 2)
					throw new Exception("Error de sintaxis. Cadena sin terminar.");
				if(strBuf[strBuf.Length-1] != quoteChar)
					throw new Exception("Error de sintaxis. Cadena sin terminar.");
			}
			return (m_strCurrentToken = strBuf.ToString());
		}

		/// <summary>
		/// Returns true is char is one of the SQL separators
		/// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsSeparator(char ch)
		{
			return s_strSeparatorChars.IndexOf(ch) >= 0;
		}

		/// <summary>
		/// Prepara el parser
		/// </summary>
		private void BeginParse()
		{
			// Resets the position and the INSERT/UPDATE/DELETE results. Fields gets a new
			// dictionary, so a map obtained earlier from Fields keeps its old contents. SELECT
			// parts, FieldsInOrder and union members are not reset here.
			m_nParserIndex	= 0;
			m_strCurrentToken = null;
            m_lstFields = new Dictionary<string, string>();
            m_strTable = null;
			m_strWhere = null;
			m_strRowId   = null;

			m_strTop = null;
			m_bTopReceived = false;
		}

		/// <summary>
		/// Obtiene el siguiente token dentro del SQL
		/// </summary>
		private string GetNextSpacedToken()
		{
			// Skips whitespace tokens. If the sentence ends first, the last token read is
			// returned, possibly whitespace, or null if nothing was left.
			string strToken=null;

			while(m_nParserIndex<m_strSentence.Length)
			{
				strToken=GetNextToken();
				if(!strToken.Equals(" ", StringComparison.Ordinal) && 
                    !strToken.Equals("\t", StringComparison.Ordinal) && 
                    !strToken.Equals("\n", StringComparison.Ordinal) && 
                    !strToken.Equals("\r", StringComparison.Ordinal) && 
                    !strToken.Equals("\r\n", StringComparison.Ordinal) && 
                    !strToken.Equals("\n\r", StringComparison.Ordinal))
					break;
			}
			return strToken;
		}

		/// <summary>
		/// Obtiene el nuevo valor de un campo
		/// </summary>
		private string GetNextValueToken()
		{
			string strToken=null;
            string strValue = string.Empty;
			int nParenthesisCount=0;
            // Reads one value: it continues past spaces and operators until a comma at depth zero,
            // or a depth-zero space followed by a comma or a reserved word. The stopping character
            // is pushed back for the caller's separator state. Values keep their quotes. Example:
            // "b + 1, c" gives "b + 1".
            strValue = GetNextSpacedToken();
            if (strValue.Equals("(", StringComparison.Ordinal))
                nParenthesisCount++;

			while(m_nParserIndex<m_strSentence.Length)
			{
				strToken=GetNextToken();

				if(strToken=="(")
					nParenthesisCount++;
				else if(strToken==")")
				{
					// For INSERT, a ")" that is the last character of the sentence closes the
					// VALUES list, not the value, so it is pushed back for the separator state.
					// Any other ")" beyond the open count throws, and the caller turns that into a
					// failed parse.
					if(m_nParserIndex == m_strSentence.Length)
					{
						if(m_status == ParserStatus.PARSER_INSERT_EXPECTING_VALUE)
						{
							m_nParserIndex--;
							return strValue;
						}
					}
					if(--nParenthesisCount < 0)
						throw new Exception("Error de sintaxis");
				}
				// Esperar a encontrar un ' '... luego chequear que no haya una "," o una palabra reservada
				// despues del mismo...
				if(strToken==" " && nParenthesisCount==0)
				{
					// Looks ahead without moving m_nParserIndex.
					string strTemporal=PeekNextSpacedToken();
					if(strTemporal.Equals(",", StringComparison.Ordinal) || IsReservedWord(strTemporal))
					{
						m_nParserIndex--;
						break;
					}
				}
				if(strToken==",")
				{
					if(nParenthesisCount==0)
					{
						m_nParserIndex--;
						break;
					}
				}
				strValue+=strToken;
			}
			return strValue;
		}

        /// <summary>
        /// Retorna en caso de que una palabra sea reservada para SQl
        /// </summary>
        private bool IsReservedWord(string Token)
        {
            foreach (string strWord in m_strReservedWords)
            {
                if(string.Compare(Token,strWord,StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }

		/// <summary>
		/// Obtiene el proximo pedazo de la cadena de forma "respetuosa"
		/// </summary>
		private string PeekNextSpacedToken()
		{
			string	strToken=null;
			int		nSavedIdx=m_nParserIndex;
			while(nSavedIdx<m_strSentence.Length)
			{
				strToken=PeekNextToken(ref nSavedIdx);
				if(!strToken.Equals(" ", StringComparison.Ordinal) && 
                    !strToken.Equals("\t", StringComparison.Ordinal) && 
                    !strToken.Equals("\n", StringComparison.Ordinal) && 
                    !strToken.Equals("\r", StringComparison.Ordinal))
					break;
			}												  
			return strToken;
		}

		/// <summary>
		/// Obtiene el proximo token basado en un indice...
		/// </summary>
		private string PeekNextToken(ref int nIndex)
		{
			// Same tokenising as GetNextToken, but on an index owned by the caller, so peeking
			// never moves m_nParserIndex.
			char ch;
			bool quoted=false;
			char quoteChar=' ';
			string strBuf="";

			while(nIndex<m_strSentence.Length)
			{
				ch = m_strSentence[nIndex++];

				if (ch == '\'' || ch == '"' )
				{
					if(!quoted)
					{
						quoted=true;
						quoteChar=ch;
					}
					else
					{
						if(nIndex > m_strSentence.Length)
							throw new Exception("Error de sintaxis en la sentencia SQL");
						if(nIndex < m_strSentence.Length)
						{
							if(m_strSentence[nIndex] == quoteChar)
							{
								strBuf+=ch.ToString();
								nIndex++;
							}
							else
							{
                                strBuf += ch.ToString();
								break;
							}
						}
						else
						{
							strBuf+=ch.ToString();
							break;
						}
					}
				}
				else
				{
					if(!quoted)
					{
                        if (IsSeparator(ch))
                        {
							if (strBuf.Length > 0)
							{
								nIndex--;
								return strBuf;
							}
							else	// Caractere de separador puro
								return new string(ch,1);
						}
					}
				}
				strBuf+=ch.ToString();
			}

			if(quoted)
			{
				if(strBuf.Length < 2)
					throw new Exception("Error de sintaxis. Cadena sin terminar.");
				if(strBuf[strBuf.Length-1] != quoteChar)
					throw new Exception("Error de sintaxis. Cadena sin terminar.");
			}
			return strBuf;
		}

		/// <summary>
		/// Determina si un valor tiene marcas de formula en su interior: "+-|&*"
		/// </summary>
		private static bool IsFormula(string Value)
		{
			// Si no tiene nada entonces no es una formula
			if (CStringUtils.IsEmptyString(Value))
				return false;
			
			// A one-character value is never a formula. Examples: qty+1 is a formula; 5 is not
			// (too short); 'A'+ is not, because of its leading quote and the quote before its last
			// character.
			if (Value.Length < 2)
				return false;

			// No deberia procesar un INSERT cuyo valor es= '' ó "'1'*"
			if (Value[0] == '\'' && Value[Value.Length - 2] == '\'')
				return false;

			string strCopy = "+,-,*,/,|,&";
			string[] strFormulaCars = strCopy.Split(',');

			foreach (string strCar in strFormulaCars)
				if (Value.Contains(strCar))
					return true;

			return false;
		}

		/// <summary>
		/// Calcula el espacio necesario en bytes para serializar la sentencia
		/// </summary>
		private int CalculateSize()
		{
			// Must give exactly the number of bytes Serialize writes, because the MemoryStream
			// wraps a fixed array of this size and cannot grow. Each string is sized as its
			// characters plus 4 length bytes and one zero byte, which is the layout Deserialize
			// reads back. Each character counts as one byte. Example: table "T1", row id "5", an
			// empty WHERE and one field a=1 give 3 + (2+5) + (1+5) + (0+5) + 4 + (1+2+1) = 29
			// bytes.
			int nRetLenght = 2 + 1;			// + "JL" + ACCTYPE

            if (!CStringUtils.IsEmptyString(m_strTable))
                nRetLenght += m_strTable.Length;

            nRetLenght += 4 + 1;			// + TableLenght + '\0'

            if (!CStringUtils.IsEmptyString(m_strRowId))
                nRetLenght += m_strRowId.Length;

            nRetLenght += 4 + 1;			// + RowIdLenght + '\0'

            if (!CStringUtils.IsEmptyString(m_strWhere))
                nRetLenght += m_strWhere.Length;
			
            nRetLenght += 4 + 1;			// + WhereLenght + '\0'

			IDictionaryEnumerator en = (IDictionaryEnumerator)m_lstFields.GetEnumerator();

			nRetLenght += 4;				// + Lenght de Campos

			// Lista de campos
			while (en.MoveNext())
			{
                string strKey = en.Key.ToString();
                string strValue = (string)en.Value;
                nRetLenght += strKey.Length + 2;	// '\0' del nombre + '\0' del valor

                if (!CStringUtils.IsEmptyString(strValue))
                    nRetLenght += strValue.Length;
            }
            return nRetLenght;
		}

        
        /// <summary>
        /// Aplica las reglas de trafico presentes en la aplicacion
        /// </summary>
        public void ApplyTrafficRules(CTrafficRuleManager RuleManager, TrafficRuleDirection Direction)
        {
            // Rules run in list order, so a later rule sees the fields as earlier rules left them.
            // A rule applies when its direction matches or is TRD_BOTH, and its operation equals
            // this statement's type or is SQLTYPE_UNKNOWN, which matches any. A table with no
            // rules leaves the statement unchanged.
            CTrafficRuleList list = RuleManager.GetRules(m_strTable);

            // Si se ecnontraron reglas ...
            if (list != null)
            {
                // Procesar la lista de reglas
                foreach (CTrafficRule data in list)
                {
                    // Si la regla no coincide con la direccion procesada ignorela...
                    // Si la direccion es BOTH entonces tambien ignore el chequeo
                    if (data.RuleDirection == Direction || data.RuleDirection == TrafficRuleDirection.TRD_BOTH)
                    {
                        // Verificar la operacion...
                        if (data.Operation == SqlType.SQLTYPE_UNKNOWN || data.Operation == m_sqlType)
                        {
                            // Aplicar la ACCION sobre la sentencia
                            switch (data.RuleAction)
                            {
                                case TrafficRuleAction.TR_REMOVE:
                                    // Debe remover del diccionario de campos el campo pasado como nombre
                                    this.m_lstFields.Remove(data.FieldName);
                                    this.m_lstFieldsInOrder.Remove(data.FieldName);
                                    break;

                                // Adds the field when it is missing, so it also joins
                                // FieldsInOrder.
                                case TrafficRuleAction.TR_SETVAL:
                                    // Debe colocar el campo declarado con el nuevo valor
                                    SetFieldValue(data.FieldName, data.FieldValue);
                                    break;

                                // FieldName names the field the value comes from, and FieldValue
                                // holds the new field name. A missing source field leaves
                                // everything as is. Example: {old: 1} with FieldName old and
                                // FieldValue new becomes {new: 1}.
                                case TrafficRuleAction.TR_RENAME:
                                    // Debe colocar en el campo declarado el valor del campo indicado y eliminar el campo indicado
                                    string strValue;
                                    if (m_lstFields.TryGetValue(data.FieldName, out strValue))
                                    {
                                        m_lstFields.Remove(data.FieldName);
                                        m_lstFieldsInOrder.Remove(data.FieldName);
                                        SetFieldValue(data.FieldValue, strValue);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

		#endregion PARSING
    }
}
