// Stand-in for Xamarin.Forms.Platform.Android of Xamarin.Forms (Forms.Init, FormsAppCompatActivity): Init sets up the
// text platform of stubs/FormsPlatform, LoadApplication hands the application to it; the host runs its loop.
using FormsPlatform;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
		{
			TextPlatform.Init();
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		/// <summary>Layouts of the tab bar and the toolbar; the text platform draws neither.</summary>
		public static int TabLayoutResource { get; set; }
		public static int ToolbarResource { get; set; }

		/// <summary>The text platform that shows the loaded application.</summary>
		public TextPlatform Platform { get; private set; }

		protected void LoadApplication(Application application)
		{
			Application.SetCurrentApplication(application);
			Platform = new TextPlatform();
			application.SendStart();
		}
	}
}
