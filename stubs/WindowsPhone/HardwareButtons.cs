// Stand-in for Windows.Phone.UI.Input (the Windows Mobile extension SDK, which the UWP reference
// assemblies used here do not hold): the phone's hardware back button. A plain stand-in: there is
// no such button on the machines this builds on, so BackPressed is never raised, and the callers
// ask ApiInformation.IsTypePresent before they subscribe.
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
