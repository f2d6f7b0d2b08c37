/*
 * Declares the script runtime as callers see it: the current scope and code line, a debugger and
 * an object factory. It also covers named item lookup and binding, entering and leaving scopes,
 * declaring variables with their dimensions, member type info by class and member name, and error
 * registration by code and description.
 */
using ParserLib.Interfaces;

namespace ParserLib
{
	public interface IScriptRuntime
	{
		IRuntimeScope CurrentScope { get; }

		int CurrentCodeLine { get; set; }

		IDebugger Debugger { get; }

		IDalvidexObjectFactory ObjectFactory { get; }

		IRuntimeObject GetNamedItem(string ObjectName, ItemPurpose Purpose);

		void EnterScope(IRuntimeObject ExecutionItem);

		void LeaveScope();

		void SetNamedItem(IRuntimeObject Item);

		void AddVariable(string Name, int[] Dimensions);

		IRuntimeTypeInfo GetTypeInfo(string ClassName, string MemberName);

		void RegisterError(int Code, string Description);
	}
}
