/*
 * OrmLite data layer for the correspondence database. It holds a shared connection factory plus
 * the POCO classes that OrmLite maps to tables in the dbo schema. Each class maps to a table named
 * after it, and most of them use an auto-increment integer Id. The classes have no access
 * modifier, so they are internal to this assembly. The enum of text-field sizes is kept next to
 * the factory.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using System.IO;

namespace Correio.ApiDal
{
    public class DataConfig
    {
        /// <summary>
        /// Each member's integer value is a maximum character length; for example,
        /// (int)TamanhoCamposTexto.JSON is 8000.
        /// </summary>
        public enum TamanhoCamposTexto
        {
            NumeroDeIdentificacao = 50,
            Nomes = 255,
            Moradas = 500,
            Localidades = 255,
            Codigos = 50,
            AreasDeInfluencia = 50,
            TextoPequeno = 500,
            TextoMedio = 1000,
            Listas = 2000,
            JSON = 8000       
        }

        /// <summary>
        /// Initialised on first access to DataConfig. If the "CorreioCnn" connection string is
        /// missing, the null entry makes this throw, surfacing as a TypeInitializationException.
        /// The public static field is shared by every caller.
        /// </summary>
        public static OrmLiteConnectionFactory dbFactory = new OrmLiteConnectionFactory(System.Configuration.ConfigurationManager.ConnectionStrings["CorreioCnn"].ConnectionString, SqlServerDialect.Provider);
    }

    #region Modelos

    /// <summary>
    /// Its DateTime properties are not nullable, so an unset date reads as DateTime.MinValue;
    /// Extensions.HasAcceptableDate rejects that value.
    /// </summary>
    [SchemaAttribute("dbo")]
    class Correspondencia
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Numero { get; set; }

        public int ClassificacaoID { get; set; }

        public int EntidadeID { get; set; }

        public int TipoID { get; set; }

        public bool AguardaResposta { get; set; }

        public bool Confidencial { get; set; }

        public bool Importante { get; set; }

        public string TipoCorrespondencia { get; set; }

        public string Assunto { get; set; }

        public string Observacao { get; set; }

        public string Referencia { get; set; }
        
        public DateTime Data { get; set; }

        public int AnoCivil { get; set; }

        public string Resposta { get; set; }

        public int ResponsavelID { get; set; }

        public bool Apagado { get; set; }

        public string RespostaDataSaida { get; set; }

        public DateTime DataResposta { get; set; }

        public DateTime DataVossaResposta { get; set; }

        public string RespostaNumeroSaida { get; set; }

        public DateTime DataLimiteResposta { get; set; } 

        public string NossaResposta { get; set; }

        public string VossaResposta { get; set; }

        public int OficioID { get; set; }
        
        public string FormatoDoc { get; set; }
        
        public string Ccs { get; set; }

        public string Tratamento { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Ficheiro
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Guid { get; set; }

        public string NomeOriginal { get; set; }

        public int CorrespondenciaID { get; set; }

        /// <summary>
        /// With Guid "abc" and NomeOriginal "carta.pdf" this yields "\abc.pdf". A name with no
        /// extension gives just "\abc".
        /// </summary>
        [Ignore]//para não ir para bd
        public string SavePath
        {
            get => "\\" + Guid + Path.GetExtension(NomeOriginal);
        }
    }

    [SchemaAttribute("dbo")]
    class Oficios
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Nome { get; set; }

        public string Oficio { get; set; }

        public string Assunto { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Tipo
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Designacao { get; set; }

        public bool Apagado { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Classificacao
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Designacao { get; set; }

        public bool Apagado { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Responsavel
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Nome { get; set; }

        public string Observacao { get; set; }

        public int IDentidade { get; set; }

        public bool Apagado { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Entidade
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Designacao { get; set; }

        public string Morada { get; set; }

        public string Telefone { get; set; }

        public string Telemovel { get; set; }

        public string Email { get; set; }

        public string Fax { get; set; }

        public string NIF { get; set; }

        public string CodigoPostal { get; set; }

        public string CodigoPostalLocalidade { get; set; }

        public bool Apagado { get; set; }

        public string Tratamento { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Logs
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string IP { get; set; }

        public string ObjClassID { get; set; }

        public string Descricao { get; set; }

        public string CreatedBy { get; set; }

        /// <summary>
        /// Stored as text, unlike the DateTime CreatedOn in Versao.
        /// </summary>
        public string CreatedOn { get; set; }
    }

    [SchemaAttribute("dbo")]
    class _NomeBdCorreio
    {
        [AutoIncrement]
        public int Id { get; set; }
    }

    [SchemaAttribute("dbo")]
    class Versao
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string VersaoBD { get; set; }

        public DateTime CreatedOn { get; set; }

        public string CreatedBy { get; set; }

        public DateTime ModifiedOn { get; set; }

        public string ModifiedBy { get; set; }

    }

    [SchemaAttribute("dbo")]
    class ObjectPersister
    {
        /// <summary>
        /// A string primary key with no AutoIncrement, so the caller must supply Id before
        /// inserting.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        public string Model { get; set; }
    }

    [SchemaAttribute("dbo")]
    class DadosEscola
    {
        [AutoIncrement]
        public int Id { get; set; }

        public string Telefone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }

        public string Morada { get; set; }

        public string Nome { get; set; }

        public string CaminhoImagem { get; set; }

        public string NomeImagem { get; set; }

        public string CaminhoImagemRodape { get; set; }

        public string NomeImagemRodape { get; set; }

    }

    [SchemaAttribute("dbo")]
    class ConfigWord
    {
        [AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Byte arrays are stored as binary column data.
        /// </summary>
        public byte[] Modelo { get; set; }

    }

    [SchemaAttribute("dbo")]
    class Logotipos
    {
        [AutoIncrement]
        public int Id { get; set; }
        public byte[] Logotipo { get; set; }
        public byte[] Rodape { get; set; }

    }

    #endregion Modelos

}
