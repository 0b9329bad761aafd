/*
 * Drives a sign-up, sign-in and password-reset screen that uses Firebase email/password
 * authentication through a ConexFB instance created when the page loads. Registration and login
 * each call the auth provider, store the email and returned token in Preferences and the password
 * in SecureStorage, dispose the connection, then replace the app's main page with a StartPage
 * inside a NavigationPage. Any failure shows the exception message and restores the spinner and
 * registration button so the user can retry. A password reset sends an email and then builds a
 * fresh ConexFB, because the old one is disposed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ZALVEBEX.Services;
using Firebase.Auth;
using Firebase.Database;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Assigned in ConfigPage. Every auth handler reads its authprovider, so it must exist
        /// before any button is used.
        /// </summary>
        ConexFB conexFB;
        public LoginPage()
        {
            InitializeComponent();
            
            // ConfigPage is async void and not awaited, so the constructor returns while the fade
            // still runs. conexFB is assigned before the first await, so it is already set by
            // then.
            ConfigPage();
        }

        private async void ConfigPage()
        {
            conexFB = new ConexFB();

            // Fades mainview to full opacity over 1000 ms.
            await mainview.FadeTo(1, 1000);
        }

        private async void btn_registro_Clicked(object sender, EventArgs e)
        {
            // For example, "abc123" with a matching confirmation passes. "abc12" has only 5
            // characters, and a mismatched confirmation also fails, so both go to the warning
            // below.
            if (txt_senha.Text.Length >= 6 && txt_senha.Text == txt_senhaconfirm.Text)
            {
                try
                {
                    act_loading.IsRunning = true;

                    btn_registro.IsEnabled = false;

                    var createuser = await conexFB.authprovider.CreateUserWithEmailAndPasswordAsync(txt_email.Text, txt_senha.Text);
                    string token = createuser.FirebaseToken;

                    conexFB.authprovider.Dispose();
                    conexFB.Dispose();

                    Preferences.Set("emailuser", txt_email.Text);
                    await SecureStorage.SetAsync("senhauser", txt_senha.Text);
                    Preferences.Set("tokenAuth", token);

                    // Replacing MainPage discards this page, which is why the disposed conexFB is
                    // not rebuilt here.
                    Application.Current.MainPage = new NavigationPage(new StartPage());
                }
                catch (Exception ex)
                {
                    // Exceptions from account creation and from storage both land here. The
                    // message is appended so the user sees the cause.
                    await DisplayAlert("Ops!", "Algo deu errado na sua autenticação. Tente novamente.\n\n" + ex.Message, "OK");
                    act_loading.IsRunning = false;

                    btn_registro.IsEnabled = true;
                }
            }
            else
            {
                await DisplayAlert("Aviso", "Verifique se as senhas digitadas são iguais e que possuem, no mínimo, 6 caracteres.", "OK");
            }

        }

        private void txt_email_Unfocused(object sender, FocusEventArgs e)
        {
            txt_senha.Focus();
        }

        private async void btn_Login_Clicked(object sender, EventArgs e)
        {
            try
            {
                act_loading.IsRunning = true;

                btn_registro.IsEnabled = false;

                // Follows the same flow as registration but skips the length and confirmation
                // checks.
                var loginuser = await conexFB.authprovider.SignInWithEmailAndPasswordAsync(txt_email.Text, txt_senha.Text);
                string token = loginuser.FirebaseToken;

                Preferences.Set("tokenAuth", token);
                Preferences.Set("emailuser", txt_email.Text);
                await SecureStorage.SetAsync("senhauser", txt_senha.Text);

                conexFB.authprovider.Dispose();
                conexFB.Dispose();

                Application.Current.MainPage = new NavigationPage(new StartPage());
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ops!", "Algo deu errado na sua autenticação. Tente novamente.\n\n" + ex.Message, "OK");
                act_loading.IsRunning = false;

                btn_registro.IsEnabled = true;
            }
        }

        private void btn_signapple_Clicked(object sender, EventArgs e)
        {

        }

        private void btn_signgoogle_Clicked(object sender, EventArgs e)
        {

        }

        private void txt_senha_Unfocused(object sender, FocusEventArgs e)
        {
            txt_senhaconfirm.Focus();
        }

        private async void tap_recoverpassw_Tapped(object sender, EventArgs e)
        {
            act_loading.IsRunning = true;

            // An empty or null email stops before the provider is called, and the spinner is still
            // cleared at the end.
            if (string.IsNullOrEmpty(txt_email.Text))
            {
                await DisplayAlert("Atenção", "Digite por favor o seu email cadastrado. Obrigado.", "OK");
            }
            else
            {
                try
                {
                    await conexFB.authprovider.SendPasswordResetEmailAsync(txt_email.Text);
                    conexFB.authprovider.Dispose();
                    conexFB.Dispose();
                    // The provider was just disposed, so a new ConexFB lets later sign-ins or
                    // repeated resets work.
                    conexFB = new ConexFB();

                    await DisplayAlert("Aviso", "Senha de recuperação enviada com sucesso para o email:\n" + txt_email.Text, "OK");
                }
                catch
                {
                    await DisplayAlert("Erro", "Não foi possível enviar a senha de recuperação para o email:\n" + txt_email.Text, "OK");
                }
            }

            // Runs on every path, including an empty email and a failed send.
            act_loading.IsRunning = false;
        }
    }
}
