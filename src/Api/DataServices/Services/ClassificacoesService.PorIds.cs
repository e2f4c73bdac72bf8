using ServiceStack.OrmLite;
using System.Collections.Generic;
using Correio.ApiDal;
using Classificacao_DbModel = Correio.ApiDal.Classificacao;
using Classificacao = Correio.Api.Models.Classificacao;

namespace Correio.Api.DataServices.Services
{
    public partial class ClassificacoesService
    {
        /// <summary>
        /// Callers must not pass an empty list. GetHashClassificacoes returns early in that case,
        /// so this query is never built without IDs.
        /// </summary>
        public static IEnumerable<Classificacao> GetClassificacoes(IEnumerable<int> ids)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<Classificacao_DbModel>("Id IN " + ids.BuildIn()));
            }
        }
    }
}
