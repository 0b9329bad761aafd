/*
 * Tests the client's path through the app: the category list, the cards page with its search and
 * distance filter, the service page, the booking page with its validation alerts, and the
 * my-bookings tabs with cancelling and rating. Each test body runs on the app's main thread
 * through NoApp. It first seeds data with Conta, Gravar and Agendar, then opens the app and drives
 * the views it finds by name on the visible page. Order matters: Gravar and Agendar save as
 * whichever account the last Conta stored, so the professional's account comes first and the
 * client's replaces it before AbrirApp. Results are read from alerts, the captured console output
 * and ConexFB queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;
using ZALVEBEX.Models;
using ZALVEBEX.Pages;

namespace ZALVEBEX.Tests
{
    /// <summary>Trabalhos 5 a 8: o caminho do cliente, da categoria ao agendamento.</summary>
    public class TestesCliente : NoAparelho
    {
        /// <summary>
        /// Two days ahead at 10:00, so it is always later than the booking lead time that
        /// Finalizar_recusa checks with its "30 minutos" alert.
        /// </summary>
        static readonly DateTime Dia = DateTime.Today.AddDays(2).AddHours(10);

        /// <summary>
        /// Needs the start page to be visible, because the lookup is by name on Tela. Setting
        /// SelectedItem to the category string is what makes the app navigate, and the method
        /// returns once CardsPage is shown.
        /// </summary>
        async Task<CardsPage> AbrirCategoria(int categoria)
        {
            V<ListView>("lst_categorias").SelectedItem = Constants.LISTA_PROFISSIONAIS[categoria];
            return await AteTela<CardsPage>();
        }

        [Fact]
        public void Categoria_mostra_os_ativos_busca_limpa_e_abre_o_servico()
        {
            // Of the four services, only Ana and Bruno are both active and in category 0. Caio is
            // inactive and Davi is in category 3, so two cards are expected.
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                await Gravar(NovoServico("Ana Souza", "Terapia de casal"));
                await Gravar(NovoServico("Bruno Lima", "Ansiedade"));
                var inativo = NovoServico("Caio Reis", "Luto");
                inativo.Ativo = false;
                await Gravar(inativo);
                await Gravar(NovoServico("Davi Rocha", "Direito civil", 3));
                await AbrirApp();

                await AbrirCategoria(0);
                var cartoes = V<StackLayout>("lay_cards").Children;
                var busca = V<SearchBar>("searchbar");
                // Buscar sem ter digitado, antes de os cartões chegarem, mostra cada um uma vez.
                busca.OnSearchButtonPressed();
                // This is a fixed wait rather than Ate, which would pass as soon as two cards
                // appeared and could miss a duplicate added later.
                await Task.Delay(2500);
                Assert.Equal(2, cartoes.Count);

                busca.Text = "Ansiedade";
                busca.OnSearchButtonPressed();
                // Waits until the search has narrowed the list to the one card whose specialty
                // matches.
                await Ate(() => cartoes.Count == 1, "o cartão achado");
                // Clearing the text without pressing search is expected to bring back both cards.
                busca.Text = "";
                await Ate(() => cartoes.Count == 2, "a lista de volta");

                // Relies on the second card being Bruno's, which the page's BindingContext check
                // then confirms.
                Descendentes(cartoes[1]).OfType<Button>().Single(b => b.Text == "Ver Mais").SendClicked();
                var pagina = await AteTela<ServicePage>();
                Assert.Equal("Bruno Lima", ((ServiceModel)pagina.BindingContext).NomeCompleto);
            });
        }

        [Fact]
        public void Com_a_localizacao_so_ficam_os_de_ate_20_km_e_sem_resultado_avisa()
        {
            // Set inside the test because the base constructor clears ZALVEBEX_LOCATION, and it
            // must be set before AbrirApp reads it.
            Environment.SetEnvironmentVariable("ZALVEBEX_LOCATION", "-23.5505,-46.6333");
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var perto = NovoServico("Ana Souza", "Terapia");
                (perto.GPSLat, perto.GPSLon) = (-23.62, -46.70);
                var longe = NovoServico("Bruno Lima", "Ansiedade");
                (longe.GPSLat, longe.GPSLon) = (-22.90, -43.17);
                await Gravar(perto);
                await Gravar(longe);
                await AbrirApp();

                await AbrirCategoria(0);
                var cartoes = V<StackLayout>("lay_cards").Children;
                // Ana's coordinates are roughly 10 km from the location set above, while Bruno's
                // are several hundred kilometres away, so only her card stays within the 20 km
                // limit.
                await Ate(() => cartoes.Count == 1, "um cartão");
                Assert.Contains(Descendentes(cartoes[0]).OfType<Label>(), l => l.Text == "Ana Souza");

                var busca = V<SearchBar>("searchbar");
                busca.Text = "Bruno";
                busca.OnSearchButtonPressed();
                // Bruno matches the text but was filtered out by distance, so the page shows a
                // single Label instead of any card.
                await Ate(() => cartoes.Count == 1 && cartoes[0] is Label, "o aviso");
                Assert.Equal("Sem resultados na pesquisa", ((Label)cartoes[0]).Text);
            });
        }

        [Fact]
        public void Servico_mostra_precos_idade_e_disponibilidade_e_abre_redes_mapa_e_diploma()
        {
            NoApp(async () =>
            {
                await Conta("cli@exemplo.com");
                var s = NovoServico("Ana Souza", "Terapia");
                // Born 30 years and 10 days ago, so the birthday has already passed this year and
                // the age shown is 30.
                s.DataNasc = DateTime.Today.AddYears(-30).AddDays(-10);
                s.IdInsta = "ana.terapia";
                s.Opinioes = "'Ótima'\n";
                s.UrlImgDipl = "file:///tmp/diploma.jpg";
                await AbrirApp();
                await Tela.Navigation.PushAsync(new ServicePage(s));
                await AteTela<ServicePage>();

                // Price indexes 1 and 2 from NovoServico give these two values. Preco90minIndx
                // keeps its default, and the 90-minute frame is expected to be hidden.
                Assert.Equal("R$ 11,99", V<Label>("lbl_preco30").Text);
                Assert.Equal("R$ 34,99", V<Label>("lbl_preco60").Text);
                Assert.False(V<Frame>("frm_90min").IsVisible);
                Assert.Equal("30", V<Span>("txt_idade").Text);
                // Both availability indexes are 0 in NovoServico, which gives the two texts joined
                // here.
                Assert.Equal("Qualquer horário, Todos os dias.", V<Span>("txt_dispHora").Text + V<Span>("txt_dispDia").Text);
                // Only IdInsta is set, so the Facebook button is hidden and the Instagram one
                // writes its link to the output.
                Assert.False(V<ImageButton>("btn_facebook").IsVisible);

                V<ImageButton>("btn_instagram").SendClicked();
                await Ate(() => Saida.Contains("https://www.instagram.com/ana.terapia"), "o Instagram");

                V<ImageButton>("btn_mapa").SendClicked();
                // With no GPS coordinates the map button only raises an alert. Setting them
                // afterwards on the same object the page holds shows that the page reads them at
                // click time.
                await AteAlerta("Endereço indisponível");
                (s.GPSLat, s.GPSLon) = (-23.55, -46.63);
                V<ImageButton>("btn_mapa").SendClicked();
                await Ate(() => Saida.Contains("-23"), "o mapa");

                V<ImageButton>("btn_Dipl").SendClicked();
                var diploma = await AteTela<DiplomaPage>();
                Assert.Equal("Diploma/Certificado", diploma.Title);
                var zoom = Descendentes(diploma).OfType<PinchToZoomContainer>().Single();
                var pinca = (IPinchGestureController)zoom.GestureRecognizers.OfType<PinchGestureRecognizer>().Single();
                // Simulates a pinch that starts at the centre and scales by 1.5, which must
                // enlarge the diploma image.
                pinca.SendPinchStarted(zoom, new Point(0.5, 0.5));
                pinca.SendPinch(zoom, 1.5, new Point(0.5, 0.5));
                Assert.True(V<Image>("img_DiplToZoom").Scale > 1);
                await diploma.Navigation.PopAsync();

                // The profile photo opens the same DiplomaPage type, told apart by its title.
                Tocar(V<Image>("img_Perfil"));
                Assert.Equal("Foto do Perfil", (await AteTela<DiplomaPage>()).Title);
            });
        }

        /// <summary>
        /// Goes from the service page to booking through btn_agendar. The Pausa leaves time for the
        /// booking page to finish loading before fields are set.
        /// </summary>
        async Task<MatchServicePage> AbrirAgendamento(ServiceModel s)
        {
            await Tela.Navigation.PushAsync(new ServicePage(s));
            await AteTela<ServicePage>();
            V<Button>("btn_agendar").SendClicked();
            var pagina = await AteTela<MatchServicePage>();
            await Pausa();
            return pagina;
        }

        /// <summary>
        /// tempo indexes the duration list in the same order as Agendar's minutes, so 0 is 10
        /// minutes, 1 is 30 and 3 is 90.
        /// </summary>
        void Quando(int tempo, DateTime inicio)
        {
            V<Picker>("pck_tempoAtend").SelectedIndex = tempo;
            V<DatePicker>("date_dataInicAtend").Date = inicio.Date;
            V<TimePicker>("time_horaInicAtend").Time = inicio.TimeOfDay;
        }

        /// <summary>
        /// Waiting for the button to be enabled again lets the next attempt in the same test click
        /// it.
        /// </summary>
        async Task Finalizar(string alerta)
        {
            V<Button>("btn_finalizar").SendClicked();
            await AteAlerta(alerta);
            await Ate(() => V<Button>("btn_finalizar").IsEnabled, "Finalizar de volta");
        }

        [Fact]
        public void Agendar_paga_com_o_saldo_grava_notifica_e_abre_o_whatsapp()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                await Conta("cli@exemplo.com");
                await AbrirApp();
                // The new client account is expected to receive a bonus balance of 20.
                await Ate(() => App.UserSaldo == 20, "o saldo com o bônus");

                await AbrirAgendamento(s);
                V<Entry>("txt_nome").Text = "Carla";
                Quando(1, Dia);
                Assert.Equal("R$ 11,99", V<Label>("lbl_preco").Text);
                V<Button>("btn_finalizar").SendClicked();
                await AteTela<StartPage>();

                Assert.Contains(Alertas, a => a.StartsWith("Parabéns"));
                Assert.Contains("[Notificação]", Saida);
                Assert.Contains("+5511999990000", Saida);
                Assert.Contains("Carla", Saida);
                var conex = await Conex();
                var m = Assert.Single(await conex.ListMatchServices(s.IdService));
                // A 30-minute booking at Dia ends at Dia plus 30 minutes, and the email comes from
                // the stored client account.
                Assert.Equal(("R$ 11,99", Dia, Dia.AddMinutes(30), "cli@exemplo.com", "Agendado"), (m.ValorPago, m.DataIniParaAtend, m.DataFimParaAtend, m.EmailCliente, m.Status));
                Assert.Single(await conex.ListMyMatchServices());
                // Paid from the balance: 20 − 11.99 = 8.01, compared to 2 decimals.
                Assert.Equal(8.01, await conex.ConsultarCreditoUser(), 2);
                // Booking also increments the service's 30-minute counter, from 0 to 1.
                Assert.Equal(1, (await conex.SelectService(s.IdService, Constants.LISTA_PROFISSIONAIS[0])).NAtend30min);
            });
        }

        [Fact]
        public void Data_mais_proxima_pula_o_horario_ja_agendado()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                // This 90-minute booking starts 20 minutes from now, so it ends about 110 minutes
                // from now.
                var ocupado = await Agendar(s, DateTime.Now.AddMinutes(20), 3, "R$ 230,00");
                await Conta("cli@exemplo.com");
                await AbrirApp();

                await AbrirAgendamento(s);
                V<Picker>("pck_tempoAtend").SelectedIndex = 1;
                V<Button>("btn_dataproxima").SendClicked();
                // The search is done only when the button is enabled again and the loading
                // indicator has stopped, which can take up to 30 s.
                await Ate(() => V<Button>("btn_dataproxima").IsEnabled && !V<ActivityIndicator>("act_load").IsRunning, "a busca", 30);
                var achada = V<DatePicker>("date_dataInicAtend").Date.Date + V<TimePicker>("time_horaInicAtend").Time;
                // The nearest free 30-minute start must land right at the end of the occupied
                // booking, allowing up to 5 minutes after it.
                Assert.InRange(achada, ocupado.DataFimParaAtend.AddSeconds(-1), ocupado.DataFimParaAtend.AddMinutes(5));
            });
        }

        [Fact]
        public void Finalizar_recusa_sem_antecedencia_com_conflito_gratis_repetido_sem_saldo_e_loja_sem_pagamento()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var caro = NovoServico("Ana Souza", "Terapia");
                // Index 7 is what makes the 90-minute price R$ 230,00, more than the bonus balance
                // of 20.
                caro.Preco90minIndx = 7;
                var s = await Gravar(caro);
                await Conta("cli@exemplo.com");
                // The client already has a free 10-minute booking at Dia. The attempts below
                // check, in order: a start too soon, an overlap with this booking at Dia+5 while
                // it runs until Dia+10, a second free booking, a balance too low, and a card
                // payment that does not go through.
                await Agendar(s, Dia, 0, "Grátis");
                await AbrirApp();
                await Ate(() => App.UserSaldo == 20, "o saldo com o bônus");
                await AbrirAgendamento(s);
                V<Entry>("txt_nome").Text = "Carla";

                Quando(0, DateTime.Now.AddMinutes(10));
                await Finalizar("daqui a 30 minutos pelo menos");
                Quando(0, Dia.AddMinutes(5));
                await Finalizar("Conflito de agenda");
                Quando(0, Dia.AddHours(2));
                await Finalizar("só é válido para a primeira vez");
                Quando(3, Dia.AddHours(2));
                Assert.Equal("R$ 230,00", V<Label>("lbl_preco").Text);
                await Finalizar("Saldo ZALVEBEX Insuficiente");
                // Ticking the card box must untick the balance box, so the last attempt goes
                // through card payment.
                V<CheckBox>("chk_cartao").IsChecked = true;
                Assert.False(V<CheckBox>("chk_saldo").IsChecked);
                await Finalizar("Compra não efetuada");

                // None of the refused attempts saved anything, and the page stays open.
                Assert.Single(await (await Conex()).ListMatchServices(s.IdService));
                Assert.IsType<MatchServicePage>(Tela);
            });
        }

        [Fact]
        public void Meus_agendamentos_separa_cancela_com_reembolso_e_avalia_uma_vez()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                await Conta("cli@exemplo.com");
                await Agendar(s, Dia, 1, "R$ 11,99");
                await Agendar(s, Dia.AddDays(1), 0, "Grátis");
                // Status indexes 1 and 3 put these past bookings in the completed tab as
                // "Atendido" and "Cancelado". The two future ones land in the scheduled tab.
                await Agendar(s, Dia.AddDays(-5), 2, "R$ 34,99", 1);
                await Agendar(s, Dia.AddDays(-6), 1, "R$ 11,99", 3);
                await AbrirApp();
                await Ate(() => App.UserSaldo == 20, "o saldo com o bônus");
                V<Button>("btn_agendados").SendClicked();
                await Ate(() => ((NavigationPage)Application.Current.MainPage).CurrentPage is ServicesToMePage, "as abas");
                var abas = (TabbedPage)((NavigationPage)Application.Current.MainPage).CurrentPage;
                var agendados = abas.FindByName<ListView>("lst_agend");
                var concluidos = abas.FindByName<ListView>("lst_concl");
                await Ate(() => agendados.ItemsSource != null, "as listas");
                var marcados = agendados.ItemsSource.Cast<MatchServiceModel>().ToList();
                Assert.Equal(new[] { "R$ 11,99", "Grátis" }, marcados.Select(m => m.ValorPago));
                var feitos = concluidos.ItemsSource.Cast<MatchServiceModel>().ToList();
                Assert.Equal(new[] { "Atendido", "Cancelado" }, feitos.Select(m => m.Status));

                // Declines only alerts whose title starts with this text and accepts the rest, so
                // the prompt for marcados[0] is accepted and that booking is cancelled.
                Responder = a => !a.Title.StartsWith("Serviço Agendado de 10");
                agendados.SelectedItem = marcados[0];
                await AteAlerta("Agendamento cancelado.");
                var conex = await Conex();
                // Half the price is refunded: 20 + 11.99 / 2 = 25.995, compared to 3 decimals.
                Assert.Equal(20 + 11.99 / 2, await conex.ConsultarCreditoUser(), 3);
                // The booking seeded as cancelled plus the one cancelled just now.
                Assert.Equal(2, (await conex.ListMyMatchServices()).Count(m => m.Status == "Cancelado"));
                // Escolhido de novo, o já cancelado só avisa: nada de segundo reembolso.
                agendados.SelectedItem = marcados[1];
                // Selecting marcados[1] first makes this a real change of SelectedItem, so the
                // selection of marcados[0] is handled again.
                agendados.SelectedItem = marcados[0];
                await AteAlerta("Este atendimento foi cancelado.");
                Assert.Equal(20 + 11.99 / 2, await conex.ConsultarCreditoUser(), 3);

                // The completed list belongs to the second tab, which is brought forward before
                // its item is selected.
                abas.CurrentPage = abas.Children[1];
                concluidos.SelectedItem = feitos[0];
                await Ate(() => abas.FindByName<Grid>("lay_DialogActionsAgend").IsVisible, "a avaliação");
                abas.FindByName<Slider>("slid_avaliacao").Value = 4;
                abas.FindByName<Entry>("txt_opiniao").Text = "Muito boa";
                abas.FindByName<Button>("btn_enviar").SendClicked();
                await Ate(() => !abas.FindByName<Grid>("lay_DialogActionsAgend").IsVisible, "o envio");
                var avaliado = await conex.SelectService(s.IdService, Constants.LISTA_PROFISSIONAIS[0]);
                // The service had no earlier rating, so it takes the single value 4, and the
                // comment is stored in quotes like the seeded Opinioes.
                Assert.Equal(4, avaliado.Rate);
                Assert.Contains("'Muito boa'", avaliado.Opinioes);

                concluidos.SelectedItem = feitos[1];
                // The count must reach 2 because an alert with the same text was already raised
                // for marcados[0] above.
                await Ate(() => Alertas.Count(a => a.Contains("Este atendimento foi cancelado.")) == 2, "o aviso do cancelado");
                concluidos.SelectedItem = feitos[0];
                // Selecting the booking that was already rated only shows this warning.
                await AteAlerta("Você já completou sua avaliação");
            });
        }
    }
}
