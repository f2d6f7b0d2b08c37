/*
 * Declares a debugging host that starts and stops debugging, syncs execution and answers command
 * codes with byte payloads.
 */
namespace ParserLib.Interfaces
{
	public interface IDalvidexDebuggingHost
	{
		bool StartDebugging();

		bool StopDebugging();

		bool SyncExecution();

		byte[] ProcessDebuggingCommand(int CommandCode, byte[] CommandData);
	}
}
