// Stand-in for ZXing.Net.Mobile's Android types: ZXing.Net.Mobile.Forms.Android.Platform, PermissionsHandler and
// ZXing.Mobile.MobileBarcodeScanner. There is no camera: the scanner shows a full-screen page with the scanner view of
// stubs/FormsPlatform, where the text platform's `scan TEXT` command reads a code.
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace ZXing.Net.Mobile.Forms.Android
{
	public static class Platform
	{
		/// <summary>On a phone this links the scanner view renderer in; the text platform shows scanner views itself.</summary>
		public static void Init()
		{
		}
	}
}

namespace ZXing.Net.Mobile.Android
{
	public static class PermissionsHandler
	{
		/// <summary>The stand-in scanner asks for no permission at run time, so no request of its waits here.</summary>
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
		{
		}
	}
}

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner
	{
		public bool UseCustomOverlay { get; set; }

		/// <summary>The read code, or null when the scanner page is left without one.</summary>
		public Task<Result> Scan()
		{
			var done = new TaskCompletionSource<Result>();
			var view = new ZXingScannerView { IsScanning = true };
			var page = new ContentPage { Content = view };
			view.OnScanResult += result =>
			{
				view.IsScanning = false;
				done.TrySetResult(result);
				page.Navigation.PopModalAsync();
			};
			page.Disappearing += (s, e) => done.TrySetResult(null);
			Device.BeginInvokeOnMainThread(() => Application.Current.MainPage.Navigation.PushModalAsync(page));
			return done.Task;
		}
	}
}
