using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using ZALVEBEX.Models;
using ZALVEBEX.Phone;
using ZALVEBEX.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVEBEX.Tests
{
    /// <summary>
    /// Base dos testes: a plataforma do ZALVEBEX.Phone com a sua thread principal, uma pasta de dados nova por
    /// teste e os alertas do app respondidos pelo teste.
    /// </summary>
    public abstract class NoAparelho : IDisposable
    {
        static readonly List<Exception> Erros = new List<Exception>();
        static readonly MainLoop Laco = IniciarLaco();

        protected readonly string Dados;
        protected readonly List<string> Alertas = new List<string>();
        // Resposta a cada alerta (true = botão de aceitar); por padrão aceita.
        protected Func<AlertArguments, bool> Responder = a => true;
        readonly StringWriter saida = new StringWriter();
        readonly TextWriter saidaOriginal = Console.Out;

        static MainLoop IniciarLaco()
        {
            var laco = new MainLoop();
            PhonePlatform.Init(laco);
            laco.Error += e => { lock (Erros) Erros.Add(e); };
            new Thread(laco.Run) { IsBackground = true }.Start();
            return laco;
        }

        protected NoAparelho()
        {
            Dados = Path.Combine(Path.GetTempPath(), "zalvebex-testes", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ZALVEBEX_DATA", Dados);
            foreach (var nome in new[] { "ZALVEBEX_OFFLINE", "ZALVEBEX_THEME", "ZALVEBEX_LOCATION", "ZALVEBEX_ADDRESS", "ZALVEBEX_PHOTO" })
                Environment.SetEnvironmentVariable(nome, null);
            lock (Erros) Erros.Clear();
            App.UserSaldo = 0;
            Console.SetOut(saida);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) =>
            {
                Alertas.Add(a.Title + ": " + a.Message);
                a.SetResult(Responder(a));
            });
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            Console.SetOut(saidaOriginal);
        }

        /// <summary>O que os substitutos do aparelho escreveram (WhatsApp, notificações, links, e-mail).</summary>
        protected string Saida => saida.ToString();

        /// <summary>Roda o corpo do teste na thread principal e falha num erro do app ou no tempo esgotado.</summary>
        protected void NoApp(Func<Task> corpo, int segundos = 90)
        {
            var fim = new TaskCompletionSource<Exception>();
            Laco.Post(async _ =>
            {
                try
                {
                    await corpo();
                    // As páginas ainda carregam depois de um Task.Delay de até 3 s, com a pasta de dados deste teste.
                    await Task.Delay(3500);
                    fim.SetResult(null);
                }
                catch (Exception e) { fim.SetResult(e); }
            }, null);
            if (!fim.Task.Wait(TimeSpan.FromSeconds(segundos)))
                throw new TimeoutException("O teste não terminou. Alertas: " + string.Join(" | ", Alertas));
            if (fim.Task.Result != null)
                ExceptionDispatchInfo.Capture(fim.Task.Result).Throw();
            lock (Erros) Assert.Empty(Erros);
        }

        protected static async Task Ate(Func<bool> condicao, string oQue, int segundos = 20)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                if (DateTime.Now > limite)
                    throw new TimeoutException("Esperando: " + oQue);
                await Task.Delay(10);
            }
        }

        protected Task AteAlerta(string trecho) => Ate(() => Alertas.Exists(a => a.Contains(trecho)), "alerta " + trecho);

        protected static Page Tela => PhonePlatform.VisiblePage(Application.Current);

        protected static async Task<T> AteTela<T>() where T : Page
        {
            await Ate(() => Tela is T, "a página " + typeof(T).Name);
            return (T)Tela;
        }

        protected static T V<T>(string nome) where T : Element => Tela.FindByName<T>(nome);

        protected static System.Collections.Generic.IEnumerable<Element> Descendentes(Element raiz)
        {
            foreach (var filho in ((IElementController)raiz).LogicalChildren)
            {
                yield return filho;
                foreach (var neto in Descendentes(filho))
                    yield return neto;
            }
        }

        /// <summary>O toque de um dedo numa imagem ou num texto com TapGestureRecognizer, também o de um Span (enviado com o seu Label).</summary>
        protected static void Tocar(View view)
        {
            var label = view as Label;
            var toque = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()
                ?? label.FormattedText.Spans.SelectMany(s => s.GestureRecognizers).OfType<TapGestureRecognizer>().First();
            toque.SendTapped(view);
        }

        /// <summary>Um segundo, como uma pessoa que leva esse tempo para começar a digitar.</summary>
        protected static Task Pausa() => Task.Delay(1100);

        /// <summary>Abre o app como o telefone: new App(), a plataforma e o início; devolve quando a SplashPage sai.</summary>
        protected static async Task<Page> AbrirApp()
        {
            var app = new App();
            PhonePlatform.Attach(app);
            app.SendStart();
            await Ate(() => !(Tela is Pages.SplashPage), "sair da SplashPage", 15);
            await Pausa();
            return Tela;
        }

        /// <summary>Conta criada no serviço de login e guardada no aparelho, como a LoginPage faz.</summary>
        protected static async Task Conta(string email, string senha = "123456")
        {
            try { await new FirebaseAuthProvider(new FirebaseConfig("")).CreateUserWithEmailAndPasswordAsync(email, senha); }
            catch { }
            Preferences.Set("emailuser", email);
            await SecureStorage.SetAsync("senhauser", senha);
        }

        /// <summary>Um ConexFB do usuário guardado, pronto para uso logo que criado.</summary>
        protected static Task<ConexFB> Conex() => Task.FromResult(new ConexFB());

        protected static ServiceModel NovoServico(string nome, string especialidade, int categoria = 0)
        {
            return new ServiceModel
            {
                NomeCompleto = nome,
                Apelido = nome.Split(' ')[0],
                Especialidade = especialidade,
                CampoAtuacaoIndex = categoria,
                DispDiasIndex = 0,
                DispHoraIndex = 0,
                Preco30minIndx = 1,
                Preco60minIndx = 2,
                DataNasc = new DateTime(1990, 1, 1),
                WhatsPais = "+55",
                WhatsNumero = "11999990000",
                EmailPayPal = "pro@exemplo.com",
                DescricaoServicoCompleto = "Atendimento online.",
            };
        }

        /// <summary>Serviço gravado pelo ConexFB do usuário guardado, como a ServiceRegisterPage grava.</summary>
        protected static async Task<ServiceModel> Gravar(ServiceModel service, List<DateTime[]> periodos = null)
        {
            var conex = await Conex();
            Assert.True(await conex.SaveService(service, periodos ?? new List<DateTime[]>(), new Stream[3]));
            return service;
        }

        /// <summary>Agendamento do usuário guardado com o serviço, gravado como a MatchServicePage grava.</summary>
        protected static async Task<MatchServiceModel> Agendar(ServiceModel service, DateTime inicio, int tempo, string valor, int status = 0)
        {
            int[] minutos = { 10, 30, 60, 90 };
            var match = new MatchServiceModel(service)
            {
                DataIniParaAtend = inicio,
                DataFimParaAtend = inicio.AddMinutes(minutos[tempo]),
                TempoAtend = Constants.LISTA_TEMPO_ATEND[tempo],
                TipoService = Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex],
                ValorPago = valor,
                NomeCliente = "Carla",
                NomeProf = service.NomeCompleto,
                Especialidade = service.Especialidade,
                Status = Constants.LISTA_STATUS_MATCHSERVICE[status],
            };
            var conex = await Conex();
            Assert.True(await conex.SaveMatchService(service, match));
            return match;
        }
    }
}
