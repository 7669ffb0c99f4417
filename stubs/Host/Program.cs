// Stand-in for what Android does to start the app: it creates the activity of ERClient.Android marked MainLauncher,
// runs its OnCreate (which loads the application into the text platform), then the text platform shows the app on
// standard output and takes commands from standard input until `quit` or the end of the input.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Xamarin.Forms.Platform.Android;

namespace Host
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var launcher = Assembly.Load("ERClient.Android").GetTypes()
				.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			var activity = (FormsAppCompatActivity)Activator.CreateInstance(launcher);
			activity.PerformCreate(null);
			if (activity.Platform == null)
			{
				Console.Error.WriteLine("The app did not start: see the log in the app data folder " + Environment.GetEnvironmentVariable("HOME"));
				return 1;
			}
			activity.Platform.Run(Console.In, Console.Out);
			return 0;
		}
	}
}
