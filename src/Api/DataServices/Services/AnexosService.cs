/*
 * Stores correspondence attachments as files under an anexos folder in the application base
 * directory, with one Ficheiro row per file holding its Guid, original name and correspondence ID.
 * Saving writes the bytes first and then inserts the row. Deleting can first log the removal
 * against the parent correspondence, and it removes the row only after the file delete succeeds.
 * The public methods build paths from GetRootPath and go through the DAL region, where each call
 * opens and disposes its own connection and maps between the InfoFile model and the Ficheiro
 * record.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack;
using System;
using System.IO;
using System.Linq;

namespace Correio.Api.DataServices.Services
{
    public partial class AnexosService
    {
        /// <summary>
        /// Relative folder under the base directory; the trailing backslash matters because the
        /// delete path is built by plain string concatenation with the stored SavePath.
        /// </summary>
        private const string SAVE_PATH = @"anexos\";

        private static string GetRootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Must have run before SaveAnexo, since File.WriteAllBytes does not create missing
        /// folders.
        /// </summary>
        internal static void CreateDirectoryIfNotExists()
        {
            var path = Path.Combine(GetRootPath(), SAVE_PATH);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static InfoFile SaveAnexo(int idCorrespondencia, string nomeFicheiro, byte[] file)
        {
            var infoFile = new InfoFile();
            infoFile.CorrespondenciaID = idCorrespondencia;
            infoFile.Guid = Guid.NewGuid().ToString();
            infoFile.OriginalName = nomeFicheiro;
            infoFile.CaminhoAbsoluto = Path.Combine(GetRootPath(), infoFile.FilePath);
            // The file is written before the row is inserted, so a failed write leaves no record;
            // the returned InfoFile keeps its default ID because AddAnexo does not copy the
            // generated key back.
            File.WriteAllBytes(infoFile.CaminhoAbsoluto, file);
            AddAnexo(infoFile);
            return infoFile;
        }

        /// <summary>
        /// Every deletion in the batch writes a log entry; ip and user are used only for that log.
        /// </summary>
        public static void DeleteAnexos(System.Collections.Generic.IEnumerable<InfoFile> anexos, string ip, string user)
        {
            foreach (var anexo in anexos)
            {
                DeleteAnexo(anexo.ID, ip, user, guardaLog: true);
            }
        }

        /// <summary>
        /// Deletes without logging; the empty ip and user are never read because guardaLog is
        /// false.
        /// </summary>
        public static void DeleteAnexo(int id)
        {
            DeleteAnexo(id, "", "", guardaLog: false);
        }

        /// <summary>
        /// The log is written before the file and row are removed, so it is recorded even when the
        /// file delete later fails; a missing record skips the log, and the inner DeleteAnexo then
        /// returns without doing anything.
        /// </summary>
        public static void DeleteAnexo(int id, string ip, string user, bool guardaLog)
        {
            var infoFile = GetAnexo(id);
            var path = Path.Combine(GetRootPath(), SAVE_PATH);

            if (guardaLog && infoFile != null)
            {
                GuardaLogAnexoApagado(infoFile, ip, user);
            }

            DeleteAnexo(id, path);
        }

        /// <summary>
        /// Records the deleted file's original name together with the year, number and type of its
        /// correspondence; if the correspondence can no longer be found, nothing is logged.
        /// </summary>
        internal static void GuardaLogAnexoApagado(InfoFile obj_tmp, string ip, string user)
        {
            var correspondencia = CorrespondenciaService.GetCorrespondenciaByID(obj_tmp.CorrespondenciaID);
            if (correspondencia == null)
            {
                return;
            }

            var anexoApagado = new FicheiroApagado()
            {
                AnoCivil = correspondencia.AnoCivil,
                Numero = correspondencia.Numero,
                TipoCorrespondencia = correspondencia.TipoCorrespondencia,
                OriginalName = obj_tmp.OriginalName
            };

            LogService.AddLog(ip, user, anexoApagado.SerializeToString(), anexoApagado.GetType().FullName);
        }

        public static byte[] GetAnexoAsByteArray(int id)
        {
            // ID 0 is treated as no attachment and returns null without querying the database.
            if (id == 0)
            {
                return null;
            }

            var anexo = GetAnexo(id);
            if (anexo == null)
            {
                return null;
            }

            // Null is returned both for an unknown ID and for a record whose file is no longer on
            // disk.
            var path = Path.Combine(GetRootPath(), anexo.FilePath);

            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            else
            {
                return null;
            }
        }

        public static byte[] GetManualUtilizador()
        {
            return GetManualUtilizador(GetRootPath());
        }

        /// <summary>
        /// Reads the first file in the Manual folder whose full path, as returned by
        /// Directory.GetFiles, contains Correio. If nothing matches, null reaches
        /// File.ReadAllBytes, which throws.
        /// </summary>
        internal static byte[] GetManualUtilizador(string rootPath)
        {
            var pathToManualAccess = Path.Combine(rootPath, "Manual");
            return File.ReadAllBytes(Directory.GetFiles(pathToManualAccess).FirstOrDefault(x => x.Contains("Correio")));
        }

        /// <summary>
        /// Renames the file on disk, then copies anexo.OriginalName onto every attachment of the
        /// same correspondence whose stored name contains OficioGeradoAuto. When the file does not
        /// exist, neither step runs.
        /// </summary>
        public static void AlterarNome(InfoFile anexo)
        {
            // When CaminhoAbsoluto is a rooted path, Path.Combine returns it unchanged and the
            // base directory is ignored.
            var caminhoAtual = Path.Combine(GetRootPath(), anexo.CaminhoAbsoluto);
            if (!File.Exists(caminhoAtual))
            {
                return;
            }

            // Replace swaps every occurrence of OriginalName anywhere in the path, folder names
            // included, for FilePath.
            var caminhoNovo = caminhoAtual.Replace(anexo.OriginalName, anexo.FilePath);

            File.Move(caminhoAtual, caminhoNovo);

            foreach (var anexoCorrespondencia in GetAnexosCorrespondencia(anexo.CorrespondenciaID))
            {
                if (anexoCorrespondencia.OriginalName.Contains("OficioGeradoAuto"))
                {
                    anexoCorrespondencia.OriginalName = anexo.OriginalName;
                    UpdateAnexo(anexoCorrespondencia);
                }
            }
        }

        #region DAL STUFF

        /// <summary>
        /// The rows are copied into a list before the connection is disposed, so the result can be
        /// enumerated after the using block ends.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<InfoFile> GetAnexosCorrespondencia(int idCorrespondencia)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Ficheiro>(q => q.CorrespondenciaID == idCorrespondencia));
            }
        }

        internal static InfoFile GetAnexo(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.GetById<Ficheiro>(id));
            }
        }

        /// <summary>
        /// Groups attachments by correspondence ID. For example, rows for IDs 5, 5 and 7 give {5:
        /// two files, 7: one file}. Requested IDs with no attachments get no key, so callers cannot
        /// assume every ID is present.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<int, System.Collections.Generic.IEnumerable<InfoFile>> GetHashAnexos(System.Collections.Generic.IEnumerable<int> idsCorrespondencias)
        {
            var anexos = GetAnexosCorrespondencias(idsCorrespondencias);
            if (!anexos.HasItems())
            {
                return new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IEnumerable<InfoFile>>();
            }

            return anexos.GroupBy(g => g.CorrespondenciaID).ToDictionary(k => k.Key, v => v.AsEnumerable());
        }

        internal static void AddAnexo(InfoFile anexo)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Insert(ConverterModelParaBD(anexo));
            }
        }

        internal static void UpdateAnexo(InfoFile anexo)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(anexo));
            }
        }

        /// <summary>
        /// caminho is the attachments folder with its trailing separator, and the stored SavePath
        /// is appended to it. The row is deleted only when Utils.DeleteFile reports success, so a
        /// file that cannot be removed keeps its record.
        /// </summary>
        internal static void DeleteAnexo(int id, string caminho)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var obj = db.GetById<Ficheiro>(id);
                // A missing row, or one without a SavePath, leaves both the database and the disk
                // untouched.
                if (obj == null || string.IsNullOrWhiteSpace(obj.SavePath))
                {
                    return;
                }

                caminho += obj.SavePath;

                if (Utils.DeleteFile(caminho))
                {
                    db.DeleteById<Ficheiro>(obj.Id);
                }
            }
        }

        internal static bool CorrespondenciaHasAnexos(int idCorrespondencia)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<Ficheiro>(q => q.CorrespondenciaID == idCorrespondencia) > 0;
            }
        }

        internal static bool AnexoExists(int idCorrespondencia, string ficheiro)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Matches the original name exactly as stored, within one correspondence.
                return db.Count<Ficheiro>(q => q.CorrespondenciaID == idCorrespondencia && q.NomeOriginal == ficheiro) > 0;
            }
        }

        /// <summary>
        /// Null maps to null; only Id, Guid, NomeOriginal and CorrespondenciaID are carried across,
        /// and the reverse converter copies the same four fields.
        /// </summary>
        private static InfoFile ConverterBDParaModel(Ficheiro Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new InfoFile
            {
                ID = Obj.Id,
                Guid = Obj.Guid,
                OriginalName = Obj.NomeOriginal,
                CorrespondenciaID = Obj.CorrespondenciaID
            };
        }

        /// <summary>
        /// Keeps the input order and returns an empty list when there are no items.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<InfoFile> ConverterBDParaModel(System.Collections.Generic.IEnumerable<Ficheiro> Objs)
        {
            var lObjs = new System.Collections.Generic.List<InfoFile>();

            if (!Objs.HasItems())
            {
                return lObjs;
            }

            foreach (var obj in Objs)
            {
                lObjs.Add(ConverterBDParaModel(obj));
            }

            return lObjs;
        }

        private static Ficheiro ConverterModelParaBD(InfoFile Obj)
        {
            if (Obj == null)
            {
                return null;
            }

            return new Ficheiro
            {
                Id = Obj.ID,
                Guid = Obj.Guid,
                NomeOriginal = Obj.OriginalName,
                CorrespondenciaID = Obj.CorrespondenciaID
            };
        }

        private static System.Collections.Generic.IEnumerable<Ficheiro> ConverterModelParaBD(System.Collections.Generic.IEnumerable<InfoFile> Objs)
        {
            var lObjs = new System.Collections.Generic.List<Ficheiro>();

            if (!Objs.HasItems())
            {
                return lObjs;
            }

            foreach (var obj in Objs)
            {
                lObjs.Add(ConverterModelParaBD(obj));
            }

            return lObjs;
        }

        #endregion DAL STUFF
    }
}
