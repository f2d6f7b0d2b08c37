using System;

using Dalvidex.Ui.Common;

namespace CytaRen
{
	/// <summary>
	/// The start of the app: the framework's application base creates the root frame and
	/// navigates to the page GetWndClass names.
	/// </summary>
	sealed partial class App : CDalvidexXamlWinRtApplication
	{
		public App()
		{
			this.InitializeComponent();
		}

		protected override Type GetWndClass()
		{
			return typeof(MainPage);
		}
	}
}
