using System;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Runs an action on the UI thread of an element: at once when already there, else queued
    /// on the element's dispatcher.
    /// </summary>
    public static class CDispatchHelper
    {
        public static void Invoke(DependencyObject Element, Action Action)
        {
            CoreDispatcher dispatcher = Element.Dispatcher;
            if (dispatcher == null || dispatcher.HasThreadAccess)
                Action();
            else
                _ = dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Action());
        }
    }
}
