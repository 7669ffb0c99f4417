// Stand-in for Android.OS and Android.Manifest of Mono.Android: Bundle, the device's API level, the main looper and
// its Handler, shared storage folder names, and the permission names. The main looper is the Xamarin.Forms main
// thread queue of the platform the app runs on.
using System;

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}

	public enum BuildVersionCodes
	{
		M = 23,
		P = 28,
		Q = 29,
		Tiramisu = 33
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>The API level of the device the stand-in plays.</summary>
			public static BuildVersionCodes SdkInt
			{
				get { return BuildVersionCodes.Tiramisu; }
			}
		}
	}

	public static class Environment
	{
		public static string DirectoryDownloads
		{
			get { return "Download"; }
		}
	}

	public class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();

		internal void Enqueue(Action action)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
		}
	}

	public class Handler : Java.Lang.Object
	{
		readonly Looper looper;

		public Handler(Looper looper)
		{
			this.looper = looper;
		}

		public bool Post(Action action)
		{
			looper.Enqueue(action);
			return true;
		}
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string Camera = "android.permission.CAMERA";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}
}
