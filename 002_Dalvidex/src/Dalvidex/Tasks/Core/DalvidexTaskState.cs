/*
 * Task lifecycle states; the values are explicit, so default(DalvidexTaskState) is Stopped, 0.
 */
namespace Dalvidex.Tasks.Core
{
    public enum DalvidexTaskState : int
    {
        Initializing = 200,
        Running = 1,
        Paused = 2,
        Stopped = 0,
        InitFailed = -1
    };
}
