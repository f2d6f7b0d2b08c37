// Stand-in for ZXing.Net.Mobile.Forms' UWP scanner view renderer (ZXing.Net.Mobile.Forms, which
// no package registry serves). A plain stand-in for the camera preview: Init registers the renderer
// with Xamarin.Forms in the real library; here there is no camera view to register.
namespace ZXing.Net.Mobile.Forms.WindowsUniversal
{
	public static class ZXingScannerViewRenderer
	{
		public static bool Initialized { get; private set; }

		public static void Init()
		{
			Initialized = true;
		}
	}
}
