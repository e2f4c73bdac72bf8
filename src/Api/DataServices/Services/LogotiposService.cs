/*
 * Keeps two images, a logo and a footer, in what is used as a single row of the Logotipos table.
 * Every read takes the first row whose Id is non-zero, and every write edits that same row. When
 * no such row exists, GetFirstOrEmpty supplies a blank instance, and OrmLite's Save inserts it on
 * the first write. The public methods each open and dispose their own connection. The overloads
 * that take an IDbConnection let a caller reuse a connection it already has open.
 */
using Correio.ApiDal;
using ServiceStack.OrmLite;
using System.Data;
using System.Linq.Expressions;

namespace Correio.Api.DataServices.Services
{
    public class LogotiposService
    {
        internal static void Save(Correio.ApiDal.Logotipos logotipos)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Save(logotipos);
            }
        }

        public static Models.Logotipos GetLogotipos()
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                var data = GetFirstOrEmpty(db);
                // A blank instance leaves both Logotipo and Rodape null, so callers get a model
                // with null images rather than a null model.
                return new Models.Logotipos() { Logotipo = data.Logotipo, Rodape = data.Rodape };
            }
        }

        public static void SaveLogotipo(byte[] imagem)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // Reading the current row first means only the logo field changes and the stored
                // footer is kept.
                var current = GetFirstOrEmpty(db);
                current.Logotipo = imagem;
                db.Save(current);
            }
        }

        public static void DeleteLogotipo()
        {
            // Deleting clears only the logo column by saving null; the row itself stays, so the
            // footer survives.
            SaveLogotipo(null);
        }

        public static void SaveRodape(byte[] imagem)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                var current = GetFirstOrEmpty(db);
                current.Rodape = imagem;
                db.Save(current);
            }
        }

        public static void DeleteRodape()
        {
            // Same as DeleteLogotipo but for the footer; the logo is kept.
            SaveRodape(null);
        }

        internal static Logotipos GetFirstOrDefault()
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.FirstOrDefault<Logotipos>(x => x.Id != 0);
            }
        }

        internal static Logotipos GetFirstOrDefault(IDbConnection db)
        {
            return db.FirstOrDefault<Logotipos>(x => x.Id != 0);
        }

        internal static Logotipos GetFirstOrEmpty()
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                return GetFirstOrEmpty(db);
            }
        }

        internal static Logotipos GetFirstOrEmpty(IDbConnection db)
        {
            // With no matching row, the Logotipos returned has the default Id, and OrmLite's Save
            // treats that as an insert.
            var data = GetFirstOrDefault(db);

            if (data == null)
            {
                data = new Logotipos();
            }
            return data;
        }

    }
}
