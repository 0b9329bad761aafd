/*
 * Checks that ConexFB writes services, credit and bookings and reads them back in the shape the
 * pages use. Each test runs inside NoApp, creates accounts and records with the NoAparelho
 * helpers, then queries a ConexFB and compares lists, order and fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALVEBEX.Models;
using ZALVEBEX.Services;

namespace ZALVEBEX.Tests
{
    /// <summary>ConexFB, a ligação do app com o Firebase, contra o substituto do Firebase em stubs/.</summary>
    public class TestesConexFB : NoAparelho
    {
        /// <summary>
        /// This is two days after today at 10:00, so every date built from it lies in the future
        /// whenever the tests run.
        /// </summary>
        static readonly DateTime Dia = DateTime.Today.AddDays(2).AddHours(10);

        [Fact]
        public void Servico_gravado_volta_na_categoria_em_meus_servicos_e_com_os_periodos()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var periodos = new List<DateTime[]> { new[] { Dia.Date, Dia.Date.AddDays(1) }, new[] { Dia.Date.AddDays(5), Dia.Date.AddDays(6) } };
                var novo = NovoServico("Ana Souza", "Terapia", 2);
                // One excluded day is a month in the past and one is three days ahead, so the
                // read-back shows whether past days are dropped.
                novo.DiasExcluidos = new[] { Dia.Date.AddDays(-30), Dia.Date.AddDays(3) };
                var s = await Gravar(novo, periodos);
                await Gravar(NovoServico("Bruno Lima", "Ansiedade", 2));
                var conex = await Conex();

                // Both services were created with category 2, so both come back here, Ana first,
                // while category 0 is expected to be empty.
                var lista = await conex.ListServices(Constants.LISTA_PROFISSIONAIS[2]);
                Assert.Equal(new[] { "Ana Souza", "Bruno Lima" }, lista.Select(x => x.NomeCompleto));
                Assert.Equal(s.IdService, lista[0].IdService);
                Assert.Empty(await conex.ListServices(Constants.LISTA_PROFISSIONAIS[0]));

                var meus = await conex.ListMyServices();
                Assert.Equal(new[] { "Ana Souza", "Bruno Lima" }, meus.Select(x => x.NomeCompleto));
                // Os dias excluídos já passados saem da lista e do texto.
                Assert.Equal(Dia.Date.AddDays(3), meus[0].DiasExcluidos[0]);
                // The text form is each remaining date as a short date followed by a newline.
                Assert.Equal(Dia.Date.AddDays(3).ToShortDateString() + "\n", meus[0].DiasExcluidosTxt);

                Assert.Equal(periodos, await conex.ListPeriodosExcl(s));
            });
        }

        [Fact]
        public void Saldo_comeca_com_o_bonus_e_o_credito_soma()
        {
            NoApp(async () =>
            {
                await Conta("cli@exemplo.com");
                // Logo depois de criado, sem espera.
                var conex = new ConexFB();
                Assert.Equal(20, await conex.ConsultarCreditoUser());
                // The user key is the email with its dot written as a hyphen, the same form used
                // under Users; 20 + 15.5 − 11.99 gives 23.51, compared to three decimals to absorb
                // floating-point error.
                await conex.ColocarCreditoUser(15.5, "cli@exemplo-com");
                await conex.ColocarCreditoUser(-11.99, "cli@exemplo-com");
                Assert.Equal(23.51, await conex.ConsultarCreditoUser(), 3);
            });
        }

        [Fact]
        public void Agendamento_gravado_volta_para_o_servico_e_para_o_cliente()
        {
            NoApp(async () =>
            {
                await Conta("pro@exemplo.com");
                var s = await Gravar(NovoServico("Ana Souza", "Terapia"));
                await Conta("cli@exemplo.com");
                var primeiro = await Agendar(s, Dia, 1, "R$ 11,99");
                await Agendar(s, Dia.AddDays(1), 0, "Grátis");
                var conex = await Conex();

                var doServico = await conex.ListMatchServices(s.IdService);
                Assert.Equal(new[] { Dia, Dia.AddDays(1) }, doServico.Select(m => m.DataIniParaAtend));
                // Booking type 1 reads back as 30 minutes, stored beside the paid value, the
                // client email and NumWhatsProf.
                Assert.Equal(("R$ 11,99", "30 minutos", "cli@exemplo.com", "+5511999990000", "Agendado"),
                    (doServico[0].ValorPago, doServico[0].TempoAtend, doServico[0].EmailCliente, doServico[0].NumWhatsProf, doServico[0].Status));

                var doCliente = await conex.ListMyMatchServices();
                Assert.Equal(doServico.Select(m => m.IdMatchService), doCliente.Select(m => m.IdMatchService));

                // Index 3 of LISTA_STATUS_MATCHSERVICE reads back as Cancelado, and the client
                // list still holds both bookings, so cancelling changes the status without
                // removing the entry.
                doCliente[0].Status = Constants.LISTA_STATUS_MATCHSERVICE[3];
                Assert.True(await conex.SaveMatchService(s, doCliente[0]));
                Assert.Equal("Cancelado", (await conex.ListMatchServices(s.IdService))[0].Status);
                Assert.Equal(2, (await conex.ListMyMatchServices()).Count);
            });
        }
    }
}
