/*
 * Declares a write lock that is entered with a timeout, reporting success as a bool, and exited by
 * its owner object.
 */
namespace Dalvidex.Interfaces
{
	public interface IDbConnectionArbiter
	{
		bool EnterWriteLock(int Timeout, object Owner);

		void ExitWriteLock(object Owner);
	}
}
