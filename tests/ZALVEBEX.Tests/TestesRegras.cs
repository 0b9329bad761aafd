/*
 * Pins the scheduling rules of PublicVoids.AnalisarData, the price table and the holiday check
 * against fixed dates. Builders make a service from day and hour indexes and excluded days, and a
 * booking from a start, a length in minutes and a status index. Analisar passes empty lists for
 * missing bookings or periods, and each case checks what one call returns for one start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALVEBEX.Models;
using ZALVEBEX.Services;

namespace ZALVEBEX.Tests
{
    /// <summary>As regras de agenda (PublicVoids.AnalisarData), de preço e de feriado em que os trabalhos se apoiam.</summary>
    public class TestesRegras : NoAparelho
    {
        // 14/12/2026 é segunda-feira; 25/12/2026, sexta-feira de Natal.
        static readonly DateTime Segunda = new DateTime(2026, 12, 14, 10, 0, 0);

        static ServiceModel Servico(int dias = 0, int horas = 0, params DateTime[] excluidos) =>
            new ServiceModel { DispDiasIndex = dias, DispHoraIndex = horas, DiasExcluidos = excluidos };

        static MatchServiceModel Marcado(DateTime inicio, int minutos, int status) => new MatchServiceModel
        {
            DataIniParaAtend = inicio,
            DataFimParaAtend = inicio.AddMinutes(minutos),
            Status = Constants.LISTA_STATUS_MATCHSERVICE[status],
        };

        static DateTime Analisar(DateTime data, ServiceModel servico, int tempo = 1, List<MatchServiceModel> marcados = null, List<DateTime[]> periodos = null) =>
            PublicVoids.AnalisarData(data, marcados ?? new List<MatchServiceModel>(), periodos ?? new List<DateTime[]>(), servico, tempo);

        [Fact]
        public void Horario_livre_volta_igual()
        {
            Assert.Equal(Segunda, Analisar(Segunda, Servico()));
            // With tempo 2, from 10:00 to 11:00, the session ends just as the 11:00 booking
            // begins, and that touch is not a conflict.
            Assert.Equal(Segunda, Analisar(Segunda, Servico(1, 1), 2, new List<MatchServiceModel> { Marcado(Segunda.AddHours(1), 60, 0) }));
        }

        [Fact]
        public void Dias_uteis_pulam_fim_de_semana_e_feriado_e_fins_de_semana_pulam_dia_util()
        {
            // With day index 1, a weekend start moves to a later day at midnight, not to a time
            // slot; Sunday 10:00 becomes Monday 00:00.
            Assert.Equal(new DateTime(2026, 12, 21), Analisar(new DateTime(2026, 12, 19, 10, 0, 0), Servico(1)));
            Assert.Equal(new DateTime(2026, 12, 21), Analisar(new DateTime(2026, 12, 20, 10, 0, 0), Servico(1)));
            Assert.Equal(new DateTime(2026, 12, 26), Analisar(new DateTime(2026, 12, 25, 10, 0, 0), Servico(1)));
            // With day index 2, a Monday moves on to Tuesday at midnight, while a holiday Friday
            // stays as given.
            Assert.Equal(new DateTime(2026, 12, 15), Analisar(Segunda, Servico(2)));
            Assert.Equal(new DateTime(2026, 12, 25, 10, 0, 0), Analisar(new DateTime(2026, 12, 25, 10, 0, 0), Servico(2)));
        }

        [Fact]
        public void Dia_excluido_e_periodo_bloqueado_levam_ao_dia_seguinte()
        {
            // An excluded day, or a period running to 23:59 of that day, sends the start to
            // midnight of the next day.
            Assert.Equal(new DateTime(2026, 12, 15), Analisar(Segunda, Servico(0, 0, Segunda.Date)));
            var periodo = new List<DateTime[]> { new[] { new DateTime(2026, 12, 13), new DateTime(2026, 12, 14, 23, 59, 0) } };
            Assert.Equal(new DateTime(2026, 12, 15), Analisar(Segunda, Servico(), 1, null, periodo));
        }

        [Fact]
        public void Dia_excluido_em_outro_mes_deixa_o_mesmo_dia_livre()
        {
            // Excluding the same day number a month earlier leaves the date free, so the match
            // needs the whole date.
            Assert.Equal(Segunda, Analisar(Segunda, Servico(0, 0, new DateTime(2026, 11, 14))));
            // O valor zero de DateTime em DiasExcluidos não bloqueia o dia 1º.
            var primeiro = new DateTime(2027, 2, 1, 10, 0, 0);
            Assert.Equal(primeiro, Analisar(primeiro, Servico(0, 0, default(DateTime))));
        }

        [Fact]
        public void Expediente_e_almoco_movem_o_inicio()
        {
            var dia = Segunda.Date;
            Assert.Equal(dia.AddHours(8).AddMinutes(40), Analisar(dia.AddHours(6).AddMinutes(40), Servico(0, 1)));
            Assert.Equal(dia.AddDays(1).AddHours(8).AddMinutes(15), Analisar(dia.AddHours(19).AddMinutes(15), Servico(0, 1)));
            Assert.Equal(dia.AddHours(14).AddMinutes(30), Analisar(dia.AddHours(12).AddMinutes(30), Servico(0, 1)));
            // An hour from 11:30 would run past 12:00, so it moves to 13:00; one from 17:30 would
            // pass 18:00, so it moves to 07:00 the next day.
            Assert.Equal(dia.AddHours(13), Analisar(dia.AddHours(11).AddMinutes(30), Servico(0, 1), 2));
            Assert.Equal(dia.AddDays(1).AddHours(7), Analisar(dia.AddHours(17).AddMinutes(30), Servico(0, 1), 2));
            // Terminar às 12:00 ou às 18:00 em ponto cabe no expediente.
            Assert.Equal(dia.AddHours(11), Analisar(dia.AddHours(11), Servico(0, 1), 2));
            Assert.Equal(dia.AddHours(17), Analisar(dia.AddHours(17), Servico(0, 1), 2));
        }

        [Fact]
        public void Conflito_com_agendamento_avanca_cinco_minutos_e_cancelado_nao_ocupa()
        {
            var marcados = new List<MatchServiceModel> { Marcado(Segunda, 60, 0), Marcado(Segunda.AddHours(2), 60, 3) };
            // A conflict moves the start by one five-minute step per call: 09:40 gives 09:45, and
            // 10:30 gives 10:35.
            Assert.Equal(Segunda.AddMinutes(-15), Analisar(Segunda.AddMinutes(-20), Servico(), 1, marcados));
            Assert.Equal(Segunda.AddMinutes(35), Analisar(Segunda.AddMinutes(30), Servico(0, 1), 1, marcados));
            // The 12:00 booking has status index 3, cancelled, so a start at 12:00 stays.
            Assert.Equal(Segunda.AddHours(2), Analisar(Segunda.AddHours(2), Servico(), 1, marcados));
        }

        [Fact]
        public void Agendamento_reagendado_ocupa_o_horario()
        {
            var marcados = new List<MatchServiceModel> { Marcado(Segunda, 60, 2) };
            // Status index 2 still blocks, so 10:30, inside the 10:00–11:00 booking, moves to
            // 10:35.
            Assert.Equal(Segunda.AddMinutes(35), Analisar(Segunda.AddMinutes(30), Servico(), 1, marcados));
        }

        [Fact]
        public void CalculaPreco_de_cada_indice()
        {
            var constants = new Constants();
            // Price indexes 0 to 7 map to the listed amounts, with one product id per index.
            Assert.Equal(new[] { 0, 11.99, 34.99, 57.99, 80.99, 115, 172.99, 230 }, new[] { 0, 1, 2, 3, 4, 5, 6, 7 }.Select(constants.CalculaPreco));
            Assert.Equal(8, Constants.ProductIds().Length);
        }

        [Fact]
        public void Feriados_fixos_e_os_que_seguem_a_pascoa()
        {
            // Fixed holidays come first, then the movable ones from Easter: Carnival Tuesday, Good
            // Friday and Corpus Christi of one year, and Good Friday of the next.
            foreach (var feriado in new[] { "2026-01-01", "2026-04-21", "2026-09-07", "2026-11-20", "2026-12-25", "2026-02-17", "2026-04-03", "2026-06-04", "2027-03-26" })
                Assert.True(Constants.SeEsseDiaEhFeriado(DateTime.Parse(feriado)), feriado);
            // The day before Good Friday, and the next year's date that matches this year's Good
            // Friday, must not count, so movable holidays are worked out per year.
            foreach (var comum in new[] { "2026-12-14", "2026-04-02", "2027-04-03" })
                Assert.False(Constants.SeEsseDiaEhFeriado(DateTime.Parse(comum)), comum);
        }
    }
}
