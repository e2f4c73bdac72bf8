// Dados da escola, configurações, tipos, classificações, entidades, responsáveis, ofícios, logs and the Word template.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Programa;

[Collection("Correio")]
public class TabelasTests
{
    readonly Programa p;
    public TabelasTests(Programa p) { this.p = p; }

    [Fact]
    public void DadosDaEscolaAlteradosFicamRegistados()
    {
        var d = (JObject)p.Get("api/dadosescola");
        // A unique value, so exactly one log can be found by it.
        string tel = Nome("21");
        d["telefone"] = tel;
        p.J("PUT", "api/dadosescola/outro-endereco/outro", d);   // the log keeps the authenticated user and the request's address, not the route's
        Assert.Equal(tel, (string)p.Get("api/dadosescola")["telefone"]);
        var log = p.Logs(tel).Single();
        Assert.Equal("teste", (string)log["createdBy"]);
        Assert.Equal("127.0.0.1", (string)log["iP"]);
    }

    [Fact]
    public void ConfiguracoesGuardadasRespondem201ERegistamOAno()
    {
        string ano = NovoAno().ToString();
        // Ano goes as a string; the API answers 201 and echoes the saved configuration.
        var r = p.Pede("POST", "api/configuracoes/" + IpUser, Json(new { Ano = ano }));
        Assert.Equal(201, (int)r.StatusCode);
        Assert.Equal(ano, (string)JObject.Parse(Corpo(r))["ano"]);
        Assert.Equal(ano, (string)p.Get("api/configuracoes")["ano"]);
        // The log description holds the saved object as JSON text, so it is searched for
        // "Ano":"<year>".
        Assert.Single(p.Logs("\"Ano\":\"" + ano + "\""));
    }

    [Fact]
    public void TiposCriaEditaEInativa()
    {
        string nome = Nome("Tipo"), novo = nome + "b";
        int id = p.CriaTipo(nome);
        Assert.Equal(nome, (string)p.Get("api/tipos/" + id)["designacao"]);
        Assert.True((bool)p.Get("api/tipos/podeSerEliminada/" + id));
        p.J("PUT", $"api/tipos/{id}/{IpUser}", new { ID = id, Designacao = novo });
        Assert.NotNull(p.PorCampo("api/tipos", "designacao", novo));
        p.J("PUT", $"api/tipos/{id}/{IpUser}", new { ID = id, Designacao = novo, Apagado = true });
        Assert.True((bool)p.Get("api/tipos/" + id)["apagado"]);
        // Creating, renaming and inactivating each leave one log, all found by nome because novo
        // is nome followed by "b".
        Assert.Equal(3, p.Logs(nome).Count);
        // created again, the inactive one is active once more
        Assert.Equal(id, p.CriaTipo(novo));
        Assert.False((bool)p.Get("api/tipos/" + id)["apagado"]);
    }

    [Fact]
    public void TipoInexistenteResponde404()
    {
        // An id expected not to exist.
        var r = p.Pede("GET", "api/tipos/987654");
        Assert.Equal(404, (int)r.StatusCode);
        Assert.Contains("Tipo inexistente!", Corpo(r));
    }

    [Fact]
    public void ClassificacoesCriaEditaEInativa()
    {
        string nome = Nome("Cla"), novo = nome + "b";
        int id = p.CriaClassificacao(nome);
        Assert.True((bool)p.Get("api/classificacoes/podeSerEliminada/" + id));
        // Unlike the tipos route, this PUT has no id segment: the id travels in the body.
        p.J("PUT", "api/classificacoes/" + IpUser, new { ID = id, Designacao = novo });
        Assert.NotNull(p.PorCampo("api/classificacoes", "designacao", novo));
        p.J("PUT", "api/classificacoes/" + IpUser, new { ID = id, Designacao = novo, Apagado = true });
        Assert.True((bool)p.Get("api/classificacoes/" + id)["apagado"]);
        // Found by nome for the same reason as the tipos logs: novo contains nome.
        Assert.Equal(3, p.Logs(nome).Count);
        Assert.Equal(id, p.CriaClassificacao(novo));
        Assert.False((bool)p.Get("api/classificacoes/" + id)["apagado"]);
        Assert.Equal(404, (int)p.Pede("GET", "api/classificacoes/987654").StatusCode);
    }

    [Fact]
    public void EntidadesCriaProcuraEditaEInativa()
    {
        string nome = Nome("Ent"), novo = nome + "b", resp = Nome("Resp");
        int id = p.CriaEntidade(nome);
        var e = (JObject)p.Get("api/entidades/" + id);
        Assert.Equal("1000-001", (string)e["codigoPostal"]);
        Assert.Equal(id, (int)p.Get("api/entidades/byNome/" + nome).Single()["iD"]);
        Assert.True((bool)p.Get("api/entidades/podeSerEliminada/" + id));
        p.CriaResponsavel(id, resp);
        e["designacao"] = novo;
        p.J("PUT", $"api/entidades/{id}/{IpUser}", e);
        Assert.NotNull(p.PorCampo("api/entidades", "designacao", novo));
        // The rename log keeps the previous designação and also names the entity's responsável.
        Assert.Contains(resp, (string)p.Logs("\"Designacao_anterior\":\"" + nome).Single()["descricao"]);
        e["apagado"] = true;
        p.J("PUT", $"api/entidades/{id}/{IpUser}", e);
        Assert.True((bool)p.Get("api/entidades/" + id)["apagado"]);
        // Assert.Superset checks that every action in this entity's logs is one of these three.
        Assert.Superset(new[] { "Entidade criada", "Entidade alterada", "Entidade apagada" }.ToHashSet(), p.Logs(nome).Select(l => (string)l["accao"]).ToHashSet());
        Assert.Equal(404, (int)p.Pede("GET", "api/entidades/987654").StatusCode);
    }

    [Fact]
    public void DesignacaoDaEntidadeComparadaSemEspacos()
    {
        // Nome("") gives ten hex digits alone, which keeps the name unique.
        string marca = Nome(""), nome = "Escola Secundária " + marca, junto = Uri.EscapeDataString("EscolaSecundária" + marca);
        int id = p.CriaEntidade(nome);
        Assert.True((bool)p.Get("api/entidades/exists/" + junto));
        Assert.True((bool)p.Get("api/entidades/exists/" + Uri.EscapeDataString("Escola  Secundária" + marca)));
        // With the entity's own id added, exists leaves it out of the search and answers false.
        Assert.False((bool)p.Get($"api/entidades/exists/{junto}/{id}"));
        Assert.False((bool)p.Get("api/entidades/exists/Outra" + marca));
        Assert.Equal(nome, (string)p.Get("api/entidades/byNome/" + junto).Single()["designacao"]);
        // as SQL Server's default collation: case-insensitive for every letter, accent-sensitive
        Assert.True((bool)p.Get("api/entidades/exists/" + Uri.EscapeDataString("ESCOLASECUNDÁRIA" + marca.ToUpperInvariant())));
        Assert.False((bool)p.Get("api/entidades/exists/" + Uri.EscapeDataString("escolasecundaria" + marca)));
        Assert.Equal(nome, (string)p.Get("api/entidades/byNome/" + Uri.EscapeDataString("escolasecundária" + marca)).Single()["designacao"]);
        string tipo = Nome("Ofício");
        p.CriaTipo(tipo);
        // An upper-case copy of an existing tipo's name must not create a second tipo.
        p.J("POST", "api/tipos/" + IpUser, new { Designacao = tipo.ToUpperInvariant() });
        Assert.Single(p.Get("api/tipos"), t => ((string)t["designacao"]).ToUpperInvariant() == tipo.ToUpperInvariant());
    }

    [Fact]
    public void ResponsaveisCriaEditaEApaga()
    {
        int e = p.CriaEntidade(Nome("Ent"));
        string nome = Nome("Resp");
        int id = p.CriaResponsavel(e, nome);
        var r = (JObject)p.Get("api/responsaveis/" + id);
        Assert.Equal(e, (int)r["iDentidade"]["iD"]);
        Assert.True((bool)p.Get("api/responsaveis/podeSerEliminada/" + id));
        r["nome"] = nome + "b";
        p.J("PUT", "api/responsaveis/" + IpUser, r);
        Assert.Equal(nome + "b", (string)p.Get("api/responsaveis/" + id)["nome"]);
        p.J("DELETE", $"api/responsaveis/{id}/{IpUser}");
        var depois = p.Pede("GET", "api/responsaveis/" + id);
        // After DELETE, either a 404 or a record marked apagado is accepted.
        Assert.True(404 == (int)depois.StatusCode || (bool)JObject.Parse(Corpo(depois))["apagado"]);
        // Creation, rename and deletion, all found by nome because the new name begins with it.
        Assert.Equal(3, p.Logs(nome).Count);
    }

    [Fact]
    public void OficiosCriaEditaSugereNomeEApaga()
    {
        string nome = Nome("Oficio");
        p.J("POST", "api/oficios/" + IpUser, new { Nome = nome, Assunto = "Convite", Oficio = "Texto do ofício" });
        var o = p.PorCampo("api/oficios", "nome", nome);
        int id = (int)o["iD"];
        Assert.Equal("Convite", (string)p.Get("api/oficios/" + id)["assunto"]);
        // The suggested name must contain the original yet differ from it.
        string sugerido = p.Texto("GET", "api/oficios/SugereNomeDuplicado/" + nome);
        Assert.Contains(nome, sugerido);
        Assert.NotEqual(nome, sugerido);
        o["assunto"] = "Reunião";
        p.J("PUT", "api/oficios/" + IpUser, o);
        Assert.Equal("Reunião", (string)p.Get("api/oficios/" + id)["assunto"]);
        p.J("DELETE", $"api/oficios/{id}/{IpUser}");
        Assert.Equal(404, (int)p.Pede("GET", "api/oficios/" + id).StatusCode);
        // Deleting an oficio that is already deleted answers 404.
        Assert.Equal(404, (int)p.Pede("DELETE", $"api/oficios/{id}/{IpUser}").StatusCode);
        Assert.Equal(3, p.Logs(nome).Count);
    }

    [Fact]
    public void LogsTrazemAccaoETextoLegivel()
    {
        string nome = Nome("Tipo");
        p.CriaTipo(nome);
        var l = p.Logs(nome).Single();
        Assert.Equal("teste", (string)l["createdBy"]);
        Assert.Contains(nome, (string)l["prettyPrint"]);
        // Every log in the list must have both an action and readable text.
        Assert.All(p.Get("api/logs"), x => Assert.False(string.IsNullOrEmpty((string)x["accao"]) || string.IsNullOrEmpty((string)x["prettyPrint"])));
        // The log's action must also be listed among the categories.
        Assert.Contains((string)l["accao"], p.Get("api/logs/categorias").Select(c => (string)c));
    }

    [Fact]
    public void ModeloWordGuardadoEDevolvido()
    {
        // Nome makes the content unique, so a model saved earlier cannot pass; the trailing byte
        // values must also come back unchanged.
        var modelo = Encoding.UTF8.GetBytes(Nome("PK modelo ")).Concat(new byte[] { 0, 255, 13, 10, 45, 45, 1 }).ToArray();
        // Trim and ToLower accept "true" whatever its case or the whitespace around it.
        Assert.Equal("true", p.Texto("POST", "api/word/saveModelo", Ficheiro(modelo, "modelo.docx")).Trim().ToLower());
        Assert.Equal(modelo, p.Bytes("api/word/getModelo", out var r));
        // The model is returned as a download, with disposition type attachment.
        Assert.Equal("attachment", r.Content.Headers.ContentDisposition?.DispositionType);
    }
}
