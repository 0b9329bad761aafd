/*
 * Plain data for one service a professional registers. Text fields default to empty strings and
 * choice indices to -1, so a freshly built model, such as the one the registration page starts
 * from, has no null text except the id and the image URLs. When Newtonsoft reads a stored service,
 * values present in the JSON replace these defaults and missing ones keep them.
 */
using System;

namespace ZALVEBEX.Models
{
    /// <summary>
    /// Serviço cadastrado por um profissional: gravado e lido no Firebase como JSON (Newtonsoft).
    /// </summary>
    public class ServiceModel
    {
        public string IdService { get; set; }
        public string NomeCompleto { get; set; } = "";
        public string Apelido { get; set; } = "";
        public DateTime DataNasc { get; set; }
        /// <summary>
        /// Set to the local time when the object is built, so a stored record without this field
        /// gets the time it was read instead.
        /// </summary>
        public DateTime DataRegistro { get; set; } = DateTime.Now;
        /// <summary>
        /// -1 while no field of activity is chosen, like the index fields below.
        /// </summary>
        public int CampoAtuacaoIndex { get; set; } = -1;
        public string Especialidade { get; set; } = "";
        public string DescricaoServicoResumo { get; set; } = "";
        public string DescricaoServicoCompleto { get; set; } = "";
        public string EmailPayPal { get; set; } = "";
        public string WhatsPais { get; set; } = "";
        public string WhatsNumero { get; set; } = "";
        public string IdFace { get; set; } = "";
        public string IdInsta { get; set; } = "";
        public string IdTwitter { get; set; } = "";
        public string IdYoutube { get; set; } = "";

        public string UrlImgPerfil { get; set; }
        public string UrlImgDipl { get; set; }
        public string UrlImgLogo { get; set; }

        // Índices de Constants.LISTA_DIAS_DISPONIVEIS e LISTA_HORAS_DISPONIVEIS; -1 enquanto não escolhidos.
        public int DispDiasIndex { get; set; } = -1;
        public int DispHoraIndex { get; set; } = -1;
        /// <summary>
        /// An empty array rather than null, so it can be enumerated without a null check.
        /// </summary>
        public DateTime[] DiasExcluidos { get; set; } = new DateTime[0];
        public string DiasExcluidosTxt { get; set; } = "";
        public string PeriodosExcluidosTxt { get; set; } = "";

        // Índices de Constants.LISTA_PRECO_ATEND_CADASTRADO; -1 = tempo não oferecido. 10 minutos é sempre grátis.
        public int Preco30minIndx { get; set; } = -1;
        public int Preco60minIndx { get; set; } = -1;
        public int Preco90minIndx { get; set; } = -1;

        public bool PermitGPS { get; set; }
        public double GPSLat { get; set; }
        public double GPSLon { get; set; }

        public bool Ativo { get; set; } = true;
        /// <summary>
        /// This is the value CardModel shows with one decimal.
        /// </summary>
        public double Rate { get; set; }
        public string Opinioes { get; set; } = "";

        /// <summary>
        /// Each counter starts at 0, and nothing in this class keeps NAtendTotal in step with the
        /// per-duration counts.
        /// </summary>
        public int NAtend10min { get; set; }
        public int NAtend30min { get; set; }
        public int NAtend60min { get; set; }
        public int NAtend90min { get; set; }
        public int NAtendAgend { get; set; }
        public int NAtendCanc { get; set; }
        public int NAtendTotal { get; set; }
        public double ValorTotalPago { get; set; }
        public double ValorPagar { get; set; }
    }
}
