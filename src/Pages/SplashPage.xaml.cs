/*
 * Shows a splash screen, waits three seconds, then tries to sign in with an email from Preferences
 * and a password from SecureStorage through the auth provider on a ConexFB instance. On success it
 * saves the returned token and replaces the main page with a navigation stack rooted at StartPage.
 * Any exception sends the user to LoginPage, and no internet shows an error label. A button
 * uploads a taken or picked photo to a fixed storage path.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALVEBEX.Services;
using Lottie.Forms;
using Plugin.Media.Abstractions;
using Firebase.Storage;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashPage : ContentPage
    {

        /// <summary>
        /// Disposed together with its auth provider after either sign-in outcome, so it cannot be
        /// reused afterwards.
        /// </summary>
        ConexFB conex = null;
        public SplashPage()
        {
            InitializeComponent();
            conex = new ConexFB();
            // Not awaited, so the page appears while the delay and sign-in run.
            LoginAutomatico();
        }

        async void LoginAutomatico()
        {
            await Task.Delay(3000);
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                

                try
                {
                    var email = Preferences.Get("emailuser", "");
                    // The ?? keeps the password non-null when nothing is stored.
                    var senha = await SecureStorage.GetAsync("senhauser") ?? "";
                    var auth = await conex.authprovider.SignInWithEmailAndPasswordAsync(email, senha);
                    Preferences.Set("tokenAuth", auth.FirebaseToken);
                    conex.authprovider.Dispose();
                    conex.Dispose();
                    Application.Current.MainPage = new NavigationPage(new StartPage());
                }
                catch
                {
                    // Any exception from reading credentials or signing in ends here, so every
                    // failure leads to the login screen.
                    conex.authprovider.Dispose();
                    conex.Dispose();
                    Application.Current.MainPage = new LoginPage();
                }

            }
            else
            {
                // Nothing retries here, so the page stays on this message.
                lbl_erro.Text = "erro de conexão";
            }
            
           
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            PublicVoids pubvoid = new PublicVoids();
            MediaFile imagem = await pubvoid.TakeOrPickPhoto(false);
            // Every upload writes to the same object name, so a new photo replaces the previous
            // one.
            using (imagem)
            using (var foto = imagem.GetStream())
                await new FirebaseStorage("your-project-id.appspot.com", null)
                    .Child("ZALVEBEX")
                    .Child("Images")
                    .Child("Services")
                    .Child("foto.jpg")
                    .PutAsync(foto);
        }
    }
}
