/*
 * Lists the services that ConexFB.ListMyServices returns and lets the user view, edit, delete,
 * activate or deactivate the selected one, and open its bookings. OnAppearing opens a new ConexFB
 * and starts the load, and OnDisappearing disposes it, so every handler uses the connection from
 * the current appearance. The ListView selection drives the page: selecting an item sets the page
 * BindingContext for the detail layout, and each button or tap reads lst_services.SelectedItem
 * again. The list shows observlist, so removing an item from it updates the rows in place.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyServicesPage : ContentPage
    {
        /// <summary>
        /// Holds the last fetched list. observlist is built as a separate collection from it, so
        /// later removals change only observlist.
        /// </summary>
        private List<ServiceModel> listservices = new List<ServiceModel>();
        private List<MatchServiceModel> listMatchs = new List<MatchServiceModel>();
        /// <summary>
        /// Null until the first ConfigPage finishes its fetch. Deleting and the ItemDisappearing
        /// header update both work on it.
        /// </summary>
        private ObservableCollection<ServiceModel> observlist;
        private ConexFB conexFB;
        public MyServicesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because this is async void, OnAppearing does not wait for it. The refresh spinner stays
        /// on for a fixed 3000 ms pause plus the fetch. The detail layout stays at 0.2 opacity
        /// until an item is selected. With 3 services, the header reads "Total cadastrados: 3".
        /// </summary>
        async void ConfigPage()
        {
            await lay_infosdisplay.FadeTo(0.2, 250, Easing.CubicInOut);
            lst_services.IsRefreshing = true;
            await Task.Delay(3000);
            listservices = await conexFB.ListMyServices();
            observlist = new ObservableCollection<ServiceModel>(listservices);
            lst_services.ItemsSource = observlist;
            lst_services.IsRefreshing = false;
            if (observlist.Count == 0)
            {
                lst_services.Header = "Não existem serviços cadastrados";
            }
            else
            {
                lst_services.Header = "Total cadastrados: " + observlist.Count.ToString();
            }
        }

        private async void lst_services_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Fading out and back in signals the change just before the new details are bound.
            await lay_infosdisplay.FadeTo(0.2, 250, Easing.CubicInOut);
            await lay_infosdisplay.FadeTo(1, 250, Easing.CubicInOut);
            // If the selection is null or not a ServiceModel, BindingContext becomes null and the
            // bound detail fields are cleared.
            ServiceModel serviceSelect = e.SelectedItem as ServiceModel;
            BindingContext = serviceSelect;
        }

        private async void btn_editar_Clicked(object sender, EventArgs e)
        {
            if (lst_services.SelectedItem != null)
            {
                ServiceModel serviceSelect = lst_services.SelectedItem as ServiceModel;
                List<DateTime[]> listperiodos;

                // The existing periods are fetched first so that the register page gets both the
                // service and its periods when it is constructed.
                listperiodos = await conexFB.ListPeriodosExcl(serviceSelect);

                await Navigation.PushAsync(new ServiceRegisterPage(serviceSelect, listperiodos));
            }
            else
            {
                await DisplayAlert("Ops!", "Selecione um dos serviços.", "OK");
            }
        }

        private async void btn_excluir_Clicked(object sender, EventArgs e)
        {
            if (lst_services.SelectedItem != null)
            {
                ServiceModel serviceSelect = lst_services.SelectedItem as ServiceModel;
                
                if (await DisplayAlert("Aviso", "Deseja realmente excluir o serviço?", "Sim", "Não"))
                {
                    // The backend delete is awaited before the row is removed. Removing from
                    // observlist updates the ListView without fetching again.
                    await conexFB.ExcluirService(serviceSelect);
                    observlist.Remove(serviceSelect);
                }
            }
            else
            {
                await DisplayAlert("Ops!", "Selecione um dos serviços.", "OK");
            }
        }

        /// <summary>
        /// Recomputes the header whenever a row leaves view, which is how the count follows
        /// deletions.
        /// </summary>
        private void lst_services_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            if (observlist.Count == 0)
            {
                lst_services.Header = "Não existem serviços cadastrados";
            }
            else
            {
                lst_services.Header = "Total cadastrados: " + observlist.Count.ToString();
            }
        }

        private async void btn_statusServ_Clicked(object sender, EventArgs e)
        {
            if (lst_services.SelectedItem != null)
            {
                ServiceModel serviceSelect = lst_services.SelectedItem as ServiceModel;

                if (await DisplayAlert("Aviso", "Deseja realmente Atualizar o serviço? (Ativar ou Desativar)", "Sim", "Não"))
                {
                    // Only the backend state changes here. observlist is not touched, so the list
                    // shows the change after the next reload in OnAppearing.
                    await conexFB.DesativarAtivarService(serviceSelect);
                    await DisplayAlert("Concluído", "Serviço Atualizado com sucesso", "OK");
                }
            }
            else
            {
                await DisplayAlert("Ops!", "Selecione um dos serviços.", "OK");
            }
        }

        /// <summary>
        /// The tapped label's StyleId picks the filter. With no selection, nothing happens and no
        /// alert is shown. The three checks are separate ifs, so a StyleId containing more than one
        /// of the substrings pushes one page per match. Statuses at indexes 0 and 2 go to the
        /// scheduled page, index 3 to cancelled and index 1 to completed.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Label Lbl = sender as Label;
            if (lst_services.SelectedItem != null)
            {
                ServiceModel serviceSelect = lst_services.SelectedItem as ServiceModel;
                List<MatchServiceModel> listMatches = await conexFB.ListMatchServices(serviceSelect.IdService);
                if (Lbl.StyleId.Contains("agend"))
                {
                    IEnumerable<MatchServiceModel> listagendados = listMatches.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[0] || c.Status == Constants.LISTA_STATUS_MATCHSERVICE[2]);
                    await Navigation.PushAsync(new AgendamentosPage(new ObservableCollection<MatchServiceModel>(listagendados), serviceSelect, "Atendimentos Agendados"));
                }
                if (Lbl.StyleId.Contains("canc"))
                {
                    IEnumerable<MatchServiceModel> listcanceled = listMatches.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[3]);
                    await Navigation.PushAsync(new AgendamentosPage(new ObservableCollection<MatchServiceModel>(listcanceled), serviceSelect, "Atendimentos Cancelados"));
                }
                if (Lbl.StyleId.Contains("atend"))
                {
                    IEnumerable<MatchServiceModel> listatendidos = listMatches.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[1]);
                    await Navigation.PushAsync(new AgendamentosPage(new ObservableCollection<MatchServiceModel>(listatendidos), serviceSelect, "Atendimentos Concluídos"));
                }
            }
        }

        /// <summary>
        /// Runs on every appearance, so the list and header are reloaded each time the page comes
        /// back from a pushed page. The connection lives while the page is on screen.
        /// </summary>
        protected override void OnAppearing()
        {
            // Created before ConfigPage because the load uses it at once.
            conexFB = new ConexFB();
            ConfigPage();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing replaces it with a new instance before the next load.
            conexFB.Dispose();
        }
    }
}
