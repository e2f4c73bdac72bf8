using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using Nancy;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System.Collections.Generic;
using System.Linq;
using Entidade = Correio.Api.Models.Entidade;
using Responsavel = Correio.Api.Models.Responsavel;
using Responsavel_DbModel = Correio.ApiDal.Responsavel;
using Correspondencia_DbModel = Correio.ApiDal.Correspondencia;

namespace Correio.Api.DataServices.Services
{
    /// <summary>
    /// Static service that maps Responsavel rows to the API model and writes an audit log entry for
    /// each create, change and deletion.
    /// </summary>
    public class ResponsaveisService
    {
        /// <summary>
        /// The row is inserted before the log is written, so the returned model carries the
        /// generated ID and a failed insert leaves no log entry.
        /// </summary>
        public static Responsavel Create(Responsavel responsavel, string ip, string user)
        {
            responsavel.ID = AddResponsavel(responsavel);
            GuardaLogResponsavelCriado(responsavel, ip, user);
            return responsavel;
        }

        public static void Update(Responsavel responsavel, string ip, string user)
        {
            // The stored state is read before the write so the log can hold both old and new
            // values. An ID with no row raises NotFound and nothing is written.
            var anterior = GetResponsavel(responsavel.ID);
            if (anterior == null)
            {
                throw new CorreioAppException(HttpStatusCode.NotFound, "Responsavel inexistente!");
            }
            // Setting Apagado through an update is logged as a deletion, not an alteration. In
            // both cases the row is only updated and never removed.
            if (!responsavel.Apagado)
            {
                GuardaLogResponsavelAlterado(anterior, responsavel, ip, user);
            }
            else
            {
                GuardaLogResponsavelApagado(anterior, ip, user);
            }
            UpdateResponsavel(responsavel);
        }

        /// <summary>
        /// Soft delete: the row stays and is flagged as Apagado. An unknown id returns quietly and
        /// writes no log entry.
        /// </summary>
        public static void Delete(int id, string ip, string user)
        {
            var responsavel = GetResponsavel(id);
            if (responsavel == null)
            {
                return;
            }
            responsavel.Apagado = true;
            GuardaLogResponsavelApagado(responsavel, ip, user);
            UpdateResponsavel(responsavel);
        }

        public static IEnumerable<Responsavel> GetResponsaveis()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Responsavel_DbModel>(), EntidadesService.GetHashEntidades());
            }
        }

        public static Responsavel GetResponsavel(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var obj = db.GetById<Responsavel_DbModel>(id);
                // A missing entity does not fail the read. The converter puts in an Entidade
                // holding only the stored ID.
                return obj == null ? null : ConverterBDParaModel(obj, EntidadesService.GetEntidade(obj.IDentidade));
            }
        }

        public static IEnumerable<Responsavel> GetResponsaveisDaEntidade(int idEntidade)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // All rows share this IDentidade, so the entity is loaded once and reused for
                // every row.
                var entidade = EntidadesService.GetEntidade(idEntidade);
                return db.Select<Responsavel_DbModel>(x => x.IDentidade == idEntidade).Select(x => ConverterBDParaModel(x, entidade)).ToList();
            }
        }

        internal static Dictionary<int, Responsavel> GetHashResponsaveis(IEnumerable<int> ids, Dictionary<int, Entidade> entidades)
        {
            // A null or empty id list returns an empty dictionary without opening a connection or
            // running the IN query.
            if (!ids.HasItems())
            {
                return new Dictionary<int, Responsavel>();
            }

            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Keys are the row Ids. Rows whose entity is not in entidades get a placeholder
                // Entidade with only the ID.
                return ConverterBDParaModel(db.Select<Responsavel_DbModel>("Id IN " + ids.BuildIn()), entidades).ToDictionary(x => x.ID);
            }
        }

        internal static int AddResponsavel(Responsavel r)
        {
            // The ID is reset so a caller-supplied value never reaches the insert. The method
            // returns the generated ID instead.
            r.ID = 0;
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Insert(ConverterModelParaBD(r));
                return (int)db.GetLastInsertId();
            }
        }

        internal static void UpdateResponsavel(Responsavel r)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(r));
            }
        }

        /// <summary>
        /// True only when no Correspondencia references this id. Deleted correspondence still
        /// counts.
        /// </summary>
        public static bool CanDelete(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Correspondencia_DbModel>(q => q.ResponsavelID == id) == 0;
            }
        }

        #region Converters

        /// <summary>
        /// IDentidade is never null on the result. When entidade is null, an Entidade with only the
        /// stored ID is used.
        /// </summary>
        private static Responsavel ConverterBDParaModel(Responsavel_DbModel Obj, Entidade entidade)
        {
            return new Responsavel
            {
                ID = Obj.Id,
                Nome = Obj.Nome,
                Observacao = Obj.Observacao,
                IDentidade = entidade ?? new Entidade { ID = Obj.IDentidade },
                Apagado = Obj.Apagado
            };
        }

        private static IEnumerable<Responsavel> ConverterBDParaModel(IEnumerable<Responsavel_DbModel> Objs, Dictionary<int, Entidade> entidades)
        {
            // Each lookup goes through the shared dictionary, so many rows cost no extra queries.
            return Objs.Select(x => ConverterBDParaModel(x, entidades.TryGetValue(x.IDentidade, out var e) ? e : null)).ToList();
        }

        private static Responsavel_DbModel ConverterModelParaBD(Responsavel Obj)
        {
            // A null IDentidade is stored as 0.
            return new Responsavel_DbModel
            {
                Id = Obj.ID,
                Nome = Obj.Nome,
                Observacao = Obj.Observacao,
                IDentidade = Obj.IDentidade != null ? Obj.IDentidade.ID : 0,
                Apagado = Obj.Apagado
            };
        }

        #endregion Converters

        #region LOGs

        private static void GuardaLogResponsavelCriado(Responsavel obj_tmp, string ip, string user)
        {
            // The entity is reloaded so the log records the full Entidade, not just the ID sent by
            // the caller.
            var LogObj = new ResponsavelCriado() { Nome = obj_tmp.Nome, Observacao = obj_tmp.Observacao, IDentidade = obj_tmp.IDentidade != null ? EntidadesService.GetEntidade(obj_tmp.IDentidade.ID) : null };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        private static void GuardaLogResponsavelAlterado(Responsavel obj_tmp, Responsavel obj_novo, string ip, string user)
        {
            // Only Nome and Observacao are logged. A change of entity leaves no trace in this
            // entry.
            var LogObj = new ResponsavelAlterado() { Nome = obj_novo.Nome, Nome_anterior = obj_tmp.Nome, Observacao = obj_novo.Observacao, Observacao_anterior = obj_tmp.Observacao };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        private static void GuardaLogResponsavelApagado(Responsavel obj_tmp, string ip, string user)
        {
            var LogObj = new ResponsavelApagado() { Nome = obj_tmp.Nome, Observacao = obj_tmp.Observacao, IDentidade = obj_tmp.IDentidade };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        #endregion LOGs
    }
}
