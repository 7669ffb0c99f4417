// Stand-in for Android.Media.MediaPlayer (this machine plays no sound: the player keeps its state only),
// Android.Util.Log and Android.Widget.Toast (written to standard error, as logcat would show them),
// Android.Runtime.ResourceIdManager (resource ids here are final), and the AndroidX.Core permission helpers.
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Android.Media
{
	public class MediaPlayer : Java.Lang.Object
	{
		public bool Looping { get; set; }
		public bool IsPlaying { get; private set; }

		/// <summary>
		/// The argument is ignored, as in SetVolume, and Start only sets IsPlaying: nothing plays
		/// here, while Android's player moves the position, changes the volume and plays sound.
		/// </summary>
		public void SeekTo(int msec)
		{
		}

		public void SetVolume(float leftVolume, float rightVolume)
		{
		}

		public void Start()
		{
			IsPlaying = true;
		}

		public void Pause()
		{
			IsPlaying = false;
		}
	}
}

namespace Android.Media.Session
{
	public class MediaSession : Java.Lang.Object
	{
	}
}

namespace Android.Util
{
	public static class Log
	{
		public static int Info(string tag, string msg)
		{
			Console.Error.WriteLine("I/" + tag + ": " + msg);
			return 0;
		}
	}
}

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast(string text)
		{
			this.text = text;
		}

		public static Toast MakeText(Context context, string text, ToastLength duration)
		{
			return new Toast(text);
		}

		public void Show()
		{
			Console.Error.WriteLine(text);
		}
	}
}

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission)
		{
			return context.CheckSelfPermission(permission);
		}
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
		{
			return activity.ShouldShowRequestPermissionRationale(permission);
		}

		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			activity.RequestPermissions(permissions, requestCode);
		}
	}
}
