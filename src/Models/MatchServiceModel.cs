/*
 * Holds one client's booking of a professional's service. The constructor that takes a
 * ServiceModel fills only the service id, the professional's e-mail and WhatsApp number, the
 * client's e-mail, the creation time and the first status. It leaves the type, names, dates,
 * duration and price for the caller to set. GerarMensagem then builds the WhatsApp text from the
 * type, start date, start time and duration.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZALVEBEX.Models
{
    /// <summary>
    /// Agendamento de um cliente com um serviço (Match Service), gravado e lido no Firebase.
    /// </summary>
    public class MatchServiceModel
    {
        public string IdMatchService { get; set; }
        public string IdService { get; set; }
        public string TipoService { get; set; }
        public string Especialidade { get; set; }
        public string NomeProf { get; set; }
        public string UrlProf { get; set; }
        public string EmailProfissional { get; set; }
        public string NumWhatsProf { get; set; }
        public string NomeCliente { get; set; }
        public string EmailCliente { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime DataIniParaAtend { get; set; }
        public DateTime DataFimParaAtend { get; set; }
        public string TempoAtend { get; set; }
        public string ValorPago { get; set; }
        public string Status { get; set; }
        public Color Color { get; set; }
        public double Nota { get; set; }
        public string Opiniao { get; set; }
        // Progresso até o atendimento (0 a 100), calculado pela AgendamentosPage.
        public double TimeToGoal { get; set; }

        public MatchServiceModel()
        {
        }

        public MatchServiceModel(ServiceModel service)
        {
            IdService = service.IdService;
            EmailProfissional = service.EmailPayPal;
            // The country code and the number are joined as they are, with nothing added between
            // them.
            NumWhatsProf = service.WhatsPais + service.WhatsNumero;
            // The client's e-mail comes from the emailuser preference, or is an empty string if it
            // was never set.
            EmailCliente = Preferences.Get("emailuser", "");
            DataCriacao = DateTime.Now;
            // Index 0 of the status list, so every booking made this way starts as Agendado.
            Status = Constants.LISTA_STATUS_MATCHSERVICE[0];
        }

        /// <summary>
        /// Mensagem de WhatsApp que o cliente envia ao profissional depois de agendar.
        /// </summary>
        public string GerarMensagem(string apelido, string nomeCliente)
        {
            // A null TipoService or TempoAtend prints as nothing, and an unset DataIniParaAtend
            // prints as DateTime.MinValue, so these must be set before the message is built.
            return $"Olá {apelido}! Aqui é {nomeCliente}.\n" +
                   $"Acabei de agendar pelo ZALVEBEX um atendimento de {TipoService} " +
                   $"para o dia {DataIniParaAtend:dd/MM/yyyy} às {DataIniParaAtend:HH:mm}, com duração de {TempoAtend}.";
        }
    }
}
