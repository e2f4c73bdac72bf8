/*
 * Stores, reads and deletes letter templates, converting between the API model and the
 * Correio.ApiDal row type. After each create, update and delete it writes an audit log entry.
 * Every public method opens its own short-lived connection from DataConfig.dbFactory. Update and
 * Delete first read the current row through GetOficio, on a separate connection, so the log can
 * record the state before the change. Each log entry is the JSON of a Logs_Models class plus that
 * class's full type name, passed to LogService.AddLog.
 */
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System.Collections.Generic;
using System.Linq;
using Oficios = Correio.Api.Models.Oficios;
using Oficios_DbModel = Correio.ApiDal.Oficios;

namespace Correio.Api.DataServices.Services
{
    public class OficiosService
    {
        public static Oficios Create(Oficios oficio, string ip, string user)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Clears any ID sent by the caller before the insert. The new key is then read
                // with GetLastInsertId on the same connection and written back into the caller's
                // object, which is also what the method returns.
                oficio.ID = 0;
                db.Insert(ConverterModelParaBD(oficio));
                oficio.ID = (int)db.GetLastInsertId();
            }
            GuardaLogModeloOficioCriado(oficio, ip, user);
            return oficio;
        }

        public static void Update(Oficios oficio, string ip, string user)
        {
            // Snapshot taken before the write, for the change log. When no row has this ID it is
            // null, and the log builder reads it with ?. so the old values come out null.
            var anterior = GetOficio(oficio.ID);
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(oficio));
            }
            GuardaLogModeloOficioAlterado(anterior, oficio, ip, user);
        }

        public static bool Delete(int id, string ip, string user)
        {
            var oficio = GetOficio(id);
            // A missing ID returns false without touching the table or writing a log entry.
            if (oficio == null)
            {
                return false;
            }
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.DeleteById<Oficios_DbModel>(id);
            }
            GuardaLogModeloOficioApagado(oficio, ip, user);
            return true;
        }

        public static IEnumerable<Oficios> GetOficios()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // ToList runs the conversion while still inside the using block, so the caller
                // gets a finished list rather than a deferred projection.
                return db.Select<Oficios_DbModel>().Select(ConverterBDParaModel).ToList();
            }
        }

        public static Oficios GetOficio(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // ConverterBDParaModel turns a null row into null, which is how Delete detects an
                // ID with no row.
                return ConverterBDParaModel(db.GetById<Oficios_DbModel>(id));
            }
        }

        internal static Dictionary<int, Oficios> GetHashOficios(IEnumerable<int> ids)
        {
            // With no ids there is no query, and the result is an empty dictionary.
            if (!ids.HasItems())
            {
                return new Dictionary<int, Oficios>();
            }

            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Keyed by row ID. Each row comes back once, so repeated ids in the input cannot
                // collide in ToDictionary, and ids with no matching row are simply absent.
                return db.Select<Oficios_DbModel>("Id IN " + ids.BuildIn()).Select(ConverterBDParaModel).ToDictionary(x => x.ID);
            }
        }

        public static string SugereNomeOficioDuplicado(string nomeOriginal)
        {
            // Always appends a counter, even when nomeOriginal itself is free. With "Carta" and
            // "Carta (1)" stored, "Carta (1)" is tried first and "Carta (2)" is returned. The
            // HashSet uses default, case-sensitive string comparison.
            var nomes = new HashSet<string>(GetOficios().Select(x => x.Nome));
            var i = 1;
            string nome;
            do
            {
                nome = nomeOriginal + " (" + i++ + ")";
            } while (nomes.Contains(nome));
            return nome;
        }

        #region Converters

        private static Oficios ConverterBDParaModel(Oficios_DbModel Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Oficios
            {
                ID = Obj.Id,
                Nome = Obj.Nome,
                Oficio = Obj.Oficio,
                Assunto = Obj.Assunto
            };
        }

        private static Oficios_DbModel ConverterModelParaBD(Oficios Obj)
        {
            return new Oficios_DbModel
            {
                Id = Obj.ID,
                Nome = Obj.Nome,
                Oficio = Obj.Oficio,
                Assunto = Obj.Assunto
            };
        }

        #endregion Converters

        #region LOGs

        private static void GuardaLogModeloOficioCriado(Oficios obj_tmp, string ip, string user)
        {
            var LogObj = new ModeloOficioCriado() { Nome = obj_tmp.Nome, Assunto = obj_tmp.Assunto, Oficio = obj_tmp.Oficio };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        private static void GuardaLogModeloOficioAlterado(Oficios obj_tmp, Oficios obj_novo, string ip, string user)
        {
            // Keeps only a flag for the template body. When the previous snapshot is null,
            // AlteracaoNoOficio is true unless the new body is also null.
            var LogObj = new ModeloOficioAlterado()
            {
                Nome = obj_novo.Nome,
                Nome_anterior = obj_tmp?.Nome,
                Assunto = obj_novo.Assunto,
                Assunto_anterior = obj_tmp?.Assunto,
                AlteracaoNoOficio = obj_tmp?.Oficio != obj_novo.Oficio
            };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        private static void GuardaLogModeloOficioApagado(Oficios obj_tmp, string ip, string user)
        {
            // The deletion entry keeps only name and subject, not the template body.
            var LogObj = new ModeloOficioApagado() { Nome = obj_tmp.Nome, Assunto = obj_tmp.Assunto };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }

        #endregion LOGs
    }
}
