using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.Text;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Linq;
using Tipo = Correio.Api.Models.Tipo;
using Tipo_DbModel = Correio.ApiDal.Tipo;
using Correspondencia_DbModel = Correio.ApiDal.Correspondencia;

namespace Correio.Api.DataServices.Services
{
    /// <summary>
    /// Static service for Tipo rows. Designacao acts as the natural key when a row is added.
    /// </summary>
    public class TiposService
    {
        /// <summary>
        /// The log is written before the insert. Because AddTipo may reuse an existing row, a
        /// "created" entry can refer to a Tipo that already existed.
        /// </summary>
        public static Tipo Create(Tipo tipo, string ip, string user)
        {
            GuardaLogTipoCriado(tipo, ip, user);
            tipo.ID = AddTipo(tipo);
            return tipo;
        }

        public static void Update(Tipo tipo, string ip, string user)
        {
            var tipoAnterior = GetTipo(tipo.ID);
            // Setting Apagado through an update is logged as a deletion. The row is still only
            // updated.
            if (!tipo.Apagado)
            {
                GuardaLogTipoAlterado(tipoAnterior.Designacao, tipo.Designacao, ip, user);
            }
            else
            {
                GuardaLogTipoApagado(tipoAnterior.Designacao, ip, user);
            }
            UpdateTipo(tipo);
        }

        public static IEnumerable<Tipo> GetTipos()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Tipo_DbModel>());
            }
        }

        public static IEnumerable<Tipo> GetTipos(IEnumerable<int> ids)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // GetHashTipos checks for an empty list before calling this.
                return ConverterBDParaModel(db.Select<Tipo_DbModel>("Id IN " + ids.BuildIn()));
            }
        }

        public static Tipo GetTipo(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // GetById yields null for an unknown id, and the converter passes that null
                // through.
                return ConverterBDParaModel(db.GetById<Tipo_DbModel>(id));
            }
        }

        public static Dictionary<int, Tipo> GetHashTipos(IEnumerable<int> ids)
        {
            if (!ids.HasItems())
            {
                return new Dictionary<int, Tipo>();
            }

            return GetTipos(ids).ToDictionary(x => x.ID);
        }

        /// <summary>
        /// A new Designacao is inserted, and only Designacao is copied. An existing one is reused,
        /// reactivated if deleted, and its Id is returned.
        /// </summary>
        internal static int AddTipo(Tipo t)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var q = db.Select<Tipo_DbModel>(x => x.Designacao == t.Designacao);
                if (q.Count() == 0)
                {
                    db.Insert(new Tipo_DbModel() { Designacao = t.Designacao });
                    return (int)db.GetLastInsertId();
                }

                // The list holds the loaded objects, so changing q.First() and updating it saves
                // that same row. With several matches, only the first is used.
                if (q.First().Apagado)
                {
                    q.First().Apagado = false;
                    db.Update(q.First());
                }

                return q.First().Id;
            }
        }

        internal static void UpdateTipo(Tipo t)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(t));
            }
        }

        /// <summary>
        /// True only when no Correspondencia references this tipo.
        /// </summary>
        public static bool CanDelete(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Correspondencia_DbModel>(q => q.TipoID == id) == 0;
            }
        }

        #region Converters

        private static Tipo ConverterBDParaModel(Tipo_DbModel Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Tipo
            {
                ID = Obj.Id,
                Designacao = Obj.Designacao,
                Apagado = Obj.Apagado
            };
        }

        private static IEnumerable<Tipo> ConverterBDParaModel(IEnumerable<Tipo_DbModel> Objs)
        {
            // Null or empty input gives an empty list, never null.
            return Objs.HasItems() ? Objs.Select(ConverterBDParaModel).ToList() : new List<Tipo>();
        }

        private static Tipo_DbModel ConverterModelParaBD(Tipo Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Tipo_DbModel
            {
                Id = Obj.ID,
                Designacao = Obj.Designacao,
                Apagado = Obj.Apagado
            };
        }

        #endregion Converters

        #region LOGs

        public static void GuardaLogTipoCriado(Tipo obj_tmp, string ip, string user)
        {
            var obj_log = new TipoCriado() { Designacao = obj_tmp.Designacao };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(obj_log), obj_log.GetType().FullName);
        }

        public static void GuardaLogTipoAlterado(string desig_antes, string desig_atual, string ip, string user)
        {
            var obj_log = new TipoAlterado() { Designacao_anterior = desig_antes, Designacao = desig_atual };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(obj_log), obj_log.GetType().FullName);
        }

        public static void GuardaLogTipoApagado(string designacao, string ip, string user)
        {
            var obj_log = new TipoApagado() { Designacao = designacao };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(obj_log), obj_log.GetType().FullName);
        }

        #endregion LOGs
    }
}
