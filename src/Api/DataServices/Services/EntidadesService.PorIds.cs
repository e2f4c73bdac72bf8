using ServiceStack.OrmLite;
using System.Collections.Generic;
using Correio.ApiDal;
using Entidade = Correio.Api.Models.Entidade;

namespace Correio.Api.DataServices.Services
{
    public partial class EntidadesService
    {
        public static IEnumerable<Entidade> GetEntidades(IEnumerable<int> ids)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // The id list is joined into the SQL text as an IN clause. GetHashEntidades
                // returns early when there are no ids.
                return ConverterBDParaModel(db.Select<Correio.ApiDal.Entidade>("Id IN " + ids.BuildIn()));
            }
        }
    }
}
