// Replacement for ServiceStack.OrmLite.SqlServer's dialect and OrmLite's connection factory, written for this project:
// it emits SQL Server T-SQL and opens connections of the SQL Server stand-in (stubs/SqlServer).
using System;
using System.Data;
using System.Linq;

namespace ServiceStack.Data
{
    // named only by a using directive of src
    public interface IDbConnectionFactory { }
}

namespace ServiceStack.OrmLite
{
    public static class SqlServerDialect
    {
        public static SqlServerOrmLiteDialectProvider Provider = new SqlServerOrmLiteDialectProvider();
    }

    public class SqlServerOrmLiteDialectProvider
    {
        public IDbConnection CreateConnection(string connectionString) { return new SqlServerStandIn.SqlServerConnection(connectionString); }

        public string GetQuotedName(string name) { return "\"" + name + "\""; }

        /// <summary>
        /// A model without [Schema] gets an empty quoted schema name in front, where OrmLite writes
        /// the table name alone.
        /// </summary>
        public string GetQuotedTableName(ModelDefinition md) { return GetQuotedName(md.Schema) + "." + GetQuotedName(md.ModelName); }

        public string GetColumnType(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            // Every other type, long, decimal, double and Guid among them, becomes INT, and
            // [StringLength] is not read. OrmLite maps these to BIGINT, DECIMAL, FLOAT and
            // UNIQUEIDENTIFIER.
            return t == typeof(string) ? "VARCHAR(8000)" : t == typeof(bool) ? "BIT" : t == typeof(DateTime) ? "DATETIME"
                : t == typeof(byte[]) ? "VARBINARY(MAX)" : "INT";
        }

        public string GetColumnDefinition(FieldDefinition f)
        {
            var sql = GetQuotedName(f.FieldName) + " " + GetColumnType(f.FieldType);
            if (f.IsPrimaryKey) return sql + (f.AutoIncrement ? " IDENTITY(1,1)" : "") + " PRIMARY KEY";
            return sql + (f.IsNullable ? " NULL" : " NOT NULL");
        }

        public string ToCreateTableStatement(ModelDefinition md)
        {
            var parts = md.FieldDefinitions.Select(GetColumnDefinition).Concat(md.FieldDefinitions.Where(f => f.ReferencesType != null).Select(f =>
            {
                var rd = ModelDefinition.For(f.ReferencesType);
                return "CONSTRAINT " + GetQuotedName("FK_" + md.ModelName + "_" + rd.ModelName + "_" + f.FieldName) + " FOREIGN KEY (" + GetQuotedName(f.FieldName)
                    + ") REFERENCES " + GetQuotedTableName(rd) + " (" + GetQuotedName(rd.PrimaryKey.FieldName) + ")";
            }));
            return "CREATE TABLE " + GetQuotedTableName(md) + " (" + string.Join(", ", parts) + ")";
        }

        public string ToAddColumnStatement(Type modelType, FieldDefinition fieldDef)
        {
            return "ALTER TABLE " + GetQuotedTableName(ModelDefinition.For(modelType)) + " ADD " + GetColumnDefinition(fieldDef);
        }

        public string ToAlterColumnStatement(Type modelType, FieldDefinition fieldDef)
        {
            return "ALTER TABLE " + GetQuotedTableName(ModelDefinition.For(modelType)) + " ALTER COLUMN " + GetColumnDefinition(fieldDef);
        }
    }

    public class OrmLiteConnectionFactory
    {
        public string ConnectionString;
        public SqlServerOrmLiteDialectProvider DialectProvider;

        public OrmLiteConnectionFactory(string connectionString, SqlServerOrmLiteDialectProvider dialectProvider)
        {
            ConnectionString = connectionString;
            DialectProvider = dialectProvider;
        }

        public IDbConnection OpenDbConnection()
        {
            var db = DialectProvider.CreateConnection(ConnectionString);
            db.Open();
            return db;
        }
    }
}
