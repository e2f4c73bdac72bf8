// Stand-in for SQL Server's command (SqlCommand) on SQLite, written for this project: runs T-SQL rewritten by TSql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServerCommand : DbCommand
    {
        private readonly Parametros _parametros = new Parametros();

        public override string CommandText { get; set; }
        /// <summary>
        /// The timeout is stored but never applied and starts at 0, where SqlCommand starts at 30
        /// seconds and stops a command that runs longer.
        /// </summary>
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// This is not read: the text always runs as a T-SQL batch, even when set to
        /// StoredProcedure.
        /// </summary>
        public override CommandType CommandType { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return _parametros; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        /// <summary>
        /// Cancel and Prepare do nothing here, unlike SqlCommand.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        /// <summary>
        /// This gives a SqliteParameter, where SqlCommand gives a SqlParameter.
        /// </summary>
        protected override DbParameter CreateDbParameter() { return new SqliteParameter(); }

        private TSql Executor { get { return new TSql(((SqlServerConnection)DbConnection).Sqlite, _parametros.Lista); } }

        public override int ExecuteNonQuery() { int n; Executor.Executa(CommandText, false, out n); return n; }

        public override object ExecuteScalar()
        {
            using (var r = ExecuteDbDataReader(CommandBehavior.Default))
                return r.Read() ? r.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { int n; return Executor.Executa(CommandText, true, out n); }
    }

    // Parameters by name, of any DbParameter (SqlParameter included).
    class Parametros : DbParameterCollection
    {
        internal readonly List<DbParameter> Lista = new List<DbParameter>();
        public override int Count { get { return Lista.Count; } }
        public override object SyncRoot { get { return Lista; } }
        public override int Add(object value) { Lista.Add((DbParameter)value); return Lista.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() { Lista.Clear(); }
        public override bool Contains(object value) { return Lista.Contains(value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)Lista).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return Lista.GetEnumerator(); }
        protected override DbParameter GetParameter(int index) { return Lista[index]; }
        protected override DbParameter GetParameter(string parameterName) { return Lista[IndexOf(parameterName)]; }
        public override int IndexOf(object value) { return Lista.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName) { return Lista.FindIndex(p => Nome(p) == Nome(parameterName)); }
        public override void Insert(int index, object value) { Lista.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { Lista.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { Lista.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { Lista.RemoveAt(IndexOf(parameterName)); }
        protected override void SetParameter(int index, DbParameter value) { Lista[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { Lista[IndexOf(parameterName)] = value; }
        internal static string Nome(DbParameter p) { return Nome(p.ParameterName); }
        internal static string Nome(string n) { return (n.StartsWith("@") ? n : "@" + n).ToLowerInvariant(); }
    }
}
