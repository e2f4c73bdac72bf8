// Start-up jobs: database updates, anonymization, errors, and the credentials every module asks for.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("Correio")]
public class ArranqueTests
{
    readonly Programa p;
    public ArranqueTests(Programa p) { this.p = p; }

    [Fact]
    public void PrimeiroPedidoAtualizaAsBasesDeDados()
    {
        var r = p.Pede("GET", "api/versao", auth: false);
        Assert.Equal(200, (int)r.StatusCode);
        var v = JObject.Parse(Programa.Corpo(r));
        Assert.Equal(16, (int)v["app"]);
        Assert.Equal("2017.2", (string)v["dBVersion"]);
        Assert.StartsWith("2017.002", (string)v["version"]);
        Assert.Contains("127.0.0.1:" + p.Porta, (string)v["uRL"]);
        Assert.Equal((string)p.Get("api/dadosescola")["nome"], (string)v["nomeEscola"]);
        string versoes = p.Sql("Correio.db", "select group_concat(VersaoBD, ' ') from Versao");
        foreach (var ver in new[] { "2014.1", "2016.1", "2017.1", "2017.2" })
            Assert.Contains(ver, versoes);
        // Migration20170308: InovarCorreio in the Acesso database, its profiles, InovarAlunos' users copied, its version
        const string perfis = "from UtilizadorNoPerfil u join PerfilDaAplicacao f on f.PK_PerfilDaAplicacao = u.FK_PerfilDaAplicacao join Aplicacao a on a.PK_Aplicacao = f.FK_Aplicacao where f.Nome in ('Supervisor', 'Pessoal Administrativo', 'Consulta') and a.Nome = ";
        Assert.Equal("Consulta,Pessoal Administrativo,Supervisor", p.Sql("Acesso.db",
            "select group_concat(Nome) from (select f.Nome from PerfilDaAplicacao f join Aplicacao a on a.PK_Aplicacao = f.FK_Aplicacao where a.Nome = 'InovarCorreio' order by f.Nome)"));
        string copiados = p.Sql("Acesso.db", "select count(*) " + perfis + "'InovarCorreio'");
        Assert.NotEqual("0", copiados);
        Assert.Equal(p.Sql("Acesso.db", "select count(*) " + perfis + "'InovarAlunos'"), copiados);
        Assert.Equal("1", p.Sql("Acesso.db", "select count(*) from Versao where Versao = '2017.002'"));
    }

    [Fact]
    public void AnonimizaSoComRunAnonymizedEPorLocalhost()
    {
        var b = new Programa(null);
        string pasta = b.Base, ent = Programa.Nome("Entidade Pessoal "), resp = Programa.Nome("Maria ");
        try
        {
            int e = b.CriaEntidade(ent), r = b.CriaResponsavel(e, resp);
            // off by default: the first request came as http://localhost:PORT/ and left the data alone
            Assert.Equal(ent, (string)b.Get("api/entidades/" + e)["designacao"]);
            Assert.Contains("no such table", b.Sql("Correio.db", "select count(*) from _BDAnonimizada"));
            int registos = b.Get("api/logs").Count();
            b.Para(false);
            // a copied web root keeps its own Web.config: turn the setting on there and start again
            string cfg = Path.Combine(pasta, "www", "Web.config"), texto = File.ReadAllText(cfg);
            File.WriteAllText(cfg, texto.Replace("key=\"runAnonymized\" value=\"false\"", "key=\"runAnonymized\" value=\"true\""));
            Assert.NotEqual(texto, File.ReadAllText(cfg));
            b = new Programa(pasta);
            Assert.Equal("1", b.Sql("Correio.db", "select count(*) from _BDAnonimizada"));
            Assert.NotEqual(ent, (string)b.Get("api/entidades/" + e)["designacao"]);
            Assert.NotEqual(resp, (string)b.Get("api/responsaveis/" + r)["nome"]);
            // the audit log keeps every entry with its Accao, but none of the personal data, users or addresses
            Assert.Equal(registos, b.Get("api/logs").Count(l => !string.IsNullOrEmpty((string)l["accao"])));
            string logs = Programa.Corpo(b.Pede("GET", "api/logs"));
            foreach (var pessoal in new[] { ent, resp, "e@x.pt", "500000000", "\"teste\"", "127.0.0.1" })
                Assert.DoesNotContain(pessoal, logs);
        }
        finally { b.Para(true); }
    }

    [Fact]
    public void ErroRespondeComOTextoFicaEmErrorsEApareceEmElmah()
    {
        string pasta = Path.Combine(p.WebRoot, "errors");
        var antes = Directory.Exists(pasta) ? Directory.GetFiles(pasta, "*.xml") : new string[0];
        var r = p.Pede("GET", "api/anexos/987654");   // no such attachment: not a CorreioAppException, so 400
        Assert.Equal(400, (int)r.StatusCode);
        Assert.Contains("NullReferenceException", Programa.Corpo(r));
        var novos = Directory.GetFiles(pasta, "*.xml").Except(antes).ToArray();
        Assert.Single(novos);
        Assert.Contains("NullReferenceException", File.ReadAllText(novos[0]));
        r = p.Pede("GET", "elmah");
        Assert.Equal(200, (int)r.StatusCode);
        Assert.Contains("NullReferenceException", Programa.Corpo(r));
    }

    [Fact]
    public void SemCredenciaisResponde401()
    {
        foreach (var c in new[] { "api/dadosescola", "api/configuracoes", "api/tipos", "api/classificacoes", "api/entidades", "api/responsaveis",
            "api/oficios", "api/Correspondencia", "api/anexos/0", "api/logs", "api/word/getModelo", "api/export/tipos", "api/import/template/tipos", "api/up" })
            Assert.True(401 == (int)p.Pede("GET", c, auth: false).StatusCode, c);
        Assert.Equal(401, (int)p.Pede("GET", "api/tipos", credenciais: "semdoispontos").StatusCode);
        Assert.Equal(200, (int)p.Pede("GET", "api/versao", auth: false).StatusCode);
    }
}
