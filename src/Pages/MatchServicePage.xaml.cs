/*
 * Lets a client book a timed session with a professional's service: it picks a length and price, a
 * start time, and either pays or uses the free first session, then saves the booking. The
 * constructor takes the service and seeds a booking model from it. Picker changes recompute the
 * price label, which later drives both validation and the purchase tier. Finishing checks the
 * chosen time against existing bookings and blocked periods, charges through account balance or
 * in-app billing, updates counters, saves, schedules a reminder, and opens a chat. The data
 * connection is created in OnAppearing, so every handler that uses it depends on the page having
 * appeared first.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Plugin.LocalNotifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.OpenWhatsApp;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MatchServicePage : ContentPage
    {
        /// <summary>
        /// Null until OnAppearing runs; the search and finish handlers and ComprarServico all read
        /// it.
        /// </summary>
        ConexFB conex;
        ServiceModel service;
        /// <summary>
        /// Built from the service in the constructor and filled with the schedule, price and names
        /// only after a successful payment.
        /// </summary>
        MatchServiceModel matchService;
        public MatchServicePage(ServiceModel service)
        {
            this.service = service;
            // The booking model is created before InitializeComponent, and ConfigPage runs after
            // it because it writes to named XAML controls.
            matchService = new MatchServiceModel(this.service);
            InitializeComponent();
            ConfigPage();
        }

        private void ConfigPage()
        {
            // Picker positions must line up with the index cases in
            // pck_tempoAtend_SelectedIndexChanged and btn_finalizar_Clicked: 0 is the free
            // 10-minute session, and 1 to 3 are 30, 60 and 90 minutes.
            for (int f = 0; f < Constants.LISTA_TEMPO_ATEND.Count; f++)
            {
                pck_tempoAtend.Items.Add(Constants.LISTA_TEMPO_ATEND[f]);
            }
            pck_tempoAtend.SelectedIndex = 0;
            // DispDiasIndex and DispHoraIndex are positions in the constant day and hour lists, so
            // they must fall inside those lists' ranges.
            lbl_disponib.Text = Constants.LISTA_DIAS_DISPONIVEIS[service.DispDiasIndex] + ", " + Constants.LISTA_HORAS_DISPONIVEIS[service.DispHoraIndex];
            // Blocks earlier dates in the picker; the 30-minute minimum is checked separately when
            // finishing.
            date_dataInicAtend.MinimumDate = DateTime.Now;
            time_horaInicAtend.Time = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);            
            txt_nome.Focus();


            lbl_credito.Text = "R$ " + App.UserSaldo;
            // On iOS both payment checkboxes are disabled and the card section is dimmed, so
            // neither payment choice can be changed there.
            if (Device.RuntimePlatform == Device.iOS)
            {
                lay_payCard.Opacity = .5;
                chk_cartao.IsEnabled = chk_saldo.IsEnabled = false;
            }
        }

        private async void pck_tempoAtend_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Starts with white on green; only the free case and the not-applicable price change
            // these colours again.
            lbl_preco.TextColor = Color.White;
            frm_preco.BackgroundColor = Color.Green;
            switch ((sender as Picker).SelectedIndex)
            {
                // Index 0 is free, so it shows no price and collapses the payment section with an
                // animation before hiding it.
                case (0):
                    lbl_preco.Text = "Grátis";
                    lbl_preco.TextColor = Color.Black;
                    frm_preco.BackgroundColor = Color.White;
                    await lay_PayEnable.ScaleTo(0, 500, Easing.SinInOut);
                    lay_PayEnable.IsVisible = false;
                    break;
                case (1):
                    // The service's stored price index for the chosen length goes to
                    // ConfiguraLabelPreco, which turns it into a price label.
                    ConfiguraLabelPreco(service.Preco30minIndx);
                    break;
                case (2):
                    ConfiguraLabelPreco(service.Preco60minIndx);
                    break;
                case (3):
                    ConfiguraLabelPreco(service.Preco90minIndx);
                    break;
                default:
                    break;
            }
        }
        private async void ConfiguraLabelPreco(int idx)
        {
            // A negative index means the professional offers no price for this length. The
            // resulting "Não se aplica." text is what btn_finalizar_Clicked rejects by checking
            // for "Não".
            if (idx >= 0)
            {
                lbl_preco.Text = string.Format("{0:C}", Convert.ToDecimal(new Constants().CalculaPreco(idx)));
            }
            else
            {
                lbl_preco.Text = "Não se aplica."; frm_preco.BackgroundColor = Color.IndianRed;
            }
            // Price index 0 hides the payment section; any other value, including a negative one,
            // shows it and scales it back in.
            if (idx == 0)
            {
                await lay_PayEnable.ScaleTo(0, 500, Easing.SinInOut);
                lay_PayEnable.IsVisible = false;
            }
            else
            {
                lay_PayEnable.IsVisible = true;
                await lay_PayEnable.ScaleTo(1, 500, Easing.SinInOut);
            }
            // Scrolls to the bottom so the price and payment controls come into view after the
            // animation.
            await lay_scroll.ScrollToAsync(0, lay_scroll.Height, true);
        }
        private void btn_voltar_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
        private async void btn_dataproxima_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Mensagem", "Buscar data mais próxima para o atendimento de " + (pck_tempoAtend.SelectedItem) + "?", "Sim", "Não"))
            {
                act_load.IsRunning = true;
                btn_dataproxima.IsEnabled = false; btn_dataproxima.Text = "Buscando...";
                // Starts 32 minutes ahead, so a slot found straight away still passes the
                // 30-minute minimum that btn_finalizar_Clicked enforces.
                DateTime data = DateTime.Now.AddMinutes(32);
                List<DateTime[]> listPeriodExcl = await conex.ListPeriodosExcl(service);
                List<MatchServiceModel> lstMatchServcs = await conex.ListMatchServices(service.IdService);
                bool achou = false;
                // Feeds each candidate back into AnalisarData until it returns its own input,
                // meaning the slot fits. The search stops once the candidate is a year or more
                // away.
                while (!achou && (data - DateTime.Now) < TimeSpan.FromDays(365))
                {
                    DateTime data2 = PublicVoids.AnalisarData(data, lstMatchServcs, listPeriodExcl, service, pck_tempoAtend.SelectedIndex);
                    if (data == data2)
                    {
                        achou = true;
                    }
                    else
                    {
                        data = data2;
                    }
                }
                if(!achou)
                {
                    // The pickers are still set to the last candidate checked, even though no free
                    // slot was found.
                    await DisplayAlert("Aviso", "Após nossa busca, infelizmente não encontramos vaga para seu atendimento nos próximos 12 meses.\n Agradeçemos a sua compreensão.", "OK");
                }
                date_dataInicAtend.Date = data; time_horaInicAtend.Time = data.TimeOfDay;
                btn_dataproxima.IsEnabled = true; btn_dataproxima.Text = "Selecionar Data Mais Próxima";
                act_load.IsRunning = false;
            }
        }

        async void btn_finalizar_Clicked(object sender, EventArgs e)
        {
            // A price label containing "Não" comes only from a length the professional doesn't
            // offer.
            if (lbl_preco.Text.Contains("Não"))
            {
                await DisplayAlert("Atenção", "Não foi possivel completar a sua solicitação. Por favor selecione outro tempo de atendimento.\n Obrigado.", "OK");
            }
            else
            {
                // Combines the date picker's day with the time picker's hours, minutes and seconds
                // into a single local start time.
                DateTime datainit = new DateTime(date_dataInicAtend.Date.Year, date_dataInicAtend.Date.Month, date_dataInicAtend.Date.Day, time_horaInicAtend.Time.Hours, time_horaInicAtend.Time.Minutes, time_horaInicAtend.Time.Seconds);

                if (datainit <= DateTime.Now.AddMinutes(30))
                {
                    await DisplayAlert("Atenção", "Por favor selecione um horário para daqui a 30 minutos pelo menos.\nObrigado.", "OK");
                }
                else
                {
                    btn_finalizar.IsEnabled = false; btn_finalizar.Text = "Finalizando..."; act_load.IsRunning = true;
                    List<DateTime[]> listPeriodExcl = await conex.ListPeriodosExcl(service);
                    List<MatchServiceModel> lstMatchServcs = await conex.ListMatchServices(service.IdService);
                    // Same check as the nearest-date search: if AnalisarData hands back a
                    // different time, the chosen slot clashes with a booking or a blocked period.
                    DateTime data = PublicVoids.AnalisarData(datainit, lstMatchServcs, listPeriodExcl, service, pck_tempoAtend.SelectedIndex);
                    if (datainit == data)
                    {
                        if (await DisplayAlert("Confirmação", "Deseja realmente agendar o seu atendimento Home Office para:" + "\n\nDia " + date_dataInicAtend.Date.ToShortDateString() + " às " + time_horaInicAtend.Time.ToString() + "\nDurante " + (pck_tempoAtend.SelectedItem).ToString() + "\nNo valor de " + lbl_preco.Text + "\npara o serviço de "
                            + Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex] + "?", "Sim", "Não"))
                        {
                            // Maps the price label text to a purchase tier by matching fixed
                            // fragments, and a later match overrides an earlier one. For example,
                            // a label containing "34,99" gives 2. "Grátis" matches nothing and
                            // stays -1, which sends ComprarServico down the free path.
                            int configPrice = -1;
                            if (lbl_preco.Text.Contains("0,0"))
                            {
                                configPrice = 0;
                            }
                            if (lbl_preco.Text.Contains("11,99"))
                            {
                                configPrice = 1;
                            }
                            if (lbl_preco.Text.Contains("34,99"))
                            {
                                configPrice = 2;
                            }
                            if (lbl_preco.Text.Contains("57,99"))
                            {
                                configPrice = 3;
                            }
                            if (lbl_preco.Text.Contains("80,99"))
                            {
                                configPrice = 4;
                            }
                            if (lbl_preco.Text.Contains("115"))
                            {
                                configPrice = 5;
                            }
                            if (lbl_preco.Text.Contains("172,99"))
                            {
                                configPrice = 6;
                            }
                            if (lbl_preco.Text.Contains("230"))
                            {
                                configPrice = 7;
                            }
                            if (await ComprarServico(configPrice))
                            {
                                // Session length in minutes by picker index. This gives the end
                                // time, so a 60-minute session starting at 14:00 ends at 15:00.
                                int min = 0;
                                if (pck_tempoAtend.SelectedIndex == 0)
                                {
                                    min = 10;
                                }
                                if (pck_tempoAtend.SelectedIndex == 1)
                                {
                                    min = 30;
                                }
                                if (pck_tempoAtend.SelectedIndex == 2)
                                {
                                    min = 60;
                                }
                                if (pck_tempoAtend.SelectedIndex == 3)
                                {
                                    min = 90;
                                }
                                DateTime dataFinal = datainit.AddMinutes(min);
                                matchService.DataFimParaAtend = dataFinal;
                                matchService.DataIniParaAtend = datainit;
                                matchService.TempoAtend = (pck_tempoAtend.SelectedItem).ToString();
                                matchService.TipoService = Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex];
                                matchService.ValorPago = lbl_preco.Text;
                                matchService.NomeCliente = txt_nome.Text;
                                matchService.NomeProf = service.NomeCompleto;
                                matchService.UrlProf = service.UrlImgPerfil;
                                matchService.Especialidade = service.Especialidade;
                                matchService.Color = Color.DarkCyan;
                                // The per-length counter and the total bookings counter are raised
                                // before saving, so they are stored along with the booking.
                                if (pck_tempoAtend.SelectedIndex == 0)
                                {
                                    service.NAtend10min++;
                                }
                                if (pck_tempoAtend.SelectedIndex == 1)
                                {
                                    service.NAtend30min++;
                                }
                                if (pck_tempoAtend.SelectedIndex == 2)
                                {
                                    service.NAtend60min++;
                                }
                                if (pck_tempoAtend.SelectedIndex == 3)
                                {
                                    service.NAtend90min++;
                                }
                                service.NAtendAgend++;
                                if (await conex.SaveMatchService(service, matchService))
                                {
                                    // The number of the user's bookings is used as the
                                    // notification id, and the reminder fires 15 minutes before
                                    // the session starts.
                                    List<MatchServiceModel> lstMatchServcs2 = await conex.ListMyMatchServices();
                                    CrossLocalNotifications.Current.Show("Aviso", "Olá " + txt_nome.Text + ",Tudo bem?" + "\nÀs " + matchService.DataIniParaAtend.ToShortTimeString() + " irá começar seu atendimento Home Office - ZALVEBEX.", lstMatchServcs2.Count, matchService.DataIniParaAtend.AddMinutes(-15));
                                    await DisplayAlert("Parabéns", "Você acaba de concluir o seu agendamento para o serviço. Agora o seu Whatsapp irá abrir! Por favor envie a mensagem que irá aparecer. Obrigado!", "OK");
                                    // The chat opens with the professional's number, and the
                                    // message is built from the professional's nickname and the
                                    // client's typed name.
                                    Chat.Open(matchService.NumWhatsProf, matchService.GerarMensagem(service.Apelido, txt_nome.Text));
                                    await Navigation.PopToRootAsync();
                                }
                            }
                        }
                    }
                    else
                    {
                        await DisplayAlert("Ops!", "Conflito de agenda detectado... Tente novamente alterando a data ou horário.\nObrigado!", "OK");

                    }
                    // Runs after every path through the confirmed branch, including a declined
                    // confirmation, a failed payment or a failed save, so the button and spinner
                    // are always restored.
                    btn_finalizar.IsEnabled = true; btn_finalizar.Text = "Finalizar"; act_load.IsRunning = false;
                }
            }
        }

        /// <summary>
        /// The connection lives while the page is on screen: made when it appears, released when
        /// it leaves.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            conex = new ConexFB();
        }

        /// <summary>
        /// Releases the connection created in OnAppearing, and the next appearance creates a new
        /// one.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            conex.Dispose();
        }

        /// <summary>
        /// Returns true when payment succeeds or a free booking is allowed, after a one-second
        /// pause. It returns false on low balance, unsupported or failed billing, a cancelled
        /// purchase or a repeat free booking. Tier -1 is the free path.
        /// </summary>
        async Task<Boolean> ComprarServico(int precoId)
        {
            if (precoId != -1)
            {
                // Paying from the balance deducts the tier's price without using the store.
                if (chk_saldo.IsChecked)
                {
                    double valor = new Constants().CalculaPreco(precoId);

                    if (App.UserSaldo >= valor)
                    {
                        // The charge is a negative credit on the user's account, keyed by the
                        // stored email with dots replaced by dashes. If no email is stored, the
                        // key is built from an empty string.
                        await conex.ColocarCreditoUser(valor * -1, Preferences.Get("emailuser", "").Replace(".", "-"));
                    }
                    else
                    {
                        await DisplayAlert("Saldo ZALVEBEX Insuficiente", "Para adicionar mais créditos, vá em 'Minha Conta' na página inicial e clique em 'Adicionar Crédito'.", "OK");
                        return false;
                    }
                }
                else
                {
                    InAppBillingProduct product = null;

                    // With billing unsupported or disconnected, it returns false before any charge
                    // is made.
                    if (!CrossInAppBilling.IsSupported)
                        return false;
                    var billing = CrossInAppBilling.Current;
                    try
                    {
                        var connected = await billing.ConnectAsync(ItemType.InAppPurchase);
                        if (!connected)
                        {
                            return false;
                        }
                        var productIdsToQuery = Constants.ProductIds();

                        var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIdsToQuery);

                        // This relies on the store returning products in the same order as the
                        // tier numbers, so tier 3 picks the fourth product returned.
                        product = items.ElementAt(precoId);
                        var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

                        // Earlier purchases that were bought but not yet consumed are consumed
                        // first, so the same consumable product can be bought again.
                        for (int i = 0; i < purchases.Count(); ++i)
                        {
                            // If any previous purchase was not consumed, then we consume it here.
                            if (purchases.ElementAt(i).ConsumptionState == ConsumptionState.NoYetConsumed && purchases.ElementAt(i).State == PurchaseState.Purchased)
                                await billing.ConsumePurchaseAsync(purchases.ElementAt(i).ProductId, purchases.ElementAt(i).PurchaseToken);
                        }


                        // Launch the purchase flow.
                        var purchase = await billing.PurchaseAsync(product.ProductId, ItemType.InAppPurchase, Guid.NewGuid().ToString());

                        // No purchase object means the user cancelled or the store declined, so
                        // the booking is not saved.
                        if (purchase == null)
                        {
                            await DisplayAlert("Aviso", "Compra não efetuada. Verifique sua forma de pagamento na loja." + "\nObrigado.", "OK");
                            return false;
                        }
                        else
                        {
                            // Notify the user that the purchase succeeded, then consume it.
                            await DisplayAlert("Mensagem", "Compra efetuada com sucesso!" + "\nAguarde a finalização do agendamento.", "OK");
                            // Consuming right after success lets the same tier be bought for the
                            // next booking.
                            await billing.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                        }
                    }
                    catch (InAppBillingPurchaseException purchaseEx)
                    {
                        // Only billing purchase exceptions are caught and shown here; any other
                        // exception passes to the caller after the finally block disconnects.
                        await DisplayAlert("Ocorreu um erro!", purchaseEx.Message, "OK");
                        return false;
                    }
                    finally
                    {
                        // Disconnects on every exit from the try block, including the early return
                        // when connecting fails.
                        await billing.DisconnectAsync();
                    }
                }
            }
            else
            {
                // True when the user already has at least one booking with this service, which
                // uses up the free first session.
                bool grat = (await conex.ListMyMatchServices()).Where(c => c.IdService == service.IdService).Count() > 0;
                // Only the 10-minute option is refused here. A free tier with any other length
                // falls through and returns true.
                if (pck_tempoAtend.SelectedIndex == 0 && grat)
                {
                    await DisplayAlert("Mensagem", "O agendamento grátis por 10 minutos só é válido para a primeira vez com este profissional.\nPor favor, selecione outro tempo de atendimento. Obrigado", "OK");
                    return false;
                }
            }
            await Task.Delay(1000);
            return true;
        }
        /// <summary>
        /// Ticking balance unticks card and the reverse, but only while the card box is enabled, so
        /// on iOS the balance box leaves it alone.
        /// </summary>
        private void chk_saldo_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (chk_cartao.IsEnabled)
            {
                chk_cartao.IsChecked = !e.Value;
            }
        }

        /// <summary>
        /// Mirrors the other handler so that exactly one payment method is ticked.
        /// </summary>
        private void chk_cartao_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            chk_saldo.IsChecked = !e.Value;
        }
    }
}
