/*
 * Declares a startable, stoppable server with a Running flag and an event raised when it stops.
 */
namespace IotWeb.Common
{
	public interface IServer
	{
        event ServerStoppedHandler ServerStopped;

		bool Running { get; }

		void Start();

		void Stop();
	}
}
