/*
 * Brings the correspondence database schema up by one update step. It adds columns to existing
 * tables, creates tables, and seeds one school-data row when that table is empty. Run is the
 * public entry point and passes control to MotherRun, which comes from the Atualizacao base class.
 * The schema work lives in the ChildRun override and uses one connection from
 * DataConfig.dbFactory.
 */
using System;
using Correio.ApiDal;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;

namespace Correio.Api.DataServices.Migrations.Updates
{
    internal class Migration2016 : Atualizacao, IUpdateBD
    {
        /// <summary>
        /// Bd, Version and CreatedOn are fixed values that tag this step; Version overrides a
        /// member of Atualizacao.
        /// </summary>
        public BdItem Bd { get { return BdItem.Inovar_Correio; } }
        protected override string Version { get { return "2016.1"; } }
        public DateTime CreatedOn { get { return new DateTime(2016, 1, 1, 12, 0, 0); } }

        public void Run(int pkEscola)
        {
            MotherRun(pkEscola);
        }

        /// <summary>
        /// Runs in order on one connection: column additions on the Correio.ApiDal row types, then
        /// table creation, then the seed row.
        /// </summary>
        protected override void ChildRun(int pkEscola)
        {
            using (var cnn = DataConfig.dbFactory.OpenDbConnection())
            {
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.RespostaDataSaida);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.DataResposta);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.DataVossaResposta);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.RespostaNumeroSaida);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.DataLimiteResposta);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.NossaResposta);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.VossaResposta);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.OficioID);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.FormatoDoc);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.Ccs);
                cnn.AddColumnIfNotExists<Correspondencia>(x => x.Tratamento);
                cnn.AddColumnIfNotExists<Tipo>(x => x.Apagado);
                cnn.AddColumnIfNotExists<Classificacao>(x => x.Apagado);
                cnn.AddColumnIfNotExists<Responsavel>(x => x.Observacao);
                cnn.AddColumnIfNotExists<Responsavel>(x => x.Apagado);
                cnn.AddColumnIfNotExists<Entidade>(x => x.NIF);
                cnn.AddColumnIfNotExists<Entidade>(x => x.CodigoPostal);
                cnn.AddColumnIfNotExists<Entidade>(x => x.CodigoPostalLocalidade);
                cnn.AddColumnIfNotExists<Entidade>(x => x.Apagado);
                cnn.AddColumnIfNotExists<Entidade>(x => x.Tratamento);

                // CreateTableIfNotExists leaves a table that is already there, and its rows,
                // untouched, so these lines only add tables the database lacks.
                cnn.CreateTableIfNotExists<Logs>();
                cnn.CreateTableIfNotExists<DadosEscola>();
                cnn.CreateTableIfNotExists<ConfigWord>();
                cnn.CreateTableIfNotExists<Logotipos>();
                cnn.CreateTableIfNotExists<_NomeBdCorreio>();

                // Seeds a DadosEscola row named "Escola" only when the table has no rows, so an
                // existing row or a second run adds nothing.
                if (cnn.Count<DadosEscola>() == 0)
                    cnn.Insert(new DadosEscola { Nome = "Escola" });
            }
        }
    }
}
