using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALVEBEX.Models;
using ZALVEBEX.Services;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPage : ContentPage
    {
        ConexFB conex;

        public StartPage()
        {
            InitializeComponent();
            lst_categorias.ItemsSource = Constants.LISTA_PROFISSIONAIS;
        }

        /// <summary>
        /// Um ConexFB novo a cada volta para a página, com as credenciais guardadas agora (a AccountPage pode
        /// ter trocado a senha).
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            conex = new ConexFB();
            ConfigPage();
        }

        /// <summary>
        /// Carrega o saldo, que a MatchServicePage usa para pagar, depois que o ConexFB fica pronto.
        /// </summary>
        async void ConfigPage()
        {
            await Task.Delay(2000);
            App.UserSaldo = await conex.ConsultarCreditoUser();
        }

        private async void lst_categorias_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            string categoria = e.SelectedItem as string;
            if (categoria == null)
                return;

            act_load.IsRunning = true;
            List<ServiceModel> services = await conex.ListServices(categoria);

            // Sem localização conhecida, a CardsPage mostra todos os profissionais ativos.
            Location location = null;
            try
            {
                location = await Geolocation.GetLastKnownLocationAsync();
            }
            catch
            {
            }

            act_load.IsRunning = false;
            lst_categorias.SelectedItem = null;
            await Navigation.PushAsync(new CardsPage(null, services, location));
        }

        private async void btn_agendados_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ServicesToMePage());
        }

        private async void btn_cadastrar_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ServiceRegisterPage(new ServiceModel()));
        }

        private async void btn_meusservicos_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MyServicesPage());
        }

        private async void btn_conta_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AccountPage());
        }
    }
}
