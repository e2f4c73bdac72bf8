/*
 * Keeps a Word template as bytes in the ConfigWord table, treating the last row returned by a
 * plain select as the current one.
 */
using Correio.ApiDal;
using ServiceStack.OrmLite;
using System.Linq;

namespace Correio.Api.DataServices.Services
{
    public class WordService
    {
        public static bool HasModelo()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Count<ConfigWord>() > 0;
            }
        }

        public static byte[] GetModelo()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // No ordering is requested, so the last row is whatever the database returns last;
                // the result is null when the table is empty.
                var obj = db.Select<ConfigWord>().LastOrDefault();
                if (obj != null)
                {
                    return obj.Modelo;
                }

                return null;
            }
        }

        /// <summary>
        /// Overwrites the same row GetModelo reads, and inserts a new one only when the table is
        /// empty.
        /// </summary>
        public static void SaveModelo(byte[] modelo)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var obj = db.Select<ConfigWord>().LastOrDefault();

                if (obj == null)
                {
                    obj = new ConfigWord();
                    obj.Modelo = modelo;
                    db.Insert(obj);
                }
                else
                {
                    obj.Modelo = modelo;
                    db.Update(obj);
                }
            }
        }
    }
}
