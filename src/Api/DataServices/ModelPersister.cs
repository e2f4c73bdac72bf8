/*
 * Stores objects as JSON strings in the ObjectPersister table, one row per key, and reads them
 * back. The key is the type's full name, optionally followed by a dot and a caller suffix, so Save
 * and Load must use the same type and suffix to meet. SaveModel checks for an existing row, then
 * updates or inserts. Load falls back to a new default instance when nothing is stored.
 */
using System;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack;
using Correio.ApiDal;
using System.Data;

namespace Correio.Api.DataServices
{
    public class ModelPersister
    {
        /// <summary>
        /// Serializes the check-then-write in SaveModel across threads of this process, so two
        /// concurrent saves of a new key do not both insert.
        /// </summary>
        private static readonly object bloqueio = new object();

        public static void Save<T>(T model, string key)
        {
            var json = model.ToJson();
            // Example: a suffix "2" for type Ns.Cfg gives the key "Ns.Cfg.2".
            key = typeof(T).FullName + "." + key;
            SaveModel(json, key);
        }

        public static void Save<T>(T model)
        {
            string key = typeof(T).FullName;
            SaveModel(model.ToJson(), key);
        }

        public static T Load<T>(string key)
        {
            key = typeof(T).FullName + "." + key;
            T model = LoadModel(key).FromJson<T>();
            // A missing key loads as an empty string. When that deserializes to null, a new
            // instance from the parameterless constructor is returned instead.
            if (model == null)
            {
                model = Activator.CreateInstance<T>();
            }
            return model;
        }

        public static T Load<T>()
        {
            T model = LoadModel(typeof(T).FullName).FromJson<T>();
            if (model == null)
            {
                model = Activator.CreateInstance<T>();
            }
            return model;
        }

        private static int AddKey(string key, string json)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Insert(new ObjectPersister { Id = key, Model = json });
                // Returns the insert id cast to int; SaveModel ignores this value.
                return (int)db.GetLastInsertId();
            }
        }

        private static void UpdateKey(string key, string json)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(new ObjectPersister { Id = key, Model = json });
            }
        }

        private static void SaveModel(string json, string key)
        {
            lock (bloqueio)
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                // This select only decides between update and insert. Each branch opens its own
                // connection while this one stays open.
                if (db.Select<ObjectPersister>(q => q.Where(x => x.Id == key)).Count > 0)
                {
                    UpdateKey(key, json);
                    return;
                }

                AddKey(key, json);
            }
        }

        private static string LoadModel(string key)
        {
            using (IDbConnection db = DataConfig.dbFactory.OpenDbConnection())
            {
                var model = db.GetByIdOrDefault<ObjectPersister>(key);
                if (model == null)
                    return "";
                return model.Model;
            }
        }
    }
}
