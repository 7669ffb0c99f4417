// Stand-in for Android.App of Mono.Android: the Activity attribute the launcher reads, Activity with its lifecycle
// and runtime permission calls, and Application.Context. Permissions named in the app's AndroidManifest.xml count as
// granted by the user; others stay denied.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Activity : Context
	{
		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		/// <summary>What the system does to start the activity: runs its OnCreate.</summary>
		public void PerformCreate(Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState);
		}

		/// <summary>The user answers at once: what the manifest declares is allowed.</summary>
		public void RequestPermissions(string[] permissions, int requestCode)
		{
			OnRequestPermissionsResult(requestCode, permissions, permissions.Select(CheckSelfPermission).ToArray());
		}

		public virtual bool ShouldShowRequestPermissionRationale(string permission)
		{
			return false;
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}

	public class Application : Context
	{
		static Context context;

		public static Context Context
		{
			get { return context ?? (context = new Application()); }
		}
	}
}
