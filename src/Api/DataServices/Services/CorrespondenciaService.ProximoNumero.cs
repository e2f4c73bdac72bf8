using ServiceStack.OrmLite;
using System.Linq;
using Correio.ApiDal;
using CorrespondenciaDB = Correio.ApiDal.Correspondencia;

namespace Correio.Api.DataServices.Services
{
    public partial class CorrespondenciaService
    {
        public static string GetNextNumber(string tipo, int ano)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var numeros = db.Select<CorrespondenciaDB>(q => q.TipoCorrespondencia == tipo && q.AnoCivil == ano)
                    .Select(x => int.TryParse(x.Numero, out var n) ? n : 0);

                // Numbers are stored as text and non-numeric ones count as 0. For example, "3",
                // "7" and "x" give "8", and no rows at all give "1". All rows for the type and
                // year are read into memory.
                return (numeros.DefaultIfEmpty(0).Max() + 1).ToString();
            }
        }
    }
}
