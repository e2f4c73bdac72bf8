using System;
using System.Configuration;
using System.Data;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;

namespace InovarMais.Core
{
    public static class SQL
    {
        public static string GetConnectionString(BdItem bd)
        {
            // Inovar_Acesso is read from appSettings and the others from connectionStrings;
            // Correio and Inovar_Correio both fall to the CorreioCnn default, and a missing entry
            // gives an empty string, not null.
            switch (bd)
            {
                case BdItem.Inovar_Acesso:
                    return ConfigurationManager.AppSettings["ConexaoUtilizadores"] ?? "";
                case BdItem.Escola:
                    return ConfigurationManager.ConnectionStrings["EscolaCnn"]?.ConnectionString ?? "";
                default:
                    return ConfigurationManager.ConnectionStrings["CorreioCnn"]?.ConnectionString ?? "";
            }
        }

        public static DataTable Q(BdItem bd, string sql, params IDbDataParameter[] parametros)
        {
            return Q(GetConnectionString(bd), sql, parametros);
        }

        public static int X(BdItem bd, string sql, params IDbDataParameter[] parametros)
        {
            return X(GetConnectionString(bd), sql, parametros);
        }

        public static DataTable Q(string connectionString, string sql, params IDbDataParameter[] parametros)
        {
            return Executa(connectionString, sql, parametros, cmd =>
            {
                var dt = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // nomes repetidos ficam Nome1, Nome2, ... como no SqlDataAdapter
                        var nome = reader.GetName(i);
                        // A third column named Id, following Id and Id1, skips the taken Id1 and
                        // becomes Id2.
                        for (var repeticao = 1; dt.Columns.Contains(nome); repeticao++)
                            nome = reader.GetName(i) + repeticao;
                        dt.Columns.Add(nome, typeof(object));
                    }
                    while (reader.Read())
                    {
                        var valores = new object[reader.FieldCount];
                        reader.GetValues(valores);
                        dt.Rows.Add(valores);
                    }
                }
                return dt;
            });
        }

        public static int X(string connectionString, string sql, params IDbDataParameter[] parametros)
        {
            return Executa(connectionString, sql, parametros, cmd => cmd.ExecuteNonQuery());
        }

        // devolve a identidade criada pelo INSERT, 0 quando não há
        public static int I(string connectionString, string sql, params IDbDataParameter[] parametros)
        {
            // Example: "INSERT ...; " becomes "INSERT ...;\nSELECT SCOPE_IDENTITY();". Trimming
            // first stops a trailing semicolon from doubling, and sending both in one batch keeps
            // the identity in this insert's scope.
            sql = sql.TrimEnd().TrimEnd(';') + ";\nSELECT SCOPE_IDENTITY();";
            return Executa(connectionString, sql, parametros, cmd =>
            {
                var id = cmd.ExecuteScalar();
                // SCOPE_IDENTITY gives NULL, and so 0, when no identity row was inserted. SQL
                // Server returns the value as decimal, so Convert.ToInt32 is needed, and it throws
                // OverflowException for values beyond int range.
                return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
            });
        }

        private static T Executa<T>(string connectionString, string sql, IDbDataParameter[] parametros, Func<IDbCommand, T> accao)
        {
            using (var db = new OrmLiteConnectionFactory(connectionString, SqlServerDialect.Provider).OpenDbConnection())
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var p in parametros ?? new IDbDataParameter[0])
                    cmd.Parameters.Add(p);
                // Clearing in finally also runs when the action throws, because SqlClient refuses
                // to add a parameter that is still held by another command's collection.
                try
                {
                    return accao(cmd);
                }
                finally
                {
                    // os parâmetros são reutilizados pelos chamadores
                    cmd.Parameters.Clear();
                }
            }
        }
    }
}
