/*
 * Drives the splash and login pages by their view names, checking where the app lands with saved,
 * wrong or missing credentials, with no network, and after registering, logging in or asking for a
 * password reset. Tests wait on alerts and page changes, then read Preferences and SecureStorage
 * to see what each flow stored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using ZALVEBEX.Pages;
using ZALVEBEX.Phone;

namespace ZALVEBEX.Tests
{
    /// <summary>Trabalhos 1 a 4: SplashPage e LoginPage.</summary>
    public class TestesEntrada : NoAparelho
    {
        [Fact]
        public void Splash_entra_sozinho_com_as_credenciais_salvas_e_segue_o_tema()
        {
            // The variable is set before NoApp starts, and the dark theme is expected to set
            // backgroundcolor to #2F2F2F.
            Environment.SetEnvironmentVariable("ZALVEBEX_THEME", "Dark");
            NoApp(async () =>
            {
                await Conta("ana@exemplo.com");
                // With a saved account the splash goes straight on to StartPage, wrapped in a
                // NavigationPage.
                Assert.IsType<StartPage>(await AbrirApp());
                Assert.IsType<NavigationPage>(Application.Current.MainPage);
                Assert.Equal(Color.FromHex("#2F2F2F"), Application.Current.Resources["backgroundcolor"]);
            });
        }

        [Fact]
        public void Splash_sem_credenciais_ou_recusadas_abre_o_login_e_sem_rede_avisa()
        {
            NoApp(async () =>
            {
                Assert.IsType<LoginPage>(await AbrirApp());
                await Conta("ana@exemplo.com");
                await SecureStorage.SetAsync("senhauser", "errada");
                // A saved password that sign-in refuses sends the app back to LoginPage, as if
                // nothing were saved.
                Assert.IsType<LoginPage>(await AbrirApp());

                Environment.SetEnvironmentVariable("ZALVEBEX_OFFLINE", "1");
                // With ZALVEBEX_OFFLINE set the splash is expected to stay on screen, so the app
                // is started by hand and the test waits on the error label instead of on a new
                // page.
                var app = new App();
                PhonePlatform.Attach(app);
                app.SendStart();
                await Ate(() => V<Label>("lbl_erro").Text == "erro de conexão", "erro de conexão");
                Assert.IsType<SplashPage>(Tela);
            });
        }

        [Fact]
        public void Registrar_cria_a_conta_guarda_as_credenciais_e_abre_o_inicio()
        {
            NoApp(async () =>
            {
                await AbrirApp();
                V<Entry>("txt_email").Text = "bia@exemplo.com";
                V<Entry>("txt_senha").Text = "654321";
                V<Entry>("txt_senhaconfirm").Text = "654321";
                V<Button>("btn_registro").SendClicked();
                await AteTela<StartPage>();
                Assert.Equal("bia@exemplo.com", Preferences.Get("emailuser", ""));
                // A senha fica no armazenamento seguro do aparelho, não nas preferências.
                Assert.Equal("654321", await SecureStorage.GetAsync("senhauser"));
                Assert.Null(Preferences.Get("senhauser", null));
                // Signing in with the same pair proves the account was created; a refused sign-in
                // throws and fails the test.
                await new FirebaseAuthProvider(new FirebaseConfig("")).SignInWithEmailAndPasswordAsync("bia@exemplo.com", "654321");
            });
        }

        [Fact]
        public void Registrar_recusa_senhas_curtas_ou_diferentes_e_email_ja_usado()
        {
            NoApp(async () =>
            {
                await Conta("bia@exemplo.com");
                // Clearing the stored email keeps the splash from signing in, so the login page
                // opens for an account that already exists.
                Preferences.Set("emailuser", "");
                await AbrirApp();
                V<Entry>("txt_email").Text = "bia@exemplo.com";
                // A five-character pair and a mismatched pair must each raise the password
                // warning, giving two in all.
                foreach (var (senha, confirma) in new[] { ("12345", "12345"), ("123456", "123457") })
                {
                    V<Entry>("txt_senha").Text = senha;
                    V<Entry>("txt_senhaconfirm").Text = confirma;
                    V<Button>("btn_registro").SendClicked();
                }
                await Ate(() => Alertas.Count(a => a.StartsWith("Aviso: Verifique se as senhas")) == 2, "dois avisos");

                // Now the passwords match and are long enough, so the refusal can only come from
                // the email already in use; its reason after the last blank line must not be empty
                // and the button must come back on.
                V<Entry>("txt_senhaconfirm").Text = "123456";
                V<Button>("btn_registro").SendClicked();
                await AteAlerta("Ops!");
                var motivo = Alertas.Last().Split("\n\n").Last();
                Assert.False(string.IsNullOrWhiteSpace(motivo));
                Assert.True(V<Button>("btn_registro").IsEnabled);
                Assert.IsType<LoginPage>(Tela);
            });
        }

        [Fact]
        public void Login_com_senha_errada_avisa_e_com_a_certa_abre_o_inicio()
        {
            NoApp(async () =>
            {
                await Conta("caio@exemplo.com");
                Preferences.Set("emailuser", "");
                await AbrirApp();
                V<Entry>("txt_email").Text = "caio@exemplo.com";
                V<Entry>("txt_senha").Text = "000000";
                // 000000 is wrong for this account; a failed login must re-enable registration and
                // stop the spinner before the right password is tried.
                V<Button>("btn_Login").SendClicked();
                await AteAlerta("Ops!");
                Assert.True(V<Button>("btn_registro").IsEnabled);
                Assert.False(V<ActivityIndicator>("act_loading").IsRunning);

                V<Entry>("txt_senha").Text = "123456";
                V<Button>("btn_Login").SendClicked();
                await AteTela<StartPage>();
                Assert.Equal("caio@exemplo.com", Preferences.Get("emailuser", ""));
            });
        }

        [Fact]
        public void Recuperar_senha_pede_o_email_envia_ao_cadastrado_e_recusa_o_desconhecido()
        {
            NoApp(async () =>
            {
                await Conta("caio@exemplo.com");
                Preferences.Set("emailuser", "");
                await AbrirApp();
                // The reset link is the label whose formatted text has a Toque aqui span.
                var label = Descendentes(Tela).OfType<Label>().Single(l => l.FormattedText?.Spans.Any(s => s.Text == "Toque aqui") == true);

                Tocar(label);
                // With the email field empty, the tap asks for an email first.
                await AteAlerta("Atenção: Digite por favor o seu email");

                V<Entry>("txt_email").Text = "caio@exemplo.com";
                Tocar(label);
                await AteAlerta("Senha de recuperação enviada com sucesso para o email:\ncaio@exemplo.com");
                // Saida is expected to carry the address the reset went to.
                Assert.Contains("caio@exemplo.com", Saida);

                V<Entry>("txt_email").Text = "ninguem@exemplo.com";
                Tocar(label);
                await AteAlerta("Erro: Não foi possível enviar");

                // Depois do envio, o login na mesma página ainda funciona.
                V<Entry>("txt_email").Text = "caio@exemplo.com";
                V<Entry>("txt_senha").Text = "123456";
                V<Button>("btn_Login").SendClicked();
                await AteTela<StartPage>();
            });
        }
    }
}
