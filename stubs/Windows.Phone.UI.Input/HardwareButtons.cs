// Plain stand-in for Windows.Phone.UI.Input (the Windows Mobile extension SDK, a phone's hardware back
// button), which the UWP reference set here lacks. Callers check ApiInformation.IsTypePresent first;
// without the device nothing raises BackPressed.
using System;

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;
    }
}
