/*
 * Renames stored files in the InfoFile.SavePath folder under the application base directory from
 * the "guid_file_name" pattern to the guid plus the original extension, processing files in
 * parallel. If the folder does not exist, nothing happens.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Correio.Api.Models;
using Correio.ApiDal;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;

namespace Correio.Api.DataServices.Migrations
{
    internal class Migration20170126 : Atualizacao, IUpdateBD
    {
        public BdItem Bd { get { return BdItem.Inovar_Correio; } }
        protected override string Version { get { return "2017.1"; } }
        public DateTime CreatedOn { get { return new DateTime(2017, 1, 26, 15, 00, 0); } }

        public void Run(int pkEscola)
        {
            MotherRun(pkEscola);
        }

        protected override void ChildRun(int pkEscola)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory + "\\" + InfoFile.SavePath;
            if (!Directory.Exists(folder)) return;
            var files = Directory.GetFiles(folder);
            Parallel.ForEach(files, f =>
            {
                var filename = Path.GetFileNameWithoutExtension(f);
                var indexFile = filename.IndexOf("_file_");
                // A missing "_file_" gives -1 and a leading one gives 0, which would leave an
                // empty guid, so both are skipped.
                if (indexFile <= 0) return;
                var guid = filename.Substring(0, indexFile);
                var ext = Path.GetExtension(f);
                // E.g. "abc_file_carta.pdf" gives filename "abc_file_carta", index 3, guid "abc"
                // and ext ".pdf", so it moves to "abc.pdf"; File.Move throws if that name exists,
                // and Parallel.ForEach rethrows it as an AggregateException.
                File.Move(f, Path.Combine(folder, guid + ext));
            });
        }
    }
}
