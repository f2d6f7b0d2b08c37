using System;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Popups;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Tells the user about an error from any thread: the message goes to the debug log and is
    /// shown in a dialog on the main view's UI thread.
    /// </summary>
    public static class MessageDisplay
    {
        public static void ShowError(string Message, string Title, int Code)
        {
            LoggerManager.DebugLog(typeof(MessageDisplay), "{0} ({1}): {2}", Title, Code, Message);
            CoreDispatcher dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            _ = dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                await new MessageDialog(Message, Title).ShowAsync();
            });
        }
    }
}
