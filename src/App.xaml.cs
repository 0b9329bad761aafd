/*
 * Sets up the Xamarin.Forms application: it records version history, writes theme-dependent colors
 * into the app resources and shows the splash page inside a navigation stack. Whenever the app
 * goes to sleep or resumes, it persists the Properties dictionary.
 */
using Firebase.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Firebase;
using Lottie.Forms;

namespace ZALVEBEX
{
    public partial class App : Xamarin.Forms.Application
    {

        /// <summary>
        /// Static, so every page reads and writes the same value for the process lifetime.
        /// </summary>
        public static double UserSaldo { get; set; }
     
        public App()
        {
            InitializeComponent();
           Xamarin.Essentials.VersionTracking.Track();

            // Runs after InitializeComponent so these entries land in the resource dictionary
            // loaded from XAML.
            AppStyleConfig();

            MainPage = new NavigationPage(new Pages.SplashPage());

        }

        void AppStyleConfig()
        {

            // With an unspecified theme neither branch runs, and the keys keep their earlier
            // values.
            if (AppInfo.RequestedTheme == AppTheme.Dark)
            {
                Resources["colorbackentry"] = Color.FromHex("#0A0A0A");
                Resources["colortextentry"] = Color.White;
                Resources["colorbacklblDisplay"] = Color.FromHex("#FF3E2D04");
                Resources["colortextlblDisplay"] = Color.White;
                Resources["backframedetalhespage"] = Color.FromHex("#102027");

                Resources["backgroundcolor"] = Color.FromHex("#2F2F2F");

            }else if (AppInfo.RequestedTheme == AppTheme.Light)
            {
                Resources["colorbackentry"] = Color.White;
              Resources["colortextentry"] = Color.FromHex("#0A0A0A");
                Resources["colorbacklblDisplay"] = Color.LightGoldenrodYellow;
                Resources["colortextlblDisplay"] = Color.FromHex("#0A0A0A");
                Resources["backframedetalhespage"] = Color.AliceBlue;
            }



        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
            // The returned task isn't awaited, so OnSleep returns before saving finishes.
            SavePropertiesAsync();
        }

        protected override void OnResume()
        {
            SavePropertiesAsync();
        }
    }
}
