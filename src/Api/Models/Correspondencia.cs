/*
 * Carries one correspondence record through the API, with its lookup references held as whole
 * objects and its attachments as InfoFile entries. FieldsHeader and ExportToArray form a pair for
 * tabular export. Both produce 19 entries and are matched by position, so a column added to one
 * must go at the same index in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Correio.Api.Models
{
    public class Correspondencia
    {
        public int ID { get; set; }
        public string Numero { get; set; }
        public string TipoCorrespondencia { get; set; }
        public DateTime Data { get; set; }
        public int AnoCivil { get; set; }
        public string Referencia { get; set; }
        public string Assunto { get; set; }
        public string Observacao { get; set; }
        public Classificacao ClassificacaoID { get; set; }
        public Entidade EntidadeID { get; set; }
        public Tipo TipoID { get; set; }
        public Responsavel ResponsavelID { get; set; }
        public Oficios OficioID { get; set; }
        public bool Aguardaresposta { get; set; }
        public bool Confidencial { get; set; }
        public bool Importante { get; set; }
        public string Resposta { get; set; }
        public string RespostaDataSaida { get; set; }
        public string RespostaNumeroSaida { get; set; }
        public DateTime DataResposta { get; set; }
        public DateTime DataVossaResposta { get; set; }
        public DateTime DataLimiteResposta { get; set; }
        public string NossaResposta { get; set; }
        public string VossaResposta { get; set; }
        public bool Apagado { get; set; }
        public string FormatoDoc { get; set; }
        public string Ccs { get; set; }
        public string Tratamento { get; set; }
        public InfoFile[] Ficheiros { get; set; }
        public List<InfoFile> Caminhos { get; set; }

        // colunas pela ordem em que ImportService as lê
        public static string[] FieldsHeader()
        {
            return new[] { "Tipo Correspondência", "Número", "Data", "Hora", "Referência", "Assunto", "Classificação", "Entidade", "Tipo", "Importante", "Aguarda Resposta", "Confidencial", "Ano Civil", "Resposta", "Nº Resposta Saída", "Data Limite Resposta", "Data Vossa Resposta", "Vossa Ref.", "Nossa Ref." };
        }

        public string[] ExportToArray()
        {
            // Data is split into a yyyy-MM-dd column and an HH:mm column. Null lookups and null
            // strings become empty cells through ?. and the final Select, and booleans become Sim
            // or Não. The DateTime fields are not nullable, so one that was never set still prints
            // as a date rather than a blank.
            return new[] { TipoCorrespondencia, Numero, Data.ToString("yyyy-MM-dd"), Data.ToString("HH:mm"), Referencia, Assunto, ClassificacaoID?.Designacao, EntidadeID?.Designacao, TipoID?.Designacao, SimNao(Importante), SimNao(Aguardaresposta), SimNao(Confidencial), AnoCivil.ToString(), Resposta, RespostaNumeroSaida, DataLimiteResposta.ToString("yyyy-MM-dd"), DataVossaResposta.ToString("yyyy-MM-dd"), VossaResposta, NossaResposta }.Select(x => x ?? "").ToArray();
        }

        static string SimNao(bool b)
        {
            return b ? "Sim" : "Não";
        }
    }

    public class InfoFile
    {
        // pasta dos anexos sob a raiz web; o nome do ficheiro segue Correio.ApiDal.Ficheiro.SavePath, como AnexosService.DeleteAnexo o compõe
        public const string SavePath = @"anexos\";

        public int ID { get; set; }
        public string Guid { get; set; }
        public string OriginalName { get; set; }
        public int CorrespondenciaID { get; set; }
        public string CaminhoAbsoluto { get; set; }
        /// <summary>
        /// Built from SavePath, a backslash, the Guid and the extension of OriginalName.
        /// Path.GetExtension returns the extension with its dot (".pdf" for "carta.pdf") and
        /// returns an empty string when the name has none.
        /// </summary>
        public string FilePath { get { return SavePath + "\\" + Guid + Path.GetExtension(OriginalName); } }
    }
}
