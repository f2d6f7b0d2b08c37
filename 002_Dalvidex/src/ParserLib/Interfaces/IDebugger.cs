/*
 * Declares the debugger that the runtime reports to. It covers break requests, notices when an
 * instruction is ready or completed and when the scope changes, and breakpoints keyed by module
 * name and code line. It also exposes pending-break, code-changed and propagation state.
 */
using Windows.UI.Xaml.Controls;

namespace ParserLib.Interfaces
{
	public interface IDebugger
	{
		void Break(bool Propagate);

		void InstructionReady();

		void InstructionCompleted();

		void ScopeChanged();

		void AddBreakpoint(string ModuleName, int CodeLine);

		bool CheckBreakpoint(string ModuleName, int CodeLine);

		bool BreakPending { get; }

		bool CodeChanged { get; }

		bool PropagateBreak { get; }

        object CurrentBlock { get; set; }
    }
}
