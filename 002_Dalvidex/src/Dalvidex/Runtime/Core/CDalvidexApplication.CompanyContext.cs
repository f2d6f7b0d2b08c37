/*
 * Binds a company record, the current user and script contexts to the application instance, and
 * serves named-item and type-info lookups to the script engines. When a company is loaded, its
 * table and key names are recorded first, because the later recursive and upward database queries
 * build their SQL from them. Those queries produce comma-separated id lists over the IDPADRE
 * parent column. Each of the three id lists is left alone once it has been set from outside
 * through its property. Included JavaScript files run in a temporary context, and their top-level
 * variables are copied into a lock-guarded dictionary shared across runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Resources;
using System.Linq;
using System.Text;



namespace Dalvidex.Runtime.Core
{
	using Dalvidex.DalvidexUtils;
	using Dalvidex.Runtime.Scripting;
	using Dalvidex.Interfaces;
	using ParserLib;
	using ParserLib.Interfaces;
	using WeldaNex;
	using Dalvidex.Xml;

	//
	// Esta clase es una instancia de la aplicación. Conlleva a todos los demás
	// objetos internos de DALVIDEX, pero no tienen nada que ver con la interfaz
	// en cuanto a clases derivadas se refiere, por lo tanto no conoce los objetos
	// derivados de la UI
	//
	public partial class CDalvidexApplication : IDalvidexApp, IScriptRuntime, IRuntimeObject, ICASDataApp, IDebugger, IDalvidexFileUtils, IDisposable, IDebuggingProcess, IScriptLineCacheHolder
	{
		/// <summary>
		/// Runs an already parsed JavaScript program in a fresh scripting context and then restores
		/// the context that was current before. It returns false when the context cannot be created
		/// or the run throws. The Filename argument is not read here.
		/// </summary>
		private bool ExecuteIncludedFile(string Filename, Acornima.Ast.Program p, CScriptContext Context = null)
		{


			// Without a caller context, the script runs over an empty context whose data object is
			// null.
			if (Context == null)
				Context = new CScriptContext((CDalvidexDataObject)null);
			CDalvidexScriptingContext oSc;
			CDalvidexScriptingContext oScOrig;
			Dictionary<string, object> lstClassGlobalScriptValues;

			// Saves the caller's context so it can be put back afterwards. When no context exists
			// yet, the error state is cleared because this run is the outermost one.
			oSc = m_currentContext.Value;
			if (oSc == null)
				Error.Clear();
			oScOrig = null;
			lock (m_lstGlobalScriptValues)
			{
				// The per-language dictionary is created on first use. The lock is needed because
				// the same outer dictionary is shared by every caller.
				if (!m_lstGlobalScriptValues.TryGetValue(Utils.LANGUAGE_JAVASCRIPT, out lstClassGlobalScriptValues))
					m_lstGlobalScriptValues[Utils.LANGUAGE_JAVASCRIPT] = lstClassGlobalScriptValues = new Dictionary<string, object>();
			}
			try
			{
				// On success CreateScriptContext makes the new context current, which is why it is
				// read back from m_currentContext on the next line.
				if (!CreateScriptContext(Utils.LANGUAGE_JAVASCRIPT, Context))
					return false;
				oScOrig = m_currentContext.Value;
				oScOrig.RunScript(p);
				// Only top-level var declarations are copied, read after the run, so they hold their
				// final values. A name declared twice keeps the last value.
				foreach (Acornima.Ast.VariableDeclaration stVariables in p.Body.OfType<Acornima.Ast.VariableDeclaration>())
				{
					foreach (Acornima.Ast.VariableDeclarator vDeclarator in stVariables.Declarations)
					{
						// A declarator whose target is not a plain identifier makes this cast
						// throw, which ends in the catch block and a false result.
						var szVarName = ((Acornima.Ast.Identifier)vDeclarator.Id).Name;
						object vRes = oScOrig.GetNamedItem(szVarName);
						lock (m_lstGlobalScriptValues)
							lstClassGlobalScriptValues[szVarName] = vRes;
					}
				}
				// The temporary context is disposed only after its variables have been read, since
				// GetNamedItem needs it alive.
				oScOrig.Dispose();
				oScOrig = oSc;
				m_currentContext.Value = oScOrig;
				return true;
			}
			catch (System.Exception e)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexApplication::ExecuteIncludedFile failed:" + e.Message);
				// Disposes only a context this call created, never the caller's own.
				if (oScOrig != null && oScOrig != oSc)
					oScOrig.Dispose();
				m_currentContext.Value = oSc;
				return false;
			}

		}

		/// <summary>
		/// Returns the collprops element of the loaded configuration, or null when no configuration
		/// file is loaded.
		/// </summary>
		public XmlNode GetConfigurationNode()
		{
			if (m_xmlConfigFile == null)
				return null;
			return m_xmlConfigFile.SelectSingleNode("collprops");
		}

		/// <summary>
		/// Looks up a child of collprops through the three-argument SelectSingleNode overload. It
		/// returns null if the configuration or collprops is missing.
		/// </summary>
		private XmlNode GetNode(string NodeName, string AttrName, bool Exists)
		{
			XmlNode trgNode;

			if (m_xmlConfigFile == null)
				return null;
			if ((trgNode = m_xmlConfigFile.SelectSingleNode("collprops")) == null)
				return null;
			return trgNode.SelectSingleNode(NodeName, AttrName, Exists);
		}

		/// <summary>
		/// Makes Company the active company, or clears it when Company is null, and rebuilds the
		/// derived id lists. Errors are logged and rethrown, not swallowed.
		/// </summary>
		protected virtual bool LoadCompanyData(CDalvidexDataObject Company)
		{
			try
			{
				// Lists that were not set from outside are reset first, so a null company leaves
				// them null rather than stale.
				if (!m_bExternalEntIdColl)
					m_strEntIdColl = null;
				if (!m_bExternalEntIdLevel)
					m_strEntIdLevel = null;
				if (!m_bExternalEntIdOwner)
					m_strEntIdOwner = null;
				if ((m_company = Company) != null)
				{
					// These must be set before the Generate calls below, because their queries use
					// the table and key names.
					m_strEntTable = Company.ObjectName;
					m_strEntPk = Company.IdFieldName;
					if (!m_bExternalEntIdColl)
						m_strEntIdColl = GenerateEntIdColl(m_company.GetObjectIdString(true));
					if (!m_bExternalEntIdLevel)
						m_strEntIdLevel = GenerateEntIdLevel(m_company.GetObjectIdString(true));
					if (!m_bExternalEntIdOwner)
						m_strEntIdOwner = GenerateEntIdOwner();
					// The company's IDMONEDA item becomes the value returned by Currency.
					m_currency = m_company.ObjectItem("IDMONEDA");
				}
				// The user id is written into the company object only when both are present.
				if (m_user != null && m_company != null)
					m_company["MAP_IDCURRENTUSER"] = m_user.Id;
				return true;
			}
			catch (System.Exception e)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexApplication::LoadCompanyData failed: {0}", e.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns the parent id from IDPADRE, or the company's own id when it has no parent (0).
		/// For example, IDPADRE 12 gives "12", and IDPADRE 0 with id 7 gives "7". With no company
		/// it returns an empty string.
		/// </summary>
		private string GenerateEntIdOwner()
		{
			long lOwnerId;

			if (m_company == null)
				return string.Empty;
			lOwnerId = m_company.GetLong("IDPADRE");
			if (lOwnerId == 0)
				return m_company.GetObjectIdString();
			return lOwnerId.ToString();
		}

		/// <summary>
		/// Builds a comma list that starts with SourceId, adds the records sharing its IDPADRE,
		/// then adds the parent id. SourceId alone is returned when there is no company, no IDPADRE
		/// field, or an empty or zero parent.
		/// </summary>
		private string GenerateEntIdLevel(string SourceId)
		{
			string szRdsEntIdLevel;
			string szQuery;
			string szPrevId;
			DbDataReader rRecords;
			string szFunctionName;
			object vVal;
			string szValId;

			szFunctionName = "CDalvidexApplication::GenerateEntIdLevel";
			rRecords = null;
			if (m_company == null) return SourceId;
			if (!m_company.FieldExists("IDPADRE")) return SourceId;
			vVal = m_company.GetRawPropertyValue("IDPADRE");
			if (vVal == null) return SourceId;
			szValId = m_company.DevelopObjectValue(vVal, true);
			if (CStringUtils.IsEmptyString(szValId)) return SourceId;
			// DevelopObjectValue output that starts with a quote is a string key. A numeric key is
			// tested for zero, and a string key for being just an empty pair of quotes.
			if (szValId[0] != '\'')
			{
				int iParentId = Convert.ToInt32(vVal);
				if (iParentId == 0) return SourceId;
			}
			else
			{
				if (szValId.Length == 2) return SourceId;
			}
			// Sibling query: it uses the table's key column in the select list but compares the
			// literal ID column against SourceId.
			szQuery = string.Format("SELECT {0} FROM ##PREF##{1} WHERE IDPADRE={2} AND ID<>{3}", m_strEntPk, m_strEntTable, szValId, SourceId);
			var Conn = m_company.OwnerCollection.Connection;
			szQuery = Conn.PrepareSqlString(szQuery);
			try
			{
				if ((rRecords = Conn.CreateRecordset(szQuery)) == null)
				{
					szRdsEntIdLevel = string.Format("{0} ha fallado. No se puede abrir el recordset.", szFunctionName);
					throw new Exception(szRdsEntIdLevel);
				}
				// Example: SourceId 5 with siblings 6 and 7 gives "5,6,7" here; SafeAddToken then
				// adds the parent, say 2.
				szRdsEntIdLevel = SourceId;
				while (rRecords.Read())
				{
					vVal = rRecords[m_strEntPk];
					szQuery = m_company.DevelopObjectValue(vVal, true);
					if (!CStringUtils.IsEmptyString(szRdsEntIdLevel)) szRdsEntIdLevel += ",";
					szRdsEntIdLevel += szQuery;
				}
				rRecords.Dispose();
				rRecords = null;
				// Each pass adds the current parent id and then queries that parent's own IDPADRE.
				// The loop continues only while the reader yields another row.
				do
				{
					szRdsEntIdLevel = CStringUtils.SafeAddToken(szRdsEntIdLevel, szValId);
					szPrevId = szValId;
					if (rRecords != null)
					{
						rRecords.Dispose();
						rRecords = null;
					}
					szQuery = string.Format("SELECT IDPADRE FROM ##PREF##{0} WHERE {1}={2}", m_strEntTable, m_strEntPk, szValId);
					szQuery = Conn.PrepareSqlString(szQuery);
					if ((rRecords = Conn.CreateRecordset(szQuery)) == null)
					{
						szRdsEntIdLevel = string.Format("{0} failed. No se puede abrir el recordset para buscar los niveles superiores.", szFunctionName);
						throw new Exception(szRdsEntIdLevel);
					}
					// Stops on a null, empty, zero or empty-quoted parent, or on one equal to the
					// id just added.
					if (rRecords.Read())
					{
						vVal = rRecords["IDPADRE"];
						if (vVal == null)
						{
							break;
						}
						szValId = m_company.DevelopObjectValue(vVal, true);
						if (CStringUtils.IsEmptyString(szValId))
						{
							break;
						}
						if (szValId[0] != '\'')
						{
							int iParentId = Convert.ToInt32(vVal);
							if (iParentId == 0)
							{
								break;
							}
							// Compares the boxed database value with the previous id converted to
							// Int32.
							if (vVal.Equals(Convert.ToInt32(szPrevId)))
							{
								break;
							}
						}
						else
						{
							if (szValId.Length == 2)
							{
								break;
							}
							if (szValId.Equals(szPrevId, StringComparison.OrdinalIgnoreCase))
							{
								break;
							}
						}
					}
				} while (rRecords.Read());
				// The finally block disposes whichever reader is still open, on both the normal
				// and the exception path.
				return szRdsEntIdLevel;
			}
			catch (System.Exception)
			{
				throw;
			}
			finally
			{
				if (rRecords != null)
				{
					rRecords.Dispose();
					rRecords = null;
				}
			}
		}

		/// <summary>
		/// Recursively collects the descendants of SourceId through IDPADRE. A leaf returns its own
		/// id. Example: 1 with leaf children 2 and 3 gives "2,3", and SafeAddToken then adds 1. It
		/// needs m_company and the table and key names that LoadCompanyData sets.
		/// </summary>
		private string GenerateEntIdColl(string SourceId)
		{
			string szRdsEntIdLevel;
			string szQuery;
			DbDataReader rRecords;

			// Without a parent column there is no hierarchy, so the id stands alone.
			if (!m_company.FieldExists("IDPADRE")) return SourceId;
			rRecords = null;
			szRdsEntIdLevel = "";
			// The key column is excluded from matching SourceId so that a record whose parent is
			// itself does not recurse into itself.
			szQuery = string.Format("SELECT {0} FROM ##PREF##{1} WHERE IDPADRE={2} AND {3} <>{4}", m_strEntPk, m_strEntTable, SourceId, m_strEntPk, SourceId);
			try
			{
				var Conn = m_company.OwnerCollection.Connection;
				szQuery = Conn.PrepareSqlString(szQuery);
				if ((rRecords = Conn.CreateRecordset(szQuery)) == null) throw new Exception("Ha ocurrido un error intentando componer la cadena ENTIDCOLL");
				while (rRecords.Read())
				{
					// Child ids are converted with the invariant culture, so numeric keys are
					// formatted the same way under every locale in the nested query.
					string szIdEnt = Convert.ToString(rRecords.GetValue(rRecords.GetOrdinal(m_strEntPk)), System.Globalization.CultureInfo.InvariantCulture);
					if (!CStringUtils.IsEmptyString(szRdsEntIdLevel)) szRdsEntIdLevel += ",";
					szRdsEntIdLevel += GenerateEntIdColl(szIdEnt);
				}
				// No children: the result is just SourceId.
				if (CStringUtils.IsEmptyString(szRdsEntIdLevel)) szRdsEntIdLevel = SourceId;
				// SourceId is added only when the gathered list holds more than one id.
				if (szRdsEntIdLevel.Contains(",")) szRdsEntIdLevel = CStringUtils.SafeAddToken(szRdsEntIdLevel, SourceId);
				return szRdsEntIdLevel;
			}
			catch (System.Exception)
			{
				throw;
			}
			finally
			{
				if (rRecords != null)
				{
					rRecords.Dispose();
					rRecords = null;
				}
			}
		}

		/// <summary>
		/// Maps a system collection name through m_lstSysCollNames, falling back to the name itself
		/// when it has no entry.
		/// </summary>
		protected virtual string GetSysCollName(string SysName)
		{
			string szCollName;

			if (!m_lstSysCollNames.TryGetValue(SysName, out szCollName))
				return SysName;
			return szCollName;
		}

		/// <summary>
		/// Explicit interface members that forward to the class's own AppPath and ApplicationName.
		/// </summary>
		string IDalvidexApp.AppPath
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return AppPath; }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set { AppPath = value; }
		}

		string IDalvidexApp.ApplicationName
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return ApplicationName; }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set { ApplicationName = value; }
		}

		/// <summary>
		/// Forwards to CompleteFilename under the interface-facing name.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public string CompeteFilename(string Filename)
		{
			return CompleteFilename(Filename);
		}

		/// <summary>
		/// Finds the dbms element whose name attribute equals DbmsName and wraps it. It returns
		/// null if the DBMS file is not loaded or has no such entry.
		/// </summary>
		public object GetDbmsNode(string DbmsName)
		{
			CDalvidexDbmsHolder dbHold;

			if (m_xmlDbmsFile == null)
				return null;
			XmlNode dbNode = m_xmlDbmsFile.SelectSingleNode("//dbms", Utils.PROP_ATTR_NAME, DbmsName);
			if (dbNode == null)
				return null;
			// A new holder is built on every call; nothing is cached.
			dbHold = new CDalvidexDbmsHolder(dbNode);

			return dbHold;
		}

		public object Company
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_company; }
		}

		public object Currency
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_currency; }
		}

		public object User
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_user; }
		}

		/// <summary>
		/// The getter reads IdColl, while the setter writes the m_strEntIdColl field.
		/// </summary>
		public string EntIdColl
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return IdColl; }

			// A non-empty value marks the list as set from outside, so LoadCompanyData keeps it.
			// Assigning null or empty clears the flag, so the next load regenerates it.
			set
			{
				m_strEntIdColl = value;
				m_bExternalEntIdColl = !CStringUtils.IsEmptyString(m_strEntIdColl);
			}
		}

		/// <summary>
		/// Same set-from-outside flag rule as EntIdColl, tracked by m_bExternalUserIdColl.
		/// </summary>
		public string UserIdColl {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_strUserIdColl; }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set { m_strUserIdColl = value; m_bExternalUserIdColl = !CStringUtils.IsEmptyString(m_strUserIdColl); }
		}

		/// <summary>
		/// Like EntIdColl, a non-empty value here survives later company loads.
		/// </summary>
		public string EntIdLevel
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_strEntIdLevel; }

			set
			{
				m_strEntIdLevel = value;
				m_bExternalEntIdLevel = !CStringUtils.IsEmptyString(m_strEntIdLevel);
			}
		}

		/// <summary>
		/// Like EntIdColl, a non-empty value here survives later company loads.
		/// </summary>
		public string EntIdOwner
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return m_strEntIdOwner; }

			set
			{
				m_strEntIdOwner = value;
				m_bExternalEntIdOwner = !CStringUtils.IsEmptyString(m_strEntIdOwner);
			}
		}

		public IDalvidexLocationSource LocationSource {
			get { return m_locator; }
			set {
				m_locator = value;
			}
		}

		public IDalvidexFileUtils FileUtils => m_fileUtils;

		/// <summary>
		/// Forwards to the current context, which must exist when this is read.
		/// </summary>
		public IRuntimeScope CurrentScope {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return CurrentContext.CurrentScope; }
		}

		/// <summary>
		/// Reads -1 when there is no current context. Without one, a set is ignored and NewCodeLine
		/// is not raised.
		/// </summary>
		public int CurrentCodeLine {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				if (CurrentContext != null)
					return CurrentContext.CurrentCodeLine;
				return -1;
			}
			set
			{
				if (CurrentContext != null)
				{
					CurrentContext.CurrentCodeLine = value;
					if (NewCodeLine != null)
						NewCodeLine(value);
				}
			}
		}
		// 
		// Returns the named item registered in the current context
		// Params:
		//	[IN]	ObjectName: The item name.
		//	[IN]	Purpose: One of the ItemPurpose enum to indicate the intention of the call
		// Return Value:
		//	A IRuntimeObject interface representing the item registered by the specified name.
		//  NULL if no item found.
		// 
		public IRuntimeObject GetNamedItem(string ObjectName, ItemPurpose Purpose)
		{
			CDalvidexScriptingContext oSc;
			IRuntimeObject oRes;

			oRes = null;
			// JavaScript names are resolved by the context alone, and a value that is not an
			// IRuntimeObject becomes null. Any other language returns null.
			oSc = CurrentContext;
			if (oSc.Language == DalvidexLanguageType.Javascript)
			{
				oRes = oSc.GetNamedItem(ObjectName) as IRuntimeObject;
			}
			else if (oSc.Language == DalvidexLanguageType.VbScript)
			{

				// VBScript lookup order: current scope, then the global scope (unless the current
				// one is already global), then reserved objects and user functions, but only for
				// evaluation.
				if (oSc.CurrentScope != null)
				{
					if ((oRes = oSc.CurrentScope.GetNamedItem(ObjectName, Purpose)) != null)
						return oRes;
					if (!oSc.CurrentScope.IsGlobal)
					{
						if (oSc.GlobalScope != null)
						{
							if ((oRes = oSc.GlobalScope.GetNamedItem(ObjectName, Purpose)) != null)
								return oRes;
						}
					}
				}
				if (Purpose == ItemPurpose.ITEM_PURPOSE_EVAL)
				{
					if ((oRes = GetReservedObject(ObjectName)) != null)
						return oRes;
					bool bAlreadyParsed;
					// Scans the current script and then each included script for a function of
					// that name. The pass is repeated until every one of them reports
					// ParseComplete. Each hit is wrapped in a new CDalvidexVBSUserFunction.
					do
					{
						bAlreadyParsed = true;
						CVbsDefFuncSub oDef = oSc.CurrentScript.FindFunctionByName(ObjectName);
						if (oDef != null)
							return new CDalvidexVBSUserFunction(ObjectName, oDef, this);
						if (!oSc.CurrentScript.ParseComplete)
							bAlreadyParsed = false;

						foreach (CVbsScript oOtherScript in oSc.IncludedScripts)
						{
							if ((oDef = oOtherScript.FindFunctionByName(ObjectName)) != null)
								return new CDalvidexVBSUserFunction(ObjectName, oDef, this);
							if (!oOtherScript.ParseComplete)
								bAlreadyParsed = false;
						}
					} while (!bAlreadyParsed);
				}
			}
			return oRes;
		}

		//
		// Enters a new context scope when calling or defining a function.
		// Params:
		//	[IN]	Item: The IRuntimeObject that represents the class, function or object being entered
		//
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void EnterScope(IRuntimeObject Item)
		{
			CurrentContext.EnterScope(Item);
		}

		// 
		// Leaves a context scope.
		// Params:
		//
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void LeaveScope()
		{
			CurrentContext.LeaveScope();
		}

		//
		// Sets a named item in the current scope.
		// Params:
		//		[IN] Item: The IRuntimeObject that represetns the item being stored
		//
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void SetNamedItem(IRuntimeObject Item)
		{
			CurrentContext.SetNamedItem(Item);
		}

		// 
		// Adds a variable to the current context, scope, class or function.
		// Params:
		//	[IN]	ObjectName: The variable name
		//	[IN]	Array Dimensions: An array of integers where each item represents an array dimension upper bound. If the variable is not
		//			an array, then this parameter can be NULL
		// 
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void AddVariable(string Name, int[] Dimensions)
		{
			// Creates the variable and stores it in the current scope through SetNamedItem.
			CDalvidexVBSVariable oNewVariable = new CDalvidexVBSVariable(Name, Dimensions, this);
			SetNamedItem(oNewVariable);
		}

		//
		// Gets the type info object for a variable or member function of a class
		//
		public IRuntimeTypeInfo GetTypeInfo(string ClassName, string MemberName)
		{
			CDalvidexVBSTypeInfoList lstTypeInfos;

			// Class and member names are trimmed and lower-cased, so lookups ignore case and
			// surrounding spaces. An empty list is created for a class on its first lookup.
			string szClassName = ClassName.Trim().ToLower();
			if (!m_classTypeInfoList.TryGetValue(szClassName, out lstTypeInfos))
			{
				lstTypeInfos = new CDalvidexVBSTypeInfoList();
				m_classTypeInfoList[szClassName] = lstTypeInfos;
			}
			var mbr = MemberName.Trim().ToLower();
			// Example: " CDalvidexGrid " becomes "cdalvidexgrid" for the cache and "cxonegrid" for
			// CreateOwnTypeInfo.
			if (lstTypeInfos.TryGetValue(mbr, out IRuntimeTypeInfo typeInfo))
				return typeInfo;
			// if not found an external info object, let's create one; the own table knows the
			// classes under their cxone* names
			typeInfo = CreateOwnTypeInfo(szClassName.Replace("cdalvidex", "cxone"), MemberName);
			// if it couldn't be created, then null
			if (typeInfo == null)
				return null;
			// store the type info object, so it won't be created the next time
			AddTypeInfo(ClassName, typeInfo);
			// and finally return it
			return typeInfo;
		}

		/// <summary>
		/// Always null here.
		/// </summary>
		public IDebugger Debugger {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return null; }
		}

		/// <summary>
		/// Resolves built-in names in order: runtime functions, the optional object factory, then
		/// now, date, time and timer. It returns null for anything else.
		/// </summary>
		private IRuntimeObject GetReservedObject(string ObjectName)
		{
			if (m_rtFunctionSolver == null)
				m_rtFunctionSolver = new CDalvidexVBSRuntimeFunction(this);

			// The one solver object is returned for every runtime function name.
			if (m_rtFunctionSolver.IsRuntimeFunction(ObjectName))
				return m_rtFunctionSolver;

			// we have an object factory, so, try calling the factory to created the reserved object
			if (m_factory != null)
			{
				IRuntimeObject oFactoryObj;

				oFactoryObj = m_factory.GetReservedFactoryObject(ObjectName);
				if (oFactoryObj != null)
					return oFactoryObj;
			}
			// Each of these variables is created once and cached, and its value is refreshed on
			// every lookup.
			switch (ObjectName.ToLower())
			{
				case "now":
					if (m_now == null)
						m_now = new CDalvidexVBSVariable("Now", null, this);
					m_now.AssignValue(DateTime.Now);
					return m_now;

				case "date":
					if (m_date == null)
						m_date = new CDalvidexVBSVariable("Date", null, this);
					DateTime oDate = DateTime.Now;
					// Date keeps today's date with the time at midnight.
					oDate = new DateTime(oDate.Year, oDate.Month, oDate.Day, 0, 0, 0);
					m_date.AssignValue(oDate);
					return m_date;

				case "time":
					if (m_time == null)
						m_time = new CDalvidexVBSVariable("Time", null, this);
					DateTime oTime = DateTime.Now;
					// Time keeps the current clock time on DateTime.MinValue's date. For example,
					// 14:05:09 becomes 0001-01-01 14:05:09.
					oTime = new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day,
												oTime.Hour, oTime.Minute, oTime.Second);
					m_time.AssignValue(oTime);
					return m_time;

				case "timer":
					CDalvidexVBSVariable oRes = null;
					if (m_timer == null)
						m_timer = new CDalvidexVBSVariable(ObjectName, null, this);

					oRes = m_timer;

					// Example: at 13:30:15.5 the value is 48615.5.
					try
					{
						// Seconds since midnight, with their fraction; a failed assignment is ignored
						// and the variable keeps its previous value.
						oRes.AssignValue(DateTime.Now.TimeOfDay.TotalSeconds);
					}
					catch { }
					return oRes;
				default:
					break;
			}
			return null;
		}
	};
}
