/*
 * Runs an irreversible anonymisation stored procedure on one or more databases and installs that
 * procedure from embedded SQL resources. Run checks each connection string, skips databases that
 * already hold the marker table unless forced, then executes the procedure and adds a timestamp
 * row to the marker table. UpdateScripts loads a shared helper script and a per-database script,
 * splits each on GO lines and executes every batch. Both entry points clear Erro, add one line per
 * failure and move on to the next database instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace Correio.Api.DataServices.Anonimizacao
{
    public class AnonimizadorBDs
    {
        /// <summary>
        /// Marker table: JaCorreu treats its existence as "already anonymised", and CriaTabela
        /// creates it and appends one row per run.
        /// </summary>
        private const string __TABLE_NAME__ = "_BDAnonimizada";
        /// <summary>
        /// Procedure that Anonimiza executes and TemFuncaoAnonimizacao looks up; CriaActualizaSPs
        /// also substitutes it into the per-database script as {0}.
        /// </summary>
        private const string __SP_NAME__ = "dbo.sp_RGPD_Anonimizador_irreversivel";
        private List<BdItem> _myBds;

        /// <summary>
        /// Accumulated error text in the form "description - message", each entry ending in a
        /// newline.
        /// </summary>
        private string _Erro;
        public string Erro { get { return _Erro; } }

        public AnonimizadorBDs(BdItem bd) : this(new[] {bd}) { }
        public AnonimizadorBDs( IEnumerable<BdItem> bds )
        {
            // A null sequence gives an empty list, so Run and UpdateScripts then return true with
            // an empty Erro.
            _myBds = (bds != null) ? bds.ToList() : new List<BdItem>();
        }

        public bool Run(bool forcar = false)
        {
            bool res = true;
            _Erro = "";
            foreach (BdItem bd in _myBds )
            {
                if (!TemAcesso(bd))
                {
                    res = false;
                    _Erro += DaErroFormatado(bd, "ConnectionString não inicializada");
                    continue;
                }

                // With forcar the procedure runs again even when the marker table exists;
                // CriaTabela then only inserts another row.
                if (forcar || !JaCorreu(bd)) {
                    // Anonimiza sits before && res so every database is still attempted after an
                    // earlier failure.
                    res = Anonimiza(bd) && res;
                }
            }
            return res;
        }

        private bool Anonimiza(BdItem bd)
        {
            try
            {
                if (!TemFuncaoAnonimizacao(bd))
                {
                    _Erro += DaErroFormatado(bd, "Não têm um script de anonimização");
                    return false;
                }
                SQL.X(bd, "EXEC " + __SP_NAME__);
                // The marker is written only after the procedure returns without throwing; an
                // exception in either call ends in the catch below.
                CriaTabela(bd);
            }
            catch(Exception exc)
            {
                _Erro += DaErroFormatado(bd, exc.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a one-database instance and pairs the result of UpdateScripts with its error
        /// text.
        /// </summary>
        public static Tuple<bool, string> UpdateScript(IUpdateBD update)
        {
            return UpdateScript(update.Bd);
        }
        public static Tuple<bool,string> UpdateScript(BdItem bd)
        {
            var anonimizador = new AnonimizadorBDs(bd);
            return Tuple.Create(anonimizador.UpdateScripts(), anonimizador.Erro);
        }
        public bool UpdateScripts()
        {
            bool res = true;
            _Erro = "";
            foreach (BdItem bd in _myBds)
            {
                if (!TemAcesso(bd))
                {
                    res = false;
                    _Erro += DaErroFormatado(bd, "ConnectionString não inicializada");
                    continue;
                }
                // The call comes first, as in Run, so one failure does not skip later databases.
                res = CriaActualizaSPs(bd) && res;
            }
            return res;
        }
        private bool CriaActualizaSPs(BdItem bd)
        {
            var res = true;
            try
            {
                // FUNÇÕES AUXILIARES
                var codigoAuxiliar = EmbededResourceLoader.LoadEmbeddedText("anon_funcoes.sql", Encoding.ASCII);
                // The helper functions are created before the database script; if they fail, the
                // database script is not tried.
                res = CriaFuncoesSQL(bd, codigoAuxiliar);
                if (!res)
                {
                    _Erro += DaErroFormatado(bd, "Não foi possível criar as funções de auxílio à anonimização");
                    return res;
                }
                // FUNÇÕES DA BD
                var codigoBD = EmbededResourceLoader.LoadEmbeddedText("anon_" + Enum.GetName(typeof(BdItem), bd).ToLower() + ".sql", Encoding.ASCII);
                if (string.IsNullOrWhiteSpace(codigoBD))
                {
                    _Erro += DaErroFormatado(bd, "Não têm um script de anonimização");
                    return false;
                }
                // string.Format puts the procedure name in place of {0}; any other literal brace
                // in the script must be doubled or Format throws, which the catch below records.
                res = CriaFuncoesSQL(bd, string.Format(codigoBD, __SP_NAME__));
                
            }
            catch (Exception exc)
            {
                _Erro += DaErroFormatado(bd, exc.ToString());
                return false;
            }
            return res;
        }

        private bool TemAcesso(BdItem bd)
        {
            return !string.IsNullOrWhiteSpace(SQL.GetConnectionString(bd));
        }

        private bool JaCorreu(BdItem bd)
        {
            string sql = "SELECT * " +
                         "FROM INFORMATION_SCHEMA.TABLES " +
                         "WHERE (TABLE_TYPE = 'BASE TABLE') " +
                         "AND (TABLE_NAME = '" + __TABLE_NAME__ + "')";
            return (SQL.Q(bd, sql).Rows.Count > 0);
        }
        public static bool TemFuncaoAnonimizacao(BdItem bd)
        {
            // OBJECT_ID with type 'P' yields the procedure's id or NULL when it is absent; only a
            // positive id counts as present.
            var sql = "SELECT OBJECT_ID('"+__SP_NAME__+"', 'P') AS ID";
            var dt = SQL.Q(bd, sql);
            return (dt.Rows.Count > 0 && dt.FirstCell<Int32>() > 0);
        }
        private bool CriaTabela(BdItem bd)
        {
            if (!TemAcesso(bd)) return false;

            string sql;
            // The table is created only the first time; every run, forced or not, adds one
            // CreatedOn row.
            if (!JaCorreu(bd))
            {
		        string pk = "PK" + __TABLE_NAME__;
                sql = "CREATE TABLE [dbo].["+ __TABLE_NAME__ +"] (" 
                            + pk + " INT IDENTITY PRIMARY KEY, "
                            + "CreatedOn DATETIME NULL"
                        + ");";
                SQL.X(bd, sql);
            }
            sql = "INSERT INTO [" + __TABLE_NAME__ + "](CreatedOn) VALUES(GETDATE());";
            SQL.X(bd, sql);

            return true;
        }
        private bool CriaFuncoesSQL(BdItem bd, string codigoFuncao)
        {
            if (string.IsNullOrWhiteSpace(codigoFuncao)) return false;

            // Batches split only where a line holds exactly "GO" between two Environment.NewLine
            // sequences; a lower-case "go" or one with trailing spaces stays inside its batch.
            var SEPARADOR = Environment.NewLine + "GO" + Environment.NewLine;
            var scripts = codigoFuncao.Split(new []{ SEPARADOR   }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var script in scripts)
            {
                // Each batch is wrapped in EXEC('...') with single quotes doubled, so it runs as
                // its own batch, which CREATE PROCEDURE and CREATE FUNCTION require.
                SQL.X(bd, "EXEC('" + script.Replace("'", "''") + "')");
            }
            return true;
        }
        private String DaErroFormatado(BdItem bd, string erro)
        {
            var bdDescr = bd.GetDescription();
            return string.Join(" - ", bdDescr, erro) + Environment.NewLine;
        }
    }
}
