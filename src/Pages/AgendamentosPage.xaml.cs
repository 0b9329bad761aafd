/*
 * Shows a service's appointments in a list and lets the user mark one as attended, cancel it or
 * reschedule it, then writes every appointment back through ConexFB. The constructor starts
 * ConfigPage without awaiting it, which sorts the items and fills each TimeToGoal before binding
 * them to the list. The button handlers act on the list's selected item and change the shared
 * MatchServiceModel objects and the Service counters only in memory. Nothing is stored until
 * btn_salvar_Clicked saves each item, credits clients for some cancelled ones, disposes the
 * connection and leaves the page.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AgendamentosPage : ContentPage
    {
        /// <summary>
        /// Created with the page and disposed in btn_salvar_Clicked just before the page is popped,
        /// so it serves a single visit.
        /// </summary>
        ConexFB conexFB;
        /// <summary>
        /// Starts as the caller's collection; OrdenarMatches replaces it with a new sorted
        /// collection holding the same item objects, so status changes still reach the caller's
        /// items but the caller's order is left as is.
        /// </summary>
        ObservableCollection<MatchServiceModel> ListAgend;
        /// <summary>
        /// Its counters and amounts are adjusted in memory by the attended and cancel handlers and
        /// handed to ConexFB on save.
        /// </summary>
        ServiceModel Service;

        public AgendamentosPage(ObservableCollection<MatchServiceModel> listAgend, ServiceModel service, string titlePage)
        {
            ListAgend = listAgend;
            Service = service;
            conexFB = new ConexFB();
            // InitializeComponent must run before lbl_title and lay_buttonsActives are touched,
            // since it creates those XAML elements.
            InitializeComponent();
            lbl_title.Text = titlePage;
            // A title containing "Canc" or "Concl" hides the action button layout for that list.
            if (titlePage.Contains("Canc") || titlePage.Contains("Concl"))
            {
                lay_buttonsActives.IsVisible = false;
            }
            // Not awaited: the constructor returns at once and the list is bound later, roughly
            // 1.5 seconds afterwards when items exist (1000 ms here plus 500 ms in
            // OrdenarMatches).
            ConfigPage();
        }

        async void ConfigPage()
        {
            await Task.Delay(1000);
            if (ListAgend.Count() != 0)
            {
                await OrdenarMatches();
            }

            // ItemsSource is set only after OrdenarMatches, because that method swaps ListAgend
            // for the sorted collection; binding earlier would show the unsorted one.
            lst_agend.ItemsSource = ListAgend;
            lst_agend.EndRefresh();
        }

        /// <summary>
        /// Sorts by start time and sets TimeToGoal to 100 × minutes left / TimeToGoalTotal, which
        /// is what the two steps below reduce to.
        /// </summary>
        public async Task OrdenarMatches()
        {
            await Task.Delay(500);

            double TimeToGoalTotal = 0;
            var ListAgendOrdenada = ListAgend.OrderBy(c => c.DataIniParaAtend);
            var atendMarcados = ListAgendOrdenada.Where(c => c.DataIniParaAtend > DateTime.Now);
            // With several future items the reference span runs from now to the latest one; with
            // exactly one it runs from that item's creation to its start. With none it stays 0,
            // yet no division happens because every item then takes the timeToGoalAtual <= 0
            // branch.
            if (atendMarcados.Count() > 1)
            {
                TimeToGoalTotal = (atendMarcados.Last().DataIniParaAtend - DateTime.Now).TotalMinutes;
            }
            else if (atendMarcados.Count() == 1)
            {
                TimeToGoalTotal = (atendMarcados.Last().DataIniParaAtend - atendMarcados.Last().DataCriacao).TotalMinutes;
            }
            // ListAgendOrdenada is a deferred query, so each Count and ElementAt sorts again; the
            // writes still stick because they go to the shared item objects.
            for (int i = 0; i < ListAgendOrdenada.Count(); i++)
            {
                double timeToGoalAtual = (ListAgendOrdenada.ElementAt(i).DataIniParaAtend - DateTime.Now).TotalMinutes;
                double timeToGoalPercent = 0;
                if (timeToGoalAtual <= 0)
                {
                    timeToGoalPercent = 1;
                }
                else
                {
                    timeToGoalPercent = 1 - (timeToGoalAtual / TimeToGoalTotal);
                }
                // Example: items starting in 30 and 120 minutes give a total of 120; the first
                // gets 1 - 30/120 = 0.75 and TimeToGoal 25, the second 0 and TimeToGoal 100, and
                // any item already started gets 0.
                ListAgendOrdenada.ElementAt(i).TimeToGoal = 100 - (timeToGoalPercent * 100);
                // Status index 1, set by btn_atendido_Clicked, pins the value at 0, and index 3,
                // set by btn_cancelar_Clicked, pins it at 100, whatever the dates say.
                if (ListAgendOrdenada.ElementAt(i).Status == Constants.LISTA_STATUS_MATCHSERVICE[1])
                {
                    ListAgendOrdenada.ElementAt(i).TimeToGoal = 0;
                }
                else if (ListAgendOrdenada.ElementAt(i).Status == Constants.LISTA_STATUS_MATCHSERVICE[3])
                {
                    ListAgendOrdenada.ElementAt(i).TimeToGoal = 100;
                }

            }
            ListAgend = new ObservableCollection<MatchServiceModel>(ListAgendOrdenada);
        }

        private async void lst_agend_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            MatchServiceModel match = e.SelectedItem as MatchServiceModel;
            // Clearing the selection also raises this event with a null item, which is ignored.
            if (match == null) return;
            // Enables the action buttons, which all act on whichever item is selected.
            lay_buttonsActives.IsEnabled = true;

            await DisplayAlert("Dados do Atendimento", "Tempo de Atendimento\n" +
                match.TempoAtend + "\n\nNome do Cliente\n" +
                match.NomeCliente + "\n\nEmail do Cliente\n" +
                match.EmailCliente + "\n\nData\n" +
                match.DataIniParaAtend.ToShortDateString() + "\n\nHora\n" +
                match.DataIniParaAtend.ToShortTimeString() + "\n", "OK");

        }

        private async void btn_adiar_Clicked(object sender, EventArgs e)
        {
            // Shows the dimming overlay and slides the reschedule panel into place;
            // btn_agendar_Clicked or btn_voltar_Clicked slide it out again.
            box_opacity.IsVisible = true;
            lay_Adiar.IsVisible = true;
            await lay_Adiar.TranslateTo(0, 0, 500, Easing.SinInOut);
        }

        private async void btn_atendido_Clicked(object sender, EventArgs e)
        {
            MatchServiceModel match = lst_agend.SelectedItem as MatchServiceModel;
            // Attended (index 1) and cancelled (index 3) items cannot be changed again, which
            // keeps the counters below from being adjusted twice for one item.
            if (match != null && match.Status != Constants.LISTA_STATUS_MATCHSERVICE[1] && match.Status != Constants.LISTA_STATUS_MATCHSERVICE[3])
            {
                bool answer = await DisplayAlert("Aviso", "Confirmar realização do atendimento?", "Sim", "Não");
                if (answer)
                {
                    int index = ListAgend.IndexOf(match);
                    ListAgend.ElementAt(index).Status = Constants.LISTA_STATUS_MATCHSERVICE[1];
                    ListAgend.ElementAt(index).Color = Xamarin.Forms.Color.Green;
                    // Moves one appointment from the scheduled count to the attended total, then
                    // lowers the counter for its length, matched by substring in TempoAtend.
                    Service.NAtendAgend -= 1;
                    Service.NAtendTotal += 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("10")) Service.NAtend10min -= 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("30")) 
                    { 
                        Service.NAtend30min -= 1;
                        // Only the 30, 60 and 90 minute lengths add a price, each looked up by its
                        // own price index; a 10 minute one only lowers its counter.
                        Service.ValorPagar = Service.ValorPagar + new Constants().CalculaPreco(Service.Preco30minIndx);
                        Service.ValorTotalPago = Service.ValorTotalPago + new Constants().CalculaPreco(Service.Preco30minIndx);
                    }
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("60")) 
                    { 
                        Service.NAtend60min -= 1;
                        Service.ValorPagar = Service.ValorPagar + new Constants().CalculaPreco(Service.Preco60minIndx);
                        Service.ValorTotalPago = Service.ValorTotalPago + new Constants().CalculaPreco(Service.Preco60minIndx);
                    }
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("90")) 
                    { 
                        Service.NAtend90min -= 1;
                        Service.ValorPagar = Service.ValorPagar + new Constants().CalculaPreco(Service.Preco90minIndx);
                        Service.ValorTotalPago = Service.ValorTotalPago + new Constants().CalculaPreco(Service.Preco90minIndx);
                    }
                }
            }
        }

        private void lst_agend_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            // Clearing the selection when the selected row scrolls out of view keeps the buttons
            // from acting on an item the user can no longer see.
            if (e.Item == lst_agend.SelectedItem)
                lst_agend.SelectedItem = null;
        }

        private async void btn_salvar_Clicked(object sender, EventArgs e)
        {
            btn_salvar.Text = "Salvando...";
            btn_salvar.IsEnabled = false;
            act_load.IsRunning = true;
            for (int i = 0; i < ListAgend.Count(); i++)
            {
                await conexFB.SaveMatchService(Service, ListAgend.ElementAt(i));
                // A cancelled item whose ValorPago differs from the first entry of
                // LISTA_PRECO_ATEND_CADASTRADO has that amount credited back to the client after
                // the item itself is saved.
                if (ListAgend.ElementAt(i).Status == Constants.LISTA_STATUS_MATCHSERVICE[3] && ListAgend.ElementAt(i).ValorPago != Constants.LISTA_PRECO_ATEND_CADASTRADO[0])
                {
                    double valor = Convert.ToDouble(ListAgend.ElementAt(i).ValorPago.Replace("R$ ", ""));
                    // The client is identified by the email with each dot turned into a hyphen.
                    await conexFB.ColocarCreditoUser(valor, ListAgend.ElementAt(i).EmailCliente.Replace(".","-"));
                }
            }
            act_load.IsRunning = false;
            // Disposed only after every save in the loop has been awaited; the page is then
            // popped, so the connection is not used again.
            conexFB.Dispose();
            await Navigation.PopAsync();
        }

        private async void btn_cancelar_Clicked(object sender, EventArgs e)
        {
            MatchServiceModel match = lst_agend.SelectedItem as MatchServiceModel;
            if (match != null && match.Status != Constants.LISTA_STATUS_MATCHSERVICE[1] && match.Status != Constants.LISTA_STATUS_MATCHSERVICE[3])
            {
                bool answer = await DisplayAlert("Atenção!", "Deseja realmente CANCELAR o atendimento?", "Sim", "Não");
                if (answer)
                {
                    int index = ListAgend.IndexOf(match);
                    ListAgend.ElementAt(index).Status = Constants.LISTA_STATUS_MATCHSERVICE[3];
                    ListAgend.ElementAt(index).Color = Xamarin.Forms.Color.Red;
                    // Same guard as btn_atendido_Clicked; here the item moves to the cancelled
                    // count and its length counter drops, with no price change.
                    Service.NAtendCanc += 1;
                    Service.NAtendAgend -= 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("10")) Service.NAtend10min -= 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("30")) Service.NAtend30min -= 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("60")) Service.NAtend60min -= 1;
                    if (ListAgend.ElementAt(index).TempoAtend.Contains("90")) Service.NAtend90min -= 1;
                }
            }
        }

        private async void btn_agendar_Clicked(object sender, EventArgs e)
        {
            act_loadAdiamento.IsRunning = true;
            // On failure the panel stays open so another date or time can be chosen.
            if (await AdiarAtendimento())
            {
                box_opacity.IsVisible = false;
                act_loadAdiamento.IsRunning = false;
                await lay_Adiar.TranslateTo(0, 200, 500, Easing.SinInOut);
                lay_Adiar.IsVisible = false;
            }
            act_loadAdiamento.IsRunning = false;
        }

        /// <summary>
        /// Returns true only when the selected item was moved to the chosen time; it returns false
        /// with no message when nothing is selected, and false after an alert when the time is too
        /// soon or conflicts.
        /// </summary>
        private async Task<bool> AdiarAtendimento()
        {
            MatchServiceModel match = lst_agend.SelectedItem as MatchServiceModel;
            if (match == null) return false;
            int indexTempo = 0;
            // The checks run in order so a later match overrides an earlier one; index 0 stands
            // for 10 minutes and 1 to 3 for 30, 60 and 90.
            if (match.TempoAtend.Contains("30")) indexTempo = 1;
            if (match.TempoAtend.Contains("60")) indexTempo = 2;
            if (match.TempoAtend.Contains("90")) indexTempo = 3;
            // Joins the date picker's day with the time picker's time of day.
            DateTime dataSelec = new DateTime(date_adia.Date.Year, date_adia.Date.Month, date_adia.Date.Day,
                time_adia.Time.Hours, time_adia.Time.Minutes, time_adia.Time.Seconds);
            // The new start must be more than 30 minutes ahead; exactly now plus 30 minutes is
            // refused.
            if (dataSelec <= DateTime.Now.AddMinutes(30))
            {
                await DisplayAlert("Atenção", "Por favor selecione um horário para daqui a 30 minutos pelo menos.\nObrigado.", "OK");
            }
            else
            {
                List<DateTime[]> listPeriodosExcl = await conexFB.ListPeriodosExcl(Service);
                List<MatchServiceModel> listMatches = await conexFB.ListMatchServices(Service.IdService);
                DateTime data = PublicVoids.AnalisarData(dataSelec, listMatches, listPeriodosExcl, Service, indexTempo);
                // The change is accepted only when AnalisarData hands back the selected date
                // unchanged; any other result is treated as a conflict.
                if (dataSelec == data)
                {
                    int index = ListAgend.IndexOf(match);
                    // Status index 2 and gold mark the item as rescheduled; like the other changes
                    // this is stored only on save.
                    ListAgend.ElementAt(index).Status = Constants.LISTA_STATUS_MATCHSERVICE[2];
                    ListAgend.ElementAt(index).DataIniParaAtend = dataSelec;
                    ListAgend.ElementAt(index).Color = Xamarin.Forms.Color.Gold;
                    // Example: "60" gives index 2, so the end is start plus 60 minutes; index 0
                    // uses a fixed 10 minutes.
                    if (indexTempo == 0)
                        ListAgend.ElementAt(index).DataFimParaAtend = ListAgend.ElementAt(index).DataIniParaAtend.AddMinutes(10);
                    else
                        ListAgend.ElementAt(index).DataFimParaAtend = ListAgend.ElementAt(index).DataIniParaAtend.AddMinutes(indexTempo * 30);

                    await DisplayAlert("Aviso", "Atendimento Reagendado com sucesso.", "OK");
                    return true;
                }
                else
                {
                    await DisplayAlert("Ops!", "Conflito de agenda detectado... Tente novamente alterando a data ou horário.\nObrigado!", "OK");
                }
            }
            return false;
        }

        private async void btn_voltar_Clicked(object sender, EventArgs e)
        {
            box_opacity.IsVisible = false;
            // Closes the panel without changing the selected item.
            await lay_Adiar.TranslateTo(0, 300, 500, Easing.SinInOut);
            lay_Adiar.IsVisible = false;
        }
    }
}
