/*
 * Plain data carriers for the API: school details, the configured year, logo images, stored log
 * rows, version info, file payloads and validation results. Only ValidationResult has behaviour,
 * through its two factory methods.
 */
namespace Correio.Api.Models
{
    public class DadosEscola
    {
        public int ID { get; set; }
        public string Nome { get; set; }
        public string Morada { get; set; }
        public string Telefone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string NomeImagem { get; set; }
        public string CaminhoImagem { get; set; }
        public string NomeImagemRodape { get; set; }
        public string CaminhoImagemRodape { get; set; }
    }

    public class Configuracoes
    {
        public string Ano { get; set; }
    }

    public class Logotipos
    {
        /// <summary>
        /// Raw image bytes; nothing here checks their format.
        /// </summary>
        public byte[] Logotipo { get; set; }
        public byte[] Rodape { get; set; }
    }

    public class Logs
    {
        public int ID { get; set; }
        public string IP { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Held as a string rather than a DateTime.
        /// </summary>
        public string CreatedOn { get; set; }
        public string Descricao { get; set; }
        public string Accao { get; set; }
        public string PrettyPrint { get; set; }
    }

    public class VersaoAPI
    {
        public int App { get; set; }
        public string NomeEscola { get; set; }
        public string URL { get; set; }
        public string Version { get; set; }
        public string DBVersion { get; set; }
    }

    public class MyFile
    {
        public string Nome { get; set; }
        public byte[] Conteudo { get; set; }
    }

    /// <summary>
    /// Outcome of a check: IsValid plus an optional explanatory Message.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public static ValidationResult ValidResult(string message = null)
        {
            return new ValidationResult { IsValid = true, Message = message };
        }

        /// <summary>
        /// IsValid stays at its default false, so only the message is set. ValidResult's message is
        /// optional and may stay null.
        /// </summary>
        public static ValidationResult NotValidResult(string message)
        {
            return new ValidationResult { Message = message };
        }
    }
}
