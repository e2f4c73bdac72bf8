// Stand-in for SQL Server's T-SQL on SQLite, written for this project: runs each statement of a batch,
// rewriting for SQLite only the constructs this project sends; keeps CREATE FUNCTION/PROCEDURE in table _RotinasTSql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class TSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        const string Nome = @"((?:\[\w+\]|""\w+""|\w+)(?:\.(?:\[\w+\]|""\w+""|\w+))?)";
        readonly SqliteConnection _db;
        readonly List<DbParameter> _ps;

        public TSql(SqliteConnection db, List<DbParameter> ps) { _db = db; _ps = ps; }

        // Runs a batch; with leitor, answers the rows of its last statement.
        public DbDataReader Executa(string sql, bool leitor, out int n)
        {
            n = 0;
            var m = Regex.Match(sql, @"^\s*CREATE\s+(FUNCTION|PROC|PROCEDURE)\s+" + Nome + @"\s*(?:\((.*?)\)\s*RETURNS\s+\w+(?:\s*\([^)]*\))?\s+)?AS\s+(.*?)\s*;?\s*$", I);
            if (m.Success)
            {
                var corpo = Regex.Replace(m.Groups[4].Value, @"^BEGIN\s+(.*?)\s*;?\s*END$", "$1", I);
                var funcao = m.Groups[1].Value.ToUpper() == "FUNCTION";
                // A function's body is cut down to the expression after RETURN and later pasted in
                // place of each call by Funcoes, not run as a compiled function as in SQL Server.
                if (funcao) corpo = Regex.Replace(corpo, @"^RETURN\s+(.*?)\s*;?$", "$1", I);
                Corre("CREATE TABLE IF NOT EXISTS _RotinasTSql (Nome TEXT PRIMARY KEY, Tipo TEXT, Parametros TEXT, Corpo TEXT)");
                Corre("INSERT INTO _RotinasTSql VALUES (@n, @t, @p, @c)", "@n", SemDbo(m.Groups[2].Value), "@t", funcao ? "FN" : "P",
                    "@p", string.Join(",", Regex.Matches(m.Groups[3].Value, @"@\w+").Cast<Match>().Select(p => p.Value)), "@c", corpo);
                return leitor ? Vazio() : null;
            }
            var frases = Frases(sql);
            DbDataReader r = null;
            for (int i = 0; i < frases.Count; i++)
            {
                int k;
                r = Frase(frases[i], leitor && i == frases.Count - 1, out k);
                n += Math.Max(k, 0);
            }
            return leitor ? r ?? Vazio() : null;
        }

        DbDataReader Frase(string s, bool leitor, out int n)
        {
            n = 0;
            Match m;
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s*\(\s*'(.*)'\s*\)$", I)).Success)
                return Executa(m.Groups[1].Value.Replace("''", "'"), leitor, out n);
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+" + Nome + @"\s*(.*)$", I)).Success)
            {
                var nome = SemDbo(m.Groups[1].Value);
                if (nome == "sp_columns")
                    s = "SELECT name AS COLUMN_NAME FROM pragma_table_info(" + m.Groups[2].Value + ")";
                else
                {
                    var p = Rotina(nome, "P");
                    if (p == null) throw new SqliteException("Could not find stored procedure '" + nome + "'.");
                    // The arguments written after the procedure name are ignored: the body runs
                    // with the command's own parameters, where SQL Server binds the arguments to
                    // the procedure's parameters.
                    return Executa(p[1], leitor, out n);
                }
            }
            else if ((m = Regex.Match(s, @"^DROP\s+(FUNCTION|PROC|PROCEDURE)\s+IF\s+EXISTS\s+" + Nome + "$", I)).Success)
            {
                if (Rotinas()) Corre("DELETE FROM _RotinasTSql WHERE Nome = @n", "@n", SemDbo(m.Groups[2].Value));
                return null;
            }
            else if (Regex.IsMatch(s, @"^ALTER\s+TABLE\s+\S+\s+ALTER\s+COLUMN\s", I))
                return null; // SQLite keeps any type in any column
            else
                s = Reescreve(s);
            using (var c = Comando(s))
            {
                if (!leitor) { n = c.ExecuteNonQuery(); return null; }
                using (var r = c.ExecuteReader()) return Tabela(r).CreateDataReader();
            }
        }

        string Reescreve(string s)
        {
            s = Regex.Replace(s, @"\bOBJECT_ID\s*\(\s*N?'([^']*)'\s*(?:,\s*N?'(\w+)'\s*)?\)", m =>
            {
                var r = Rotina(SemDbo(m.Groups[1].Value), m.Groups[2].Value.Trim().ToUpper());
                // Only routines kept in _RotinasTSql get an id, their rowid; a table or view gives
                // NULL, where SQL Server's OBJECT_ID answers for those too.
                return r == null ? "NULL" : r[0];
            }, I);
            s = Regex.Replace(s, @"(\[dbo\]|""dbo""|\bdbo)\.", "", I);
            s = Funcoes(s);
            s = Regex.Replace(s, @"(?<![\w'])N'", "'");
            // The seed and step of IDENTITY are dropped and the column always becomes the primary
            // key, while SQL Server starts and steps as written.
            s = Regex.Replace(s, @"\b(?:BIG)?INT(?:EGER)?\s+(?:NOT\s+NULL\s+)?(?:PRIMARY\s+KEY\s+)?IDENTITY(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?",
                "INTEGER PRIMARY KEY AUTOINCREMENT", I);
            s = Regex.Replace(s, @"\(\s*MAX\s*\)", "", I);
            if (Regex.IsMatch(s, @"^(CREATE|ALTER)\s+TABLE\s", I)) // SQL Server's default collation, on text columns and on the values sent
                s = Regex.Replace(s, @"\bN?(VAR)?CHAR\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE Latin1_General_CI_AS", I);
            s = Regex.Replace(s, @"'(?:[^']|'')*'|@\w+", m => m.Value.StartsWith("@") ? m.Value + " COLLATE Latin1_General_CI_AS" : m.Value);
            s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", I);
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", I);
            // Every table and view reports schema dbo and catalog main, whatever schema it was
            // created in.
            s = Regex.Replace(s, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, " +
                "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table','view') " +
                "AND name NOT LIKE 'sqlite%' AND name <> '_RotinasTSql')", I);
            // BDsupdater's version order: CAST('<x>' + REPLACE(v,'.','</x><x>') + '</x>' AS XML) ... x.value('/x[n]','int')
            s = Regex.Replace(s, @"\bCAST\s*\(\s*'<x>'\s*\+\s*REPLACE\s*\(\s*(\w+)\s*,\s*'\.'\s*,\s*'</x><x>'\s*\)\s*\+\s*'</x>'\s+AS\s+XML\s*\)", "$1", I);
            s = Regex.Replace(s, @"\b(\w+)\.value\s*\(\s*'/x\[(\d+)\]'\s*,\s*'int'\s*\)", "XML_PARTE($1, $2)", I);
            var top = Regex.Match(s, @"^SELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s", I);
            if (top.Success) s = "SELECT " + top.Groups[1].Value + s.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
            var add = Regex.Match(s, @"^ALTER\s+TABLE\s+\S+\s+ADD\s+(?:COLUMN\s+)?\S+\s+(\w+)", I);
            // A NOT NULL column added without DEFAULT gets one chosen by its type, so the
            // statement works on a table with rows. SQL Server rejects it there.
            if (add.Success && Regex.IsMatch(s, @"\bNOT\s+NULL\b", I) && !Regex.IsMatch(s, @"\bDEFAULT\b", I))
            {
                var tipo = add.Groups[1].Value.ToUpper();
                s += tipo.Contains("DATE") ? " DEFAULT '1900-01-01 00:00:00'" : tipo.Contains("CHAR") || tipo.Contains("TEXT") ? " DEFAULT ''"
                    : tipo.Contains("BINARY") || tipo.Contains("BLOB") ? " DEFAULT X''" : " DEFAULT 0";
            }
            return s;
        }

        // Calls of a kept function become its RETURN expression, with the arguments in place of its parameters.
        string Funcoes(string s)
        {
            if (!Rotinas()) return s;
            var fs = new List<string[]>();
            using (var c = Comando("SELECT Nome, Parametros, Corpo FROM _RotinasTSql WHERE Tipo = 'FN'"))
            using (var r = c.ExecuteReader())
                while (r.Read()) fs.Add(new[] { r.GetString(0), r.GetString(1), r.GetString(2) });
            for (bool mudou = true; mudou;)
            {
                mudou = false;
                foreach (var f in fs)
                {
                    var m = Regex.Match(s, @"(?<![\w.])" + Regex.Escape(f[0]) + @"\s*\(", I);
                    if (!m.Success) continue;
                    var args = new List<string>();
                    int i = m.Index + m.Length, ini = i, nivel = 0;
                    for (bool aspas = false; ; i++)
                    {
                        var ch = s[i];
                        if (ch == '\'') aspas = !aspas;
                        else if (aspas) continue;
                        else if (ch == '(') nivel++;
                        else if (ch == ')' && nivel-- == 0 || ch == ',' && nivel == 0) { args.Add(s.Substring(ini, i - ini).Trim()); ini = i + 1; if (ch == ')') break; }
                    }
                    var ps = f[1].Split(',').ToList();
                    var corpo = Regex.Replace(f[2], @"@\w+", p => ps.IndexOf(p.Value) >= 0 ? "(" + args[ps.IndexOf(p.Value)] + ")" : p.Value);
                    s = s.Substring(0, m.Index) + "(" + Regex.Replace(corpo, @"(\[dbo\]|""dbo""|\bdbo)\.", "", I) + ")" + s.Substring(i + 1);
                    mudou = true;
                }
            }
            return s;
        }

        // Statements of a batch, split on ';' outside quotes and brackets.
        static List<string> Frases(string sql)
        {
            var l = new List<string>();
            int ini = 0, nivel = 0;
            char aspas = '\0';
            for (int i = 0; i <= sql.Length; i++)
            {
                var ch = i < sql.Length ? sql[i] : ';';
                if (aspas != '\0') { if (ch == aspas) aspas = '\0'; }
                else if (ch == '\'' || ch == '"') aspas = ch;
                else if (ch == '[') aspas = ']';
                else if (ch == '(') nivel++;
                else if (ch == ')') nivel--;
                else if (ch == ';' && nivel == 0)
                {
                    var f = sql.Substring(ini, i - ini).Trim();
                    if (f.Length > 0) l.Add(f);
                    ini = i + 1;
                }
            }
            return l;
        }

        static string SemDbo(string nome) { return Regex.Replace(nome.Replace("[", "").Replace("]", "").Replace("\"", ""), @"^dbo\.", "", I).ToLowerInvariant(); }

        bool Rotinas()
        {
            using (var c = Comando("SELECT COUNT(*) FROM sqlite_master WHERE name = '_RotinasTSql'"))
                return Convert.ToInt32(c.ExecuteScalar()) > 0;
        }

        // rowid and body of a kept routine of that name (and type, when given), or null.
        string[] Rotina(string nome, string tipo)
        {
            if (!Rotinas()) return null;
            using (var c = Comando("SELECT rowid, Corpo FROM _RotinasTSql WHERE Nome = @n AND (@t = '' OR Tipo = @t)", "@n", nome, "@t", tipo))
            using (var r = c.ExecuteReader())
                return r.Read() ? new[] { r.GetInt64(0).ToString(), r.GetString(1) } : null;
        }

        void Corre(string sql, params string[] ps) { using (var c = Comando(sql, ps)) c.ExecuteNonQuery(); }

        // A SQLite command of one statement, with the parameters it names.
        SqliteCommand Comando(string s, params string[] ps)
        {
            var c = new SqliteCommand(s, _db);
            for (int i = 0; i < ps.Length; i += 2) c.Parameters.Add(new SqliteParameter { ParameterName = ps[i], Value = ps[i + 1] });
            if (ps.Length == 0)
                foreach (var p in _ps)
                {
                    var nome = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                    if (Regex.IsMatch(s, Regex.Escape(nome) + @"\b", RegexOptions.IgnoreCase))
                        c.Parameters.Add(new SqliteParameter { ParameterName = nome, Value = p.Value ?? DBNull.Value });
                }
            return c;
        }

        DbDataReader Vazio() { return new DataTable().CreateDataReader(); }

        // The rows read, in columns typed as SQL Server would: INT/INTEGER as Int32.
        static DataTable Tabela(SqliteDataReader r)
        {
            var linhas = new List<object[]>();
            while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); linhas.Add(v); }
            var t = new DataTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                var valores = linhas.Select(l => l[i]).Where(v => !(v is DBNull)).ToList();
                var decl = (r.GetDataTypeName(i) ?? "").ToUpper();
                var tipo = decl == "" ? (valores.Count > 0 ? valores[0].GetType() : typeof(object)) : r.GetFieldType(i);
                if (tipo == typeof(long) && !decl.Contains("BIG") && valores.All(v => v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue)) tipo = typeof(int);
                var nome = r.GetName(i);
                for (int k = 1; t.Columns.Contains(nome); k++) nome = r.GetName(i) + k;
                t.Columns.Add(nome, tipo);
            }
            foreach (var l in linhas) t.Rows.Add(l);
            return t;
        }
    }
}
