using ServiceStack.OrmLite;
using System.Collections.Generic;
using Correio.ApiDal;
using Correio.Api.Models;
using Ficheiro = Correio.ApiDal.Ficheiro;

namespace Correio.Api.DataServices.Services
{
    public partial class AnexosService
    {
        internal static IEnumerable<InfoFile> GetAnexosCorrespondencias(IEnumerable<int> idsCorrespondencias)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Loads the attachments of every listed correspondence with a single IN query
                // instead of one query per correspondence.
                return ConverterBDParaModel(db.Select<Ficheiro>("CorrespondenciaID IN " + idsCorrespondencias.BuildIn()));
            }
        }
    }
}
