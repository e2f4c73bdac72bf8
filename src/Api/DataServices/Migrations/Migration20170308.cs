/*
 * Registers InovarCorreio as an application in the user database named by the ConexaoUtilizadores
 * app setting, then creates three profiles for it. It copies user memberships from the same-named
 * profiles of InovarAlunos and writes a version row. If the application row already exists, the
 * whole step returns early, so profiles, memberships and the version row are added only on the run
 * that creates the application.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace Correio.Api.DataServices.Migrations
{
    internal class Migration20170308 : Atualizacao, IUpdateBD
    {
        public BdItem Bd { get { return BdItem.Inovar_Acesso; } }
        protected override string Version { get { return "2017.2"; } }
        public DateTime CreatedOn { get { return new DateTime(2017, 3, 8, 11, 30, 0); } }

        public void Run(int pkEscola)
        {
            MotherRun(pkEscola);
        }

        protected override void ChildRun(int pkEscola)
        {
            var app = "InovarCorreio";
            var connAcesso = DaConnectionString();

            var spAplicacao = new SqlParameter("@Aplicacao", SqlDbType.VarChar, 50);
            spAplicacao.Value = app;

            //check if app exists
            string sql;
            int fkAplicacao = 0;
            sql = "SELECT PK_Aplicacao FROM Aplicacao WHERE UPPER(Nome) = UPPER(@Aplicacao);";
            var dt = SQL.Q(connAcesso, sql, spAplicacao);
            if (dt.Rows.Count != 0 && dt.FirstCell<int>() != 0)
                //app exists, nothing to do
                return;

            //create app
            sql = "INSERT INTO Aplicacao(Nome) VALUES(@Aplicacao);";
            // The value returned by SQL.I is used as the new PK_Aplicacao, and 0 sends control to
            // the lookup by name below.
            fkAplicacao = SQL.I(connAcesso, sql, spAplicacao);
            if (fkAplicacao == 0)
            {
                //cannot do insert, probably is using replication, let's take the value
                sql = "SELECT TOP 1 PK_Aplicacao FROM Aplicacao WHERE  UPPER(Nome) = UPPER(@Aplicacao)";
                fkAplicacao = SQL.Q(connAcesso, sql, spAplicacao).FirstCell<int>();
            }

            //create the profiles
            var listProfiles = new List<string>
            {
                "Supervisor",
                "Pessoal Administrativo",
                "Consulta"
            };
            // CreateRole's result is ignored: a profile that already exists is left alone and
            // still used by the sync below.
            foreach(var profile in listProfiles)
                CreateRole(app, profile);

            // The same parameter object now names the source application, and @fkAplicacao carries
            // the target key.
            spAplicacao.Value = "InovarAlunos";
            var spAplicacaoToApply = new SqlParameter("@fkAplicacao", SqlDbType.Int);
            spAplicacaoToApply.Value = fkAplicacao;
            //sync users from InovarAlunos
            sql = "INSERT INTO UtilizadorNoPerfil(FK_Utilizador, FK_PerfilDaAplicacao, PodeApagar) SELECT UP.FK_Utilizador, PAC.PK_PerfilDaAplicacao, UP.PodeApagar FROM UtilizadorNoPerfil UP "
                + "\tINNER JOIN PerfilDaAplicacao PA ON UP.FK_PerfilDaAplicacao = PA.PK_PerfilDaAplicacao "
                + "\tINNER JOIN Aplicacao A ON PA.FK_Aplicacao = A.PK_Aplicacao"
                + "\tINNER JOIN PerfilDaAplicacao PAC ON PA.Nome = PAC.Nome AND PAC.FK_Aplicacao = @fkAplicacao "
                + "\tLEFT JOIN UtilizadorNoPerfil UPC ON UPC.FK_PerfilDaAplicacao = PAC.PK_PerfilDaAplicacao AND UPC.FK_Utilizador = UP.FK_Utilizador WHERE UPPER(A.Nome) = UPPER(@Aplicacao) "
                + "\tAND PA.Nome IN {0} "
                + "\tAND UPC.PK_UtilizadorNoPerfil IS NULL";
            // BuildIn fills the {0} placeholder with the three profile names; each source
            // membership goes to the same-named target profile, and the LEFT JOIN with IS NULL
            // skips users already there, so nothing is inserted twice.
            SQL.X(connAcesso, string.Format(sql, listProfiles.BuildIn()), spAplicacaoToApply, spAplicacao);

            var by = new SqlParameter("@by", SqlDbType.VarChar, 250);
            by.Value = "INOVAR+AZ - Correio";
            // Records version '2017.002' with @by as both creator and modifier.
            sql = "INSERT INTO Versao (Versao, CreatedOn, CreatedBy, ModifiedOn, ModifiedBy) VALUES ('2017.002', GETDATE(), @by, GETDATE(), @by)";
            SQL.X(connAcesso, sql, by);
        }

        private string DaConnectionString()
        {
            return ConfigurationManager.AppSettings["ConexaoUtilizadores"].ToString();
        }
        private bool CreateRole(string app, string role)
        {
            // A role that EscapeToSql would change is refused before any query runs.
            if (role != role.EscapeToSql()) return false;
            string sql;
            string connAcesso = DaConnectionString();
            if (string.IsNullOrWhiteSpace(connAcesso)) return false;

            var spAplicacao = new SqlParameter("@Aplicacao", SqlDbType.VarChar, 50);
            spAplicacao.Value = app;
            var spPerfil = new SqlParameter("@Perfil", SqlDbType.VarChar, 50);
            spPerfil.Value = role;

            //check profile exists
            sql = "SELECT PK_PerfilDaAplicacao ";
            sql += "FROM Aplicacao INNER JOIN PerfilDaAplicacao ON Aplicacao.PK_Aplicacao = PerfilDaAplicacao.FK_Aplicacao ";
            sql += "WHERE (UPPER(Aplicacao.Nome) = UPPER(@Aplicacao)) AND (UPPER(PerfilDaAplicacao.Nome) = UPPER(@Perfil) );";
            using (DataTable dt = SQL.Q(connAcesso, sql, spAplicacao, spPerfil))
            {
                // A profile that already exists ends the call with false, and nothing is inserted.
                if (dt.Rows.Count > 0) return false;
            }

            //get app id
            sql = "SELECT DISTINCT PK_Aplicacao ";
            sql += "FROM Aplicacao ";
            sql += "WHERE (UPPER(Aplicacao.Nome) = UPPER(@Aplicacao));";
            using (DataTable dt = SQL.Q(connAcesso, sql, spAplicacao))
            {
                int fkAplicacao = dt.FirstCell<int>();
                // A zero key stops before the insert, since the profile would have no application
                // to belong to.
                if (fkAplicacao == 0) return false;
                sql = "INSERT INTO PerfilDaAplicacao (Nome, FK_Aplicacao) VALUES (@Perfil, @fkAplicacao);";
                var spAplicacaoInsert = new SqlParameter("@fkAplicacao", DbType.Int32);
                spAplicacaoInsert.Value = fkAplicacao;
                // Returns true only when SQL.I reports a positive value for the inserted profile.
                return SQL.I(connAcesso, sql, spPerfil, spAplicacaoInsert) > 0;
            }
        }
    }
}
