/*
 * Manages classifications, stored as rows with a designation and a soft-delete flag, and writes an
 * audit log entry for each create, rename or delete. Creation reuses an existing row with the same
 * designation and revives it if it was marked deleted. Updates log against the previously stored
 * designation before writing the new values. Reads open a connection per call and convert rows to
 * the API model; list conversion runs in parallel, so the result order is not kept.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack;
using System.Collections.Generic;
using System.Linq;
using Classificacao_DbModel = Correio.ApiDal.Classificacao;
using Correspondencia_DbModel = Correio.ApiDal.Correspondencia;
using Classificacao = Correio.Api.Models.Classificacao;

namespace Correio.Api.DataServices.Services
{
    public partial class ClassificacoesService
    {
        /// <summary>
        /// The log is written before the insert, so it is recorded even if the insert fails; the
        /// returned object carries the ID of the new or reused row.
        /// </summary>
        public static Classificacao Create(Classificacao classificacao, string ip, string user)
        {
            GuardaLogClassificacaoCriada(classificacao, ip, user);
            classificacao.ID = AddClassificacao(classificacao);
            return classificacao;
        }

        /// <summary>
        /// A deletion is an update with Apagado set. The ID must exist, since the previous
        /// designation is read from the stored row and a null result would throw.
        /// </summary>
        public static void Update(Classificacao classificacao, string ip, string user)
        {
            var classificacaoAnterior = GetClassificacao(classificacao.ID);
            if (!classificacao.Apagado)
            {
                GuardaLogClassificacaoAlterada(classificacaoAnterior.Designacao, classificacao.Designacao, ip, user);
            }
            else
            {
                GuardaLogClassificacaoApagada(classificacaoAnterior.Designacao, ip, user);
            }
            UpdateClassificacao(classificacao);
        }

        /// <summary>
        /// Includes soft-deleted rows; callers filter on Apagado where needed.
        /// </summary>
        public static IEnumerable<Classificacao> GetClassificacoes()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Classificacao_DbModel>());
            }
        }

        public static Classificacao GetClassificacao(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.GetById<Classificacao_DbModel>(id));
            }
        }

        /// <summary>
        /// Without incluiApagados, rows marked Apagado are skipped; with it, the first row with
        /// that designation is returned whatever its flag.
        /// </summary>
        public static Classificacao GetClassificacaoByDesignacao(string designacao, bool incluiApagados = false)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                if (incluiApagados)
                {
                    return ConverterBDParaModel(db.FirstOrDefault<Classificacao_DbModel>(x => x.Designacao == designacao));
                }
                else
                {
                    return ConverterBDParaModel(db.FirstOrDefault<Classificacao_DbModel>(x => !x.Apagado && x.Designacao == designacao));
                }
            }
        }

        public static Dictionary<int, Classificacao> GetHashClassificacoes()
        {
            return GetClassificacoes().ToDictionary(x => x.ID);
        }

        /// <summary>
        /// An empty id list returns an empty dictionary without touching the database.
        /// </summary>
        public static Dictionary<int, Classificacao> GetHashClassificacoes(IEnumerable<int> ids)
        {
            if (!ids.HasItems())
            {
                return new Dictionary<int, Classificacao>();
            }

            return GetClassificacoes(ids).ToDictionary(x => x.ID);
        }

        internal static int AddClassificacao(Classificacao c)
        {
            return CreateClassificacaoIfNotExist(c.Designacao);
        }

        /// <summary>
        /// There are three cases. If no row has this designation, one is inserted and its new ID
        /// returned. A soft-deleted match is reactivated and its ID returned, and an active match
        /// just returns its ID. With several matches, only the first is used.
        /// </summary>
        internal static int CreateClassificacaoIfNotExist(string classificacao)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var q = db.Select<Classificacao_DbModel>(x => x.Designacao == classificacao);
                if (q.Count() == 0)
                {
                    db.Insert(new Classificacao_DbModel() { Designacao = classificacao });
                    // GetLastInsertId returns a long, which is narrowed to int here.
                    return (int)db.GetLastInsertId();
                }

                // q is a materialised list, so each First() returns the same instance, and the
                // change to Apagado is what db.Update writes.
                if (q.First().Apagado)
                {
                    q.First().Apagado = false;
                    db.Update(q.First());
                }

                return q.First().Id;
            }
        }

        internal static void UpdateClassificacao(Classificacao c)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(c));
            }
        }

        /// <summary>
        /// True only when no correspondence references this classification ID.
        /// </summary>
        public static bool CanDelete(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Correspondencia_DbModel>(q => q.ClassificacaoID == id) == 0;
            }
        }

        #region Converters

        private static Classificacao ConverterBDParaModel(Classificacao_DbModel Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Classificacao
            {
                ID = Obj.Id,
                Designacao = Obj.Designacao,
                Apagado = Obj.Apagado
            };
        }

        /// <summary>
        /// Parallel.ForEach adds to a ConcurrentBag, which accepts concurrent adds but does not
        /// keep the input order, so results come back in arbitrary order.
        /// </summary>
        private static IEnumerable<Classificacao> ConverterBDParaModel(IEnumerable<Classificacao_DbModel> Objs)
        {
            var lObjs = new System.Collections.Concurrent.ConcurrentBag<Classificacao>();

            if (!Objs.HasItems())
            {
                return lObjs;
            }

            System.Threading.Tasks.Parallel.ForEach(Objs, Obj => lObjs.Add(ConverterBDParaModel(Obj)));

            return lObjs;
        }

        private static Classificacao_DbModel ConverterModelParaBD(Classificacao Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Classificacao_DbModel
            {
                Id = Obj.ID,
                Designacao = Obj.Designacao,
                Apagado = Obj.Apagado
            };
        }

        private static IEnumerable<Classificacao_DbModel> ConverterModelParaBD(IEnumerable<Classificacao> Objs)
        {
            var lObjs = new System.Collections.Concurrent.ConcurrentBag<Classificacao_DbModel>();

            if (!Objs.HasItems())
            {
                return lObjs;
            }

            System.Threading.Tasks.Parallel.ForEach(Objs, Obj => lObjs.Add(ConverterModelParaBD(Obj)));

            return lObjs;
        }

        #endregion Converters

        #region LOGs

        /// <summary>
        /// Each log method builds a log model, serializes it to text and stores it with the model's
        /// full type name, so entries can be told apart by type.
        /// </summary>
        public static void GuardaLogClassificacaoCriada(Classificacao obj_tmp, string ip, string user)
        {
            var obj_log = new ClassificacaoCriada() { Designacao = obj_tmp.Designacao};
            LogService.AddLog(ip, user, obj_log.SerializeToString(), obj_log.GetType().FullName);
        }

        public static void GuardaLogClassificacaoAlterada(string desig_antes, string desig_atual, string ip, string user)
        {
            var obj_log = new ClassificacaoAlterada() { DesignacaoAnterior = desig_antes, DesignacaoAtual = desig_atual};
            LogService.AddLog(ip, user, obj_log.SerializeToString(), obj_log.GetType().FullName);
        }

        public static void GuardaLogClassificacaoApagada(string designacao, string ip, string user)
        {
            var obj_log = new ClassificacaoApagada() { Designacao = designacao};
            LogService.AddLog(ip, user, obj_log.SerializeToString(), obj_log.GetType().FullName);
        }

        #endregion LOGs
    }
}
