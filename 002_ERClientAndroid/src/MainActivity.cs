/*
 * The launcher activity sets up the barcode scanner and Xamarin.Forms, registers a PlatformInfo as
 * the shared platform service, configures Core and loads stored state, and only then loads the
 * Forms App. It then asks for any storage and camera permissions not yet granted. Permission
 * results are logged for one request code and always passed on to the scanner's handler. Failures
 * in both steps are logged and rethrown. ContextExtensions casts two Android system services.
 */
using System;
using System.Collections.Generic;

using Android;
using Android.App;
using Android.Net;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Widget;
using Android.Util;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Media.Session;

namespace ERClient.Android
{
	[Activity (
		Label = "ПРРО Чек",
		Icon = "@drawable/icon",
		Theme = "@style/MyTheme.Splash",
		MainLauncher = true,
		NoHistory = false,
		ScreenOrientation = ScreenOrientation.Portrait,
		ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		public static int PERMISSION_REQUEST_CODE = 1;
		protected override void OnCreate (Bundle bundle)
		{
			try {
				// The tab and tool bar layouts are set before base.OnCreate, which builds the
				// Forms activity with them.
				TabLayoutResource = Resource.Layout.tabbar;
				ToolbarResource = Resource.Layout.toolbar;
				ZXing.Net.Mobile.Forms.Android.Platform.Init ();
				base.OnCreate (bundle);
				global::Xamarin.Forms.Forms.Init (this, bundle);

				// Start of the program: windows-1251 for the fiscal XML, the platform for pages and
				// for Core, settings, the store (LocalStore opens the DBFile of the settings), the
				// keys of the cert folder, then the documents, catalogue and offline state stored
				// earlier.
				System.Text.Encoding.RegisterProvider (System.Text.CodePagesEncodingProvider.Instance);
				var platform = new PlatformInfo ();
				// Registered as a singleton, so every DependencyService lookup of IPlatformInfo
				// returns the same object that is passed to Core.Config.
				global::Xamarin.Forms.DependencyService.RegisterSingleton<Core.IPlatformInfo> (platform);
				Core.Config.init (platform, null, null);
				Logic.POSTerminal.POSTerminalService.LoadStore ();

				LoadApplication (new App ());

				var permissionRequests = new List<string> ();

				foreach (var p in RequiredPermissions)
				{
					// Only permissions not yet granted are requested; when all three are held, no
					// request is made.
					if (CheckSelfPermission (p) == Permission.Denied)
					{
						permissionRequests.Add (p);
					}
				}

				if (permissionRequests.Count > 0)
				{
					// Request code 0 differs from PERMISSION_REQUEST_CODE, so the result of this
					// request skips the logging branch below and only reaches the scanner's
					// handler.
					RequestPermissions (permissionRequests.ToArray (), 0);
				}
			}
			catch (Exception ex)
			{
				Core.Logger.LogException ("AppDelegate", ex);
				throw;
			}
		}

		readonly string[] RequiredPermissions = {
			Manifest.Permission.ReadExternalStorage,
			Manifest.Permission.WriteExternalStorage,
			Manifest.Permission.Camera
		};

		private bool checkPermission()
		{
			if (ContextCompat.CheckSelfPermission (this,
			 	   Manifest.Permission.ReadExternalStorage) == Permission.Granted)
				return true;
			else
				return false;
		}

		private void requestPermission()
		{
			// When Android says a rationale should be shown, the user gets only a toast that
			// points to the settings and no request is made; otherwise read access is requested
			// with PERMISSION_REQUEST_CODE.
			if (ActivityCompat.ShouldShowRequestPermissionRationale (this,
			     Manifest.Permission.ReadExternalStorage))
				Toast.MakeText (this, "Читання з зовнішнього сховища дозволяє нам працювати з сертифікатами і секретними ключами. " +
									"Дозвольте це зробити в налаштуваннях програми.", ToastLength.Long).Show ();
			else
				ActivityCompat.RequestPermissions (this, new string[]{ Manifest.Permission.ReadExternalStorage }
				                                , PERMISSION_REQUEST_CODE);
		}

		public override void OnRequestPermissionsResult (int requestCode, string[] permissions, Permission[] grantResults)
		{
			try {
				if (requestCode == PERMISSION_REQUEST_CODE) {
					// Only the first result is checked; an empty array counts as a refusal.
					if ((grantResults.Length > 0) && (grantResults [0] == Permission.Granted)) {
						Log.Info ("value", "Надано дозволу, тепер можна використовувати локальний диск");
					}
					else {
						Log.Info ("value", "Відмова в дозволі, ви не можете використовувати локальний диск");
					}
				}
				// Every result, whatever its code, is passed to ZXing's handler.
				ZXing.Net.Mobile.Android.
					PermissionsHandler.OnRequestPermissionsResult (requestCode, permissions, grantResults);
			}
			catch (Exception ex) {
				Core.Logger.LogException ("AppDelegate", ex);
				// The exception is logged and then rethrown, as in OnCreate.
				throw;
			}
		}
	}
    public static class ContextExtensions
    {
        public static ConnectivityManager GetConnectivityManager(this Context self)
        {
            // The strings are the values behind Context.ConnectivityService and
            // Context.LocationService; the cast gives the typed manager.
            return (ConnectivityManager)self.GetSystemService("connectivity");
        }

        public static LocationManager GetLocationManager(this Context self)
        {
            return (LocationManager)self.GetSystemService("location");
        }
    }

}
