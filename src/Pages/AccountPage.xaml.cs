/*
 * Shows the signed-in user's email and credit balance, lets the user change their password, and
 * explains how to add credit by bank transfer with the receipt sent over WhatsApp. The constructor
 * starts loading the page data without waiting for it, and each button handler runs on its own
 * when tapped.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using Plugin.InAppBilling.Abstractions;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.OpenWhatsApp;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountPage : ContentPage
    {
        string emailuser;
        ConexFB conex = new ConexFB();

        public AccountPage()
        {
            InitializeComponent();
            // ConfigPage is async void, so the constructor returns before the balance is filled
            // in.
            ConfigPage();
        }

        async void ConfigPage()
        {
            emailuser = Preferences.Get("emailuser", "");
            lbl_email.Text = emailuser;

            // Waits two seconds before querying the balance, so until then only the email is
            // shown.
            await System.Threading.Tasks.Task.Delay(2000);

            // Keeps the balance in the shared App.UserSaldo and shows it prefixed with "R$ ".
            App.UserSaldo = await conex.ConsultarCreditoUser();
            lbl_crédito.Text = "R$ " + App.UserSaldo.ToString();

            conex.Dispose();
        }

        private async void btn_redefsenha_Clicked(object sender, EventArgs e)
        {
            // Compares the two entries as strings, so two untouched (null) fields also count as
            // equal.
            if (txt_senha.Text == txt_senhaconfirm.Text)
            {
                try
                {
                    await conex.authprovider.ChangeUserPassword(Preferences.Get("tokenAuth", ""), txt_senha.Text);

                    // Stored only after the server-side change succeeds, so a failure leaves the
                    // saved copy unchanged.
                    await SecureStorage.SetAsync("senhauser", txt_senha.Text);

                    await DisplayAlert("Concluído", "Sua senha foi alterada com sucesso!", "OK");
                }
                catch
                {
                    await DisplayAlert("Erro", "Ocorreu um erro durante sua redefinição de senha. Tente novamente.", "OK");

                }
             
            }
            else
            {
                await DisplayAlert("Atenção", "As senha digitadas não são iguais!", "OK");
            }
            // Both fields are cleared whether the change succeeded, failed or the entries
            // differed.
            txt_senha.Text = txt_senhaconfirm.Text = "";
        }

        private async void btn_addcredit_Clicked(object sender, EventArgs e)
        {

            // DisplayAlert returns true for the WhatsApp button and false for "Cancelar".
            var opcao = await DisplayAlert("Aviso de Transferência", $"Para adicionar crédito à sua conta, é preciso realizar uma transferência bancária com o valor desejado nas seguintes opções:\n\n1) PayPal\n  transferir para 'pagamentos@exemplo.example'\n\n2) Caixa Eletrônico/Aplicativo\n  Banco do Brasil\n  Agência 0000-0 Conta Corrente 0000-0\n  Fulano de Tal", "Comprovante via WhatsApp", "Cancelar");

            if (opcao)
            {
                // Opens a chat with the support number, prefilled with a message that includes the
                // user's email.
                Chat.Open(Constants.NUM_WHATS_SUPPORT,  $"Olá suporte ZALVEBEX!\n\n{emailuser}\nestá encaminhando comprovante de Depósito para acrescentar aos seus Créditos. (anexar comprovante)" );

                await DisplayAlert("Mensagem", "Obrigado. O processamento do seus créditos ocorrerá dentro de 48h úteis.", "OK");
            }
        }
    }
}
