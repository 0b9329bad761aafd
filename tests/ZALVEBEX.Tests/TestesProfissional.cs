/*
 * Drives the professional side of the app: registering a service with photos, location and blocked
 * days, managing Meus Serviços, marking bookings as attended, cancelled or rescheduled, and
 * changing the account password. Helpers open the registration page, fill every required field and
 * add blocked periods, so each test varies only what it checks. The tests then read the stored
 * data back through ConexFB, including counters, credit and the pointer list under the user node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using ZALVEBEX.Models;
using ZALVEBEX.Pages;

namespace ZALVEBEX.Tests
{
    /// <summary>Trabalhos 9 a 12: o profissional e a conta.</summary>
    public class TestesProfissional : NoAparelho
    {
        /// <summary>
        /// Two days after today at 10:00, which keeps bookings and blocked days in the future.
        /// </summary>
        static readonly DateTime Dia = DateTime.Today.AddDays(2).AddHours(10);

        async Task AbrirCadastro()
        {
            // Directory.CreateDirectory runs first because File.WriteAllBytes fails when the
            // folder is missing; ZALVEBEX_PHOTO then points at this small file before the app
            // opens.
            var foto = Path.Combine(Dados, "foto.jpg");
            Directory.CreateDirectory(Dados);
            File.WriteAllBytes(foto, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            Environment.SetEnvironmentVariable("ZALVEBEX_PHOTO", foto);
            await Conta("pro@exemplo.com");
            await AbrirApp();
            V<Button>("btn_cadastrar").SendClicked();
            await AteTela<ServiceRegisterPage>();
            await Pausa();
        }

        /// <summary>
        /// Fills every field the page requires; the picker choices 0, 1 and 1 later read back as
        /// category 0, DispDiasIndex 1 and DispHoraIndex 1.
        /// </summary>
        static void Preencher()
        {
            Tocar(V<Image>("img_fotoperfil"));
            Tocar(V<Image>("img_fotodiploma"));
            V<Entry>("txt_nomecompleto").Text = "Ana Souza";
            V<Entry>("txt_especialidade").Text = "Terapia de casal";
            V<Editor>("txt_descricao").Text = "Sessões online.";
            V<Entry>("txt_emailpaypal").Text = "ana@exemplo.com";
            V<Entry>("txt_whatscode1").Text = "+55";
            V<Entry>("txt_whatscode3").Text = "11988887777";
            V<Picker>("pck_atuacao").SelectedIndex = 0;
            V<Picker>("pck_diasatend").SelectedIndex = 1;
            V<Picker>("pck_horaatend").SelectedIndex = 1;
        }

        static DatePicker[] AdicionarPeriodo(DateTime de, DateTime ate)
        {
            V<Button>("btn_addperiodo").SendClicked();
            // The new period's start and end are the last two DatePickers in lay_periodosexcl.
            var datas = Descendentes(V<StackLayout>("lay_periodosexcl")).OfType<DatePicker>().TakeLast(2).ToArray();
            datas[0].Date = de;
            datas[1].Date = ate;
            return datas;
        }

        [Fact]
        public void Cadastrar_servico_grava_na_categoria_e_em_meus_servicos()
        {
            // The lambda returns false only for the alert titled Imagem para Cadastro and true for
            // every other, such as the address confirmation.
            Responder = a => a.Title != "Imagem para Cadastro";
            Environment.SetEnvironmentVariable("ZALVEBEX_LOCATION", "-23.5505,-46.6333");
            // Address parts are separated by semicolons; the saved coordinates must match
            // ZALVEBEX_LOCATION, and the confirmation alert must name São Paulo.
            Environment.SetEnvironmentVariable("ZALVEBEX_ADDRESS", "Brasil;SP;São Paulo;Sé;Praça da Sé");
            NoApp(async () =>
            {
                await AbrirCadastro();
                Preencher();
                V<CheckBox>("chkbx_allowgps").IsChecked = true;
                // Turning on swt_preco2 shows frm_preco2; index 2 in the 30-minute picker is
                // stored as Preco30minIndx 2, while the 60-minute price, left unpicked, is stored
                // as -1.
                V<Switch>("swt_preco2").IsToggled = true;
                Assert.True(V<Frame>("frm_preco2").IsVisible);
                V<Picker>("pck_preco30min").SelectedIndex = 2;
                V<Button>("btn_adddia").SendClicked();
                // btn_adddia adds one DatePicker to lay_diasexcl, and its date becomes the single
                // excluded day.
                V<StackLayout>("lay_diasexcl").Children.OfType<DatePicker>().Single().Date = Dia.Date.AddDays(3);
                AdicionarPeriodo(Dia.Date.AddDays(10), Dia.Date.AddDays(12));
                // Uma foto que não sobe é uma falha; tentar de novo grava os dias e o período uma vez só.
                var bloqueio = Path.Combine(Dados, "storage");
                // While a file named storage sits in Dados, the first press is expected to fail;
                // the test waits for btn_continuar to come back enabled before removing the file
                // and pressing again.
                File.WriteAllText(bloqueio, "");
                V<Button>("btn_continuar").SendClicked();
                await AteAlerta("Ocorreu uma falha no cadastro do seu serviço!");
                await Ate(() => V<Button>("btn_continuar").IsEnabled, "Continuar de volta");
                File.Delete(bloqueio);
                V<Button>("btn_continuar").SendClicked();
                await AteAlerta("Seu serviço foi cadastrado com sucesso!");
                await AteTela<StartPage>();
                Assert.Contains(Alertas, a => a.StartsWith("Salvar este Endereço de Trabalho?") && a.Contains("São Paulo"));

                var conex = await Conex();
                var s = Assert.Single(await conex.ListServices(Constants.LISTA_PROFISSIONAIS[0]));
                // Ana is expected as the nickname of Ana Souza, and the service starts active with
                // the indexes set in Preencher.
                Assert.Equal(("Ana", "Terapia de casal", 2, -1, 1, 1, true), (s.Apelido, s.Especialidade, s.Preco30minIndx, s.Preco60minIndx, s.DispDiasIndex, s.DispHoraIndex, s.Ativo));
                Assert.Equal((true, -23.5505, -46.6333), (s.PermitGPS, s.GPSLat, s.GPSLon));
                // The profile photo gets a file URL and the diploma some URL, while the logo,
                // never picked, has none.
                Assert.StartsWith("file://", s.UrlImgPerfil);
                Assert.NotNull(s.UrlImgDipl);
                Assert.Null(s.UrlImgLogo);
                Assert.Equal(new[] { Dia.Date.AddDays(3) }, s.DiasExcluidos);
                Assert.Equal(s.IdService, Assert.Single(await conex.ListMyServices()).IdService);
                var periodo = Assert.Single(await conex.ListPeriodosExcl(s));
                // The end of a period is stored at 23:59 of its last day, so picking Dia+12 saves
                // Dia+12 23:59 and blocks that whole day.
                Assert.Equal(new[] { Dia.Date.AddDays(10), Dia.Date.AddDays(12).AddHours(23).AddMinutes(59) }, periodo);
            });
        }

        [Fact]
        public void Cadastrar_servico_recusa_campos_vazios_e_periodo_que_termina_antes_de_comecar()
        {
            NoApp(async () =>
            {
                await AbrirCadastro();
                V<Button>("btn_continuar").SendClicked();
                await AteAlerta("Por favor, preencha todos os campos obrigatórios.");
                Preencher();
                // An end two days before the start must be refused, with the button back on and
                // nothing saved.
                AdicionarPeriodo(Dia.Date.AddDays(12), Dia.Date.AddDays(10));
                V<Button>("btn_continuar").SendClicked();
                await AteAlerta("Período de Não Atendimento Inválido!");
                Assert.True(V<Button>("btn_continuar").IsEnabled);
                Assert.Empty(await (await Conex()).ListMyServices());
            });
        }

        async Task<MyServicesPage> AbrirMeusServicos(int quantos)
        {
            V<Button>("btn_meusservicos").SendClicked();
            var pagina = await AteTela<MyServicesPage>();
            // The header reading Total cadastrados followed by the expected count is the sign that
            // the list has loaded.
            await Ate(() => (V<ListView>("lst_services").Header as string) == "Total cadastrados: " + quantos, "a lista", 30);
            return pagina;
        }

        [Fact]
        public void Meus_servicos_conta_desativa_edita_e_exclui()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                await Gravar(NovoServico("Ana Souza", "Terapia"));
                var bruno = await Gravar(NovoServico("Bruno Lima", "Ansiedade"));
                await AbrirApp();
                await AbrirMeusServicos(2);
                var lista = V<ListView>("lst_services");

                V<Button>("btn_editar").SendClicked();
                // Editar with no selection raises a warning instead of opening the page.
                await AteAlerta("Ops!: Selecione um dos serviços.");

                var ana = lista.ItemsSource.Cast<ServiceModel>().First();
                lista.SelectedItem = ana;
                // Selecting a service binds the page to that same ServiceModel instance.
                await Ate(() => Tela.BindingContext == ana, "o serviço escolhido");
                // Flipping the switch in the first cell changes ana.Ativo at once, but only
                // btn_statusServ stores it.
                Descendentes(((ViewCell)lista.TemplatedItems[0]).View).OfType<Switch>().Single().IsToggled = false;
                Assert.False(ana.Ativo);
                V<Button>("btn_statusServ").SendClicked();
                await AteAlerta("Concluído: Serviço Atualizado com sucesso");
                var conex = await Conex();
                Assert.False((await conex.ListServices(Constants.LISTA_PROFISSIONAIS[0])).Single(s => s.NomeCompleto == "Ana Souza").Ativo);

                V<Button>("btn_editar").SendClicked();
                await AteTela<ServiceRegisterPage>();
                Assert.Equal("Ana Souza", V<Entry>("txt_nomecompleto").Text);
                // The edit page is filled from the chosen service, including its price switch and
                // its 30-minute picker.
                Assert.True(V<Switch>("swt_preco2").IsToggled);
                Assert.Equal(1, V<Picker>("pck_preco30min").SelectedIndex);
                Assert.Same(ana, new ServiceRegisterPage(Tela, ana).BindingContext);
                await Tela.Navigation.PopAsync();

                await AteTela<MyServicesPage>();
                // Returning reloads the list, so the test waits for two items and no refresh, then
                // picks Ana again by name from the current items.
                await Ate(() => lista.ItemsSource.Cast<ServiceModel>().Count() == 2 && !lista.IsRefreshing, "a lista de novo", 30);
                lista.SelectedItem = lista.ItemsSource.Cast<ServiceModel>().Single(s => s.NomeCompleto == "Ana Souza");
                V<Button>("btn_excluir").SendClicked();
                await Ate(() => lista.ItemsSource.Cast<ServiceModel>().Count() == 1, "a exclusão");
                Assert.DoesNotContain(await conex.ListServices(Constants.LISTA_PROFISSIONAIS[0]), s => s.NomeCompleto == "Ana Souza");
                // Em Meus Serviços fica só o ponteiro do Bruno, e um serviço novo entra depois dele.
                var ponteiros = await conex.client.Child("ZALVEBEX").Child("Users").Child("pro@exemplo-com").Child("MyServices").OnceSingleAsync<List<string[]>>();
                Assert.Equal(new[] { bruno.IdService }, ponteiros.Select(p => p[0]));
                await Gravar(NovoServico("Caio Reis", "Luto"));
                Assert.Equal(new[] { "Bruno Lima", "Caio Reis" }, (await conex.ListMyServices()).Select(s => s.NomeCompleto));
            });
        }

        [Fact]
        public void Agendamentos_do_profissional_atende_cancela_e_salva_ganhos_e_reembolso()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                await Conta("cli@exemplo.com");
                // The later day is booked first, as type 1, and the earlier day second, as type 2,
                // so the page order can differ from booking order.
                await Agendar(s, Dia.AddDays(1), 1, "R$ 11,99");
                await Agendar(s, Dia, 2, "R$ 34,99");
                await Conta("pro@exemplo.com");
                await AbrirApp();
                await AbrirMeusServicos(1);
                V<ListView>("lst_services").SelectedItem = V<ListView>("lst_services").ItemsSource.Cast<ServiceModel>().Single();
                Tocar(V<Label>("lbl_agend"));
                await AteTela<AgendamentosPage>();
                var lista = V<ListView>("lst_agend");
                await Ate(() => lista.ItemsSource != null, "os agendamentos");
                var matches = lista.ItemsSource.Cast<MatchServiceModel>().ToList();
                // The page lists bookings by start time, with the earlier day first although it
                // was booked second.
                Assert.Equal(new[] { Dia, Dia.AddDays(1) }, matches.Select(m => m.DataIniParaAtend));

                lista.SelectedItem = matches[0];
                // Selecting a booking shows its details, and type 2 shows as 60 minutes.
                await AteAlerta("Dados do Atendimento: Tempo de Atendimento\n60 minutos\n\nNome do Cliente\nCarla");
                V<Button>("btn_atendido").SendClicked();
                await Ate(() => matches[0].Status == "Atendido", "atendido");
                // Um já atendido ou cancelado não se atende nem se cancela de novo; sair da seleção não quebra a página.
                V<Button>("btn_atendido").SendClicked();
                V<Button>("btn_cancelar").SendClicked();
                lista.SelectedItem = null;
                lista.SelectedItem = matches[1];
                V<Button>("btn_cancelar").SendClicked();
                await Ate(() => matches[1].Status == "Cancelado", "cancelado");
                // Presses after cancelling must leave Cancelado in place, as the saved statuses
                // below confirm.
                V<Button>("btn_cancelar").SendClicked();
                V<Button>("btn_atendido").SendClicked();
                V<Button>("btn_salvar").SendClicked();
                await AteTela<MyServicesPage>();

                var conex = await Conex();
                var salvos = await conex.ListMatchServices(s.IdService);
                Assert.Equal(new[] { "Atendido", "Cancelado" }, salvos.OrderBy(m => m.DataIniParaAtend).Select(m => m.Status));
                var servico = await conex.SelectService(s.IdService, Constants.LISTA_PROFISSIONAIS[0]);
                // Only the attended booking counts toward the payable and paid totals, 34.99 each,
                // while the cancelled one adds to NAtendCanc.
                Assert.Equal((1, 1, 34.99, 34.99), (servico.NAtendTotal, servico.NAtendCanc, servico.ValorPagar, servico.ValorTotalPago));
                await Conta("cli@exemplo.com");
                // Back as the client, the credit is expected to be 11.99, the price of the
                // cancelled booking.
                Assert.Equal(11.99, await (await Conex()).ConsultarCreditoUser(), 3);
            });
        }

        [Fact]
        public void Adiar_recusa_horario_ocupado_e_reagenda_num_livre()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                // Both bookings are type 2, one hour each, at 10:00 on two days in a row.
                await Agendar(s, Dia, 2, "R$ 34,99");
                await Agendar(s, Dia.AddDays(1), 2, "R$ 34,99");
                await AbrirApp();
                var matches = await (await Conex()).ListMatchServices(s.IdService);
                // The page is pushed directly with the stored bookings, skipping Meus Serviços.
                await Tela.Navigation.PushAsync(new AgendamentosPage(new ObservableCollection<MatchServiceModel>(matches), s, "Atendimentos Agendados"));
                await AteTela<AgendamentosPage>();
                var lista = V<ListView>("lst_agend");
                await Ate(() => lista.ItemsSource != null, "os agendamentos");
                var primeiro = lista.ItemsSource.Cast<MatchServiceModel>().First();
                lista.SelectedItem = primeiro;

                V<Button>("btn_adiar").SendClicked();
                V<DatePicker>("date_adia").Date = Dia.Date.AddDays(1);
                // 10:30 on the next day falls inside the other booking, which runs from 10:00 to
                // 11:00, so it must be refused as a conflict.
                V<TimePicker>("time_adia").Time = Dia.TimeOfDay.Add(TimeSpan.FromMinutes(30));
                V<Button>("btn_agendar").SendClicked();
                await AteAlerta("Conflito de agenda");
                V<TimePicker>("time_adia").Time = Dia.TimeOfDay.Add(TimeSpan.FromHours(3));
                V<Button>("btn_agendar").SendClicked();
                await AteAlerta("Atendimento Reagendado com sucesso.");
                // At 13:00 the slot is free; the booking keeps its one-hour length, ending at
                // 14:00, and becomes Reagendado.
                Assert.Equal(("Reagendado", Dia.AddDays(1).AddHours(3), Dia.AddDays(1).AddHours(4)), (primeiro.Status, primeiro.DataIniParaAtend, primeiro.DataFimParaAtend));

                V<Button>("btn_salvar").SendClicked();
                // The stored booking is read back once the page has closed.
                await Ate(() => !(Tela is AgendamentosPage), "o salvamento");
                var salvo = (await (await Conex()).ListMatchServices(s.IdService)).Single(m => m.IdMatchService == primeiro.IdMatchService);
                Assert.Equal(("Reagendado", Dia.AddDays(1).AddHours(3)), (salvo.Status, salvo.DataIniParaAtend));
            });
        }

        [Fact]
        public void Minha_conta_mostra_o_bonus_troca_a_senha_e_pede_credito_pelo_whatsapp()
        {
            NoApp(async () =>
            {
                await Conta("cli@exemplo.com");
                await AbrirApp();
                V<Button>("btn_conta").SendClicked();
                await AteTela<AccountPage>();
                Assert.Equal("cli@exemplo.com", V<Label>("lbl_email").Text);
                // The credit label shows the 20 bonus a new account starts with.
                await Ate(() => V<Label>("lbl_crédito").Text == "R$ 20", "o bônus");

                // Mismatched passwords give Atenção, a three-letter password gives Erro, and a
                // valid pair gives Concluído.
                foreach (var (senha, confirma, alerta) in new[] { ("abcdef", "abcdeg", "Atenção"), ("abc", "abc", "Erro"), ("abcdef", "abcdef", "Concluído") })
                {
                    V<Entry>("txt_senha").Text = senha;
                    V<Entry>("txt_senhaconfirm").Text = confirma;
                    V<Button>("btn_redefsenha").SendClicked();
                    await AteAlerta(alerta + ":");
                }
                // The new password replaces the saved one and works for sign-in.
                Assert.Equal("abcdef", await SecureStorage.GetAsync("senhauser"));
                await new FirebaseAuthProvider(new FirebaseConfig("")).SignInWithEmailAndPasswordAsync("cli@exemplo.com", "abcdef");

                V<Button>("btn_addcredit").SendClicked();
                await AteAlerta("Mensagem: Obrigado. O processamento");
                // Saida must hold the support WhatsApp number and the user's email.
                Assert.Contains(Constants.NUM_WHATS_SUPPORT, Saida);
                Assert.Contains("cli@exemplo.com", Saida);
            });
        }
    }
}
