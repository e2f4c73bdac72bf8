/*
 * Reads and edits a single school-data record and clears its logo and footer image paths,
 * converting between the ApiDal table row and the API model. Update reads the stored record
 * through GetDadosEscola, logs the old and new contact fields, and only then writes the new
 * values, because the previous values are gone once UpdateDadosEscola runs. GetDadosEscola takes
 * the first row the table returns. DeleteLogotipo and DeleteRodape clear a stored path only after
 * the file deletion reports success, and each method opens and disposes its own connection.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DadosEscola = Correio.Api.Models.DadosEscola;

namespace Correio.Api.DataServices.Services
{
    public class DadosEscolaService
    {
        /// <summary>
        /// The old record is fetched before the write so the log holds real before-and-after pairs;
        /// if the table is empty GetDadosEscola returns null and reading its fields in the log step
        /// throws before anything is updated.
        /// </summary>
        public static DadosEscola Update(DadosEscola dadosEscola, string ip, string user)
        {
            GuardaLogDadosEscolaAlterados(GetDadosEscola(), ip, user, dadosEscola);
            UpdateDadosEscola(dadosEscola);
            return dadosEscola;
        }

        /// <summary>
        /// Logs only Email, Fax, Morada, Nome and Telefone as new/previous pairs; image names and
        /// paths are not recorded. The payload is JSON from ServiceStack and the log type label is
        /// the full type name of DadosEscolaAlterados.
        /// </summary>
        private static void GuardaLogDadosEscolaAlterados(DadosEscola obj_antigo, string ip, string user, DadosEscola obj_novo)
        {
            DadosEscolaAlterados LogObj = new DadosEscolaAlterados() { Email = obj_novo.Email, Email_anterior = obj_antigo.Email, Fax = obj_novo.Fax, Fax_anterior = obj_antigo.Fax, Morada = obj_novo.Morada, Morada_anterior = obj_antigo.Morada, Nome = obj_novo.Nome, Nome_anterior = obj_antigo.Nome, Telefone = obj_novo.Telefone, Telefone_anterior = obj_antigo.Telefone };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(LogObj), LogObj.GetType().FullName);
        }
        public static DadosEscola GetDadosEscola()
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Selects every row and keeps the first, so an empty table yields null through the
                // null check in ConverterBDParaModel.
                return ConverterBDParaModel(db.Select<Correio.ApiDal.DadosEscola>().FirstOrDefault());
            }
        }
        /// <summary>
        /// Não apagar os ficheiros físicos!
        /// </summary>
        internal static void UpdateDadosEscola(DadosEscola de)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // OrmLite updates the row whose primary key equals de.ID, writing every mapped
                // column, including the image fields, from the model.
                db.Update(ConverterModelParaBD(de));
            }        
        }

        internal static void DeleteLogotipo(int id, string caminho)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                var dadosEscola = db.GetById<Correio.ApiDal.DadosEscola>(id);

                // A missing row or an already cleared path ends the call without touching any
                // file.
                if (dadosEscola == null || dadosEscola.CaminhoImagem == null)
                    return;

                // The file removed is the caller's caminho, not the stored CaminhoImagem; when
                // DeleteFile returns false the column keeps its value, so the row still points at
                // the image.
                if (Utils.DeleteFile(caminho))
                {
                    dadosEscola.CaminhoImagem = null;
                    db.Update(dadosEscola);
                }
            }
        }
        internal static void DeleteRodape(int id, string caminho)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Filters with Select and takes the first match rather than GetById; for a key
                // column both give at most one row.
                var dadosEscola = db.Select<Correio.ApiDal.DadosEscola>(x => x.Id == id).FirstOrDefault();

                if (dadosEscola == null || dadosEscola.CaminhoImagemRodape == null)
                    return;

                // As with the logo, the footer path is cleared only when the file deletion reports
                // success.
                if (Utils.DeleteFile(caminho))
                {
                    dadosEscola.CaminhoImagemRodape = null;
                    db.Update(dadosEscola);
                }
            }
        }
        /// <summary>
        /// CONVERTE BASE DE DADOS PARA MODEL
        /// </summary>
        private static DadosEscola ConverterBDParaModel(Correio.ApiDal.DadosEscola Obj)
        {
            // A null row maps to null, which is how GetDadosEscola reports an empty table.
            if (Obj == null)
                return null;

            return new DadosEscola()
            {
                ID = Obj.Id,
                Email = Obj.Email,
                Fax = Obj.Fax,
                Morada = Obj.Morada,
                Nome = Obj.Nome,
                Telefone = Obj.Telefone,
                NomeImagem = Obj.NomeImagem,
                CaminhoImagem = Obj.CaminhoImagem,
                NomeImagemRodape = Obj.NomeImagemRodape,
                CaminhoImagemRodape = Obj.CaminhoImagemRodape
            };
        }

        /// <summary>
        /// Converts the items in parallel into a ConcurrentBag, so the result does not keep the
        /// input order; an input without items returns an empty bag.
        /// </summary>
        private static IEnumerable<DadosEscola> ConverterBDParaModel(IEnumerable<Correio.ApiDal.DadosEscola> Objs)
        {
            var lObjs = new ConcurrentBag<DadosEscola>();
            if (!Objs.HasItems())
                return lObjs;

            Parallel.ForEach(Objs, (Obj) => { lObjs.Add(ConverterBDParaModel(Obj)); });

            return lObjs;
        }

        /// <summary>
        /// All ten fields, image ones included, are copied, so an update writes whatever image name
        /// and path the caller's model carries.
        /// </summary>
        private static Correio.ApiDal.DadosEscola ConverterModelParaBD(DadosEscola Obj)
        {
            if (Obj == null)
                return null;

            return new Correio.ApiDal.DadosEscola()
            {
                Id = Obj.ID,
                Email = Obj.Email,
                Fax = Obj.Fax,
                Morada = Obj.Morada,
                Nome = Obj.Nome,
                Telefone = Obj.Telefone,
                NomeImagem = Obj.NomeImagem,
                CaminhoImagem = Obj.CaminhoImagem,
                NomeImagemRodape = Obj.NomeImagemRodape,
                CaminhoImagemRodape = Obj.CaminhoImagemRodape
            };
        }

        private static IEnumerable<Correio.ApiDal.DadosEscola> ConverterModelParaBD(IEnumerable<DadosEscola> Objs)
        {
            var lObjs = new ConcurrentBag<Correio.ApiDal.DadosEscola>();
            if (!Objs.HasItems())
                return lObjs;

            Parallel.ForEach(Objs, (Obj) => { lObjs.Add(ConverterModelParaBD(Obj)); });

            return lObjs;
        }

    }
}
