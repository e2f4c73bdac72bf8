/*
 * Builds the initial Inovar_Correio schema with OrmLite, using private classes nested in this
 * migration as table definitions; only Oficios comes from Correio.ApiDal. Run hands pkEscola to
 * the inherited MotherRun, and ChildRun opens a connection from DataConfig.dbFactory. ChildRun
 * creates each table only if it is missing, so a second run leaves existing tables as they are.
 */
using System;
using Correio.Api.DataServices.Migrations.Updates;
using Correio.Api.Models;
using Correio.ApiDal;
using InovarMais.Core;
using InovarMais.Core.Shared;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using Oficios = Correio.ApiDal.Oficios;

namespace Correio.Api.DataServices.Migrations
{
    internal class Migration0 : Atualizacao, IUpdateBD
    {
        /// <summary>
        /// Schema("dbo") places each table in dbo; the References attributes declare foreign keys,
        /// so referenced tables must exist before the tables that point at them.
        /// </summary>
        [Schema("dbo")]
        private class Correspondencia
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string Numero { get; set; }
            /// <summary>
            /// typeof(Classificacao) here is the nested table class, not the string property of the
            /// same name further down.
            /// </summary>
            [References(typeof(Classificacao))]
            public int ClassificacaoID { get; set; }
            [References(typeof(Entidade))]
            public int EntidadeID { get; set; }
            [References(typeof(Tipo))]
            public int TipoID { get; set; }
            public bool AguardaResposta { get; set; }
            public bool Confidencial { get; set; }
            public bool Importante { get; set; }
            public string TipoCorrespondencia { get; set; }
            public string Assunto { get; set; }
            public string Observacao { get; set; }
            /// <summary>
            /// A plain text column beside ClassificacaoID; no attribute links it to any table.
            /// </summary>
            public string Classificacao { get; set; }
            public string Referencia { get; set; }
            public DateTime? Data { get; set; }
            public int AnoCivil { get; set; }
            public string Resposta { get; set; }
            [References(typeof(Responsavel))]
            public int ResponsavelID { get; set; }
            public bool Apagado { get; set; }
        }
        [Schema("dbo")]
        private class Classificacao
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string Designacao { get; set; }
        }
        [Schema("dbo")]
        private class Tipo
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string Designacao { get; set; }
        }
        [Schema("dbo")]
        private class Entidade
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string Designacao { get; set; }
            public string Morada { get; set; }
            public string Telefone { get; set; }
            public string Telemovel { get; set; }
            public string Email { get; set; }
            public string Fax { get; set; }
            public string NomeResponsavel { get; set; }
        }
        [Schema("dbo")]
        private class Responsavel
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string Nome { get; set; }
            /// <summary>
            /// This key references Entidade, so Responsavel has to be created after Entidade.
            /// </summary>
            [References(typeof(Entidade))]
            public int IDentidade { get; set; }
        }
        [Schema("dbo")]
        private class Ficheiro
        {
            [AutoIncrement]
            public int ID { get; set; }
            public string ReWrite { get; set; }
            public string Guid { get; set; }
            public string NomeOriginal { get; set; }
            public string CaminhoAbsoluto { get; set; }
            public string CaminhoRelativo { get; set; }
            /// <summary>
            /// No References attribute here, so no foreign key ties a file to Correspondencia.
            /// </summary>
            public int CorrespondenciaID { get; set; }
            /// <summary>
            /// Ignore keeps SavePath out of the table; e.g. Guid "abc" and NomeOriginal "carta.pdf"
            /// give "\abc_file_carta.pdf".
            /// </summary>
            [Ignore]
            public string SavePath { get { return "\\" + Guid + "_file_" + NomeOriginal; } }
        }
        [Schema("dbo")]
        private class ObjectPersister
        {
            /// <summary>
            /// The string key is supplied rather than generated, unlike the AutoIncrement keys of
            /// the other tables.
            /// </summary>
            [PrimaryKey]
            public string ID { get; set; }
            public string Model { get; set; }
        }
        protected override string Version { get { return "2014.1"; } }
        public BdItem Bd { get { return BdItem.Inovar_Correio; } }
        public DateTime CreatedOn { get { return new DateTime(2014, 5, 15, 14, 55, 0); } }

        public void Run(int pkEscola)
        {
            MotherRun(pkEscola);
        }

        protected override void ChildRun(int pkEscola)
        {
            using (var cnn = DataConfig.dbFactory.OpenDbConnection())
            {
                // Tipo, Classificacao and Entidade come before Responsavel, which references
                // Entidade, and all four come before Correspondencia, which references them.
                cnn.CreateTableIfNotExists<Tipo>();
                cnn.CreateTableIfNotExists<Classificacao>();
                cnn.CreateTableIfNotExists<Entidade>();
                cnn.CreateTableIfNotExists<Responsavel>();
                cnn.CreateTableIfNotExists<ObjectPersister>();
                cnn.CreateTableIfNotExists<Oficios>();
                cnn.CreateTableIfNotExists<Ficheiro>();
                cnn.CreateTableIfNotExists<Correspondencia>();
            }
        }
    }
}
