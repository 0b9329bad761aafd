using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALVEBEX.Models
{
    /// <summary>
    /// Listas e regras fixas do app.
    /// </summary>
    public class Constants
    {
        // Também são os nomes das pastas de serviços no banco e o TipoService dos agendamentos.
        public static readonly List<string> LISTA_PROFISSIONAIS = new List<string>
        {
            "Psicólogo", "Nutricionista", "Personal Trainer", "Advogado", "Contador",
            "Professor Particular", "Consultor Financeiro", "Designer", "Programador", "Coach"
        };

        // [0] todos os dias, [1] segunda a sexta exceto feriados, [2] fins de semana e feriados.
        public static readonly List<string> LISTA_DIAS_DISPONIVEIS = new List<string>
        {
            "Todos os dias", "De segunda a sexta (exceto feriados)", "Fins de semana e feriados"
        };

        // [0] qualquer horário, [1] das 8h às 12h e das 14h às 18h.
        public static readonly List<string> LISTA_HORAS_DISPONIVEIS = new List<string>
        {
            "Qualquer horário", "Das 8h às 12h e das 14h às 18h"
        };

        public static readonly List<string> LISTA_TEMPO_ATEND = new List<string>
        {
            "10 minutos", "30 minutos", "60 minutos", "90 minutos"
        };

        // [0] agendado, [1] atendido, [2] reagendado, [3] cancelado.
        public static readonly List<string> LISTA_STATUS_MATCHSERVICE = new List<string>
        {
            "Agendado", "Atendido", "Reagendado", "Cancelado"
        };

        // Rótulos dos índices de preço (ver CalculaPreco).
        public static readonly List<string> LISTA_PRECO_ATEND_CADASTRADO = new List<string>
        {
            "Grátis", "R$ 11,99", "R$ 34,99", "R$ 57,99", "R$ 80,99", "R$ 115,00", "R$ 172,99", "R$ 230,00"
        };

        private static readonly double[] PRECOS = { 0, 11.99, 34.99, 57.99, 80.99, 115, 172.99, 230 };

        public static readonly int NUM_MAX_SERVS_USER = 10;
        public static readonly int NUM_MAX_MATCH_SERVS_POR_USER = 200;
        public static readonly string NUM_WHATS_SUPPORT = "+5500000000000";

        /// <summary>
        /// Preço que o cliente paga pelo índice de preço cadastrado.
        /// </summary>
        public double CalculaPreco(int indexPreco)
        {
            return PRECOS[indexPreco];
        }

        /// <summary>
        /// Ids dos produtos da loja, um por índice de preço.
        /// </summary>
        public static string[] ProductIds()
        {
            return Enumerable.Range(0, PRECOS.Length).Select(i => "atendimento_preco" + i).ToArray();
        }

        /// <summary>
        /// Feriados nacionais: as datas fixas e os que seguem a Páscoa (Carnaval, Sexta-feira Santa e Corpus Christi).
        /// </summary>
        public static bool SeEsseDiaEhFeriado(DateTime dia)
        {
            int[,] fixos = { { 1, 1 }, { 21, 4 }, { 1, 5 }, { 7, 9 }, { 12, 10 }, { 2, 11 }, { 15, 11 }, { 20, 11 }, { 25, 12 } };
            for (int i = 0; i < fixos.GetLength(0); i++)
            {
                if (dia.Day == fixos[i, 0] && dia.Month == fixos[i, 1])
                    return true;
            }

            DateTime pascoa = DomingoDePascoa(dia.Year);
            int[] moveis = { -48, -47, -2, 60 };
            return moveis.Any(d => dia.Date == pascoa.AddDays(d));
        }

        // Cálculo gregoriano da Páscoa (algoritmo de Meeus/Jones/Butcher).
        private static DateTime DomingoDePascoa(int ano)
        {
            int a = ano % 19, b = ano / 100, c = ano % 100;
            int d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4, k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int mes = (h + l - 7 * m + 114) / 31;
            int diaMes = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(ano, mes, diaMes);
        }
    }
}
