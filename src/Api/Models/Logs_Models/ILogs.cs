/*
 * Audit log entries share two members: Accao, a fixed label per type, and PrettyPrint, a readable
 * summary. LogBase builds summaries from fragments. Each helper returns null when it has nothing
 * to report, and Texto drops null or empty fragments and joins the rest with "; ".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Correio.Api.Models.Logs_Models
{
    public interface ILogs
    {
        string Accao { get; }
        string PrettyPrint();
    }

    public abstract class LogBase : ILogs
    {
        public abstract string Accao { get; }
        public abstract string PrettyPrint();

        protected static string Texto(params string[] partes)
        {
            return string.Join("; ", partes.Where(p => !string.IsNullOrEmpty(p)));
        }

        protected static string Campo(string nome, object v)
        {
            return Formata(v) == "" ? null : $"{nome}: '{Formata(v)}'";
        }

        protected static string Alterado(string nome, object antes, object depois)
        {
            // Values are compared after formatting, so null and "" count as equal, and DateTimes
            // that differ only below the minute count as unchanged. For example, ("Assunto", "A",
            // "B") gives Assunto: 'A' -> 'B'.
            return Formata(antes) == Formata(depois) ? null : $"{nome}: '{Formata(antes)}' -> '{Formata(depois)}'";
        }

        protected static string SeVerdade(bool b, string texto)
        {
            return b ? texto : null;
        }

        protected static string Nomes(List<Responsavel> l)
        {
            // Each person prints as Nome, or as Nome (Observacao) when there is an observation. An
            // empty list gives "", which Campo then drops.
            return l == null ? null : string.Join(", ", l.Select(r => string.IsNullOrEmpty(r.Observacao) ? r.Nome : $"{r.Nome} ({r.Observacao})"));
        }

        static string Formata(object v)
        {
            // The DateTime check comes first so dates get the dd/MM/yyyy HH:mm form. Other values,
            // booleans included, use their own ToString.
            if (v is DateTime)
            {
                return ((DateTime)v).ToString("dd/MM/yyyy HH:mm");
            }
            if (v == null)
            {
                return "";
            }
            return v.ToString() ?? "";
        }
    }

    // registos de uma correspondência (entrada ou saída)
    public abstract class RegistoLog : LogBase
    {
        public string TipoCorrespondencia { get; set; }
        public string Numero { get; set; }
        public int AnoCivil { get; set; }
        protected string Registo { get { return $"{TipoCorrespondencia} nº {Numero}/{AnoCivil}"; } }
    }

    public abstract class DesignacaoLog : LogBase
    {
        public string Designacao { get; set; }
        public override string PrettyPrint()
        {
            return Campo("Designação", Designacao);
        }
    }
}
