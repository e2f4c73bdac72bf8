/*
 * Runs a one-time database update step that is guarded by a version table. A subclass supplies a
 * version string and its update work. MotherRun creates the table if needed, then skips the work
 * when that version is already recorded. Otherwise it runs the work and records the version. Each
 * check and write opens its own connection from DataConfig.dbFactory.
 */
using Correio.ApiDal;
using System;
using System.Linq;
using System.Linq.Expressions;
using ServiceStack.OrmLite;

namespace Correio.Api.DataServices
{
    abstract class Atualizacao
    {
        /// <summary>
        /// Static, so its value is shared by every subclass.
        /// </summary>
        private static int _pkEscola = 0;

        protected abstract string Version { get; }

        protected void MotherRun(int pkEscola)
        {
            _pkEscola = pkEscola;

            GaranteExistenciaTabelaVersao();

            if (VerificaVersaoJaExiste(this.Version))
                return;

            this.ChildRun(pkEscola);

            // The version is recorded only after ChildRun returns, so an exception there leaves it
            // unrecorded and the step runs again on the next call.
            GravaVersao(this.Version);
        }

        protected abstract void ChildRun(int pkEscola);

        private static void GravaVersao(string versao)
        {
            // Checking again here means a repeated call with the same version inserts no second
            // row.
            if (VerificaVersaoJaExiste(versao))
                return;

            var versaoBD = new Versao();

            versaoBD.CreatedBy = versaoBD.ModifiedBy = "Atualizador BD";
            versaoBD.CreatedOn = versaoBD.ModifiedOn = DateTime.Now;

            versaoBD.VersaoBD = versao;
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Insert(versaoBD);
            }
        }

        private static bool VerificaVersaoJaExiste(string version)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Versao>(x => x.VersaoBD == version) > 0;
            }
        }

        private static void GaranteExistenciaTabelaVersao()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.CreateTableIfNotExists<Versao>();
            }
        }
    }
}
