using System;
using System.Collections.Generic;
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Scripting;
using ParserLib;
using ParserLib.Interfaces;

namespace Dalvidex.Tests.Scripting
{
	/// <summary>
	/// The part of CDalvidexApplication that the VBScript engine talks to (its constructor needs
	/// WinRT): the same lookup order (current scope, global scope, then for evaluation the
	/// built-in functions and the script's own functions), scopes and the current line kept by the
	/// app's CDalvidexScriptingContext, and the error registered through RegisterError.
	/// </summary>
	internal class CTestScriptRuntime : IScriptRuntime
	{
		private readonly CDalvidexScriptingContext m_context = new CDalvidexScriptingContext("vbscript");
		private readonly CDalvidexVBSRuntimeFunction m_functions;
		private CVbsScript m_script;

		public CTestScriptRuntime()
		{
			m_functions = new CDalvidexVBSRuntimeFunction(this);
		}

		public int ErrorNumber { get; private set; }
		public string ErrorDescription { get; private set; }

		public IRuntimeScope GlobalScope => m_context.GlobalScope;
		public IRuntimeScope CurrentScope => m_context.CurrentScope;
		public int CurrentCodeLine { get => m_context.CurrentCodeLine; set => m_context.CurrentCodeLine = value; }
		public ParserLib.Interfaces.IDebugger Debugger => null;
		public IDalvidexObjectFactory ObjectFactory => null;

		/// <summary>
		/// Parses and runs Text as CDalvidexApplication.ExecuteScript does; a syntax error throws.
		/// </summary>
		public void Run(string Text)
		{
			var front = new CVbsFScript("test");
			front.AddLines(Text);
			m_script = front.RunCode();
			if (m_script == null)
				throw new InvalidOperationException("line " + front.ErrorLine + ": " + front.ErrorText);
			m_script.WaitParseComplete();
			CurrentScope.CurrentScript = m_script;
			m_script.Execute(this);
		}

		public object Get(string Name)
		{
			return ((IVariable)GlobalScope.GetNamedItem(Name, ItemPurpose.ITEM_PURPOSE_EVAL)).Value;
		}

		public IRuntimeObject GetNamedItem(string ObjectName, ItemPurpose Purpose)
		{
			IRuntimeObject res = CurrentScope.GetNamedItem(ObjectName, Purpose);
			if (res == null && !CurrentScope.IsGlobal)
				res = GlobalScope.GetNamedItem(ObjectName, Purpose);
			if (res != null || Purpose != ItemPurpose.ITEM_PURPOSE_EVAL)
				return res;
			if (m_functions.IsRuntimeFunction(ObjectName))
				return m_functions;
			CVbsDefFuncSub def = m_script.FindFunctionByName(ObjectName);
			return def != null ? new CDalvidexVBSUserFunction(ObjectName, def, this) : null;
		}

		public void EnterScope(IRuntimeObject ExecutionItem)
		{
			m_context.EnterScope(ExecutionItem);
		}

		public void LeaveScope()
		{
			m_context.LeaveScope();
		}

		public void SetNamedItem(IRuntimeObject Item)
		{
			m_context.SetNamedItem(Item);
		}

		public void AddVariable(string Name, int[] Dimensions)
		{
			SetNamedItem(new CDalvidexVBSVariable(Name, Dimensions, this));
		}

		public IRuntimeTypeInfo GetTypeInfo(string ClassName, string MemberName)
		{
			return null;
		}

		public void RegisterError(int Code, string Description)
		{
			ErrorNumber = Code;
			ErrorDescription = Description;
		}
	}
}
