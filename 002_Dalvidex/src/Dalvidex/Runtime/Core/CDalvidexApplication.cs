using Newtonsoft.Json;
using ParserLib;
using ParserLib.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Devices.Input;
using Windows.Storage;
using Windows.UI.Core;
using Dalvidex.Interfaces;
using Dalvidex.PlatformUtils;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Ui.Core;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

// CDalvidexApplication
//
namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// CDalvidexApplication -> Clase principal del framework.
	/// </summary>
	///
	[GuidAttribute("8C7BB0D2-DEF7-4a7f-8355-916E66198366")]
	public partial class CDalvidexApplication : IDalvidexApp, IScriptRuntime, IRuntimeObject, ICASDataApp, IDebugger, IDalvidexFileUtils, IDisposable, IDebuggingProcess, IScriptLineCacheHolder
	{
		#region Constants

		/// <summary>
		/// These are bit flags for VariantToString and are combined with OR. STRIPQUOTES can be
		/// added to any of the date flags.
		/// </summary>
		public const int V2S_DATEONLY = 1;
		public const int V2S_TIME00 = 2;
		public const int V2S_TIME59 = 4;
		public const int V2S_STRIPQUOTES = 8;

		#endregion Constants

		#region Constructor/Variables

		public CDalvidexApplication(IDalvidexObjectFactory Factory, IDalvidexFileUtils FileUtils) : base()
		{
			m_factory = Factory;
			m_fileUtils = FileUtils;
			InitializeVariables();
		}
		/// <summary>
		/// Every container is created before the SetGlobalMacro calls further down, so the macro
		/// dictionary already exists when the first macro is stored. Running this again replaces
		/// all caches, stacks and the console buffer with empty ones.
		/// </summary>
		protected void InitializeVariables()
		{
			m_strAppPath = @"\";
			m_strAppName = "DalviDex untitled application";
			m_lstConnections = new Dictionary<string, CDalvidexConnectionData>();
			m_lstCollections = new Dictionary<string, CDalvidexDataCollection>();
			m_strConsole = new StringBuilder();
			m_lstSysCollNames = new Dictionary<string, string>();
			m_lstQualifyCaches = new Dictionary<string, Dictionary<string, string>>();
			m_objectDeveloper = new CObjectDeveloper();
			// The initial text mask is the culture's short date pattern lowercased, so
			// "dd/MM/yyyy" becomes "dd/mm/yyyy".
			m_strDatemask = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.ToLower();
			m_lstParamStack = new List<object>();
			// SysDatemask exposes no setter and is derived from the same culture pattern as
			// Datemask.
			m_strSysDatemask = CStringUtils.NormalizeDateMask(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
			// trackAllValues is true, so every thread's error stays reachable through
			// m_error.Values. Each thread otherwise sees only its own error.
			m_error = new ThreadLocal<CDalvidexError>(true);
			m_currentContext = new ThreadLocal<CDalvidexScriptingContext>(true);
			m_classTypeInfoList = new CDalvidexVBSClassTypeInfoList();
			m_lstCollPropValueCaches = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>();
			m_lstGlobalMacros = new Dictionary<string, string>();
			m_lstCssList = new List<CDalvidexCssParser>();
			m_lstCollPropUndefinedValues = new Dictionary<string, List<string>>();
			m_lstConditionCssList = new Dictionary<string, List<CDalvidexCssParser>>();
			m_strFixedVisualCondition = m_strVisualConditions = string.Empty;
			// The event starts unsignaled, so a wait on it blocks until Set is called.
			m_sleepEvent = new AutoResetEvent(false);
			m_lstVisualCondDescriptors = new Dictionary<string, List<string>>();
			m_btnFormats = new Dictionary<string, XmlNode>();
			m_hideFields = new Dictionary<string, List<string>>();
			m_gridFormats = new Dictionary<string, XmlNode>();
			m_gridItemColors = new Dictionary<string, XmlNode>();
			m_btnModals = new Dictionary<string, List<XmlNode>>();
			m_customHistory = new Dictionary<string, bool>();
			m_keyValues = new Dictionary<string, string>();
			m_lstBranches = new List<XmlNode>();
			m_lstEndBranches = new List<XmlNode>();
			string m = GetType().AssemblyQualifiedName;
			Regex r = new Regex("Version=(?<version>[0-9.]*)");
			Match ma = r.Match(m);
			string v = "Unknown";
			if (ma.Success)
				v = ma.Groups["version"].Value;
			// The assignment inside the call stores the same text in VersionString and in the
			// ##FRAME_VERSION## macro. SetFrameworkVersion later keeps both in step the same way.
			SetGlobalMacro("##FRAME_VERSION##", m_strVersionString = v);
			SetGlobalMacro("##DEVICE_OS##", "Win10(UAP)");


			// MouseCapabilities mays be used to customize the user interface 
			// or change application behavior based on whether there is a mouse and how many buttons the mouse has.
			//
			MouseCapabilities mouseCapabilities = new MouseCapabilities();
			// MousePresent is a number, so the macro holds its text form, such as "1" with a mouse
			// and "0" without one.
			SetGlobalMacro("##MOUSE_PRESENT##", Convert.ToString(mouseCapabilities.MousePresent));
			KeyboardCapabilities keyboardCapabilities = new KeyboardCapabilities();
			// KeyboardPresent is likewise stored as text, "1" or "0".
			SetGlobalMacro("##KEYBOARD_PRESENT##", Convert.ToString(keyboardCapabilities.KeyboardPresent));

			// This is a two-letter ISO code, for example "es" under a Spanish culture.
			SetGlobalMacro("##CURRENT_LANGUAGE##", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

			m_lstCachedScripts = new Dictionary<string, CVbsScript>();
			m_globalItems = new Dictionary<string, IRuntimeObject>();
			// Child-app exit handling starts cleared on every initialization.
			m_bPushExit = false;
			m_lstEvaluatedAttributes = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<string>>>();
			m_lstGlobalScriptValues = new Dictionary<string, Dictionary<string, object>>();
			// Paths differing only in case count as the same file, so "A.xml" and "a.xml" are read
			// once.
			m_lstReadFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			m_classNames = new ConcurrentDictionary<string, List<string>>();
		}
		#endregion Constructor/Variables

		#region IDalvidexApp implementation

		/// <summary>
		/// This overrides the assembly-derived version in both VersionString and the
		/// ##FRAME_VERSION## macro.
		/// </summary>
		public void SetFrameworkVersion(string Version)
		{
			SetGlobalMacro("##FRAME_VERSION##", m_strVersionString = Version);
		}
		/// <summary>
		/// MID is read from the current connection on every access, and nothing is cached.
		/// </summary>
		public int replicationId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return GetConnection().MID;
			}
		}
		public string AppPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppPath; }
			// A null value throws from Replace. Every "file:\" occurrence is removed, then at most
			// one trailing backslash is trimmed. For example, "file:\C:\App\" gives AppPath
			// "C:\App" and files path "C:\App\files". An empty value gives files path "\files".
			set
			{
				m_strAppPath = value.Replace("file:\\", "");
				if (m_strAppPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
					m_strAppPath = m_strAppPath.Left(m_strAppPath.Length - 1);

				m_strFilesPath = m_strAppPath;
				if (!m_strFilesPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
					m_strFilesPath += @"\";
				m_strFilesPath += "files";
			}
		}
		/// <summary>
		/// FilesPath -> Retorna la ruta de los archivos
		/// </summary>
		///
		public string FilesPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strFilesPath + @"\"; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strFilesPath = value; }
		}
		public string ApplicationName
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppName; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strAppName = value; }
		}
		public string VersionString
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strVersionString; }
		}
		/// <summary>
		/// This is a plain alias of Initialize with the same connection string.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IniciarApp(string ConnString)
		{
			return Initialize(ConnString);
		}
		/// <summary>
		/// IsReplicating -> Indica si la aplicación está sincronizando, por lo que
		///                  las operaciones de datos no deben disparar eventos.
		/// </summary>
		///
		public bool IsReplicating
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_bIsReplicating; }
			set
			{
				// The flag is copied onto the current connection only if one exists. A connection
				// obtained afterwards does not receive it from this setter.
				m_bIsReplicating = value;
				CDalvidexConnectionData d = GetConnection();
				if (d != null)
					d.IsReplicating = m_bIsReplicating;
			}
		}
		/// <summary>
		/// Datemask -> Indica el formato de fecha usado por las funciones de
		///             texto. No tiene que ver con las operaciones de datos.
		/// </summary>
		///
		public string Datemask
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strDatemask; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strDatemask = CStringUtils.NormalizeDateMask(value); }
		}
		/// <summary>
		/// ConsoleOutput -> Cadena de texto para mostrar información en la forma
		///                  Console.
		/// </summary>
		///
		public string ConsoleOutput
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strConsole.ToString(); }
			// Any assignment discards the current buffer. Null or empty leaves the console empty,
			// so assigning empty text clears it.
			set { m_strConsole = new StringBuilder(); if (!CStringUtils.IsEmptyString(value)) m_strConsole.Append(value); }
		}
		public string Platform
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strPlatform; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strPlatform = value; }
		}
		/// <summary>
		/// CurrentEnterprise -> Retorna la empresa actualmente indicada en el
		///                      la collection Login.
		/// </summary>
		///
		public CDalvidexDataObject CurrentEnterprise
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_company; }
		}
		/// <summary>
		/// UserInterface -> Retorna u establece el objeto de manejo de interface
		///                  de usuario.
		/// </summary>
		///
		public object UserInterface
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_ui; }
			set
			{
				// Null is accepted and clears the object. A non-null value must implement
				// IRuntimeObject, otherwise code -1 is thrown and the previous value stays.
				if (value != null)
					if (!(value is IRuntimeObject))
						throw new CDalvidexGenericException(-1, "Error de ejecución. El objeto de manejo de UI debe ser un IRuntimeObject.");
				m_ui = value;
			}
		}
		public object Replica
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_replica; }
			set
			{
				// The same rule as UserInterface applies: null clears, and a non-IRuntimeObject
				// value throws with code -1 and leaves the field unchanged.
				if (value != null)
					if (!(value is IRuntimeObject))
						throw new CDalvidexGenericException(-1, "Error de ejecución. El objeto de manejo de UI debe ser un IRuntimeObject.");
				m_replica = value;
			}
		}

		/// <summary>
		/// SelectiveReplication -> Expresa si la operación con la base de datos está usando
		/// la tecnología de sincronización selectiva
		/// </summary>
		/// 
		public bool SelectiveReplication
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_bSelectiveReplication; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_bSelectiveReplication = value; }
		}
		/// <summary>
		/// ObjectPrefix -> Prefijo de objeto correspondiente a la conexón actualmente establecida
		/// </summary>
		/// 
		public string ObjectPrefix
		{
			// The prefix lives on the current connection when there is one. m_strObjectPrefix is
			// read and written only while no connection exists, and is not carried over to a later
			// connection.
			get
			{
				CDalvidexConnectionData connData = GetConnection();
				if (connData != null)
					return connData.Prefix;
				return m_strObjectPrefix;
			}
			set
			{
				CDalvidexConnectionData connData = GetConnection();
				if (connData != null)
					connData.Prefix = value;
				else
					m_strObjectPrefix = value;
			}
		}
		/// <summary>
		/// ConfigFile -> Recurso del archivo de configuración de la aplicación.
		/// </summary>
		///
		public XmlDocument ConfigFile
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_xmlConfigFile; }
		}
		public XmlNode AppNode
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_xmlAppNode; }
		}
		#endregion IDalvidexApp implementation
		#region IDalvidexApp

		/// <summary>
		/// CurrentCompany -> Retorna la compañía actualmente seleccionada.
		/// </summary>
		///
		public CDalvidexDataObject CurrentCompany
		{
			// This returns the same object as CurrentEnterprise.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_company; }
		}
		public string IdColl
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strEntIdColl; }
			set
			{
				// The external flag is true exactly when a non-empty id collection has been
				// assigned.
				m_strEntIdColl = value;
				m_bExternalEntIdColl = !CStringUtils.IsEmptyString(m_strEntIdColl);
			}
		}
		/// <summary>
		/// SysDatemask -> Indica el formato de fecha usado internamente por
		///                el sistema.
		/// </summary>
		///
		public string SysDatemask
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strSysDatemask; }
		}
		/// <summary>
		/// Error -> Retorna el último error producido en la aplicación
		/// </summary>
		/// 
		public CDalvidexError Error
		{
			get
			{
				// The error object is created lazily per thread, so this getter never returns
				// null. Errors set on one thread are not visible from another.
				CDalvidexError err = m_error.Value;
				if (err == null)
				{
					err = new CDalvidexError(this);
					m_error.Value = err;
				}
				return err;
			}
		}
		/// <summary>
		/// SecurityType -> Expresa el tipo de administración de seguridad de la aplicación
		/// </summary>
		///
		public string SecurityType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strSecurityType; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strSecurityType = value; }
		}
		public CDalvidexScriptingContext CurrentContext
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_currentContext.Value; }
		}

		public bool HasStylesheets
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_bHasStylesheets; }
		}

		public IDalvidexObjectFactory ObjectFactory
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_factory; }
		}

		public int StackDepth
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_lstParamStack.Count; }
		}

		public bool IsReady
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_bIsReady; }
		}
		#endregion IDalvidexApp
		#region IScriptRuntime

		/// <summary>
		/// GetCollection -> Retorna la colección con el nombre indicado
		/// </summary>
		///
		public virtual CDalvidexDataCollection GetCollection(string CollName)
		{
			CDalvidexDataCollection coll;
			// Collections already loaded are returned from cache. The dictionary uses the default
			// ordinal, case-sensitive comparer, so names differing only in case are distinct keys.
			if (m_lstCollections.TryGetValue(CollName, out coll))
				return coll;
			return LoadCollection(CollName);
		}

		/// <summary>
		/// GetCollectionAsync -> Asynchronously retrieves a CDalvidexDataCollection object
		/// according to values provided.
		/// </summary>
		///
		public virtual async Task<CDalvidexDataCollection> GetCollectionAsync(string CollName)
		{
			CDalvidexDataCollection coll;

			if (m_lstCollections.TryGetValue(CollName, out coll) == true)
				return coll;

			return await LoadCollectionAsync(CollName);
		}

		/// <summary>
		/// GetCollection -> Retorna de la colección cuya propiedad y valor de
		///                  atributo es el indicado.
		/// </summary>
		///
		public CDalvidexDataCollection GetCollection(String AttrName, String AttrValue)
		{
			// Loaded collections are searched first, comparing values case-insensitively. Only
			// then are the config file's "collprops" entries scanned, and the first match in
			// either pass wins.
			foreach (var kvp in m_lstCollections)
			{
				if (kvp.Value.CollPropertyValue(AttrName).Equals(AttrValue, StringComparison.OrdinalIgnoreCase))
					return kvp.Value;
			}
			if (m_xmlConfigFile == null)
				return null;
			var nod = m_xmlConfigFile.SelectSingleNode("collprops");
			XmlNodeList nods = nod.ChildNodes;
			foreach (XmlNode node in nods)
			{
				string vl = node.getAttrValue(AttrName);
				// Config nodes lacking the attribute are skipped, so an empty AttrValue never
				// matches in this pass.
				if (!CStringUtils.IsEmptyString(vl))
				{
					if (vl.Equals(AttrValue, StringComparison.OrdinalIgnoreCase))
					{
						// The match is loaded by its name attribute rather than by the searched
						// attribute.
						vl = node.getAttrValue(Utils.PROP_ATTR_NAME);
						return LoadCollection(vl);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// GetLoginColl -> Retorna la collection cuya propiedad y valor de atributo
		///                 es el indicado. Si no está definida busca en el daca
		///                 restore.
		/// </summary>
		///
		public CDalvidexDataCollection GetLoginColl(string AttrName, string AttrValue)
		{
			// This falls back to the app file's "app/<AttrName>" node, and only its first child's
			// name attribute is used. It returns null when the app file, node or name is missing.
			CDalvidexDataCollection coll = GetCollection(AttrName, AttrValue);
			if (coll == null)
			{
				if (m_xmlAppFile == null)
					return null;
				// Cargar en el daca restore
				XmlNode maxmlapp = m_xmlAppFile.SelectSingleNode("app");
				if (maxmlapp != null)
				{
					var LoginNode = maxmlapp.SelectSingleNode(AttrName);
					if (LoginNode != null)
					{
						var collnode = LoginNode.ChildNodes.get(0);
						string simi = collnode.getAttrValue(Utils.PROP_ATTR_NAME);
						if (!CStringUtils.IsEmptyString(simi))
						{
							return LoadCollection(simi);
						}
					}
				}
			}
			else
				return coll;
			return null;
		}

		/// <summary>
		/// WriteConsoleString -> Escribe una cadena en la consola de debug de la aplicación.
		/// </summary>
		///
		public void WriteConsoleString(string Value)
		{
			// Empty values are not added to the buffer, but every value, empty or not, is still
			// passed to the logger.
			if (!CStringUtils.IsEmptyString(Value))
				m_strConsole.Append(Value);

			// Write to global logger console
			LoggerManager.DebugLog(GetType(), Value);
		}
		/// <summary>
		/// PopValue -> Retorna el valor contenido en el parámetro tope de la pila de parámetros
		///             quitándolo de la pila.
		/// </summary>
		///
		public object PopValue()
		{
			// The top of the stack is index 0, because PushValue inserts there and PopValue
			// removes from there, giving last-in-first-out order. Pushing 1 and then 2 pops 2 and
			// then 1. An empty stack returns null, which callers cannot tell apart from a pushed
			// null.
			if (m_lstParamStack.Count == 0)
				return null;
			object obj = m_lstParamStack[0];
			m_lstParamStack.RemoveAt(0);
			return obj;
		}
		/// <summary>
		/// PushValue -> Coloca el valor indicado en el parámetro tope de la pila de parámetros.
		/// </summary>
		///
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void PushValue(object Value)
		{
			m_lstParamStack.Insert(0, Value);
		}
		/// <summary>
		/// VariantToString -> Convierte el Value indicado a una cadena de texto.
		/// </summary>
		///
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string VariantToString(object Value)
		{
			return VariantToString(Value, 0);
		}
		/// <summary>
		/// VariantToString -> Convierte el Value indicado a una cadena de texto basado
		///                    en los flags indicados.
		/// </summary>
		///
		public string VariantToString(object Value, int Flags)
		{
			string Retval = null;
			bool onlyDate = false;

			// Date flags only affect DateTime values. With Flags 0 a DateTime passes through
			// unchanged, and STRIPQUOTES below still applies to any type.
			if ((Value is DateTime) && (Flags != 0))
			{
				DateTime vlResult = Convert.ToDateTime(Value);
				// The mask is 3 (DATEONLY | TIME00). Either flag truncates to midnight and takes
				// precedence, so TIME59 is ignored when combined with either. A value at 14:30:10
				// becomes 00:00:00 here, or 23:59:59 on the same day with TIME59 alone.
				if ((Flags & (V2S_DATEONLY + V2S_TIME00)) != 0)
				{
					vlResult = new DateTime(vlResult.Year, vlResult.Month, vlResult.Day, 0, 0, 0);
					if ((Flags & V2S_DATEONLY) != 0)
						onlyDate = true;
				}
				else
				{
					if ((Flags & V2S_TIME59) != 0)
						vlResult = new DateTime(vlResult.Year, vlResult.Month, vlResult.Day, 23, 59, 59);
				}
				Value = vlResult;
			}
			Retval = DevelopObjectValue(Value);

			// Only the exact text " 00:00:00" is removed, and only when DATEONLY was set.
			if (onlyDate)
				Retval = Retval.Replace(" 00:00:00", "");

			if ((Flags & V2S_STRIPQUOTES) != 0)
			{
				// Exactly one pair of enclosing single quotes is removed, so "'abc'" becomes "abc"
				// and "''x''" becomes "'x'". A lone "'" is left as is because of the length check.
				if (Retval.StartsWith("'", StringComparison.OrdinalIgnoreCase) && Retval.EndsWith("'", StringComparison.OrdinalIgnoreCase) && Retval.Length >= 2)
					Retval = Retval.Substring(1, Retval.Length - 2);
			}
			return Retval;
		}
		/// <summary>
		/// FailWithMessage -> Emite una advertencia hacia el usuario.
		/// </summary>
		///
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void FailWithMessage(int Code, string Message)
		{
			// The error is recorded on the calling thread's Error before any exit handling. The
			// message "##EXITAPP##" also closes the app, but only when a main window with an
			// active application exists. Otherwise it is just recorded as an error.
			Error.Set(Code, Message);

			// Exit UWP application
			//
			if (Message == "##EXITAPP##")
			{
				var wrtApp = FileUtils as CDalvidexWrtApplication;
				if (wrtApp.SimpleMainWindow != null)
				{
					if (wrtApp.SimpleMainWindow.ActiveApplication != null)
					{
						// The active application is told to exit before the platform application
						// is closed.
						wrtApp.SimpleMainWindow.ActiveApplication.ExitApplication();
						CoreApplication.Exit();
					}
				}
			}
		}
		/// <summary>
		/// LoadEnterprise -> Load din company data
		/// </summary>
		///
		public bool LoadEnterprise(string Key)
		{
			// Each failure throws: -1004 when the "Empresas" system collection cannot be obtained,
			// and -1005 when Key is not in it. The return value comes only from LoadCompanyData.
			var coll = GetSysCollection("Empresas");
			if (coll == null)
				throw new CDalvidexGenericException(-1004, "CDalvidexApplication::LoadEnterprise ha fallado. No se puede cargar la colección de empresas.");
			var company = coll[Key];
			if (company == null)
				throw new CDalvidexGenericException(-1005, "CDalvidexApplication::LoadEnterprise ha fallado. No se encuentra la empresa con clave '" + Key + "'");
			return LoadCompanyData(company);
		}
		public IDbConnectionArbiter Arbiter
		{
			get { return m_arbiter; }
			set { m_arbiter = value; }
		}
		public int ScriptsRunning
		{
			get { return m_nScriptsRunning; }
		}
		public IScriptCompletionObserver ScriptObserver
		{
			get { return m_scriptObserver; }
			set { m_scriptObserver = value; }
		}
		/// <summary>
		/// DebugContext -> Property
		/// </summary>
		///
		protected CDalvidexDebugContext DebugContext
		{
			get
			{
				CDalvidexDebugContext Retval = null;
				return Retval;
			}
		}
		/// <summary>
		/// MasterPassData -> Datos de la clave maestra de la aplicación
		/// </summary>
		///
		public byte[] MasterPassData
		{
			// The array reference is stored and returned as given, so later changes made by the
			// caller through that reference are seen here.
			get { return m_masterPass; }
			set { m_masterPass = value; }
		}
		/// <summary>
		/// SecureApp -> Indicador de Seguridad de la aplicación
		/// </summary>
		///
		public bool SecureApp
		{
			get { return m_bSecureApp; }
			set { m_bSecureApp = value; }
		}
		/// <summary>
		/// Config -> Manejador del archivo ini de configuración
		/// </summary>
		///
		public CDalvidexIniFileHandler IniFile
		{
			get { return m_config; }
			set { m_config = value; }
		}
		#endregion IScriptRuntime
		#region Variables

		#region m_strAppPath

		protected string m_strAppPath;

		#endregion m_strAppPath

		#region m_strFilesPath

		protected string m_strFilesPath;

		#endregion m_strFilesPath

		#region m_strAppName

		protected string m_strAppName;

		#endregion m_strAppName

		#region m_strPlatform

		/// <summary>
		/// This is the platform tag, distinct from the "Win10(UAP)" text stored in ##DEVICE_OS##.
		/// </summary>
		protected string m_strPlatform = "w10";

		#endregion m_strPlatform

		#region m_bIsReplicating

		protected bool m_bIsReplicating;

		#endregion m_bIsReplicating

		#region m_strDatemask

		protected string m_strDatemask;

		#endregion m_strDatemask

		#region m_xmlConfigFile

		protected XmlDocument m_xmlConfigFile;

		#endregion m_xmlConfigFile

		#region m_xmlAppFile

		protected XmlDocument m_xmlAppFile;

		#endregion m_xmlAppFile

		#region m_xmlDbmsFile

		protected XmlDocument m_xmlDbmsFile;

		#endregion m_xmlDbmsFile

		#region m_strXmlDefaultEncoding

		protected string m_strXmlDefaultEncoding = "utf-8";

		#endregion m_strXmlDefaultEncoding

		#region m_lstConnections

		protected Dictionary<string, CDalvidexConnectionData> m_lstConnections;

		#endregion m_lstConnections

		#region m_lstCollections

		protected Dictionary<string, CDalvidexDataCollection> m_lstCollections;

		#endregion m_lstCollections

		#region m_lstQualifyCaches

		protected Dictionary<string, Dictionary<string, string>> m_lstQualifyCaches;

		#endregion m_lstQualifyCaches

		#region m_company

		protected CDalvidexDataObject m_company;

		#endregion m_company

		#region m_sysColls

		protected Dictionary<string, string> m_lstSysCollNames;

		#endregion m_sysColls

		#region m_objectDeveloper

		protected CObjectDeveloper m_objectDeveloper;

		#endregion m_objectDeveloper

		#region m_currency

		protected CDalvidexDataObject m_currency;

		#endregion m_currency

		#region m_user

		protected CDalvidexDataObject m_user;

		#endregion m_user

		#region m_strEntIdColl

		protected string m_strEntIdColl;

		#endregion m_strEntIdColl

		#region m_bExternalEntIdColl

		protected bool m_bExternalEntIdColl;

		#endregion m_bExternalEntIdColl

		#region m_strEntIdLevel

		protected string m_strEntIdLevel;

		#endregion m_strEntIdLevel

		#region m_bExternalEntIdLevel

		protected bool m_bExternalEntIdLevel;

		#endregion m_bExternalEntIdLevel

		#region m_strEntIdOwner

		protected string m_strEntIdOwner;

		#endregion m_strEntIdOwner

		#region m_bExternalEntIdOwner

		protected bool m_bExternalEntIdOwner;

		#endregion m_bExternalEntIdOwner

		#region m_strUserIdColl

		protected string m_strUserIdColl;

		#endregion m_strUserIdColl

		#region m_bExternalUserIdColl

		protected bool m_bExternalUserIdColl;

		#endregion m_bExternalUserIdColl

		#region m_strEntTable

		protected string m_strEntTable;

		#endregion m_strEntTable

		#region m_strEntPk

		protected string m_strEntPk;

		#endregion m_strEntPk

		#region m_strConsole

		protected StringBuilder m_strConsole;

		#endregion m_strConsole

		#region m_lstParamStack

		protected List<object> m_lstParamStack;

		#endregion m_lstParamStack

		#region m_strMainPrefix

		protected string m_strMainPrefix;

		#endregion m_strMainPrefix

		#region m_strSysDatemask

		protected string m_strSysDatemask;

		#endregion m_strSysDatemask

		#region m_strGlobalContext

		protected string m_strGlobalContext;

		#endregion m_strGlobalContext

		#region m_lstIncludeFiles

		protected Dictionary<string, Dictionary<string, CDalvidexIncludeFileInfo>> m_lstIncludeFiles;

		#endregion m_lstIncludeFiles

		#region m_bSelectiveReplication

		private bool m_bSelectiveReplication;

		#endregion m_bSelectiveReplication

		#region m_strObjectPrefix

		protected string m_strObjectPrefix;

		#endregion m_strObjectPrefix

		#region m_bIsReady

		protected bool m_bIsReady;

		#endregion m_bIsReady

		#region m_bIsTerminating

		protected bool m_bIsTerminating;

		#endregion m_bIsTerminating

		#region m_nMasterMid

		protected int m_nMasterMid;

		#endregion m_nMasterMid

		#region m_nMasterDbid

		protected int m_nMasterDbid;

		#endregion m_nMasterDbid

		#region m_lstGlobalMacros

		/// <summary>
		/// m_lstGlobalMacros -> Almacena las macros globales de runtime
		/// </summary>
		///
		private Dictionary<string, string> m_lstGlobalMacros;

		#endregion m_lstGlobalMacros

		#region m_error

		protected ThreadLocal<CDalvidexError> m_error;

		#endregion m_error

		#region m_strSecurityType

		private string m_strSecurityType;

		#endregion m_strSecurityType

		#region m_classTypeInfoList

		protected CDalvidexVBSClassTypeInfoList m_classTypeInfoList;

		#endregion m_classTypeInfoList

		#region m_xmlAppNode

		protected XmlNode m_xmlAppNode;

		#endregion m_xmlAppNode

		#region Global vars

		/// <summary>
		/// m_now -> CDalvidexVBSVariable that holds current datetime
		/// </summary>
		///
		protected CDalvidexVBSVariable m_now;

		/// <summary>
		/// m_date -> CDalvidexVBSVariable that holds current date
		/// </summary>
		///
		protected CDalvidexVBSVariable m_date;

		/// <summary>
		/// m_time -> CDalvidexVBSVariable that holds current time
		/// </summary>
		///
		protected CDalvidexVBSVariable m_time;

		/// <summary>
		/// m_timer -> CDalvidexVBSVariable
		/// </summary>
		///
		protected CDalvidexVBSVariable m_timer;

		#endregion Global vars

		#region m_currentContext

		protected ThreadLocal<CDalvidexScriptingContext> m_currentContext;

		#endregion m_currentContext

		#region NewCodeLine

		/// <summary>
		/// CodeLineChanged -> Delegate used by NewCodeLine below, for debugging and 
		/// logging scripts
		/// </summary>
		/// <param name="NewLine">Line of script about to run</param>
		///
		public delegate void CodeLineChanged(int NewLine);
		/// <summary>
		/// NewCodeLine -> Event fired when a line of script is going to be executed.
		/// </summary>
		///
		public CodeLineChanged NewCodeLine;

		#endregion NewCodeLine

		#region m_rtFunctionSolver

		protected CDalvidexVBSRuntimeFunction m_rtFunctionSolver;

		#endregion m_rtFunctionSolver

		#region m_ui

		private object m_ui;

		#endregion m_ui

		#region m_replica

		private object m_replica;

		#endregion m_replica

		#region m_masterPass

		protected byte[] m_masterPass;

		#endregion m_masterPass

		#region m_lstCollPropValueCaches

		/// <summary>
		/// m_lstCollPropValueCaches -> Cache for STSQUALQUE attribute
		/// </summary>
		///
		protected Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> m_lstCollPropValueCaches;

		#endregion m_lstCollPropValueCaches

		#region m_lstCollPropUndefinedValues

		/// <summary>
		/// m_lstCollPropUndefinedValues -> Used by STSQUALQUE attribute
		/// to store undefined visual condition values encountered
		/// in an application
		/// </summary>
		/// 
		protected Dictionary<string, List<string>> m_lstCollPropUndefinedValues;

		#endregion m_lstCollPropUndefinedValues

		#region m_lstCssList

		/// <summary>
		/// m_lstCssList -> All parsed stylesheet found, including non visual versions
		/// </summary>
		/// 
		protected List<CDalvidexCssParser> m_lstCssList;

		#endregion m_lstCssList

		#region m_lstConditionCssList

		/// <summary>
		/// m_lstConditionCssList -> Array containing one list per visual condition, containing
		/// all items in 'Visual version' stylesheets tags
		/// 
		/// Key: Visual condtion
		/// Value: List of stylesheets
		/// </summary>
		/// 
		protected Dictionary<string, List<CDalvidexCssParser>> m_lstConditionCssList;

		#endregion m_lstConditionCssList

		#region m_strVisualConditions

		protected string m_strVisualConditions;

		#endregion m_strVisualConditions

		#region m_strFixedVisualCondition

		/// <summary>
		/// m_strFixedVisualCondition -> Used when project has a 'NONE' visual version,
		/// not using #STYLECONDITION# visual condition
		/// </summary>
		///
		protected string m_strFixedVisualCondition;

		#endregion m_strFixedVisualCondition
		#region m_bHasStylesheets

		protected bool m_bHasStylesheets;

		#endregion m_bHasStylesheets

		#region m_factory

		protected IDalvidexObjectFactory m_factory;

		#endregion m_factory

		#region m_strVersionString

		protected string m_strVersionString;

		#endregion m_strVersionString

		#region m_fileUtils

		/// <summary>
		/// m_fileUtils -> Platform-dependent file access helper.
		/// </summary>
		///
		protected IDalvidexFileUtils m_fileUtils;

		#endregion m_fileUtils

		#region Reserved vars

		private static string[] reserved = new string[] {
			"console", "app", "include",
			"thisapp", "login", "data", "form",
			"resources", "environment", "extgroup",
			"dalvidex", "datatable", "lang", "me",
			"servervars", "equal", "and", "or", "else", "len", "mid", "left", "right",
			"ltrim", "rtrim", "trim", "description", "when", "then", "begin", "end", "str",
			"val", "loaddata", "binddata", "xor", "isempty", "pos", "len", "loadlang",
			"loadtext", "savetext", "mappingbegin", "savelang", "execsql", "strcat",
			"strequal", "strless", "strgreater", "loadtable", "savetable", "addrecord", "getrecord",
			"true", "false", "close", "datediff", "multiply", "add", "subtract", "min", "eof",
			"resetrepli", "merge", "if", "until", "repeat", "goto", "minute", "hour", "instr",
			"len", "lcase", "ucase", "remove", "insert", "kill", "fileexists", "direxists",
			"makedir", "removedir", "exec", "exit", "execapp", "date", "day", "dayname", "dayofyear",
			"dayofweek", "hour", "minute", "month", "monthname", "second", "time", "timer", "weekday",
			"year", "now", "empty", "getenviron", "add", "remove", "reverse", "clear", "iif", "round",
			"sqr", "log", "exp", "exec", "high", "low", "startreplication", "datepart", "loadimage",
			"environment", "setting", "newid", "isuserlevel", "backupdatabase", "clearlog", "restoredatabase", "logtofile",
			"imageformat", "getfont", "getpen", "getbrush", "line", "rect", "poly", "text", "getwidth", "getheight", "getsize",
			"setpixel", "getpixel", "changesize", "getclientwidth", "getclientheight", "info", "getrubberband"
		};

		#endregion

		#region m_lstVisualCondDescriptors

		/// <summary>
		/// m_lstVisualCondDescriptors -> Visual Condition Descriptors
		/// </summary>
		private Dictionary<string, List<string>> m_lstVisualCondDescriptors;

		#endregion m_lstVisualCondDescriptors
		#region m_lstCachedScripts

		/// <summary>
		/// m_lstCachedScripts -> Used to avoid re-parsing scripts
		/// </summary>
		///
		private Dictionary<string, CVbsScript> m_lstCachedScripts;

		/// <summary>
		/// IsPushExit -> Control flag used for child app running
		/// </summary>
		///
		public bool IsPushExit
		{
			get { return m_bPushExit; }
			set { m_bPushExit = value; }
		}
		#endregion m_lstCachedScripts
		#region m_lstGlobalItems

		/// <summary>
		/// m_globalItems -> Holds a list of global-dynamic attributes and values
		/// </summary>
		/// 
		private Dictionary<string, IRuntimeObject> m_globalItems;

		#endregion m_lstGlobalItems
		#region m_locator

		/// <summary>
		/// m_locator -> Platform-specific UI location support object
		/// </summary>
		///
		private IDalvidexLocationSource m_locator;

		#endregion m_locator
		#region m_bPushExit

		/// <summary>
		/// m_bPushExit -> Control flag used for child apps execution
		/// </summary>
		///
		private bool m_bPushExit;

		#endregion m_bPushExit
		#region m_lstEvaluatedAttributes

		/// <summary>
		/// m_lstEvaluatedAttributes -> Cache for evaluation of VBscript-dependent attributes
		/// e.g. "#(<vbscript>)#"
		/// </summary>
		protected ConcurrentDictionary<string, ConcurrentDictionary<string, List<string>>> m_lstEvaluatedAttributes;

		#endregion m_lstEvaluatedAttributes

		/// <summary>
		/// m_sleepEvent -> Multitask control for 'sleep' instruction
		/// </summary>
		///
		protected AutoResetEvent m_sleepEvent;

		#region m_arbiter

		protected IDbConnectionArbiter m_arbiter;

		#endregion m_arbiter
		#region m_lstCollectionFileMap

		/// <summary>
		/// m_lstCollectionFileMap -> Used to map collections to their files,
		/// used just on App.config files
		/// 
		/// Key -> Collection
		/// Value -> File name
		/// </summary>
		///
		protected Dictionary<string, XmlFileInfo> m_lstCollectionFileMap;

		#endregion m_lstCollectionFileMap
		#region m_lstExternalCollFiles

		/// <summary>
		/// m_lstExternalCollFiles -> Managed in LoadCollection.
		/// When collection is located outside application .config,
		/// the used XmlNode gets cached here.
		/// </summary>
		///
		protected Dictionary<string, XmlNode> m_lstExternalCollFiles;

		#endregion m_lstExternalCollFiles
		#region m_scriptsRunning

		protected int m_nScriptsRunning;

		#endregion m_scriptsRunning
		#region m_scriptObserver

		protected IScriptCompletionObserver m_scriptObserver;

		#endregion m_scriptObserver
		#region m_strAppWritePath

		/// <summary>
		/// m_strAppWritePath -> Path where application will have write privileges
		/// </summary>
		///
		protected string m_strAppWritePath;

		#endregion m_strAppWritePath
		#region m_checker

		/// <summary>
		/// m_checker -> reference to the object that validates file integrity aspects
		/// before running.
		/// </summary>
		///
		protected CDalvidexIntegrityChecker m_checker;

		#endregion m_checker
		#region Log vars

		/// <summary>
		/// m_nLogLevel -> Indica el nivel de depuración
		///               0 desactivado
		///               1 solo error
		///               2 errores y advertencias
		///               3 errores, advertencias y trazabilidad
		///
		/// </summary>
		///
		protected int m_nLogLevel;

		/// <summary>
		/// m_loggerRunning -> Flag to control logger thread execution
		/// </summary>
		///
		protected bool m_bLoggerRunning;

		/// <summary>
		/// m_stopRequested -> Callbacks use this flag to let logger thread know
		/// it needs to exit.
		/// </summary>
		///
		protected bool m_bStopRequested;
		/// <summary>
		/// m_logLines -> Holds lines being queried.
		/// </summary>
		///
		protected ConcurrentQueue<string> m_logLines;
		/// <summary>
		/// m_logEvent -> Synchro
		/// </summary>
		///
		protected AutoResetEvent m_logEvent;

		#endregion Log vars

		#region m_bSecureApp

		protected bool m_bSecureApp;

		#endregion m_bSecureApp

		#region m_config

		protected CDalvidexIniFileHandler m_config;

		#endregion m_config

		#region m_lstGlobalScriptValues

		/// <summary>
		/// Used by CDalvidexDataCollection for globalized values
		/// </summary>
		protected Dictionary<string, Dictionary<string, object>> m_lstGlobalScriptValues;

		#endregion m_lstGlobalScriptValues

		/// <summary>
		/// m_lstReadFiles -> Cache for files loaded, to control no loading them twice on collection opens
		/// eg.: LoadCollection may be called more than once for the same file, but each of them will be
		/// a different CDalvidexIncludeFile object, so we need to control this from the application object.
		/// </summary>
		/// 
		protected HashSet<string> m_lstReadFiles;

		#region m_classNames

		private ConcurrentDictionary<string, List<string>> m_classNames;

		#endregion m_classNames
		#region m_dispatcher

		protected CoreDispatcher m_dispatcher;

		#endregion m_dispatcher
		#region App node settings

		/// <summary>
		/// Read from the app node by LoadAppNode: its flags and paths, the &lt;runtime&gt; tables
		/// (button-replace-formats, field-hide, grid-format, field-format, grid-item-colors,
		/// button-mode), customhistory options and keyvalues, each keyed by collection or name.
		/// </summary>
		protected string m_lstBusinessClasses;
		protected string m_strApplicationUserName;
		protected string m_strNoRightsMessage;
		protected string m_strWebAppPath;
		protected string m_strReportsLibPath;
		protected bool m_bMailNotNull;
		protected bool m_bPwdMD5;
		protected bool m_bEvaluateAttrs;
		protected bool m_bCacheEvaluatedAttrs;
		protected bool m_bIncludeImagesInPrintPreview;
		protected Dictionary<string, XmlNode> m_btnFormats;
		protected Dictionary<string, List<string>> m_hideFields;
		protected Dictionary<string, XmlNode> m_gridFormats;
		protected XmlNode m_functplistFieldFormat;
		protected Dictionary<string, XmlNode> m_gridItemColors;
		protected Dictionary<string, List<XmlNode>> m_btnModals;
		protected Dictionary<string, bool> m_customHistory;
		protected Dictionary<string, string> m_keyValues;

		#endregion App node settings
		#region dbms file settings

		/// <summary>
		/// Read by LoadDbmsFile: the appclass progid and the default connection alias.
		/// </summary>
		protected string m_strProgId;
		protected string m_strMainConn;

		#endregion dbms file settings
		#region Log file

		protected StorageFolder m_logFileFolder;
		protected StorageFile m_logFile;
		/// <summary>
		/// Set above 0 once a log write finds the disk full; the logger then stops.
		/// </summary>
		protected int m_nDiskFullIndicator;

		#endregion Log file
		#region m_bChecksum

		/// <summary>
		/// Result of the last integrity check (InitIntegrityChecking).
		/// </summary>
		protected bool m_bChecksum;

		#endregion m_bChecksum
		#endregion Variables

		#region Misc vars

		/// <summary>
		/// m_locker->Mutex , controls concurrency in some operations
		/// </summary>
		///
		protected object m_locker = new object();

		#endregion Misc vars

		#region Static stuff

		/// <summary>
		/// These tables are static and shared by every instance of the application class.
		/// </summary>
		protected static Dictionary<string, DalvidexAppMethodCaller> s_wrappers;
		protected static HashSet<string> s_props;
		protected static Dictionary<string, DalvidexAppMethodCaller> s_getters;
		protected static Dictionary<string, DalvidexAppMethodCaller> s_setters;
		protected static HashSet<string> s_invalidSetters;

		#endregion Static stuff

		#region Jint compatibility

		/// <summary>
		/// Each entry receives the JavaScript this-value and the argument array and returns the
		/// call's result.
		/// </summary>
		private Dictionary<string, Func<Jint.Native.JsValue, Jint.Native.JsValue[], Jint.Native.JsValue>> binds =
			new Dictionary<string, Func<Jint.Native.JsValue, Jint.Native.JsValue[], Jint.Native.JsValue>>();

		#endregion
	}
}
