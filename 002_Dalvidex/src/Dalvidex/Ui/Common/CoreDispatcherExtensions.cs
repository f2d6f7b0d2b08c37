using System;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Runs work on the UI thread of a dispatcher and lets the caller await its end (and its
    /// result): at once when already on that thread, else queued at normal priority.
    /// </summary>
    public static class CoreDispatcherExtensions
    {
        public static async Task RunOnMainUiThreadAsync(this CoreDispatcher Dispatcher, Action Action)
        {
            if (Dispatcher.HasThreadAccess)
            {
                Action();
                return;
            }
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Action());
        }

        public static async Task<T> RunOnMainUiThreadAsync<T>(this CoreDispatcher Dispatcher, Func<Task<T>> Function)
        {
            if (Dispatcher.HasThreadAccess)
                return await Function();

            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try { tcs.SetResult(await Function()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return await tcs.Task;
        }
    }
}
