/*
 * Represents one item of a data collection and holds its field values, previous values, variables,
 * child collections and per-item formula evaluators. The constructor builds these stores from the
 * owning collection and copies a fresh evaluator for each of the owner's formulas. Field reads and
 * writes go through the indexer to GetItem and PutItem. Setting IsCurrentItem to true captures the
 * item's id, empties every cached store and child collection, clears the dirty flag and then runs
 * OnLoad. PrepareSqlString expands "##" placeholders in SQL text, and GenerateField builds a field
 * value from the rules in the owner's "generate" XML node, sometimes by running that SQL.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Serialization;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

using Dalvidex.Xml;
using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;

using WeldaNex;

namespace Dalvidex.Runtime.Core
{
    public partial class CDalvidexDataObject : CDalvidexDataObjectBase, ParserLib.IRuntimeObject
    {
        /// <summary>
        /// Cached field values keyed by field name; a concurrent dictionary, and emptied whenever
        /// the item becomes the current item.
        /// </summary>
        protected  ConcurrentDictionary<string, System.Object> m_lstNormalProperties;

        protected List<string> m_lstDirtyProperties;
        protected CDalvidexDataCollection m_owner;
        protected string m_strObjectId = null;
        protected long m_lObjectId = 0;
        protected bool m_bReadOnly = false;
        /// <summary>
        /// Private, so outside code can only read it through Dirty; in this code it is reset
        /// through SetDirty(false) when the item becomes current.
        /// </summary>
        private bool m_bDirty = false;
        protected bool m_bIsCurrentItem = false;
        protected Dictionary<String, CDalvidexDataCollection> m_lstContents;
        protected bool m_bIsLoading = false;
        /// <summary>
        /// Previous field values; a null entry is resolved through OnProcessOldNullValue, which the
        /// constructor registers as this list's null callback.
        /// </summary>
        private CDalvidexObjectList m_lstOldValues;
        protected bool m_bChangesMade = false;
        protected List <String> m_lstDevelopedXlatProperties;
        protected bool m_bIsCloning = false;
        protected bool m_bIsChecking = false;
        protected bool m_bForceCurrChanges = false;
        protected bool m_bUseTimestamp = false;
        protected DateTime m_dtTimeStamp;
        protected bool m_bPropagateDirty = true;
        protected bool m_bXlatExist = false;
        protected bool m_bIsRestoring = false;
        protected bool m_bIsCreating = false;
        protected string m_strChangeField;
        protected bool m_bDependent = false;
        protected bool m_bFollowRules = false;
        protected List<CLinkData> m_lstLinkItems;
        protected List<string>m_lstDevelopingFields = null;
        protected bool m_bNewClone = false;
         
        protected CDalvidexObjectList m_lstVariables;
        protected bool m_bNewObject = true;
        protected bool m_bContentsLoaded = false;
         
        protected  int m_nSetValDepth = 0;

        /// <summary>
        /// Última instrucción evaluada (para depurar).
        /// </summary>
        protected ThreadLocal<string> m_tlstrLastExecutedNode = null;
      
        /// <summary>
        /// Constants when analyzing msgbox content
        /// </summary>
        private const int PARSE_NODE_NAME = 0;
        private const int PARSE_EXPECTING_OPEN_PAR = 1;
        private const int PARSE_PARAM_VALUE = 2;
        private const int PARSE_EXPECTING_COMMA = 3;

        /// <summary>
        /// Static event handler used when a property is executed from Xml. Only hard coded (private inner fast) objects can be used when defining a custom property.
        /// </summary>
        protected static Dictionary<string, DalvidexObjMethodCaller> s_wrappers = null;

        /// <summary>
        /// Keeps a collection of properties exposed as public for the class. Useful for fast scripting.
        /// </summary>
        protected static HashSet<string> s_props = null;

        /// <summary>
        /// Backing field of IsMsgBox.
        /// </summary>
        protected bool m_bIsMsgBox = false;

        /// <summary>
        /// Constructor de un elemento de una colección de datos.
        /// </summary>
        /// 
        /// <param name="Owner"></param>
        public CDalvidexDataObject(CDalvidexDataCollection Owner) : base(Owner)
        {
            m_bNewObject = true;
            m_lstNormalProperties = new  ConcurrentDictionary<string, System.Object>();
            m_lstOldValues = new CDalvidexObjectList();
            // From here on, whenever the old-values list meets a null value it asks this item,
            // which answers with AdjustNullValue for that field.
            m_lstOldValues.OnProcessNullValue = new CDalvidexObjectList.ProcessNullValue(this.OnProcessOldNullValue);
            m_lstDirtyProperties = new List<string>();
            m_lstDevelopedXlatProperties = new List<string>();
            m_owner = Owner;
            m_bPropagateDirty = true;
            m_lstLinkItems = new List<CLinkData>();
            m_lstVariables = new CDalvidexObjectList();
            m_lstContents = new Dictionary<string, CDalvidexDataCollection>();
            LoggerManager.DebugLog(GetType(), $"**********> DalvidexDataObject({this.ToString()}) created.");
            // Formulas are copied only when the owner reports having any; otherwise m_formulas is
            // not touched here.
            if (m_owner.HasFormulas)
            {
                // The dictionary is created and filled while holding m_formulaLocker, and the
                // dictionary itself is also locked, so code that locks either object never sees it
                // half filled.
                lock (m_formulaLocker)
                {
                    m_formulas = new Dictionary<string, CDalvidexEvalData>();
                    lock (m_formulas)
                    {
                        foreach (var t in m_owner.Formulas)
                        {
                            var xed = new CDalvidexEvalData(t.Value, this);
                            // Keys are the trimmed source text of each owner formula, so two
                            // formulas such as "A+B" and " A+B " share one entry and the later one
                            // wins.
                            m_formulas[t.Value.SourceText.Trim()] = xed;
                        }
                    }
                }
                LoggerManager.DebugLog(GetType(), $"DalvidexDataObject::DalvidexDataObject({this.ToString()}) formulas copied.");
            }
            // Created last, after the formulas, so LastExecutedNode keeps returning null until
            // construction reaches this step.
            m_tlstrLastExecutedNode = new System.Threading.ThreadLocal<string>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected object OnProcessOldNullValue(string FieldName)
        {
            // Old values that are null are replaced by whatever AdjustNullValue returns for the
            // named field.
            return AdjustNullValue(FieldName);
        }
        /// <summary>
        /// Reads go to GetItem; writes go to PutItem with -1 as its third argument.
        /// </summary>
        public override System.Object this[System.String FieldName]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var Value = GetItem(FieldName);
                return Value;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {PutItem(FieldName, value, -1); }
        }

        /// <summary>
        /// Most of the name and key properties below read through m_owner, so they throw after it
        /// is set to null; OwnerApp and FileUtils return null instead.
        /// </summary>
        public CDalvidexDataCollection OwnerCollection
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_owner; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_owner = value; }
        }

        /// <summary>
        /// Property for accessing dirty var.
        /// </summary>
        public bool Dirty {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bDirty;
            }
        }
      
        public bool IsLoading { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_bIsLoading; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { m_bIsLoading = value; } }
        public String ObjectName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner.ObjectName; } }
        public String UpdateObjectName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner.UpdateObjectName; } }
        public String IdFieldName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner.IdFieldName; } }
        public int ContentsCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_lstContents.Count; }
        }

        /// <summary>
        /// Propiedad de acceso a las variables.
        /// </summary>
        public CDalvidexObjectList Variables
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_lstVariables; }
        }

        /// <summary>
        /// Mirrors the owner's StringKey, which also decides how IsCurrentItem fills m_lObjectId
        /// and whether IsNew looks at the id at all.
        /// </summary>
        public Boolean StringPK { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (m_owner.StringKey); } }


        public CDalvidexObjectList OldItem
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_lstOldValues;
            }
        }


        public bool ReadOnly
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_bReadOnly; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_bReadOnly = value; }
        }

        public bool IsCurrentItem
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_bIsCurrentItem;  }
            // Setting true resets the item to a clean loaded state; setting false only forgets the
            // id, and only if the item was current before.
            set
            {
                var bWasCurrID = m_bIsCurrentItem;
                System.Object currentId = null;
                // Assignment inside the condition: the new value is stored first and then tested.
                if (m_bIsCurrentItem = value)
                {
                    // The raw id is always kept as text; the numeric id is -1 for string-keyed
                    // owners, so id "A12" gives m_strObjectId "A12" and m_lObjectId -1, while id
                    // 57 on a numeric owner gives 57.
                    currentId = GetRawPropertyValue(IdFieldName);
                    m_strObjectId = CStringUtils.SafeToString(currentId);
                    if (m_owner.StringKey)
                    {
                        m_lObjectId = -1;
                    }
                    else
                    {
                        m_lObjectId = CNumberUtils.SafeToLong(currentId);
                    }
                    // Each child collection loses its rows and its filter, so nothing fetched for
                    // a previous current item remains.
                    foreach (var child in m_lstContents)
                    {
                        child.Value.Clear();
                        child.Value.Filter = null;
                    }
                    // Cached values, old values and variables are emptied and the dirty flag
                    // cleared before OnLoad, so OnLoad starts from an empty item and any values it
                    // sets come after the reset.
                    m_lstNormalProperties.Clear();
                    m_lstOldValues.Clear();
                    ClearAllVariables();
                    SetDirty(false);
                    //Execute onload inside a try/catch to stop exceptions from being thrown in an extarnal module.
                    try
                    {
                        // If OnLoad throws, the reset above still stands and the setter returns
                        // normally.
                        OnLoad();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Setting false on an item that was not current leaves its ids as they are.
                    if (bWasCurrID)
                    {
                        m_lObjectId = 0;
                        m_strObjectId = null;
                    }
                }
            }
        }

        public CDalvidexApplication OwnerApp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                if (null == m_owner)
                    return null;
                return m_owner.OwnerApp;
            }
        }

        public bool FollowRules {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bFollowRules;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_bFollowRules = value;
            }
        }

        /// <summary>
        /// Uses the connection's row-id field name; the getter calls ToString on the value, so a
        /// null row id makes it throw.
        /// </summary>
        public String RowId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this[m_owner.Connection.RowIdFieldName].ToString(); }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this[m_owner.Connection.RowIdFieldName] = value;
            }
        }

        /// <summary>
        /// Only IsCurrentItem writes m_lObjectId in this code: 0 before the item is ever current or
        /// after it stops being current, -1 for string keys.
        /// </summary>
        public long Id
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_lObjectId;
            }
        }

        public String FixedObjectName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { 
                return m_owner.FixedObjectName; } }
        public String FixedUpdateObjectName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner.FixedUpdateObjectName; } }
        public String UpdateIdFieldName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner.UpdateIdFieldName; } }

        /// <summary>
        /// An item stops counting as new only when it is numerically keyed, has a positive id and
        /// its collection is an identity-key collection.
        /// </summary>
        public bool IsNew
        {
            get
            {
                bool bRetVal = m_bNewObject;
                // An item not flagged new is never reported new, whatever its id.
                if (false == bRetVal) return bRetVal;

                // String-keyed items keep the flag, since their id is not checked.
                if (m_owner.StringKey) return bRetVal;

                try
                {
                    System.Object oId = GetPropertyValue(m_owner.IdFieldName);
                    long lId = CNumberUtils.SafeToLong(oId);
                    // Ids of zero or below, or values SafeToLong cannot turn into a positive
                    // number, leave the item new.
                    if (lId <= 0)
                    {
                        return bRetVal;
                    }
                    // The "identity-key" collection property defaults to true when absent; for
                    // example id 57 gives false by default and true when the property is "false".
                    bool bIsIndentityKey = CStringUtils.ParseBoolValue(m_owner.CollPropertyValue("identity-key"), true);
                    if (false == bIsIndentityKey)
                    {
                        return bRetVal;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    LoggerManager.DebugLog(GetType(), "DalvidexDataObject::IsNew Error: {0}", e.Message);
                    return bRetVal;
                }
            }
        }


        /// <summary>
        /// Returns the owning application, so it is null when the item has no owner.
        /// </summary>
        public override IDalvidexFileUtils FileUtils
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return OwnerApp;
            }
        }

        /// <summary>
        /// Per thread: a value set on one thread is not seen by another.
        /// </summary>
        public string LastExecutedNode
        {
            get
            {
                if (null == m_tlstrLastExecutedNode)
                    return null;
                string result = m_tlstrLastExecutedNode.Value;
                return result;
            }
            set
            {
                if (null == m_tlstrLastExecutedNode)
                    return;
                m_tlstrLastExecutedNode.Value = value;
            }
        }

        public bool IsMsgBox
        {
            get
            {
                return m_bIsMsgBox;
            }
            set
            {
                m_bIsMsgBox = value;
            }
        }
        /// <summary>
        /// Follows a field that holds the id of an item in another collection and returns that
        /// item, or null when any step yields nothing.
        /// </summary>
        public virtual CDalvidexDataObject ObjectItem(string FieldName, string SearchCollName)
        {
            // An explicit collection name wins; otherwise the field's "mapcol" property is used,
            // and without either the result is null.
            var collName = SearchCollName;
            if (CStringUtils.IsEmptyString(collName))
            {
                if (CStringUtils.IsEmptyString(collName = FieldPropertyValue(FieldName, "mapcol")))
                    return null;
            }
            var oItem = this[FieldName];
            if (null == oItem) return null;
            // For example field value 42 with "mapcol" naming a collection returns that
            // collection's item at "42", found through its indexer.
            var collCurrent = OwnerApp.GetCollection(collName);
            if (null == collCurrent) return null;
            var strId = oItem.ToString();
            if (CStringUtils.IsEmptyString(strId))
                return null;
            return collCurrent[strId];
        }
        /// <summary>
        /// Same steps as ObjectItem, but the collection is fetched with GetCollectionAsync and the
        /// item with FindAsync instead of the indexer.
        /// </summary>
        public virtual async Task<CDalvidexDataObject> ObjectItemAsync(string FieldName, string SearchCollName)
        {
            var collName = SearchCollName;
            if (CStringUtils.IsEmptyString(collName))
            {
                if (CStringUtils.IsEmptyString(collName = FieldPropertyValue(FieldName, "mapcol")))
                    return null;
            }
            var oItem = this[FieldName];
            if (null == oItem) return null;
            var collCurrent = await OwnerApp.GetCollectionAsync(collName);
            if (null == collCurrent) return null;
            var strId = oItem.ToString();
            if (CStringUtils.IsEmptyString(strId))
                return null;
            return await collCurrent.FindAsync(strId);
        }
        /// <summary>
        /// Passes no collection name, so the field's "mapcol" property always decides the target
        /// collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual CDalvidexDataObject ObjectItem(string FieldName)
        {
            return ObjectItem(FieldName, null);
        }

        /// <summary>
        /// Prepare SQL string is intended to be overriden.
        /// </summary>
        public override string PrepareSqlString(string Sentence, bool SupressQuotes = false)
        {
            // Empty text or text without "##" is returned unchanged, without calling the base
            // version.
            if (CStringUtils.IsEmptyString(Sentence)) return Sentence;
            if (false == Sentence.Contains("##"))
                return Sentence;

            // The base version expands first; only placeholders it leaves in place are handled
            // below.
            var strRetVal = base.PrepareSqlString(Sentence, SupressQuotes);
            if (false == strRetVal.Contains("##"))
                return strRetVal;

            // A result that is only whitespace is returned as it is.
            var strTest = strRetVal.Trim();
            if (CStringUtils.IsEmptyString(strTest))
                return strRetVal;

            var strNewValue = strRetVal;
            strNewValue = strNewValue.Replace("\"", "##QUOTES##");
            if (strNewValue.Contains("##CLIENTIDCOLL##"))
            {
                var strClientIdsColl = GetClientIdColl();
                // Only the form "=##CLIENTIDCOLL##" is replaced: "ClientId=##CLIENTIDCOLL##"
                // becomes "ClientId IS NOT NULL " for an empty list, "ClientId=5" for "5" and
                // "ClientId IN (5,7)" for "5,7".
                if (CStringUtils.IsEmptyString(strClientIdsColl))
                    strNewValue = strNewValue.Replace("=##CLIENTIDCOLL##", " IS NOT NULL ");
                else
                {
                    if (false == strClientIdsColl.Contains(","))
                        strTest = $"={strClientIdsColl}";
                    else
                        strTest = $" IN ({strClientIdsColl})";

                    strNewValue = strNewValue.Replace("=##CLIENTIDCOLL##", strTest);
                }

                // This early return happens only when no "##" is left, which also means there were
                // no quote tokens, so the inserted text is returned without the quote conversion.
                if (false == strNewValue.Contains("##"))
                    return strNewValue;
            }
            // The multi-key placeholder takes whatever GetMultipleKeyString(true) returns, at
            // every place it appears.
            if (strNewValue.Contains("##MULTIKEY##"))
                strNewValue = strNewValue.Replace("##MULTIKEY##", GetMultipleKeyString(true));
            strNewValue = strNewValue.Replace('"', '\'');
            // The hidden double quotes are restored last, after the remaining double quotes became
            // single quotes.
            strNewValue = strNewValue.Replace("##QUOTES##", "\"");
            if (false == strNewValue.Contains("##"))
                return strNewValue;
            return strNewValue;
        }

        #region Campos generados de forma automática

        /// <summary>
        /// Genera el valor del campo especificado de forma automática consultado en el fichero de definición las reglas para la colección y el
        /// campo indicado.
        /// </summary>
        /// 
        /// <param name="FieldName">Nombre del campo en el que se establece el valor generado</param>
        /// <param name="Mask">Máscara</param>
        /// 
        /// <returns></returns>
        public virtual bool GenerateField(String FieldName, String Mask)
        {
            System.Object oValue;
            String strResult, strBuffer, strType, strRule, strDataType;
            int nMaxLength = 0;
            XmlNode xmlFieldNode;
            XmlNodeList lstRules;
            DbDataReader rd = null;

            // Without a "generate" node the mask is written through the indexer as the final value
            // and the call reports success.
            var xmlGenerateNode = m_owner.GetNode("generate");
            if (null == xmlGenerateNode)
            {
                this[FieldName] = Mask;
                return true;
            }

            /// Obtiene el nodo del campo
            if (null == (xmlFieldNode = xmlGenerateNode.SelectSingleNode("field", Utils.PROP_ATTR_NAME, FieldName)))
            {
                this[FieldName] = Mask;
                return true;
            }


            /// Obtiene la máscara de generación personalizada
            if (CStringUtils.IsEmptyString(strResult = xmlFieldNode.getAttrValue("mask")))
                strResult = "[%VALUE]";

            // Rules are applied in document order; types other than "field" and "sql" are skipped.
            lstRules = xmlFieldNode.SelectNodes("rule", new XmlNodeList());
            foreach (XmlNode xmlFRule in lstRules)
            {
                strRule = xmlFRule.getAttrValue("type");
                switch (strRule)
                {
                    case "field": 
                        // "places" is the width used below; text that Convert.ToInt32 cannot parse
                        // as a number throws here.
                        nMaxLength = Convert.ToInt32(strBuffer = xmlFRule.getAttrValue("places"));
                        // A source equal to the id field takes the object id string and is treated
                        // as text.
                        if (IdFieldName.Equals(strBuffer = xmlFRule.getAttrValue("src"),
                            StringComparison.Ordinal))
                        {

                            strBuffer = GetObjectIdString();
                            oValue = strBuffer;
                            strType = "T";
                        }
                        else
                        {
                            // Other sources take their declared "type", defaulting to text "T",
                            // and must be fields of the owner, or error -1890 is thrown.
                            if (CStringUtils.IsEmptyString(strType = FieldPropertyValue(strBuffer, "type")))
                                strType = "T";
                            if (false == FieldExists(strBuffer))
                            {
                                strResult = $"MainObject::GenerateField ha fallado." +
                                    $" El campo '{strBuffer}' no está definido en la colección '{m_owner.Name}";
                                throw new CDalvidexGenericException(-1890, strResult);
                            }


                            oValue = this[strBuffer];
                        }
                        // Any type starting with "T" is formatted as text; all others are
                        // formatted as whole numbers.
                        if (strType.StartsWith("T", StringComparison.Ordinal))
                        {
                            if (false == CObjUtils.IsString(oValue))
                                oValue = oValue.ToString();
                            strBuffer = (string)oValue;
                            strRule = xmlFRule.getAttrValue("numeric");
                            // With numeric set, only digits are kept, stopping once places digits
                            // are collected: "AB-12-345" with places 4 gives "1234".
                            if (CStringUtils.ParseBoolValue(strRule, false))
                            {
                                strRule = string.Empty;
                                for (var t = 0; t < strBuffer.Length; t++)
                                {
                                    if (CStringUtils.IsDigit(strBuffer[t]))
                                        strRule = strRule + strBuffer[t];
                                    ///
                                    /// As we have fetched ignoring non numeric characters, we can stop 
                                    /// We need to know the places to stop building the string!
                                    if (nMaxLength > 0 && strRule.Length >= nMaxLength)
                                        break;
                                }

                                strBuffer = strRule;
                            }
                            // The text is right-aligned in a space-padded field of places
                            // characters, and padchar then replaces every space, including spaces
                            // already in the value: "42" with places 5 and padchar "0" gives
                            // "00042".
                            if (nMaxLength > 0)
                                strDataType = "{0," + nMaxLength.ToString() + "}";
                            else
                                strDataType = "{0}";
                            strBuffer = string.Format(strDataType, strBuffer);
                            strRule = xmlFRule.getAttrValue("padchar");
                            if (false == CStringUtils.IsEmptyString(strRule))
                                strBuffer = strBuffer.Replace(" ", strRule);
                        }
                        else
                        {
                            // Numbers are zero-padded to places digits: 42 with places 6 gives
                            // "000042".
                            if (nMaxLength > 0)
                                strDataType = "{0:D" + nMaxLength.ToString() + "}";
                            else
                                strDataType = "{0}";
                            oValue = CNumberUtils.SafeToLong(oValue);
                            strBuffer = string.Format(strDataType, oValue);
                        }
                        // With a width set, "orientation" chooses Right or Left to cut the value
                        // to places characters, defaulting to "right".
                        if (nMaxLength > 0)
                        {
                            strRule = xmlFRule.getAttrValue("orientation");
                            if (CStringUtils.IsEmptyString(strRule))
                                strRule = "right";
                            if (strRule.Equals("right", StringComparison.Ordinal))
                                strBuffer = strBuffer.Right(nMaxLength);
                            else
                                strBuffer = strBuffer.Left(nMaxLength);
                        }
                        // The placeholder is the rule's name in brackets; continue skips the
                        // shared replacement at the end of the loop.
                        strRule = string.Format("[{0}]", xmlFRule.getAttrValue(Utils.PROP_ATTR_NAME));
                        strResult = strResult.Replace(strRule, strBuffer);
                        continue;
                    case "sql":
                        // The rule's SQL is passed through PrepareSqlString, so its "##"
                        // placeholders are expanded before it runs.
                        strRule = xmlFRule.getAttrValue("sql");
                        strBuffer = xmlFRule.getAttrValue(Utils.PROP_ATTR_NAME);
                        strRule = PrepareSqlString(strRule);
                        try
                        {

                            if (null == (rd = m_owner.Connection.CreateRecordset(strRule)))
                            {
                                throw new CDalvidexGenericException(-1999,
                                    "MainObject::GenerateField ha fallado. No se puede ejecutar el SQL de la regla.");
                            }
                            // The first row's column named after the rule supplies the value; with
                            // no rows the "oneof" attribute is used instead.
                            if (rd.Read())
                            {
                                oValue = rd[strBuffer];
                                strRule = DevelopObjectValue(oValue, true);
                            }
                            else /// No encuentra valor, usa el valor establecido en oneof
                                strRule = xmlFRule.getAttrValue("oneof");
                            // The reader is disposed on success here and in the catch block on
                            // failure.
                            rd.Dispose();
                            rd = null;
                        }
                        catch (Exception e)
                        {
                            if (null != rd)
                            {
                                rd.Dispose();
                                rd = null;
                            }
                            // Every failure inside the block, including the -1999 thrown above, is
                            // rethrown as error -10001 with the first message appended.
                            throw new CDalvidexGenericException(-10001,
                                "MainObject::GenerateField ha fallado." + e.Message);
                        }
                        break;
                    default:
                        continue;
                }

                // For "sql" rules the rule's name in brackets is replaced by the value fetched
                // above.
                strBuffer = string.Format("[{0}]", strBuffer);
                strResult = strResult.Replace(strBuffer, strRule);
            }
            // The filled template and the mask go through ProcessGeneratedString, the result is
            // converted to the field's declared type, and it is stored with SetPropertyValue
            // rather than the indexer used by the early exits.
            strResult = ProcessGeneratedString(strResult, Mask);
            strBuffer = FieldPropertyValue(FieldName, "type");
            oValue = GetValueFromString(strResult, strBuffer);
            SetPropertyValue(FieldName, oValue);

            return true;
        }
        #endregion
        /// <summary>
        /// Delegates to Save and returns its result.
        /// </summary>
        public override bool SaveData()
        {
            return Save();
        }
    }
}
