using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Windows.Graphics.Printing;
using Windows.Storage.Streams;
using MySqlConnector;
using ParserLib;
using WeldaNex;
using Dalvidex.SqlManage;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Prototipo de clase para definir datos como colecciones de Objetos persistentes.
    /// </summary>
    public partial class CDalvidexDataCollection : IDisposable, IEnumerable<CDalvidexDataObject>, IRuntimeObject, IDalvidexDataHolderCollection, IEnumerable<IDalvidexDataHolder>
    {
        private const string m_clsprefix = "Dalvidex.Runtime.Core.";
        private bool m_bDebug = false;
        private static char[] s_strInvalid;                                     // Caracteres no válidos
        private static char[] s_cSpecialChars;                                  // Caracteres especiales

        // Variables de definición de los Datos 
        private string m_strName;                                               // Nombre de la colección
        private XmlNode m_xmlNode;                                              // Nodo XML de la colección (definición)
        private CDalvidexApplication m_owner;                                       // Aplicación propietaria de la colección
        private bool m_bIsSpecial;                                              // Indica si los datos son objetos especiales o no
        private bool m_bCheckOwner;                                             // Indica si la base de datos tiene que guardar los datos por Owner o no.
        private bool m_bFull;                                                   // Carga todos los objetos o solo la mínima expresión
        private bool m_bSingleObject;                                           // Indica si el string de acceso es un único objeto
        private string m_strClassName;                                          // Clase elegida por defecto si no está definida la clase en el tipo de objeto
        private string m_strProgId;                                             // Prog ID de la clase del Objeto Dato definida por defecto.
        private bool m_bMultipleKey;                                            // Indica si la clave principal depende más de un campo o no
        private List<string> m_lstKeyFields;                                    // Lista con la clave principal definida por campo en SQL
        private List<CDalvidexDataObject> m_lstOrderedList;                         // Lista con los objetos agregados al banco de datos, en el mismo orden.
        private Dictionary<string, CDalvidexDataObject> m_lstObjectList;            // Lista con los objetos agregados al banco de datos, respecto a su clave primaria.
        private int m_nThreshold;                                               // Umbral de supresión de objetos
        private List<CDalvidexDataObject> m_lstObjectLru;                           // Lista de los objetos del banco de datos, por orden de uso reciente
        private string m_strObjectName;                                         // Objeto padre para las operaciones de obtención
        private string m_strUpdateObject;                                       // Objeto padre para las operaciones de actualización
        private CDalvidexDataObject m_pOwnerObject;                                 // Objeto propietario de esta colección.
        private CDalvidexDataObject m_pCurrentItem;                                 // Objeto actual en el browse
        private CDalvidexDataObject m_pPreviousItem;                                // Anterior objeto recuperado en un browse
        private bool m_bLocked;                                                 // Bloqueo de actualización de objetos.
        private Dictionary<string, string> m_lstFieldMappings;                  // Mapeados de campos de la colección y los objetos
        private WeldaNex.DbDataReader m_rs;                            // Recordset del browse en curso
        private long m_nCurrentIndex;                                           // índice del objeto en proceso en el browse
        private long m_nCurrentRow;                                             // Última fila procesada
        private string m_strSort;                                               // Ordenación
        private long m_nBrowseLength;                                           // Longitud de la lectura.
        private bool m_bFrst;                                                   // Control para el recuento de colecciones
        private long m_nBrowseOrder;                                            // Orden del Browse
        private long m_nMaxRows;                                                // Máximo de filas recuperadas en la lectura
        private bool m_bDeferredLoad;                                           // Carga de objetos diferida. Los objetos se cargan al solicitarse individualmente
        private string m_strParentCollection;                                   // Colección Padre de esta colección. Esta colección, hereda las propiedades y los objetos de la colección definida como padre
        private CDalvidexDataCollection m_parent;                                   // Referencia al objeto colección padre
        private bool m_bIsClearing;                                             // Control para el borrado de la colección.
        private bool m_bVolatile;                                               // Indica si los objetos tienen un tiempo de vida o no.
        private bool m_bXlatExist;                                              // Si hay propiedades traducibles... Se puede saber cuales haciendo una enumeración de las propiedades si su flag de traducción está activado.
        private bool m_bFollowRules;                                            // Si los objetos deben seguir o no las reglas impuestas por la colección.
        private CDalvidexObjectList m_lstVariables;                                 // Lista de variables de esta colección
        private bool m_bObjLoadAll;                                             // El objeto se carga inmediatamente de su propiedad load = "detail" si ObjectLoadAll es cierto, o si es falso es al solicitar el detalle de las propiedades del mismo
        protected CDalvidexViewLayout m_layout;                                     // Referencia al layout de vista gráfica
        protected Dictionary<string, CFormulaParser> m_formulas;                // Lista de propiedades formuladas de esta colección
        protected bool m_bManualLoad;                                           // Indica además si la colección se carga manualmente (a través del hub) o automáticamente
        protected ObjectLoaded m_objLoaded;                                     // Delegado de carga de objeto
        protected string m_strColorViewField;                                   // Campo para el pintado de la fila en la vista.
        protected string m_strDateFromField;                                    // Campo para el pintado de las fechas en la vista, campo de fecha de inicio
        protected string m_strDateToField;                                      // Campo para el pintado de las fechas en la vista, campo de fecha final
        private int m_nPropIdxOffset;                                           // Offset de las propiedades de la colección, con las propiedades del padre ya integradas
        private bool m_bHasXlatProps;                                           // Flag que indica si tiene o no propiedades traducibles
        protected HashSet<string> m_emptyAttrs;                                 // Atributos vacíos de la colección (valores en blanco).
        protected EventWaitHandle m_propsCollected;                             // Control para esperar a que estén recolectadas las propiedades.
        private Dalvidex.Xml.XmlNodeList m_lstProperties;                           // Propiedades de la colección recopiladas desde sus orígenes, para cachear su recuento
        protected Dictionary<string, string> m_lstPropTypes;                    // Listado de tipos de cada una de las propiedades
        protected Dictionary<string, string> m_lstPropTitles;                   // Listado de los títulos de cada campo
        private int m_nPropertyCount;                                           // Recuento de propiedades de la colección
        private int m_nGroupCount;                                              // Recuento de grupos de propiedades de la colección
        protected string m_strContentsName;                                     // Nombre del contenido de visualización, si es que la colección es de visualización
        protected object m_locker = new object();                               // Bloqueador de hilos
        private bool m_bisIndexed;                                              // Flag de indexado
        protected bool m_bModelChanged;                                         // Flag de cambio de distribución de propiedades

        // Variables para uso interno
        private Dictionary<string, Dalvidex.Xml.XmlNode> m_lstXmlProps;             // Propiedades útiles de la colección a nivel interno
        private List<string> m_lstPropNames;                                    // Lista con los nombres de las propiedades
        private Dalvidex.Xml.XmlNodeList m_lstFlatNodeList;                         // Lista de nodos XML de esta colección en sí misma
        private CDalvidexConnectionData m_connection;
        private string m_strLookupMacroName;                                    // Nombre de la macro de búsqueda
        private string m_strPk;                                                 // ID por defecto de la colección. Atributo ID
        private bool m_bUseRaw;                                                 // Flag que indica si hay que embeber el AccessQuery en el nodo collection de la definición de una colección
        private bool m_bSqlParser;                                              // Flag que indica si las propiedades SQL se pueden parsear para asignar un string con el tamaño correcto.
        private string m_strPrefix;                                             // Prefijo del nombre de la conexión
        private string m_strConnectionName;                                     // Nombre de la conexión a la BD
        private string m_strFilter;                                             // Cláusula WHERE - Está disponiible el ACCESS_STRING
        private string m_strLinkFilter;                                         // Cláusula WHERE de navegación entre colecciones - Está disponiible el ACCESS_STRING
        private string m_strAccessString;                                       // Cláusula FROM con una o más tablas
        private CSqlParser m_parsedAccessString;                                // Tablas a unir por las que se busca
        private bool m_bStringPk;                                               // Indica si la clave primaria es alfanumérica
        private CDalvidexObjectList m_lstMacros;                                    // Lista de macros de esta colección
        private bool m_bIsClone = false;                                        // Control para identificar a un clon
        private bool m_bIsFlat = true;                                          // Control para identificar si este nodo es de estructura plana o no
        protected bool m_bPropsCollected = false;                               // Indica si las propiedades están recolectadas
        protected ContentChangedDelegate m_dlgContentChanged;                   // Delegado de cambio de contenido.
        protected static HashSet<string> s_reserved;                            // Palabras reservadas en la definición en XML de una colección
        protected List<string> m_lstXlatProps;                                  // Lista de propiedades que están marcadas para traducir.
        protected bool m_bUseImgShift;                                          // Indica si hay alguna propiedad de la colección o de sus dependientes que use el parámetro de cacheo de la uURL de las imágenes y de ficheros.
        protected static Dictionary<string, CDalvidexDataCollection.DalvidexCollmethodCaller> s_wrappers;
        protected static HashSet<string> s_props;
        protected static Dictionary<string, CDalvidexDataCollection.DalvidexCollmethodCaller> s_propGetters;
        protected static HashSet<string> s_invalidSetters;
        private HashSet<string> m_lstFormulaProps;                              // Lista con las propiedades que tienen formulas.
        private HashSet<string> m_lstBitProps;                                  // Lista con las propiedades que son de tipo binary..
        protected IDalvidexLinkedUpCollection m_linkedcoll;                         // Colección con la que está asociada esta en particular.

        /// <summary>
        /// The characters that make a name an expression rather than a field, the sort terms that
        /// are not columns (%bit, $formula, #macro), and the words of a filter that are not fields.
        /// </summary>
        static CDalvidexDataCollection()
        {
            s_strInvalid = new char[] { ' ', '(', ')', '.', ',', '+', '-', '*', '/', '\'', '"', '=', '<', '>' };
            s_cSpecialChars = new char[] { '%', '$', '#' };
            s_reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "and", "or", "not", "in", "is", "null", "like", "between" };
            FillScriptTables();
        }

        /// <summary>
        /// Only defaults are set here. The name, access string and other definition values are left
        /// unset by this constructor.
        /// </summary>
        public CDalvidexDataCollection(CDalvidexApplication Owner, Dalvidex.Xml.XmlNode Data)
        {
            m_owner = Owner;
            m_xmlNode = Data;
            // Datos por defecto
            m_strPk = "ID";

            m_lstObjectList = new Dictionary<string, CDalvidexDataObject>();
            m_lstOrderedList = new List<CDalvidexDataObject>();
            m_lstObjectLru = new List<CDalvidexDataObject>();
            m_lstMacros = new CDalvidexObjectList();
            // The macro list reports every value change back to this collection, so the parsed
            // access string can be discarded when a macro it uses changes.
            m_lstMacros.OnValueSet = OnMacroValueSet;
            m_lstVariables = new CDalvidexObjectList();
            m_lstKeyFields = new List<string>();
            // A value of -1 means "not computed yet". GroupCount and PropertyCount compute their
            // value on first read and cache it here.
            this.m_nBrowseLength = this.m_nPropertyCount = this.m_nGroupCount = -1;
            this.m_nPropIdxOffset = 0;
            m_lstFieldMappings = new Dictionary<string, string>();
            this.m_bFollowRules = true;
            m_lstProperties = new Dalvidex.Xml.XmlNodeList();
            // Formula and binary property names are matched case-sensitively.
            m_lstFormulaProps = new HashSet<string>(StringComparer.Ordinal);
            m_lstBitProps = new HashSet<string>(StringComparer.Ordinal);
            m_formulas = new Dictionary<string, CFormulaParser>();
            m_emptyAttrs = new HashSet<string>();
            // The event starts unsignalled. PropertyList, TypeList and TitleList block on it until
            // CollectCollProperties signals it.
            m_propsCollected = new ManualResetEvent(false);
        }
        /// <summary>
        /// A clone reuses the origin's definition and shares its property lists, type and title
        /// maps, name lists and parent by reference, so the origin must have finished collecting
        /// its properties first. The clone has no event of its own; it is marked as already
        /// collected so the list getters return at once.
        /// </summary>
        public CDalvidexDataCollection(CDalvidexDataCollection Origin, string ContentsName = null) : this(Origin.OwnerApp, Origin.Data)
        {
            // La vista en clon. Reseteamos algunos datos para ganar algo de memoria
            m_propsCollected.Dispose();
            m_propsCollected = null;
            m_layout = Origin.ViewLayout;
            m_lstProperties = Origin.PropertyList;
            m_lstPropTypes = Origin.TypeList;
            m_lstPropTitles = Origin.TitleList;
            m_bPropsCollected = true;
            // Clonado de referencias a nodos y colecciones.
            this.m_parent = Origin.ParentCollection;
            this.m_lstFlatNodeList = Origin.FlatNodeList;
            this.m_lstPropNames = Origin.FieldNames;
            this.m_lstXmlProps = Origin.XmlPropNodes;
            this.m_strContentsName = ContentsName;
            this.m_lstXlatProps = Origin.XlatProperties;
            this.m_bUseImgShift = Origin.m_bUseImgShift;
            // Only the dictionary is copied, so the clone can add or drop entries without touching
            // the origin. The parser objects themselves are still shared.
            if (Origin.HasFormulas)
            {
                m_formulas = new Dictionary<string, CFormulaParser>();
                foreach (var o in Origin.Formulas)
                    m_formulas[o.Key] = o.Value;
            }
            // These sets are shared with the origin, so adding to them in either collection
            // affects both.
            this.m_lstFormulaProps = Origin.m_lstFormulaProps;
            this.m_lstBitProps = Origin.m_lstBitProps;
            this.m_bIsClone = true;
        }

        /// <summary>
        /// Any macro whose name appears in the access string invalidates the cached parsed access
        /// string, because the macro's value changes the SQL text. The match is a plain substring
        /// test, so a macro name that merely occurs inside a longer word in the access string also
        /// drops the cache; the only cost is that the string is parsed again. Nothing happens when
        /// there is no access string or nothing has been parsed yet.
        /// </summary>
        private void OnMacroValueSet(string Key, object Value)
        {
            if (!m_strAccessString.IsEmptyString())
            {
                if (m_parsedAccessString != null)
                {
                    // Si alguna de las macros está en la accessString anulamos el SQLParser, puesto que cambia todo.
                    if (m_strAccessString.Contains(Key))
                        m_parsedAccessString = null;
                }
            }
        }

        #region Properties
        /// <summary>
        /// Propiedad Name, Contenedor del nombre de la colección de Objetos.
        /// </summary>
        public string Name { get { return m_strName; } }

        public bool Replicate
        {
            get
            {
                string s = CollPropertyValue("replicate");              // Vale para Column, Collection, Defaults, Role...
                // A missing or unparseable value counts as false.
                return s.ParseBoolValue(false);
            }
        }

        public XmlNode Data { get { return m_xmlNode; } }

        /// <summary>
        /// Devuelve la aplicación a la que pertenece la colección
        /// </summary>
        public CDalvidexApplication OwnerApp { get { return m_owner; } }

        public bool Special { get => m_bIsSpecial; set => m_bIsSpecial = value; }

        /// <summary>
        /// Saca o pone el valor de checkOwner de la colección
        /// True, la base de datos guarda los datos por Owner, false, lo contrario.
        /// </summary>
        public bool CheckOwner { get { return m_bCheckOwner; } }

        public bool Full { get => m_bFull; set => m_bFull = value; }

        /// <summary>
        /// Indica que la colección se carga manualmente, a través del Hub, sin cargarse previamente con un Browse
        /// </summary>
        public bool ManualLoad { get => m_bManualLoad; set { } }

        /// <summary>
        /// Indica que la colección es un índice de una colección principal. 
        /// Los datos de esta colección se cargan por propiedad no manejándose registros, solo los campos necesarios para componer el IDX.
        /// </summary>
        public bool IsIndexed => m_bisIndexed;

        public bool UseRawSql { get => m_bUseRaw; set => m_bUseRaw = value; }

        public bool SqlParser { get => m_bSqlParser; set => m_bSqlParser = value; }

        public bool StringKey => m_bStringPk;

        public CDalvidexDataObject OwnerObject { get => m_pOwnerObject; set => m_pOwnerObject = value; }

        /// <summary>
        /// CDalvidexDataCollection.CurrentItem Propiedad
        /// de sólo lectura que devuelve el objeto actual del Browse.
        /// Puede ser null si al hacer un browse no se ha movido de posición o no tiene datos asociados
        /// </summary>
        public CDalvidexDataObject CurrentItem
        {
            get
            {
                if (m_pCurrentItem == null)
                    return null;
                return m_pCurrentItem;
            }
        }

        /// <summary>
        /// Propiedad que devuelve el valor del bloqueo de la colección
        /// </summary>
        public bool IsLocked => m_bLocked;

        /// <summary>
        ///  Propiedad que nombre de Id de la colección
        /// </summary>
        public string IdFieldName { get => m_strPk; set => m_strPk = value; }

        public bool Volatile => m_bVolatile;

        #endregion

        #region Métodos públicos

        public virtual CDalvidexDataObject this[object Key]
        {
            get
            {
                // String keys use the string overload. Any other key is converted with SafeToInt
                // and goes to the other overload.
                if (Key is string)
                    return GetObject(Key as string);
                else
                    return GetObject(Key.SafeToInt());
            }
        }

        /// <summary>
        /// Busca un objeto en la colección por su ID. Primero lo busca el la lista de objetos cacheados.
        /// Si no lo encuentra, lo busca en BD
        /// </summary>
        /// <param name="Key">ID del objeto</param>
        /// <returns>null o el objeto localizado</returns>
        public CDalvidexDataObject GetObject(string Key)
        {
            CDalvidexDataObject obj;

            // Cached objects are returned without touching the database. Lookup is exact and
            // case-sensitive, since the dictionary uses the default string comparer.
            if (m_lstObjectList.TryGetValue(Key, out obj))
                return obj;

            var id = IdFieldName;
            object k;
            // The key is passed typed to match the primary key: a string for alphanumeric keys, a
            // long otherwise.
            if (m_bStringPk)
                k = Key;
            else
                k = Key.SafeToLong();

            // The last argument is false only for keys that start with "MAP_".
            return GetObject(id, k, true, !Key.StartsWith("MAP_"));
        }

        /// <summary>
        ///  Devuelve la Clave
        ///  Le añade las comillas sólo si es un campo de tipo string
        /// </summary>
        /// <param name="Key">ID de la colección</param>
        /// <returns>el formato de la cadena, con comillas o no</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string FormatKeyValue(string Key)
        {
            // String keys are quoted with embedded quotes doubled, so O'Brien becomes 'O''Brien'.
            // A null key gives ''. Numeric keys have all quotes removed, so 12'3 becomes 123;
            // there a null key throws.
            if (StringKey)
                return string.Format("'{0}'", Key?.Replace("'", "''"));
            else
                return Key.Replace("'", "");
        }

        public string Prefix { get => m_strPrefix; set => m_strPrefix = value; }

        public string ConnectionName
        {
            get => m_strConnectionName;
            // Setting the name resolves the connection immediately. Connection resolves it lazily
            // only while none is cached.
            set
            {
                m_strConnectionName = value; 
                m_connection = m_owner.GetConnection(m_strConnectionName);
            }
        }

        /// <summary>
        /// ammount filter of the collection
        /// </summary>
        public string Filter
        {
            get
            {
                return m_strFilter == null ? string.Empty : m_strFilter;
            }
            // The model is marked as changed only when the expanded filter text differs. Swapping
            // one raw filter for another that expands to the same SQL leaves the flag untouched.
            set
            {
                string oldFilter = DevelopedFilter;
                m_strFilter = value;
                string newFilter = DevelopedFilter;

                if (oldFilter.CompareStrings(newFilter, StringComparison.Ordinal) != 0)
                    m_bModelChanged = true;
            }
        }

        /// <summary>
        /// ammount filter of the collection
        /// </summary>
        public string LinkFilter
        {
            get
            {
                return m_strLinkFilter;
            }
            // Works the same way as Filter. The getter returns the raw value, though, which may be
            // null, while Filter returns an empty string.
            set
            {
                string oldFilter = DevelopedLinkFilter;
                m_strLinkFilter = value;
                string newFilter = DevelopedLinkFilter;

                if (oldFilter.CompareStrings(newFilter, StringComparison.Ordinal) != 0)
                    m_bModelChanged = true;
            }
        }

        public CDalvidexConnectionData Connection
        {
            get
            {
                if (m_connection == null)
                    m_connection = m_owner.GetConnection(m_strConnectionName);

                return m_connection;
            }
        }

        /// <summary>
        /// Acceso a la Cadena SQL de string de acceso a los datos, que puede ser de cuatro formas, diferenciadas por el flag UseRaw:
        ///     1 - Solo el nombre de la tabla, promovido con un Select *
        ///     2 - Un conjunto de tablas que usa el usuario, para usarlo como array a seleccionar con select * desde AccessString y apuntando propiedades en ( )
        ///     3 - Un Select completo con sus datos various, que se insertará en el where (AccessString), para completar con una clausula unir o cualquier otra.
        ///     4 - Por embeder entre el SELECT FROM de opción 1.
        /// </summary>
        public string AccessString => m_strAccessString;

        public bool MultipleKey => m_bMultipleKey;

        public List<string> KeyFields => m_lstKeyFields;

        public string ObjectName { get => m_strObjectName; set => m_strObjectName = value; }

        public string UpdateObjectName { get => m_strUpdateObject; set => m_strUpdateObject = value; }

        public CDalvidexDataObject PreviousItem => m_pPreviousItem;

        public CDalvidexDataCollection ParentCollection
        {
            get
            {
                if (m_parent != null)
                    return m_parent;
                else if (m_strParentCollection.IsEmptyString())
                    return null;

                // A collection naming itself as parent throws here rather than recursing forever
                // in PropertyCount and GroupCount.
                if (m_strName.Equals(m_strParentCollection, StringComparison.Ordinal))
                    throw new InvalidOperationException("CDalvidexDataCollection::ParentCollection ha fallado para la colección '" + m_strName + ". No se puede definir una colección como su propio padre.");

                // The parent is looked up by name from the owning application once, then cached.
                // If the lookup returns null, it is tried again on the next read.
                m_parent = m_owner.GetCollection(m_strParentCollection);
                return m_parent;
            }
        }

        public long BrowseLengthProp => m_nBrowseLength;

        /// <summary>
        /// Counts only objects already held in memory, not rows in the database.
        /// </summary>
        public long CountProp => m_lstOrderedList.Count;

        public bool IsDebugging { get => m_bDebug; set => m_bDebug = value; }

        public bool XlatExist { get => m_bXlatExist; set => m_bXlatExist = value; }

        public bool DeferredLoad => m_bDeferredLoad;

        public string Sort
        {
            // Null and empty both read back as an empty string.
            get => m_strSort.IsEmptyString() ? string.Empty : m_strSort;
            set => m_strSort = value;
        }

        public CDalvidexObjectList Variables => m_lstVariables;

        public CDalvidexObjectList Macro => m_lstMacros;

        public string FixedObjectName => Connection.FixObjectName(m_strObjectName);

        public string FixedUpdateObjectName => Connection.FixObjectName(m_strUpdateObject);
    
        public string RowIdFieldName => Connection.RowIdFieldName;
    
        public string UpdateIdFieldName
        {
            get
            {
                // Falls back to the collection's ID field when the definition has no
                // updateidfieldname value.
                var s = CollPropertyValue("updateidfieldname");
                if (s.IsEmptyString())
                    return m_strPk;
                return s;
            }
        }

        /// <summary>
        /// Indica que los miembros se cargarán seleccionando * en vez de solo las propiedades indicadas en la colección base.
        /// </summary>
        public bool ObjectLoadAll => m_bObjLoadAll;

        public string MemberProgID { get => m_strProgId; set => m_strProgId = value; }

        public int GroupCount
        {
            get
            {
                if (m_nGroupCount != -1)
                    return m_nGroupCount;
                // Recuento de propiedades
                var groups = new XmlNodeList();
                // Counts this collection's group nodes plus all groups up the parent chain. The
                // result is cached.
                int l = GetNodeList("group", groups).count();
                if (ParentCollection != null)
                    l += ParentCollection.GroupCount;
                return m_nGroupCount = l;
            }
        }

        public int PropertyCount
        {
            get
            {
                if (m_nPropertyCount != -1)
                    return m_nPropertyCount;
                // Recuento de propiedades
                var l = m_lstProperties.count();
                // Collection runs only when nothing has been gathered and collection has not
                // already run. A collection with no properties of its own therefore does not
                // collect again.
                if (l == 0 && !m_bPropsCollected)
                    l = CollectCollProperties();

                if (ParentCollection != null)
                {
                    // Own properties are indexed after the parent's, so the parent's count is
                    // stored as the index offset. For example, a parent with 5 properties and 3
                    // own gives a count of 8 and an offset of 5. Parent counts include their own
                    // parents, so this covers the whole chain.
                    l += (m_nPropIdxOffset = ParentCollection.PropertyCount);
                }

                return m_nPropertyCount = l;
            }
        }

        /// <summary>
        /// True while a browse reader is open.
        /// </summary>
        public bool IsBrowsing => m_rs != null;

        /// <summary>
        /// Devuelve el recuento de macros en la colección
        /// </summary>
        public int MacroCount => m_lstMacros.Count;

        /// <summary>
        /// Expansion order is collection filters, then filter macros, then all macros, then the
        /// owner object's SQL preparation. The owner step runs only when an owner object is set.
        /// The result is null when no filter is set.
        /// </summary>
        public string DevelopedFilter
        {
            get
            {
                string filter = null;
                if (!this.m_strFilter.IsEmptyString())
                {
                    filter = DevelopCollFilters(this.m_strFilter);
                    filter = DevelopFilterMacros(filter);
                    filter = EvaluateAllMacros(filter, true);
                    if (this.m_pOwnerObject != null)
                        filter = m_pOwnerObject.PrepareSqlString(filter);
                }
                return filter;
            }
        }

        /// <summary>
        /// Uses the same expansion steps and order as DevelopedFilter.
        /// </summary>
        public string DevelopedLinkFilter
        {
            get
            {
                string linkFilter = null;
                if (!this.m_strLinkFilter.IsEmptyString())
                {
                    linkFilter = DevelopCollFilters(this.m_strLinkFilter);
                    linkFilter = DevelopFilterMacros(linkFilter);
                    linkFilter = EvaluateAllMacros(linkFilter, true);
                    if (this.m_pOwnerObject != null)
                        linkFilter = m_pOwnerObject.PrepareSqlString(linkFilter);
                }

                return linkFilter;
            }
        }

        /// <summary>
        /// Builds the full browse query in this order: base SELECT, filters, ORDER BY, SQL
        /// preparation, then macro expansion last. Macros are expanded last so they can appear
        /// anywhere, including in the sort. Returns null when there is no access string.
        /// </summary>
        public string DevelopedAccessString
        {
            get
            {
                string accessString;
                string sqlQuery = "";

                if ((accessString = AccessString).IsEmptyString())
                    return null;

                // A single object is used as a table name directly. Otherwise the access string is
                // wrapped as a subquery. For example, "customers" becomes "SELECT * FROM
                // (customers) rrss" followed by the filters. Filters and sort may refer to columns
                // through the alias rrss.
                if (m_bSingleObject)
                    sqlQuery = $"SELECT * FROM {accessString} rrss";
                else if (!m_bUseRaw)
                    sqlQuery = $"SELECT * FROM ({accessString}) rrss";

                // In raw mode EmbedFilters produces the whole query, and any SELECT built above is
                // discarded.
                if (!m_bUseRaw)
                    sqlQuery += ApplyFilters(true);
                else
                    sqlQuery = EmbedFilters(null);

                // Sort en el Visor
                string sort;
                if (!(sort = PrepareSort(m_strSort)).IsEmptyString())
                {
                    // The accessString variable is reused here to hold the ORDER BY clause. From
                    // this point it no longer holds the access string.
                    accessString = $" ORDER BY {sort}";
                    sqlQuery += accessString;
                }

                sqlQuery = PrepareSqlString(sqlQuery, false, IsSqlPrefiltered());
                sqlQuery = EvaluateAllMacros(sqlQuery);
                return sqlQuery;
            }
        }

        public bool HasXlatProperties => m_bHasXlatProps;

        public List<string> XlatProperties => m_lstXlatProps;

        /// <summary>
        /// Acceso a la definición XML Original de la colección de Datos
        /// </summary>
        public XmlNode Properties => m_xmlNode;

        /// <summary>
        /// Acceso al ViewLayoyt de los objetos de la colección.
        /// </summary>
        public CDalvidexViewLayout ViewLayout => m_layout;

        /// <summary>
        /// Acceso al listado de fórmulas de la colección por su nombre de campo
        /// </summary>
        public Dictionary<string, CFormulaParser> Formulas => m_formulas;

        /// <summary>
        /// Descubre si la colección, en su conjunto, tiene formulas definidas para cálculos de campos
        /// </summary>
        public bool HasFormulas
        {
            get
            {
                try
                {
                    // Waits for the view layout before reading the formula count. Errors are
                    // logged and rethrown unchanged.
                    m_layout.Wait();
                    return m_formulas.Count > 0;
                }
                catch (Exception e)
                {
                    LoggerManager.DebugLog(this.GetType(), "DalvidexDataCollection::HasFormulas Error: {0}", e.Message);
                    throw;
                }
            }
        }

        public ObjectLoaded OnObjectLoaded { get => m_objLoaded; set => m_objLoaded = value; }

        /// <summary>
        /// Blocks until the properties are collected. The original waits on its event; a clone has
        /// no event and polls its collected flag instead.
        /// </summary>
        internal Dalvidex.Xml.XmlNodeList PropertyList
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_propsCollected != null)
                    m_propsCollected.WaitOne();
                else while (!m_bPropsCollected)
                        CDalvidexThreadingUtils.Wait(5);
                return m_lstProperties;
            }
        }

        internal Dictionary<string, string> TypeList
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_propsCollected != null)
                    m_propsCollected.WaitOne();
                else while (!m_bPropsCollected)
                        CDalvidexThreadingUtils.Wait(5);
                return m_lstPropTypes;
            }
        }
        internal Dictionary<string, string> TitleList
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_propsCollected != null)
                    m_propsCollected.WaitOne();
                else while (!m_bPropsCollected)
                        CDalvidexThreadingUtils.Wait(5); return m_lstPropTitles;
            }
        }

        public IDictionary<string, List<string>> DynamicAttributes
        {
            get { return m_owner.GetDynamicAttributeList(m_strName); }
        }

        public bool ModelChanged
        {
            get { return m_bModelChanged; }
            set { m_bModelChanged = value; }
        }

        public bool IsFlat => m_bIsFlat;

        internal Dalvidex.Xml.XmlNodeList FlatNodeList => m_lstFlatNodeList;

        internal List<string> FieldNames => m_lstPropNames;

        internal Dictionary<string, Dalvidex.Xml.XmlNode> XmlPropNodes => m_lstXmlProps;

        public ContentChangedDelegate ContentChanged
        {
            get { return m_dlgContentChanged; }
            set { m_dlgContentChanged = value; }
        }

        public bool UseImgShift => m_bUseImgShift;

        public IDalvidexLinkedUpCollection LinkedSource
        {
            get { return m_linkedcoll; }
            set { m_linkedcoll = value; }
        }


        #endregion

        /// <summary>
        /// Internal Methods
        /// </summary>
        private int CollectCollProperties()
        {
            // The parent's translatable and image flags are inherited before this collection's own
            // properties are gathered.
            try
            {
                if (ParentCollection != null)
                {
                    m_bHasXlatProps = ParentCollection.HasXlatProperties;
                    m_bUseImgShift |= ParentCollection.m_bUseImgShift;
                }

                // Recolectar las propiedades en estructura Flat o no..
                if (m_bIsFlat)
                    return CollectPropertiesInFlatStructure();

                return CollectPropertiesInTreeStructure();
            }
            finally
            {
                // This runs even if collection throws, so the collection is always marked as
                // collected and any waiting threads are released. The property list may be partial
                // in that case.
                m_bHasXlatProps |= (m_lstXlatProps.Count > 0);
                m_bPropsCollected = true;
                if (m_propsCollected != null)
                    m_propsCollected.Set();
            }
        }

    }
}
