using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Blocking waits used where the framework runs asynchronous platform calls synchronously.
    /// </summary>
    public static class CDalvidexThreadingUtils
    {
        public static void Wait(int nMilliseconds)
        {
            Task.Delay(nMilliseconds).Wait();
        }

        public static void SpinAndWait(int nMilliseconds)
        {
            SpinWait.SpinUntil(() => false, nMilliseconds);
        }

        /// <summary>
        /// Waits for the task up to the timeout (-1 waits forever); true when it finished in time.
        /// A failed task throws its own exception, not an AggregateException.
        /// </summary>
        public static bool WaitForTask(Task task, int nMilliseconds = -1)
        {
            try
            {
                return task.Wait(nMilliseconds);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
