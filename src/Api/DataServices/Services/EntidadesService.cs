/*
 * Manages Entidade records: creation, updates that double as soft deletion through the Apagado
 * flag, lookups by id or by a designação compared without spaces, and a check whether any
 * Correspondencia references an id. Create inserts with the ID forced to 0, stores the generated
 * id on the model and then logs the creation. Update loads the stored record first, throws
 * NotFound when it is missing, and writes either a change log with old and new responsáveis or a
 * deletion log before saving. Conversions to the database strip spaces from NIF, and list
 * conversions run in parallel, so their order is not kept.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using Nancy;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Correio.Api.DataServices.Services;
using Entidade = Correio.Api.Models.Entidade;

namespace Correio.Api.DataServices.Services
{
    public partial class EntidadesService
    {
        /// <summary>
        /// Every update is written even when Apagado is set; deletion here only flags the row, it
        /// is never removed.
        /// </summary>
        public static Entidade Update(Entidade entidade, string ip, string user)
        {
            //carrega anterior
            Entidade entidadeAnterior = GetEntidade(entidade.ID);
            if (entidadeAnterior == null)
            {
                throw new CorreioAppException(HttpStatusCode.NotFound, "Entidade inexistente!");
            }
            // A flagged entidade gets a deletion snapshot instead of a field-by-field diff.
            if (!entidade.Apagado)
            {
                //obter os responsáveis
                var listaResponsaveis = ResponsaveisService.GetResponsaveisDaEntidade(entidade.ID).ToList();
                // When the entidade has no responsáveis, the loaded model's own Responsaveis is
                // kept; ConverterBDParaModel never sets it, so it holds only the model's default.
                entidadeAnterior.Responsaveis = listaResponsaveis.Count() == 0 ? entidadeAnterior.Responsaveis : listaResponsaveis;
                GuardaLogEntidadeAlterada(entidadeAnterior, entidade, ip, user);
            }
            else
            {
                GuardaLogEntidadeApagada(entidadeAnterior, ip, user);
            }
            //altera em definitivo
            UpdateEntidade(entidade);
            return entidade;
        }
        /// <summary>
        /// The caller's model is changed in place: ID is first set to 0 by AddEntidade and then to
        /// the generated id, and the same instance is returned.
        /// </summary>
        public static Entidade Create(Entidade entidade, string ip, string user)
        {
            entidade.ID = AddEntidade(entidade);
            GuardaLogEntidadeCriada(entidade, ip, user);
            return entidade;
        }
        public static IEnumerable<Entidade> GetEntidades()
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Correio.ApiDal.Entidade>());
            }
        }
        public static IEnumerable<Entidade> GetEntidadesByDesignacao(string designacao)
        {
            // Passing 0 as idIgnorar excludes no row as long as no stored Id is 0.
            return ConverterBDParaModel(GetEntidadesByDesignacao_BD(designacao, 0));
        }
        public static bool ExisteEntidadeComMesmaDesignacao(string designacao)
        {
            return GetEntidadesByDesignacao_BD(designacao, 0).Any();
        }
        /// <summary>
        /// idIgnorar lets an edit check for duplicates without matching the entidade being edited.
        /// </summary>
        public static bool ExisteEntidadeComMesmaDesignacao(string designacao, int idIgnorar)
        {
            return GetEntidadesByDesignacao_BD(designacao, idIgnorar).Any();
        }
        /// <summary>
        /// Spaces are removed on both sides before comparing, so "Escola A" matches a stored
        /// "EscolaA"; only the space character is stripped, and a null designacao throws on
        /// Replace.
        /// </summary>
        private static IEnumerable<Correio.ApiDal.Entidade> GetEntidadesByDesignacao_BD(string designacao, int idIgnorar)
        {
            string designacaoSemEspaços = designacao.Replace(" ", "");
            //usar função replace para remover espaços.
            string whereClause = "ID <> {0} AND Replace(Designacao, ' ','') = {1}";
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // The {0} and {1} placeholders are filled by OrmLite from idIgnorar and the
                // stripped designação, in that order.
                return db.Select<Correio.ApiDal.Entidade>(whereClause, idIgnorar, designacaoSemEspaços);
            }
        }
        public static Entidade GetEntidade(int id)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.GetById<Correio.ApiDal.Entidade>(id));
            }
        }
        /// <summary>
        /// Loads every entidade and keys it by ID for repeated lookups.
        /// </summary>
        internal static Dictionary<int, Entidade> GetHashEntidades()
        {
            return
                GetEntidades().ToDictionary(x => x.ID, x => x);
        }

        /// <summary>
        /// An ids sequence without items returns an empty dictionary without querying; otherwise it
        /// delegates to the ids overload of GetEntidades.
        /// </summary>
        internal static Dictionary<int, Entidade> GetHashEntidades(IEnumerable<int> ids)
        {
            if (!ids.HasItems())
                return new Dictionary<int, Entidade>();

            return
                GetEntidades(ids).ToDictionary(x => x.ID, x => x);
        }    
        internal static void UpdateEntidade(Entidade e)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // OrmLite updates the row matched by the model's ID and writes NIF with spaces
                // removed.
                db.Update(ConverterModelParaBD(e));
            }
        }
        //devolve o id da entidade criada
        internal static int AddEntidade(Entidade e)
        {
            //quando se cria uma nova entidade criar à cabeça com ID = 0 se não o seguinte codigo no MsSql dá erro.  SET IDENTITY_INSERT [dbo].[Entidade] ON

            e.ID = 0;
            using (var conn = DataConfig.dbFactory.OpenDbConnection())
            {
                conn.Insert<Correio.ApiDal.Entidade>(ConverterModelParaBD(e));
                // GetLastInsertId returns a long, which is cast to int here; it must be read on
                // the same connection that did the insert.
                return (int)conn.GetLastInsertId();
            }
        }
        
        /// <summary>
        /// Returns true only when no Correspondencia has this EntidadeID; Update does not call it,
        /// so callers must check before flagging a deletion.
        /// </summary>
        public static bool CanDelete(int id)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Correio.ApiDal.Correspondencia>(q => q.EntidadeID == id) == 0;
            }
        }
        /// <summary>
        /// CONVERTE BASE DE DADOS PARA MODEL
        /// </summary>
        private static Entidade ConverterBDParaModel(Correio.ApiDal.Entidade Obj)
        {
            if (Obj == null)
                return null;

            return new Entidade()
            {
                ID = Obj.Id,
                Designacao = Obj.Designacao,
                Morada = Obj.Morada,
                Email = Obj.Email,
                Fax = Obj.Fax,
                Telefone = Obj.Telefone,
                Telemovel = Obj.Telemovel,
                NIF = Obj.NIF,
                CodigoPostal = Obj.CodigoPostal,
                CodigoPostalLocalidade = Obj.CodigoPostalLocalidade,
                Apagado = Obj.Apagado,
                Tratamento = Obj.Tratamento
            };
        }

        /// <summary>
        /// Parallel conversion into a ConcurrentBag; results come back in no fixed order and an
        /// input without items returns an empty bag.
        /// </summary>
        private static IEnumerable<Entidade> ConverterBDParaModel(IEnumerable<Correio.ApiDal.Entidade> Objs)
        {
            var lObjs = new ConcurrentBag<Entidade>();
            if (!Objs.HasItems())
                return lObjs;

            Parallel.ForEach(Objs, (Obj) => { lObjs.Add(ConverterBDParaModel(Obj)); });

            return lObjs;
        }

        private static Correio.ApiDal.Entidade ConverterModelParaBD(Entidade Obj)
        {
            if (Obj == null)
                return null;

            return new Correio.ApiDal.Entidade()
            {
                Id = Obj.ID,
                Designacao = Obj.Designacao,
                Morada = Obj.Morada,
                Email = Obj.Email,
                Fax = Obj.Fax,
                Telefone = Obj.Telefone,
                Telemovel = Obj.Telemovel,
                NIF = string.IsNullOrEmpty(Obj.NIF) ? Obj.NIF : Obj.NIF.Replace(" ", ""),
                CodigoPostal = Obj.CodigoPostal,
                CodigoPostalLocalidade = Obj.CodigoPostalLocalidade,
                Tratamento = Obj.Tratamento,
                Apagado = Obj.Apagado
            };
        }

        private static IEnumerable<Correio.ApiDal.Entidade> ConverterModelParaBD(IEnumerable<Entidade> Objs)
        {
            var lObjs = new ConcurrentBag<Correio.ApiDal.Entidade>();
            if (!Objs.HasItems())
                return lObjs;

            // Same parallel pattern as the read direction; the bag's order does not follow the
            // input.
            Parallel.ForEach(Objs, (Obj) => { lObjs.Add(ConverterModelParaBD(Obj)); });

            return lObjs;
        }

        /// <summary>
        /// The creation log omits ID and Apagado but includes Responsaveis as given by the caller.
        /// </summary>
        private static void GuardaLogEntidadeCriada(Entidade obj_tmp, string ip, string user)
        {
            var LogObj = new EntidadeCriada()
            {
                CodigoPostal = obj_tmp.CodigoPostal,
                CodigoPostalLocalidade = obj_tmp.CodigoPostalLocalidade,
                Designacao = obj_tmp.Designacao,
                Email = obj_tmp.Email,
                Fax = obj_tmp.Fax,
                Morada = obj_tmp.Morada,
                NIF = obj_tmp.NIF,
                Responsaveis = obj_tmp.Responsaveis,
                Telefone = obj_tmp.Telefone,
                Telemovel = obj_tmp.Telemovel,
                Tratamento = obj_tmp.Tratamento
            };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);

        }
        /// <summary>
        /// obj_tmp holds the stored values and obj_novo the incoming ones; each field is logged as
        /// a new/previous pair, with Responsaveis taken from the caller for the new side.
        /// </summary>
        private static void GuardaLogEntidadeAlterada(Entidade obj_tmp, Entidade obj_novo, string ip, string user)
        {
            var LogObj = new EntidadeAlterada()
            {
                CodigoPostal = obj_novo.CodigoPostal,
                CodigoPostal_anterior = obj_tmp.CodigoPostal,
                CodigoPostalLocalidade = obj_novo.CodigoPostalLocalidade,
                CodigoPostalLocalidade_anterior = obj_tmp.CodigoPostalLocalidade,
                Designacao = obj_novo.Designacao,
                Designacao_anterior = obj_tmp.Designacao,
                Email = obj_novo.Email,
                Email_anterior = obj_tmp.Email,
                Fax = obj_novo.Fax,
                Fax_anterior = obj_tmp.Fax,
                Morada = obj_novo.Morada,
                Morada_anterior = obj_tmp.Morada,
                NIF = obj_novo.NIF,
                NIF_anterior = obj_tmp.NIF,
                Responsaveis = obj_novo.Responsaveis,
                Responsaveis_anteriores = obj_tmp.Responsaveis,
                Telefone = obj_novo.Telefone,
                Telefone_anterior = obj_tmp.Telefone,
                Telemovel = obj_novo.Telemovel,
                Telemovel_anterior = obj_tmp.Telemovel,
                Tratamento = obj_novo.Tratamento,
                Tratamento_anterior = obj_tmp.Tratamento
            };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }
        /// <summary>
        /// Only six identifying and contact fields are kept in the deletion snapshot; NIF, postal
        /// code and responsáveis are left out.
        /// </summary>
        internal static void GuardaLogEntidadeApagada(Entidade obj_tmp, string ip, string user)
        {
            var LogObj = new EntidadeApagada()
            {
                Designacao = obj_tmp.Designacao,
                Email = obj_tmp.Email,
                Fax = obj_tmp.Fax,
                Morada = obj_tmp.Morada,
                Telefone = obj_tmp.Telefone,
                Telemovel = obj_tmp.Telemovel
            };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }
    }
}
