/*
 * Declares one scope of the script runtime: it holds named items and formal parameters, and it
 * carries break and exit signals along with their target items. It also has an error-check switch
 * and tracks the current script and code line. Callers get and set items through the
 * ItemPurpose-aware lookup and the SetNamedItem overloads.
 */
using System;
using System.Collections.Generic;

namespace ParserLib
{
	public interface IRuntimeScope
	{
		string Name { get; }

		bool BreakSignaled { get; }

		IRuntimeObject Owner { get; }

		bool ExitSignaled { get; }

		ExecuteItem BreakTarget { get; }

		ExecuteItem ExitTarget { get; }

		bool IsGlobal { get; }

		IRuntimeObject GetNamedItem(string ObjectName, ItemPurpose Purpose);

		void SetNamedItem(IRuntimeObject Item);

		void SetNamedItem(string ItemName, IRuntimeObject Item);

		void AddFormalParameter(IRuntimeObject Item);

		/// <summary>
		/// The break and exit members come as write-side calls next to the BreakSignaled,
		/// ExitSignaled and target properties declared above.
		/// </summary>
		void BreakInit();

		void BreakEnd();

		void SetBreakTarget(ExecuteItem Target);

		void Exit();

		void SetExitTarget(ExecuteItem Target);

		void ExitComplete();

		void ActivateErrorCheck();

		void DeactivateErrorCheck();

		bool ErrorCheck { get; }

		int CurrentCodeLine { get; set; }

		CVbsScript CurrentScript { get; set; }

		List<String> GetLocalVariables();
	}
}
