// Correspondência: creation and queries, next number, awaiting an answer, deletion rules, attachments, the change log.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Programa;

[Collection("Correio")]
public class CorrespondenciaTests
{
    const string C = "api/Correspondencia/";
    readonly Programa p;
    public CorrespondenciaTests(Programa p) { this.p = p; }

    string Proximo(string tipo, int ano) => p.Texto("GET", $"{C}ProximoNumero/{tipo}/{ano}").Trim();

    [Fact]
    public void CriaEConsulta()
    {
        int ano = NovoAno();
        var b = p.Bases();
        string assunto = Nome("Assunto");
        Assert.Equal("1", Proximo("Entrada", ano));
        var pedido = Correspondencia("Entrada", ano, assunto, b);
        var c = p.CriaCorrespondencia(pedido);
        int id = (int)c["ID"];
        Assert.Equal("1", (string)c["Numero"]);
        Assert.Equal(b[2], (int)c["EntidadeID"]["ID"]);
        Assert.Equal((string)p.Get("api/tipos/" + b[0])["Designacao"], (string)c["TipoID"]["Designacao"]);
        Assert.Equal(assunto, (string)p.Get(C + "CorrespondenciaPeloID/" + id)["Assunto"]);
        Assert.Equal(id, (int)p.Get($"{C}CorrespondenciaUnica/1/{ano}/Entrada")["ID"]);
        Assert.Equal(id, (int)p.Get(C + ano).Single()["ID"]);
        Assert.Contains(ano, p.Get(C + "anos").Select(x => (int)x));
        Assert.Contains(id, p.Get("api/Correspondencia").Select(x => (int)x["ID"]));
        Assert.Equal(id, (int)p.J("POST", C + "GetCorrespondenciaID", pedido));
        Assert.Single(p.Logs(assunto));
    }

    [Fact]
    public void ProximoNumeroContaPorTipoEAnoComoNumeros()
    {
        int ano = NovoAno();
        var b = p.Bases();
        for (int i = 1; i <= 9; i++) p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b));
        Assert.Equal("10", Proximo("Saida", ano));
        Assert.Equal("10", (string)p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b))["Numero"]);
        Assert.Equal("11", Proximo("Saida", ano));
        Assert.Equal("1", (string)p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b))["Numero"]);
        Assert.Equal("1", (string)p.CriaCorrespondencia(Correspondencia("Saida", NovoAno(), Nome("S"), b))["Numero"]);
    }

    [Fact]
    public void AguardarRespostaDeixaForaAsRespondidasEApagadas()
    {
        int ano = NovoAno();
        var b = p.Bases();
        Func<string, bool, JObject> cria = (tipo, aguarda) => p.CriaCorrespondencia(Correspondencia(tipo, ano, Nome("A"), b, aguarda));
        JObject e1 = cria("Entrada", true), e2 = cria("Entrada", true), e3 = cria("Entrada", false), e4 = cria("Entrada", true);
        JObject s1 = cria("Saida", true), s2 = cria("Saida", true);
        p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("R"), b, resposta: (string)e2["Numero"], respostaDataSaida: ano.ToString()));
        p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("R"), b, respostaNumeroSaida: (string)s2["Numero"], respostaDataSaida: ano.ToString()));
        e4["Apagado"] = true;
        p.J("PUT", $"{C}{e4["ID"]}/{IpUser}", e4);
        Func<string, int[]> doAno = rota => p.Get(C + rota).Where(x => (int)x["AnoCivil"] == ano).Select(x => (int)x["ID"]).ToArray();
        Assert.Equal(new[] { (int)e1["ID"] }, doAno("devolveEntradasAguardarResposta"));
        Assert.Equal(new[] { (int)s1["ID"] }, doAno("devolveSaidasAguardarResposta"));
    }

    [Fact]
    public void SoSeEliminaOQueNaoEstaEmUso()
    {
        int ano = NovoAno();
        int[] b = p.Bases(), livres = p.Bases();
        var s = p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b, true));
        var e = p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b, respostaNumeroSaida: (string)s["Numero"], respostaDataSaida: ano.ToString()));
        var solta = p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b));
        var rotas = new[] { "tipos", "classificacoes", "entidades", "responsaveis" };
        for (int i = 0; i < 4; i++)
        {
            Assert.False((bool)p.Get($"api/{rotas[i]}/podeSerEliminada/{b[i]}"), rotas[i]);
            Assert.True((bool)p.Get($"api/{rotas[i]}/podeSerEliminada/{livres[i]}"), rotas[i]);
        }
        Assert.Equal("423 an answer", (int)p.Pede("DELETE", C + e["ID"]).StatusCode + " an answer");
        Assert.Equal("423 answered", (int)p.Pede("DELETE", C + s["ID"]).StatusCode + " answered");
        Assert.Equal(202, (int)p.Pede("DELETE", C + solta["ID"]).StatusCode);
        p.J("DELETE", $"{C}{solta["ID"]}/{IpUser}");
        Assert.Equal(new[] { (int)s["ID"], (int)e["ID"] }, p.Get(C + ano).Select(x => (int)x["ID"]).OrderBy(x => x));
    }

    string[] FicheirosDaRaiz() => Directory.GetFiles(p.WebRoot, "*", SearchOption.AllDirectories)
        .Where(f => !new[] { "/bin/", "/errors/", "/App_Data/", "/Manual/" }.Any(f.Contains)).ToArray();

    [Fact]
    public void AnexosSobemDescemEApagam()
    {
        int id = (int)p.CriaCorrespondencia(Correspondencia("Entrada", NovoAno(), Nome("A"), p.Bases()))["ID"];
        Func<string, byte[]> conteudo = n => Encoding.UTF8.GetBytes(n + Guid.NewGuid()).Concat(new byte[] { 0, 13, 10, 45, 45, 200 }).ToArray();
        Func<string, byte[], JToken> anexa = (nome, dados) =>
        {
            p.Texto("POST", $"{C}anexar/{id}/{nome}/{IpUser}", Ficheiro(dados, nome));
            return p.Get(C + "CorrespondenciaPeloID/" + id)["Ficheiros"].Single(f => (string)f["OriginalName"] == nome);
        };
        var antes = FicheirosDaRaiz();
        var pdf = conteudo("pdf");
        var f1 = anexa("oficio.pdf", pdf);
        var guardado = FicheirosDaRaiz().Except(antes).Single();
        Assert.Equal(pdf, File.ReadAllBytes(guardado));
        Assert.Equal(pdf, p.Bytes("api/anexos/" + f1["ID"], out var r));
        Assert.Equal("oficio.pdf", r.Content.Headers.ContentDisposition.FileName.Trim('"'));
        Assert.Equal(404, (int)p.Pede("POST", $"{C}anexar/987654/x.pdf/{IpUser}", Ficheiro(pdf, "x.pdf")).StatusCode);
        p.J("DELETE", $"api/anexos/{f1["ID"]}/{IpUser}");
        Assert.False(File.Exists(guardado));
        Assert.Empty(p.Get(C + "CorrespondenciaPeloID/" + id)["Ficheiros"]);
        // a file gone from disk answers 404; deleting the correspondência takes its attachments
        var a = conteudo("a");
        var fa = anexa("a.txt", a);
        anexa("b.txt", conteudo("b"));
        File.Delete(FicheirosDaRaiz().Except(antes).Single(f => File.ReadAllBytes(f).SequenceEqual(a)));
        Assert.Equal(404, (int)p.Pede("GET", "api/anexos/" + fa["ID"]).StatusCode);
        p.J("DELETE", $"{C}{id}/{IpUser}");
        Assert.Empty(FicheirosDaRaiz().Except(antes));
    }

    [Fact]
    public void AlterarNomeRenomeiaOOficioGerado()
    {
        int id = (int)p.CriaCorrespondencia(Correspondencia("Saida", NovoAno(), Nome("O"), p.Bases()))["ID"];
        p.Texto("POST", $"{C}anexar/{id}/OficioGeradoAuto.docx/{IpUser}", Ficheiro(new byte[] { 1, 2 }, "OficioGeradoAuto.docx"));
        var antes = FicheirosDaRaiz();
        string nome = Nome("Oficio") + ".docx", guid = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(p.WebRoot, nome), "novo");
        p.J("POST", "api/anexos", new { CorrespondenciaID = id, Guid = guid, OriginalName = nome, CaminhoAbsoluto = nome });
        Assert.Equal(nome, (string)p.Get(C + "CorrespondenciaPeloID/" + id)["Ficheiros"].Single()["OriginalName"]);
        var movido = FicheirosDaRaiz().Except(antes).Single();
        Assert.Contains(guid, movido);
        Assert.Equal("novo", File.ReadAllText(movido));
    }

    [Fact]
    public void AnexoZeroEOManualEmPdf()
    {
        var pdf = p.Bytes("api/anexos/0", out var r);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal("attachment", r.Content.Headers.ContentDisposition?.DispositionType);
    }

    [Fact]
    public void EdicaoFicaNoRegistoDeAlteracoes()
    {
        int ano = NovoAno();
        var b = p.Bases();
        string assunto = Nome("Antes"), novo = Nome("Depois");
        var outra = (JObject)p.Get("api/classificacoes/" + p.CriaClassificacao(Nome("Cla")));
        var c = p.CriaCorrespondencia(Correspondencia("Entrada", ano, assunto, b));
        int id = (int)c["ID"];
        c["Assunto"] = novo;
        c["Importante"] = true;
        c["Observacao"] = "nota";
        c["ClassificacaoID"] = outra;
        p.J("PUT", $"{C}{id}/{IpUser}", c);
        Assert.Equal(novo, (string)p.Get(C + "CorrespondenciaPeloID/" + id)["Assunto"]);
        var log = JObject.Parse((string)p.Logs("\"Assunto_anterior\":\"" + assunto).Single()["Descricao"]);
        Assert.Equal(novo, (string)log["Assunto"]);
        Assert.Equal((string)p.Get("api/classificacoes/" + b[1])["Designacao"], (string)log["ClassificacaoID_anterior"]);
        Assert.Equal((string)outra["Designacao"], (string)log["ClassificacaoID"]);
        Assert.Equal("nota", (string)log["Observacao"]);
        Assert.True((bool)log["AlterouImportante"]);
        Assert.False((bool?)log["AlterouConfidencial"] ?? false);
        Assert.Equal("1", (string)log["Numero"]);
        c["Apagado"] = true;
        p.J("PUT", $"{C}{id}/{IpUser}", c);
        Assert.Empty(p.Get(C + ano));
    }
}
