// Replacement for ServiceStack.OrmLite's IDbConnection extension methods (reads, writes, schema), written for this project.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace ServiceStack.OrmLite
{
    public class SqlExpression<T>
    {
        public Expression<Func<T, bool>> WhereExpression;

        public SqlExpression<T> Where(Expression<Func<T, bool>> predicate) { WhereExpression = predicate; return this; }
    }

    public static class OrmLiteReadWriteApi
    {
        static SqlServerOrmLiteDialectProvider D { get { return SqlServerDialect.Provider; } }

        public static SqlServerOrmLiteDialectProvider GetDialectProvider(this IDbConnection db) { return D; }

        internal static object ToDb(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is bool b) return b ? 1 : 0;
            if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return v;
        }

        internal static object FromDb(object v, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (v == null || v is DBNull) return type.IsValueType && t == type ? Activator.CreateInstance(type) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(bool)) return v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v) != 0;
            if (t == typeof(DateTime)) return DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        internal static string P(IDbCommand cmd, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@p" + cmd.Parameters.Count;
            p.Value = ToDb(value);
            cmd.Parameters.Add(p);
            return p.ParameterName;
        }

        static R Run<R>(IDbConnection db, Func<IDbCommand, string> sql, Func<IDbCommand, R> run)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = sql(cmd);
                return run(cmd);
            }
        }

        static int Exec(IDbConnection db, Func<IDbCommand, string> sql) { return Run(db, sql, c => c.ExecuteNonQuery()); }

        static List<T> Read<T>(IDbCommand cmd)
        {
            var list = new List<T>();
            var t = typeof(T);
            var md = t == typeof(string) || t.IsValueType ? null : ModelDefinition.For(t);
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    if (md == null) { list.Add((T)FromDb(r.GetValue(0), t)); continue; }
                    var o = (T)Activator.CreateInstance(t, true);
                    for (int i = 0; i < r.FieldCount; i++)
                        md.FieldDefinitions.FirstOrDefault(f => f.FieldName.Equals(r.GetName(i), StringComparison.OrdinalIgnoreCase))?.SetValue(o, r.GetValue(i));
                    list.Add(o);
                }
            return list;
        }

        static string Table<T>() { return D.GetQuotedTableName(ModelDefinition<T>.Definition); }

        static string KeyIs<T>(IDbCommand cmd, object id) { return " WHERE " + D.GetQuotedName(ModelDefinition<T>.Definition.PrimaryKey.FieldName) + " = " + P(cmd, id); }

        static string SelectFrom<T>()
        {
            return "SELECT " + string.Join(", ", ModelDefinition<T>.Definition.FieldDefinitions.Select(f => D.GetQuotedName(f.FieldName))) + " FROM " + Table<T>();
        }

        static string Where(IDbCommand cmd, LambdaExpression predicate)
        {
            return predicate == null ? "" : " WHERE " + new SqlWhere(cmd, predicate.Parameters[0]).Cond(predicate.Body);
        }

        public static int ExecuteSql(this IDbConnection db, string sql) { return Exec(db, c => sql); }

        public static List<T> Query<T>(this IDbConnection db, string sql) { return Run(db, c => sql, Read<T>); }

        public static long GetLastInsertId(this IDbConnection db)
        {
            return Run(db, c => "SELECT SCOPE_IDENTITY()", c => c.ExecuteScalar() is object v && !(v is DBNull) ? Convert.ToInt64(v) : 0);
        }

        public static bool CreateTableIfNotExists<T>(this IDbConnection db)
        {
            var md = ModelDefinition<T>.Definition;
            if (Run(db, c => "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = " + P(c, md.ModelName) + " AND TABLE_SCHEMA = " + P(c, md.Schema),
                c => Convert.ToInt64(c.ExecuteScalar())) > 0) return false;
            db.ExecuteSql(D.ToCreateTableStatement(md));
            return true;
        }

        public static void AddColumn(this IDbConnection db, Type modelType, FieldDefinition fieldDef) { db.ExecuteSql(D.ToAddColumnStatement(modelType, fieldDef)); }

        public static void DropColumn(this IDbConnection db, Type modelType, string columnName)
        {
            db.ExecuteSql("ALTER TABLE " + D.GetQuotedTableName(ModelDefinition.For(modelType)) + " DROP COLUMN " + D.GetQuotedName(columnName));
        }

        public static List<T> Select<T>(this IDbConnection db) { return db.Select<T>((Expression<Func<T, bool>>)null); }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) { return Run(db, c => SelectFrom<T>() + Where(c, predicate), Read<T>); }

        public static List<T> Select<T>(this IDbConnection db, Func<SqlExpression<T>, SqlExpression<T>> expression)
        {
            return db.Select(expression(new SqlExpression<T>()).WhereExpression);
        }

        // sqlFilter: a WHERE condition whose {0}, {1}… take filterParams as parameters.
        public static List<T> Select<T>(this IDbConnection db, string sqlFilter, params object[] filterParams)
        {
            // Each {n} becomes a parameter named @p plus a running number, whereas OrmLite writes
            // the values, quoted, into the SQL text.
            return Run(db, c => SelectFrom<T>() + " WHERE " + Regex.Replace(sqlFilter, @"\{(\d+)\}", m => P(c, filterParams[int.Parse(m.Groups[1].Value)])).Trim(), Read<T>);
        }

        public static List<T> Where<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) { return db.Select(predicate); }

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) { return db.Select(predicate).FirstOrDefault(); }

        /// <summary>
        /// A missing row gives default(T) here, the same as GetByIdOrDefault, while OrmLite's
        /// GetById throws.
        /// </summary>
        public static T GetById<T>(this IDbConnection db, object id) { return Run(db, c => SelectFrom<T>() + KeyIs<T>(c, id), Read<T>).FirstOrDefault(); }

        public static T GetByIdOrDefault<T>(this IDbConnection db, object id) { return db.GetById<T>(id); }

        public static long Count<T>(this IDbConnection db, Expression<Func<T, bool>> predicate = null)
        {
            return Run(db, c => "SELECT COUNT(*) FROM " + Table<T>() + Where(c, predicate), c => Convert.ToInt64(c.ExecuteScalar()));
        }

        // Inserts every column but an [AutoIncrement] key; with selectIdentity answers the new id.
        public static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity = false)
        {
            var fields = ModelDefinition<T>.Definition.FieldDefinitions.Where(f => !f.AutoIncrement).ToList();
            Exec(db, c => "INSERT INTO " + Table<T>() + " (" + string.Join(", ", fields.Select(f => D.GetQuotedName(f.FieldName)))
                + ") VALUES (" + string.Join(", ", fields.Select(f => P(c, f.GetValue(obj)))) + ")");
            return selectIdentity ? db.GetLastInsertId() : 0;
        }

        public static int Update<T>(this IDbConnection db, T obj)
        {
            var md = ModelDefinition<T>.Definition;
            return Exec(db, c => "UPDATE " + Table<T>() + " SET " + string.Join(", ", md.FieldDefinitions.Where(f => f != md.PrimaryKey)
                .Select(f => D.GetQuotedName(f.FieldName) + " = " + P(c, f.GetValue(obj)))) + KeyIs<T>(c, md.PrimaryKey.GetValue(obj)));
        }

        // Inserts when the key is unset or its row is missing (setting a new [AutoIncrement] id on obj), else updates; true when inserted.
        public static bool Save<T>(this IDbConnection db, T obj)
        {
            var pk = ModelDefinition<T>.Definition.PrimaryKey;
            var id = pk.GetValue(obj);
            var unset = id == null || (pk.AutoIncrement && id.Equals(Activator.CreateInstance(id.GetType())));
            if (!unset && db.GetById<T>(id) != null) { db.Update(obj); return false; }
            var newId = db.Insert(obj, pk.AutoIncrement);
            if (pk.AutoIncrement) pk.SetValue(obj, newId);
            return true;
        }

        public static int Delete<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) { return Exec(db, c => "DELETE FROM " + Table<T>() + Where(c, predicate)); }

        public static int DeleteById<T>(this IDbConnection db, object id) { return Exec(db, c => "DELETE FROM " + Table<T>() + KeyIs<T>(c, id)); }
    }

    // Turns a predicate on the row into a T-SQL condition; parts that don't touch the row are evaluated and passed as parameters.
    class SqlWhere
    {
        readonly IDbCommand cmd;
        readonly ParameterExpression row;

        public SqlWhere(IDbCommand cmd, ParameterExpression row) { this.cmd = cmd; this.row = row; }

        class Finder : ExpressionVisitor
        {
            public ParameterExpression Row; public bool Found;
            protected override Expression VisitParameter(ParameterExpression node) { Found |= node == Row; return node; }
        }

        bool UsesRow(Expression e) { var f = new Finder { Row = row }; f.Visit(e); return f.Found; }

        public string Cond(Expression e)
        {
            if (e.NodeType == ExpressionType.Not) return "NOT (" + Cond(((UnaryExpression)e).Operand) + ")";
            if (e is MemberExpression) return Sql(e) + " = 1";
            return Sql(e);
        }

        /// <summary>
        /// Only ==, !=, &amp;&amp;, ||, !, bool properties and Trim() are translated where a part
        /// reads the row. &lt;, &gt;, Contains, StartsWith or a member of a member throw
        /// NotSupportedException here, while OrmLite's expression visitor turns them into SQL.
        /// </summary>
        string Sql(Expression e)
        {
            if (!UsesRow(e))
            {
                var v = Expression.Lambda(e).Compile().DynamicInvoke();
                return v == null ? "NULL" : OrmLiteReadWriteApi.P(cmd, v);
            }
            var q = SqlServerDialect.Provider;
            switch (e)
            {
                case MemberExpression m when m.Expression == row: return q.GetQuotedName(m.Member.Name);
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso || b.NodeType == ExpressionType.OrElse:
                    return "(" + Cond(b.Left) + (b.NodeType == ExpressionType.AndAlso ? " AND " : " OR ") + Cond(b.Right) + ")";
                case BinaryExpression b:
                    string l = Sql(b.Left), r = Sql(b.Right);
                    if (l == "NULL" || r == "NULL") return (l == "NULL" ? r : l) + (b.NodeType == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
                    var op = b.NodeType == ExpressionType.Equal ? " = " : b.NodeType == ExpressionType.NotEqual ? " <> " : throw new NotSupportedException(e.ToString());
                    return "(" + l + op + r + ")";
                case MethodCallExpression c when c.Method.Name == "Trim" && c.Arguments.Count == 0: return "LTRIM(RTRIM(" + Sql(c.Object) + "))";
            }
            throw new NotSupportedException(e.ToString());
        }
    }
}
