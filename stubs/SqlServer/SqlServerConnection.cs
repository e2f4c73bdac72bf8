// Stand-in for SQL Server's connection (SqlConnection) on a SQLite file through Mono.Data.Sqlite, written for this project.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServerConnection : DbConnection
    {
        static SqlServerConnection() { SqliteFunction.RegisterFunction(typeof(Concat)); SqliteFunction.RegisterFunction(typeof(ParteXml)); SqliteFunction.RegisterFunction(typeof(Latin1GeneralCiAs)); }

        private string _cs;
        internal SqliteConnection Sqlite;

        public SqlServerConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get { return _cs; }
            set
            {
                _cs = value;
                var b = new DbConnectionStringBuilder { ConnectionString = value };
                // Only Data Source is read, as a file path under the application's base directory,
                // whose folders are created. SqlConnection reads it as a server and uses the other
                // keys.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)b["Data Source"]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Sqlite = new SqliteConnection("Data Source=" + path);
            }
        }
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return Sqlite.DataSource; } }
        public override string ServerVersion { get { return Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return Sqlite.State; } }
        /// <summary>
        /// SqlConnection switches database here and reports the current one in Database. In this
        /// class Database is always main and switching throws.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        public override void Open() { Sqlite.Open(); }
        public override void Close() { Sqlite.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Sqlite.BeginTransaction(); }
        protected override DbCommand CreateDbCommand() { return new SqlServerCommand { Connection = this }; }
        protected override void Dispose(bool disposing) { if (disposing) Sqlite.Dispose(); base.Dispose(disposing); }
    }

    // T-SQL's CONCAT: NULLs count as empty text.
    [SqliteFunction(Name = "CONCAT", Arguments = -1, FuncType = FunctionType.Scalar)]
    class Concat : SqliteFunction
    {
        public override object Invoke(object[] args) { return string.Concat(Array.ConvertAll(args, a => a is DBNull ? "" : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture))); }
    }

    // SQL Server's default collation: case-insensitive for every letter, accent-sensitive.
    [SqliteFunction(Name = "Latin1_General_CI_AS", FuncType = FunctionType.Collation)]
    class Latin1GeneralCiAs : SqliteFunction
    {
        public override int Compare(string x, string y) { return System.Globalization.CultureInfo.InvariantCulture.CompareInfo.Compare(x, y, System.Globalization.CompareOptions.IgnoreCase); }
    }

    // XML_PARTE(texto, n): the n-th dot-separated integer of texto, for CAST(... AS XML).value('/x[n]','int').
    [SqliteFunction(Name = "XML_PARTE", Arguments = 2, FuncType = FunctionType.Scalar)]
    class ParteXml : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            var partes = Convert.ToString(args[0]).Split('.');
            int n = Convert.ToInt32(args[1]), v;
            return n <= partes.Length && int.TryParse(partes[n - 1], out v) ? (object)v : DBNull.Value;
        }
    }
}
