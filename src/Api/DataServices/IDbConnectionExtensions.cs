/*
 * Schema-migration helpers that check a table's physical columns before adding, dropping or
 * altering them, so update steps can be rerun without failing on columns that are already in the
 * wanted state. GetColumnNames reads the column names from SQL Server's sp_columns procedure.
 * TableHasColumn does a case-sensitive lookup in that list. The public helpers take the table name
 * from OrmLite's model definition for T. They take the column either from a given FieldDefinition
 * or from a property selector expression.
 */
using Correio.ApiDal;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace Correio.Api.DataServices
{
    public static class IDbConnectionExtensions
    {
        private static List<string> GetColumnNames(this IDbConnection db, string tableName)
        {

            List<string> sqlColumns = new List<string>();

            using (IDbCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = "exec sp_columns @table_name";
                IDbDataParameter tableParam = cmd.CreateParameter();
                tableParam.ParameterName = "@table_name";
                // A null table name is sent as DBNull, since ADO.NET needs DBNull to pass a SQL
                // NULL.
                tableParam.Value = (object)tableName ?? DBNull.Value;
                cmd.Parameters.Add(tableParam);
                IDataReader Reader = cmd.ExecuteReader();

                // sp_columns returns one row per column, so an unknown table gives no rows and an
                // empty list.
                while (Reader.Read())
                {
                    int columnNameOrdinal = Reader.GetOrdinal("COLUMN_NAME");
                    sqlColumns.Add(Reader.GetString(columnNameOrdinal));
                }
                Reader.Close();
            }

            return sqlColumns;

        }

        private static bool TableHasColumn(this IDbConnection db, string tableName, string columnName)
        {
            // cria um metodo que da a lista de todas as colunas da tabela fisica
            // este método indica se essa lista contem a coluna que vier como parametro
            return GetColumnNames(db, tableName).Contains(columnName);
        }

        /// <summary>
        /// Adds the column described by fd only when no column with that exact field name exists,
        /// so a repeated run does nothing.
        /// </summary>
        internal static void AddColumnIfNotExists<T>(this IDbConnection db, FieldDefinition fd)
        {
            var tableName = ModelDefinition<T>.Definition.ModelName;      
            var colName = fd.FieldName;

            if (TableHasColumn(db, tableName, colName))
                return;
            db.AddColumn(typeof(T), fd);
        }

        /// <summary>
        /// Same check as the FieldDefinition overload, but the definition is resolved from a
        /// property selector on T.
        /// </summary>
        internal static void AddColumnIfNotExists<T>(this IDbConnection db, Expression<Func<T, object>> field)
        {
            var modelDef = ModelDefinition<T>.Definition;
            var tableName = modelDef.ModelName;
            var fd = modelDef.GetFieldDefinition<T>(field);
            if (TableHasColumn(db, tableName, fd.FieldName))
                return;
            db.AddColumn(typeof(T), fd);
        }

        /// <summary>
        /// Drops the column only when it is present, so a second run is a no-op.
        /// </summary>
        internal static void DropColumnIfExists<T>(this IDbConnection db, string columnName)
        {
            var tableName = ModelDefinition<T>.Definition.ModelName;
            if (!TableHasColumn(db, tableName, columnName))
                return;
            db.DropColumn(typeof(T), columnName);
        }

        internal static bool ColumnExists<T>(this IDbConnection db, string columnName)
        {
            var tableName = ModelDefinition<T>.Definition.ModelName;
            return TableHasColumn(db, tableName, columnName);
        }

        /// <summary>
        /// Issues an ALTER COLUMN for each selected property whose column already exists, reshaping
        /// it to match the model definition. Columns missing from the table are skipped, not
        /// created. The column list is read once, before the loop, and an empty or null selector
        /// list returns at once.
        /// </summary>
        internal static void UpdateTableColumnDefinition<T>(this IDbConnection db, params Expression<Func<T, object>>[] fields) where T : new()
        {
            if (!fields.HasItems()) return;

            var modelDef = ModelDefinition<T>.Definition;

            var tableName = modelDef.ModelName;
            var sqlColumns = GetColumnNames(db, tableName);

            foreach (var expressionField in fields)
            {
                // Selectors on value-type properties are wrapped in a Convert to object, so the
                // UnaryExpression is unwrapped to reach the member.
                var memberExpr = (MemberExpression)(expressionField.Body is UnaryExpression conversao ? conversao.Operand : expressionField.Body);
                // caso já existam propriedades ignoradas, o nome da coluna pode ser diferente da propriedade
                // pelo que deve ser tratado
                var fieldName = memberExpr.Member != null ? memberExpr.Member.Name : "";

                // Ignored properties are matched first by property name in
                // IgnoredFieldDefinitions. Otherwise the regular definition is resolved from the
                // expression.
                var fd = modelDef.IgnoredFieldDefinitions.FirstOrDefault(x => x.Name == fieldName);

                if (fd == null)
                    fd = modelDef.GetFieldDefinition<T>(expressionField);

                if (!sqlColumns.Contains(fd.FieldName))
                    continue;
                var sql = db.GetDialectProvider().ToAlterColumnStatement(typeof(T), fd);
                db.ExecuteSql(sql);
            }
        }
    }
}
