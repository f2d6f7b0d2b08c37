/*
 * Declares a callback fired when a script finishes, passing how many are still running.
 */
namespace Dalvidex.Interfaces
{
	public interface IScriptCompletionObserver
	{
		void ScriptCompleted(int StillRunning);
	}
}
