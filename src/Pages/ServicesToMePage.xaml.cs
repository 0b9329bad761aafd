/*
 * Shows the current user's booked services in a two-tab page: one list for scheduled bookings and
 * one for finished or cancelled ones, loaded from a ConexFB connection. The connection is created
 * each time the page appears and disposed when it disappears. Picking a scheduled item can cancel
 * it; this updates the service's counters and refunds half the amount paid. Picking a finished,
 * unrated item opens a rating dialog, and its send button folds the rating into the service's
 * average.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServicesToMePage : TabbedPage
    {
        /// <summary>
        /// Connection used by every data call on this page; it is null until OnAppearing first
        /// runs.
        /// </summary>
        ConexFB conex;
        /// <summary>
        /// Items with status index 0 or 2, bound to lst_agend. Selection handlers edit these
        /// instances in place.
        /// </summary>
        ObservableCollection<MatchServiceModel> listAgend;
        /// <summary>
        /// Items with status index 1 or 3, bound to lst_concl.
        /// </summary>
        ObservableCollection<MatchServiceModel> listConcl;

        public ServicesToMePage()
        {
            InitializeComponent();

            // ConfigPage is async void and is not awaited, so the constructor returns before any
            // data is loaded.
            ConfigPage();
        }

        async void ConfigPage()
        {
            lst_agend.IsRefreshing = true;
            lst_concl.IsRefreshing = true;
            // conex is only assigned in OnAppearing, so this wait comes before the first use of
            // conex below.
            await System.Threading.Tasks.Task.Delay(3000);

            // Setting the slider raises ValueChanged, which shows the five-star image as the
            // initial rating.
            slid_avaliacao.Value = 5;

            // One fetch feeds both tabs. Each item goes to at most one list, based on its status.
            var retorno = await conex.ListMyMatchServices();

            listAgend = new ObservableCollection<MatchServiceModel>(
                retorno.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[0]
                                || c.Status == Constants.LISTA_STATUS_MATCHSERVICE[2]));

            listConcl = new ObservableCollection<MatchServiceModel>(
                retorno.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[1]
                                || c.Status == Constants.LISTA_STATUS_MATCHSERVICE[3]));

            lst_agend.ItemsSource = listAgend;
            lst_concl.ItemsSource = listConcl;

            lst_agend.IsRefreshing = false;
            lst_concl.IsRefreshing = false;
        }

        /// <summary>
        /// A conexão vale enquanto a página está na tela: é criada ao aparecer e liberada ao sair.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            conex = new ConexFB();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            conex.Dispose();
        }

        /// <summary>
        /// Each rating maps to an image only inside a narrow window: 3.55 shows star3_5, but 3.7
        /// matches no branch and leaves the image unchanged. Values below 1 match nothing either.
        /// </summary>
        private async void slid_avaliacao_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            var nota = e.NewValue;
            // This is an exact comparison, so only the slider's maximum of 5 selects star5.
            if (nota == 5)
            {
                await img_stars.FadeTo(0, 200, Easing.SpringIn);
                img_stars.Source = "star5.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 4.5 && nota < 4.6)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star4_5.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 4 && nota < 4.1)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star4.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 3.5 && nota < 3.6)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star3_5.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 3 && nota < 3.1)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star3.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 2.5 && nota < 2.6)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star2_5.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 2 && nota < 2.1)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star2.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 1.5 && nota < 1.6)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star1_5.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }

            if (nota >= 1 && nota < 1.1)
            {
                await img_stars.FadeTo(0, 100, Easing.CubicOut);
                img_stars.Source = "star1.png";
                await img_stars.FadeTo(1, 100, Easing.CubicOut);
            }
        }

        /// <summary>
        /// Rates the item selected in the finished list. It updates the service's average and
        /// opinions, saves both records and closes the dialog.
        /// </summary>
        private async void btn_enviar_Clicked(object sender, EventArgs e)
        {
            var confirmou = await DisplayAlert("Confirmação",
                "Confirmar o envio das informações?",
                "Sim", "Não");
            if (confirmou)
            {
                act_loadAval.IsRunning = true;
                // Looks the selection up in listConcl, so the changes go to the instance bound to
                // the list.
                var matchServ = listConcl.ElementAt(listConcl.IndexOf(lst_concl.SelectedItem as MatchServiceModel));

                ServiceModel service = await conex.SelectService(matchServ.IdService, matchServ.TipoService);

                //Lógica de avaliação
                if (slid_avaliacao.Value > 1)
                {
                    matchServ.Nota = slid_avaliacao.Value;
                }else
                {
                    matchServ.Nota = 1;
                }

                // Running average over NAtendTotal earlier ratings. For example, a Rate of 4 with
                // 3 ratings and a new 5 gives (12 + 5) / 4 = 4.25.
                service.Rate = ((service.Rate * service.NAtendTotal) + matchServ.Nota)
                                /
                                (service.NAtendTotal + 1);

                //Logica pra salvar opinião
                if (txt_opiniao.Text != null && txt_opiniao.Text != "")
                {
                    // Each opinion is wrapped in single quotes and ends with a newline, then
                    // appended to the service's text.
                    service.Opinioes += "'" + txt_opiniao.Text + "'\n";
                }

                await conex.SaveMatchService(service, matchServ);

                // Shrinks the dialog before hiding it, which mirrors the ScaleTo(1) that opened
                // it.
                await frm_buttons.ScaleTo(0.1, 200, Easing.BounceOut);
                lay_DialogActionsAgend.IsVisible = false;

                act_loadAval.IsRunning = false;
            }
        }

        /// <summary>
        /// Both lists share this handler. StyleId tells them apart, and its "agend" and "concl"
        /// checks lead to separate branches.
        /// </summary>
        private async void lst_atend_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var lst = sender as ListView;
            var servSelected = e.SelectedItem as MatchServiceModel;

            // A cancelled item keeps its place in listAgend until the page reloads, so repeat taps
            // land here.
            if (lst.StyleId.Contains("agend") && servSelected.Status == Constants.LISTA_STATUS_MATCHSERVICE[3])
            {
                await DisplayAlert("Atenção", "Este atendimento foi cancelado.", "OK");
            }
            else if (lst.StyleId.Contains("agend"))
            {
                bool confirm = await DisplayAlert("Serviço Agendado de " + servSelected.TempoAtend,
                    "Atenção!\nDeseja CANCELAR este serviço?", "Sim", "Não");

                if (confirm)
                {
                    bool cancelar = await DisplayAlert("Confirmação", "Confirma cancelar atendimento?\nVocê será restituído de 50% do valor pago.", "Sim", "Não");
                    if (cancelar)
                    {
                        lst_agend.IsRefreshing = true;
                        var indexAgend = listAgend.IndexOf(servSelected);

                        var matchServ = listAgend.ElementAt(indexAgend);
                        // Status index 3 is the one treated as cancelled elsewhere on this page,
                        // and the red color marks the row.
                        matchServ.Status = Constants.LISTA_STATUS_MATCHSERVICE[3];
                        matchServ.Color = Color.Red;

                        ServiceModel service = await conex.SelectService(listAgend.ElementAt(indexAgend).IdService,
                            listAgend.ElementAt(indexAgend).TipoService);

                        service.NAtendCanc += 1;
                        service.NAtendAgend -= 1;
                        
                        // Matches by substring, so a TempoAtend such as "30 min" decrements only
                        // NAtend30min.
                        if (matchServ.TempoAtend.Contains("10"))
                        {
                            service.NAtend10min -= 1;
                        }

                        if (matchServ.TempoAtend.Contains("30"))
                        {
                            service.NAtend30min -= 1;
                        }

                        if (matchServ.TempoAtend.Contains("60"))
                        {
                            service.NAtend60min -= 1;
                        }

                        if (matchServ.TempoAtend.Contains("90"))
                        {
                            service.NAtend90min -= 1;
                        }

                        await conex.SaveMatchService(service, matchServ);

                        // No refund is made when the amount paid equals the first registered
                        // price. Otherwise, for example, "R$ 40" is parsed as 40 and 20 is
                        // credited.
                        if (listAgend.ElementAt(indexAgend).ValorPago != Constants.LISTA_PRECO_ATEND_CADASTRADO[0])
                        {
                            double valorCred = Convert.ToDouble(listAgend.ElementAt(indexAgend).ValorPago.Replace("R$ ", ""));
                            // The user key passed here is the client's email with every "."
                            // replaced by "-".
                            await conex.ColocarCreditoUser(valorCred / 2, listAgend.ElementAt(indexAgend).EmailCliente.Replace(".", "-"));
                        }

                        lst_agend.IsRefreshing = false;
                        await DisplayAlert("Mensagem", "Agendamento cancelado.", "OK");
                    }
                }
            }

            if (lst.StyleId.Contains("concl"))
            {
                if (servSelected.Status == Constants.LISTA_STATUS_MATCHSERVICE[1])
                {
                    // A Nota of 0 means not yet rated, because btn_enviar never saves a value
                    // below 1.
                    if (servSelected.Nota == 0)
                    {
                        // The dialog is made visible first so that the scale-up animation can be
                        // seen.
                        lay_DialogActionsAgend.IsVisible = true;
                        await frm_buttons.ScaleTo(1, 300, Easing.SinIn);
                    }
                    else
                    {
                        await DisplayAlert("Atenção", "Você já completou sua avaliação deste serviço.\nAgradecemos sua colaboração.", "OK");
                    }
                } else if (servSelected.Status == Constants.LISTA_STATUS_MATCHSERVICE[3])
                {
                    await DisplayAlert("Atenção", "Este atendimento foi cancelado.", "OK");
                }
            }
        }

        /// <summary>
        /// Closes the rating dialog without saving, using the same shrink-then-hide steps as
        /// btn_enviar.
        /// </summary>
        private async void btn_voltar_Clicked(object sender, EventArgs e)
        {
            await frm_buttons.ScaleTo(0.1, 300, Easing.BounceOut);
            lay_DialogActionsAgend.IsVisible = false;
        }
    }
}
