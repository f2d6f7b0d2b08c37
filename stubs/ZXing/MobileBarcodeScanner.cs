// Stand-in for ZXing.Net.Mobile's MobileBarcodeScanner (ZXing.Net.Mobile, which no package
// registry serves): it drives the device camera and decodes what it sees with ZXing.Net. A plain
// stand-in for a camera device: no camera is opened, so Scan ends as a cancelled scan does, with
// no result. The result type is ZXing.Net's own.
using System.Threading.Tasks;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner
	{
		private TaskCompletionSource<Result> m_scan;

		public bool UseCustomOverlay { get; set; }

		public string TopText { get; set; }

		public string BottomText { get; set; }

		public Task<Result> Scan()
		{
			m_scan = new TaskCompletionSource<Result>();
			Cancel();
			return m_scan.Task;
		}

		public void Cancel()
		{
			m_scan?.TrySetResult(null);
		}
	}
}
