/*
 * Starts the app with a white navigation page whose root is the main menu form. It also holds
 * static fields that the rest of the app can read, such as a name and two flags. The lifecycle
 * handlers are empty.
 */
using ERClient.Forms.MyChecks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ERClient
{
    public partial class App : Xamarin.Forms.Application
    {
        public static string AppName = "ERClient";
        public static bool isDissabledForm = false;

        public static bool IsAutorization = false;

        public App()
        {
            InitializeComponent();

            MainPage = new NavigationPage(new MainMenuForm());
            MainPage.BackgroundColor = Color.FromHex("#FFffffff");
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
