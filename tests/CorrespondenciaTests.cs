// Correspondência: creation and queries, next number, awaiting an answer, deletion rules, attachments, the change log.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Programa;

/// <summary>
/// All test classes in the "Correio" collection share one running program, so data made by one test
/// is still there for the next. Each test therefore makes its own year and its own bases.
/// </summary>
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
        // NovoAno returns a year no other test has used, so the first number of this year can only
        // be "1".
        int ano = NovoAno();
        var b = p.Bases();
        string assunto = Nome("Assunto");
        Assert.Equal("1", Proximo("Entrada", ano));
        var pedido = Correspondencia("Entrada", ano, assunto, b);
        var c = p.CriaCorrespondencia(pedido);
        int id = (int)c["iD"];
        Assert.Equal("1", (string)c["numero"]);
        Assert.Equal(b[2], (int)c["entidadeID"]["iD"]);
        Assert.Equal((string)p.Get("api/tipos/" + b[0])["designacao"], (string)c["tipoID"]["designacao"]);
        Assert.Equal(assunto, (string)p.Get(C + "CorrespondenciaPeloID/" + id)["assunto"]);
        string corpo = Corpo(p.Pede("GET", C + "CorrespondenciaPeloID/" + id));   // as Nancy writes it: ISO 8601 dates, nulls kept
        Assert.Contains($"\"data\":\"{ano}-03-04T10:30:00.0000000\"", corpo);
        Assert.Contains("\"oficioID\":null", corpo);
        Assert.Equal(id, (int)p.Get($"{C}CorrespondenciaUnica/1/{ano}/Entrada")["iD"]);
        // Single holds only because the year is new to this test.
        Assert.Equal(id, (int)p.Get(C + ano).Single()["iD"]);
        Assert.Contains(ano, p.Get(C + "anos").Select(x => (int)x));
        Assert.Contains(id, p.Get("api/Correspondencia").Select(x => (int)x["iD"]));
        // The same body that created the record finds its id again.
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
        Assert.Equal("10", (string)p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b))["numero"]);
        // With "1".."10" stored, the highest compared as text is "9", which would give "10" again.
        // Compared as numbers it gives "11".
        Assert.Equal("11", Proximo("Saida", ano));
        // Numbering is per tipo and per year: an Entrada and a Saida of another year both start at
        // 1.
        Assert.Equal("1", (string)p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b))["numero"]);
        Assert.Equal("1", (string)p.CriaCorrespondencia(Correspondencia("Saida", NovoAno(), Nome("S"), b))["numero"]);
    }

    [Fact]
    public void AguardarRespostaDeixaForaAsRespondidasEApagadas()
    {
        int ano = NovoAno();
        var b = p.Bases();
        Func<string, bool, JObject> cria = (tipo, aguarda) => p.CriaCorrespondencia(Correspondencia(tipo, ano, Nome("A"), b, aguarda));
        // e3 does not await an answer, and e4 is soft-deleted below. Of the awaiting ones, only e1
        // and s1 stay unanswered.
        JObject e1 = cria("Entrada", true), e2 = cria("Entrada", true), e3 = cria("Entrada", false), e4 = cria("Entrada", true);
        JObject s1 = cria("Saida", true), s2 = cria("Saida", true);
        // A Saida whose Resposta is e2's number answers e2. The Entrada on the next line answers
        // s2 through RespostaNumeroSaida.
        p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("R"), b, resposta: (string)e2["numero"], respostaDataSaida: ano.ToString()));
        p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("R"), b, respostaNumeroSaida: (string)s2["numero"], respostaDataSaida: ano.ToString()));
        e4["apagado"] = true;
        p.J("PUT", $"{C}{e4["iD"]}/{IpUser}", e4);
        // The lists cover every year the shared program holds, so only this test's year is kept.
        Func<string, int[]> doAno = rota => p.Get(C + rota).Where(x => (int)x["anoCivil"] == ano).Select(x => (int)x["iD"]).ToArray();
        Assert.Equal(new[] { (int)e1["iD"] }, doAno("devolveEntradasAguardarResposta"));
        Assert.Equal(new[] { (int)s1["iD"] }, doAno("devolveSaidasAguardarResposta"));
    }

    [Fact]
    public void SoSeEliminaOQueNaoEstaEmUso()
    {
        int ano = NovoAno();
        // livres is a second set of bases that nothing refers to, so every one of them may be
        // deleted.
        int[] b = p.Bases(), livres = p.Bases();
        var s = p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b, true));
        var solta = p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b));   // nº1 like the answered Saida, but nothing answers it
        var e = p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b, respostaNumeroSaida: (string)s["numero"], respostaDataSaida: ano.ToString()));
        var respondida = p.CriaCorrespondencia(Correspondencia("Entrada", ano, Nome("E"), b, true));
        var resposta = p.CriaCorrespondencia(Correspondencia("Saida", ano, Nome("S"), b, resposta: (string)respondida["numero"], respostaDataSaida: ano.ToString()));
        // The order matches the order in which Bases returns its ids: tipo, classificação,
        // entidade, responsável.
        var rotas = new[] { "tipos", "classificacoes", "entidades", "responsaveis" };
        for (int i = 0; i < 4; i++)
        {
            Assert.False((bool)p.Get($"api/{rotas[i]}/podeSerEliminada/{b[i]}"), rotas[i]);
            Assert.True((bool)p.Get($"api/{rotas[i]}/podeSerEliminada/{livres[i]}"), rotas[i]);
        }
        // The label is added to the status code so a failure shows which case was refused.
        Assert.Equal("423 an answer", (int)p.Pede("DELETE", C + e["iD"]).StatusCode + " an answer");
        Assert.Equal("423 answered", (int)p.Pede("DELETE", C + s["iD"]).StatusCode + " answered");
        Assert.Equal("423 answered by a Saida", (int)p.Pede("DELETE", C + respondida["iD"]).StatusCode + " answered by a Saida");
        // The plain DELETE answers whether removal is allowed: 423 above, 202 here. The removal is
        // the call with IpUser on the next line.
        Assert.Equal(202, (int)p.Pede("DELETE", C + solta["iD"]).StatusCode);
        p.J("DELETE", $"{C}{solta["iD"]}/{IpUser}");
        // Creation order is expected to match ascending id order.
        Assert.Equal(new[] { s, e, respondida, resposta }.Select(x => (int)x["iD"]), p.Get(C + ano).Select(x => (int)x["iD"]).OrderBy(x => x));
    }

    /// <summary>
    /// The program's own folders are left out, so a snapshot difference shows only stored
    /// attachments. The "/" separators assume Unix paths.
    /// </summary>
    string[] FicheirosDaRaiz() => Directory.GetFiles(p.WebRoot, "*", SearchOption.AllDirectories)
        .Where(f => !new[] { "/bin/", "/errors/", "/App_Data/", "/Manual/" }.Any(f.Contains)).ToArray();

    [Fact]
    public void AnexosSobemDescemEApagam()
    {
        int id = (int)p.CriaCorrespondencia(Correspondencia("Entrada", NovoAno(), Nome("A"), p.Bases()))["iD"];
        // The Guid makes each content unique, so a stored file can be found by its bytes. The
        // trailing bytes are not text, so the copy must match byte for byte.
        Func<string, byte[]> conteudo = n => Encoding.UTF8.GetBytes(n + Guid.NewGuid()).Concat(new byte[] { 0, 13, 10, 45, 45, 200 }).ToArray();
        Func<string, byte[], JToken> anexa = (nome, dados) =>
        {
            p.Texto("POST", $"{C}anexar/{id}/{nome}/{IpUser}", Ficheiro(dados, nome));
            return p.Get(C + "CorrespondenciaPeloID/" + id)["ficheiros"].Single(f => (string)f["originalName"] == nome);
        };
        Func<JToken> daLista = () => p.Get("api/Correspondencia").Single(x => (int)x["iD"] == id);   // the cached list
        var antes = FicheirosDaRaiz();
        var pdf = conteudo("pdf");
        daLista();
        var f1 = anexa("oficio.pdf", pdf);
        Assert.Equal("oficio.pdf", (string)daLista()["ficheiros"].Single()["originalName"]);
        // Exactly one new file may appear for one upload.
        var guardado = FicheirosDaRaiz().Except(antes).Single();
        Assert.Equal(pdf, File.ReadAllBytes(guardado));
        Assert.Equal(pdf, p.Bytes("api/anexos/" + f1["iD"], out var r));
        Assert.Equal("oficio.pdf", r.Content.Headers.ContentDisposition.FileName.Trim('"'));
        Assert.Equal(404, (int)p.Pede("POST", $"{C}anexar/987654/x.pdf/{IpUser}", Ficheiro(pdf, "x.pdf")).StatusCode);
        p.J("DELETE", $"api/anexos/{f1["iD"]}/{IpUser}");
        Assert.False(File.Exists(guardado));
        Assert.Empty(daLista()["ficheiros"]);
        // a file gone from disk answers 404; deleting the correspondência takes its attachments
        var a = conteudo("a");
        var fa = anexa("a.txt", a);
        anexa("b.txt", conteudo("b"));
        // Two attachments are new at this point, so the one to remove is picked by its content.
        File.Delete(FicheirosDaRaiz().Except(antes).Single(f => File.ReadAllBytes(f).SequenceEqual(a)));
        Assert.Equal(404, (int)p.Pede("GET", "api/anexos/" + fa["iD"]).StatusCode);
        p.J("DELETE", $"{C}{id}/{IpUser}");
        Assert.Empty(FicheirosDaRaiz().Except(antes));
        Assert.DoesNotContain(id, p.Get("api/Correspondencia").Select(x => (int)x["iD"]));
    }

    [Fact]
    public void AlterarNomeRenomeiaOOficioGerado()
    {
        int id = (int)p.CriaCorrespondencia(Correspondencia("Saida", NovoAno(), Nome("O"), p.Bases()))["iD"];
        p.Texto("POST", $"{C}anexar/{id}/OficioGeradoAuto.docx/{IpUser}", Ficheiro(new byte[] { 1, 2 }, "OficioGeradoAuto.docx"));
        // The snapshot is taken after the generated oficio was stored, so the only new file is the
        // moved one.
        var antes = FicheirosDaRaiz();
        string nome = Nome("Oficio") + ".docx", guid = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(p.WebRoot, nome), "novo");
        // This fills the cached list before the rename.
        p.Get("api/Correspondencia");
        p.J("POST", "api/anexos", new { CorrespondenciaID = id, Guid = guid, OriginalName = nome, CaminhoAbsoluto = nome });
        // Single shows the generated oficio was renamed rather than joined by a second attachment.
        Assert.Equal(nome, (string)p.Get("api/Correspondencia").Single(x => (int)x["iD"] == id)["ficheiros"].Single()["originalName"]);
        var movido = FicheirosDaRaiz().Except(antes).Single();
        Assert.Contains(guid, movido);
        Assert.Equal("novo", File.ReadAllText(movido));
    }

    [Fact]
    public void AnexoZeroEOManualEmPdf()
    {
        // Id 0 is no stored attachment: it serves a PDF as a download.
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
        int id = (int)c["iD"];
        c["assunto"] = novo;
        c["importante"] = true;
        c["observacao"] = "nota";
        c["classificacaoID"] = outra;
        p.J("PUT", $"{C}{id}/{IpUser}", c);
        Assert.Equal(novo, (string)p.Get(C + "CorrespondenciaPeloID/" + id)["assunto"]);
        // The log description is JSON. It is found by the previous assunto, which holds a fresh
        // Guid.
        var log = JObject.Parse((string)p.Logs("\"Assunto_anterior\":\"" + assunto).Single()["descricao"]);
        Assert.Equal(novo, (string)log["Assunto"]);
        Assert.Equal((string)p.Get("api/classificacoes/" + b[1])["designacao"], (string)log["ClassificacaoID_anterior"]);
        Assert.Equal((string)outra["designacao"], (string)log["ClassificacaoID"]);
        Assert.Equal("nota", (string)log["Observacao"]);
        Assert.True((bool)log["AlterouImportante"]);
        // AlterouConfidencial may be absent from the log; absence counts as false.
        Assert.False((bool?)log["AlterouConfidencial"] ?? false);
        Assert.Equal("1", (string)log["Numero"]);
        // an edit without a responsável is logged too
        c["responsavelID"] = null;
        p.J("PUT", $"{C}{id}/{IpUser}", c);
        Assert.Single(p.Logs("\"Responsavel_anterior\":\"" + (string)p.Get("api/responsaveis/" + b[3])["nome"]));
        c["apagado"] = true;
        p.J("PUT", $"{C}{id}/{IpUser}", c);
        // A PUT with apagado set hides the record from its year's list.
        Assert.Empty(p.Get(C + ano));
    }
}
