// Stand-in for Android.Content and Android.Content.PM of Mono.Android: Context (system services, files, package
// information) and the permission and activity flags. Package name, version and declared permissions come from the
// AndroidManifest.xml shipped beside the program; the app's private files folder is $HOME, as on Android.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string TelephonyService = "phone";

		public PackageManager PackageManager { get; } = new PackageManager();

		public string PackageName
		{
			get { return PackageManager.Package; }
		}

		static string FilesDir
		{
			get { return System.Environment.GetEnvironmentVariable("HOME"); }
		}

		public Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case "connectivity": return new Android.Net.ConnectivityManager();
				case "location": return new Android.Locations.LocationManager();
				case TelephonyService: return new Android.Telephony.TelephonyManager();
			}
			return null;
		}

		/// <summary>
		/// The app's folder on shared storage: Android/data/&lt;package&gt;/files[/type] under the storage root
		/// ($EXTERNAL_STORAGE, else $HOME/sdcard), made when missing.
		/// </summary>
		public Java.IO.File GetExternalFilesDir(string type)
		{
			var root = System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE");
			if (string.IsNullOrEmpty(root))
				root = Path.Combine(FilesDir, "sdcard");
			var dir = Path.Combine(root, "Android", "data", PackageName, "files", type ?? "");
			Directory.CreateDirectory(dir);
			return new Java.IO.File(dir);
		}

		/// <summary>What the manifest declares counts as allowed by the user.</summary>
		public Permission CheckSelfPermission(string permission)
		{
			return PackageManager.Declared(permission) ? Permission.Granted : Permission.Denied;
		}

		public bool DeleteFile(string name)
		{
			var file = Path.Combine(FilesDir, name);
			if (!File.Exists(file))
				return false;
			File.Delete(file);
			return true;
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}

	public enum ScreenOrientation
	{
		Portrait = 1
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenSize = 1024
	}

	public enum PackageInfoFlags
	{
	}

	public class PackageInfo
	{
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
		public long LongVersionCode { get; set; }
	}

	public class PackageManager
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		static XElement manifest;

		/// <summary>The AndroidManifest.xml copied beside the program.</summary>
		static XElement ManifestXml
		{
			get
			{
				if (manifest == null)
					manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
				return manifest;
			}
		}

		internal string Package
		{
			get { return (string)ManifestXml.Attribute("package"); }
		}

		internal static bool Declared(string permission)
		{
			return ManifestXml.Elements("uses-permission").Any(p => (string)p.Attribute(android + "name") == permission);
		}

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			if (packageName != Package)
				return null;
			var code = (int?)ManifestXml.Attribute(android + "versionCode") ?? 0;
			return new PackageInfo
			{
				VersionName = (string)ManifestXml.Attribute(android + "versionName"),
				VersionCode = code,
				LongVersionCode = code
			};
		}
	}
}
