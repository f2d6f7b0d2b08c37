/*
 * Declares the thread function a debugging process runs.
 */
namespace ParserLib.Interfaces
{
	public interface IDebuggingProcess
	{
		void DebuggingThreadFunc();
	}
}
