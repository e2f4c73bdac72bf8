// Registo de auditoria: cada alteração é guardada (JSON) sob o nome completo da sua classe e lida de volta por LogService.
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

        protected static string Texto(params string[] partes) => string.Join("; ", partes.Where(p => !string.IsNullOrEmpty(p)));
        protected static string Campo(string nome, object v) => F(v) == "" ? null : $"{nome}: '{F(v)}'";
        protected static string Alterado(string nome, object antes, object depois) => F(antes) == F(depois) ? null : $"{nome}: '{F(antes)}' -> '{F(depois)}'";
        protected static string Se(bool b, string texto) => b ? texto : null;
        protected static string Nomes(List<Responsavel> l) => l == null ? null : string.Join(", ", l.Select(r => string.IsNullOrEmpty(r.Observacao) ? r.Nome : $"{r.Nome} ({r.Observacao})"));
        static string F(object v) => v is DateTime d ? d.ToString("dd/MM/yyyy HH:mm") : v?.ToString() ?? "";
    }

    // registos de uma correspondência (entrada ou saída)
    public abstract class RegistoLog : LogBase
    {
        public string TipoCorrespondencia { get; set; }
        public string Numero { get; set; }
        public int AnoCivil { get; set; }
        protected string Registo => $"{TipoCorrespondencia} nº {Numero}/{AnoCivil}";
    }

    public abstract class DesignacaoLog : LogBase
    {
        public string Designacao { get; set; }
        public override string PrettyPrint() => Campo("Designação", Designacao);
    }
}
