/*
 * Lookup tables of the correspondence API. Each has a static FieldsHeader and an instance
 * ExportToArray that give matching columns for tabular export or import. Tipo and Classificacao
 * each export a single Designação column, with null written as an empty cell.
 */
using System.Collections.Generic;
using System.Linq;

namespace Correio.Api.Models
{
    public class Tipo
    {
        public int ID { get; set; }
        public string Designacao { get; set; }
        public bool Apagado { get; set; }
        public static string[] FieldsHeader()
        {
            return new[] { "Designação" };
        }

        public string[] ExportToArray()
        {
            return new[] { Designacao ?? "" };
        }
    }

    public class Classificacao
    {
        public int ID { get; set; }
        public string Designacao { get; set; }
        public bool Apagado { get; set; }
        public static string[] FieldsHeader()
        {
            return new[] { "Designação" };
        }

        public string[] ExportToArray()
        {
            return new[] { Designacao ?? "" };
        }
    }

    public class Entidade
    {
        public int ID { get; set; }
        public string Designacao { get; set; }
        public string Morada { get; set; }
        public string Telefone { get; set; }
        public string Telemovel { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string NIF { get; set; }
        public string CodigoPostal { get; set; }
        public string CodigoPostalLocalidade { get; set; }
        public string Tratamento { get; set; }
        public bool Apagado { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new Entidade exports with no responsible-person columns.
        /// ExportToArray still guards against the list being set to null.
        /// </summary>
        public List<Responsavel> Responsaveis { get; set; } = new List<Responsavel>();

        // colunas pela ordem em que ImportService as lê; o modelo de importação junta um par nome/observação de responsável
        public static string[] FieldsHeader(bool comResponsavel = false)
        {
            var h = new[] { "Nome", "Morada", "Código Postal", "Localidade", "Email", "NIF", "Telefone", "Telefone 2", "Fax", "Tratamento" };
            // With comResponsavel the header gains Responsavel's two columns, for 12 in all.
            return comResponsavel ? h.Concat(Responsavel.FieldsHeader()).ToArray() : h;
        }

        public string[] ExportToArray()
        {
            // Emits the 10 entity columns, then a name/observation pair for each responsible
            // person, so 3 people give 16 cells. The cells line up with FieldsHeader(true) only
            // when there is exactly one person, and with FieldsHeader() only when there is none.
            return new[] { Designacao, Morada, CodigoPostal, CodigoPostalLocalidade, Email, NIF, Telefone, Telemovel, Fax, Tratamento }
                .Concat((Responsaveis ?? new List<Responsavel>()).SelectMany(r => new[] { r.Nome, r.Observacao })).Select(x => x ?? "").ToArray();
        }
    }

    public class Responsavel
    {
        public int ID { get; set; }
        public string Nome { get; set; }
        public string Observacao { get; set; }
        public Entidade IDentidade { get; set; }
        public bool Apagado { get; set; }
        public static string[] FieldsHeader()
        {
            // Two columns, in the same name-then-observation order that Entidade.ExportToArray
            // writes for each pair.
            return new[] { "Nome Responsável", "Observação Responsável" };
        }
    }

    public class Oficios
    {
        public int ID { get; set; }
        public string Nome { get; set; }
        public string Oficio { get; set; }
        public string Assunto { get; set; }
    }
}
