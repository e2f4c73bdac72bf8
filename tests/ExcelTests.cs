// Export to .xls, import templates and their old addresses, and the imports with their validations.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Programa;

[Collection("Correio")]
public class ExcelTests
{
    /// <summary>
    /// The Programa that xUnit creates once for the "Correio" collection and passes to every test
    /// class in it, so records made here stay visible to the other tests that share the running
    /// program.
    /// </summary>
    readonly Programa p;
    public ExcelTests(Programa p) { this.p = p; }

    /// <summary>
    /// Downloads through Programa.Bytes, which fails the test on a non-2xx answer, then reads the
    /// .xls into one string array per sheet row, with missing or blank rows as empty arrays.
    /// </summary>
    List<string[]> Baixa(string caminho) => LeXls(p.Bytes(caminho, out _));
    /// <summary>
    /// Index 1 is the header: templates leave the first row empty and put the column names in the
    /// second.
    /// </summary>
    string[] Cabecalho(string recurso) => Baixa("api/import/template/" + recurso)[1];
    /// <summary>
    /// Fetches the server's current template header before each upload, so the file's columns
    /// always match what that import expects.
    /// </summary>
    string Importa(string recurso, params object[][] linhas) => Importa(recurso, Cabecalho(recurso), linhas);
    /// <summary>
    /// Xls writes an empty first row, this header and then the rows; the file goes in a multipart
    /// "file" field named after the resource, and the answer comes back as text with one message
    /// per spreadsheet row.
    /// </summary>
    string Importa(string recurso, string[] cabecalho, params object[][] linhas) =>
        p.Texto("POST", $"api/import/{recurso}/{IpUser}", Ficheiro(Xls(cabecalho, linhas), recurso + ".xls"));
    /// <summary>
    /// Ordinal sorting lets the API list and the export be compared item by item whatever order
    /// each returns.
    /// </summary>
    static IEnumerable<string> Ordena(IEnumerable<string> l) => l.OrderBy(x => x, StringComparer.Ordinal);

    [Fact]
    public void ExportaQuatroFicheirosComCabecalhoEUmaLinhaPorItem()
    {
        // b holds the ids of a fresh tipo, classificação, entidade and responsável; b[2] and b[3]
        // are checked in the entidades export below.
        var b = p.Bases();
        string assunto = Nome("Exp"), inativo = Nome("Tipo");
        // Created and then set Apagado, so this tipo must not appear in the tipos export.
        int ti = p.CriaTipo(inativo);
        p.J("PUT", $"api/tipos/{ti}/{IpUser}", new { ID = ti, Designacao = inativo, Apagado = true });
        // A year from NovoAno keeps this correspondência's number apart from those other tests
        // create.
        p.CriaCorrespondencia(Correspondencia("Entrada", NovoAno(), assunto, b));

        var corr = Baixa("api/export");
        Assert.Empty(corr[0]);
        Assert.Equal(Cabecalho("correspondencias"), corr[1]);
        // Every correspondência in the API, including those other tests made, needs exactly one
        // row after the empty row and the header.
        Assert.Equal(p.Get("api/Correspondencia").Count(), corr.Count - 2);
        // Column index 5 carries the assunto; the Length test skips rows shorter than six cells.
        Assert.Contains(corr.Skip(2), l => l.Length > 5 && l[5] == assunto);

        foreach (var rec in new[] { "tipos", "classificacoes" })
        {
            var xls = Baixa("api/export/" + rec);
            Assert.Equal(Cabecalho(rec), xls[1]);
            // Only tipos or classificações that are not apagado and have an iD above 0 are
            // expected in the export.
            var ativos = p.Get("api/" + rec).Where(t => !(bool)t["apagado"] && (int)t["iD"] > 0).Select(t => (string)t["designacao"]);
            Assert.Equal(Ordena(ativos), Ordena(xls.Skip(2).Select(l => l[0])));
        }
        Assert.DoesNotContain(Baixa("api/export/tipos"), l => l.Length > 0 && l[0] == inativo);

        var ents = Baixa("api/export/entidades");
        // Only the first ten columns are compared with the template; from the eleventh on the
        // export carries responsáveis, as the check below reads them.
        Assert.Equal(Cabecalho("entidades").Take(10), ents[1].Take(10));
        // Entities that are apagado or have iD 0 are not counted.
        Assert.Equal(p.Get("api/entidades").Count(e => !(bool)e["apagado"] && (int)e["iD"] != 0), ents.Count - 2);
        // Single fails if the entity from Bases is missing or exported twice; it is found by its
        // designação in column 0.
        var linha = ents.Single(l => l.Length > 0 && l[0] == (string)p.Get("api/entidades/" + b[2])["designacao"]);
        // The responsável that Bases linked to this entity must appear somewhere after the tenth
        // cell.
        Assert.Contains((string)p.Get("api/responsaveis/" + b[3])["nome"], linha.Skip(10));
    }

    [Fact]
    public void ModelosDeImportacaoEEnderecosAntigos()
    {
        foreach (var rec in new[] { "correspondencias", "tipos", "classificacoes", "entidades" })
        {
            var t = Baixa("api/import/template/" + rec);
            // Each template has exactly two rows: the empty first one and a header with no blank
            // cell.
            Assert.Equal(2, t.Count);
            Assert.Empty(t[0]);
            Assert.All(t[1], c => Assert.NotEmpty(c));
        }
        // The linha builder in ImportaCorrespondenciasComONumeroDaLinhaEValidacoes writes 19
        // values to fit these 19 columns.
        Assert.Equal(19, Cabecalho("correspondencias").Length);
        foreach (var (antigo, novo) in new[] { ("up", "template/correspondencias"), ("templatetipos", "template/tipos"),
            ("templateclassificacoes", "template/classificacoes"), ("templateentidades", "template/entidades") })
        {
            // Pede does not follow redirects, so the 303 status and its Location header can be
            // read as they arrive.
            var r = p.Pede("GET", "api/" + antigo);
            Assert.Equal(303, (int)r.StatusCode);
            Assert.Equal("/api/import/" + novo, r.Headers.Location.ToString());
        }
        foreach (var (antigo, novo) in new[] { ("up", "correspondencias"), ("importacaotipos", "tipos"),
            ("importacaoclassificacao", "classificacoes"), ("importacaoentidade", "entidades") })
        {
            // No body is needed, since only the status and Location are checked.
            var r = p.Pede("POST", $"api/{antigo}/{IpUser}");
            Assert.Equal(307, (int)r.StatusCode);   // the client sends the same POST, with its file, to the new address
            Assert.Equal($"/api/import/{novo}/{IpUser}", r.Headers.Location.ToString());
        }
    }

    [Fact]
    public void ImportacaoSemFicheiroOuComCabecalhoErrado()
    {
        // A workbook with one sheet and no rows at all, which fails the check that the first row
        // is empty.
        var semLinhas = new NPOI.HSSF.UserModel.HSSFWorkbook();
        semLinhas.CreateSheet("Folha1");
        var vazio = new System.IO.MemoryStream();
        semLinhas.Write(vazio);
        foreach (var rec in new[] { "correspondencias", "tipos", "classificacoes", "entidades" })
        {
            // Texto asserts a 2xx status, so a missing file is reported in the message text and
            // not as an HTTP error.
            Assert.Equal("Não indicou o ficheiro a importar.", p.Texto("POST", $"api/import/{rec}/{IpUser}"));
            Assert.StartsWith("A primeira linha do ficheiro deve estar vazia", p.Texto("POST", $"api/import/{rec}/{IpUser}", Ficheiro(vazio.ToArray(), rec + ".xls")));
            // Each call downloads the template again and returns a new array, so overwriting
            // cab[0] does not carry over to the next resource.
            var cab = Cabecalho(rec);
            cab[0] = "Errado";
            Assert.Contains("A ordem das colunas ou nome das colunas encontra-se errada.", Importa(rec, cab, new object[] { "x" }));
        }
    }

    [Fact]
    public void ImportaTiposEClassificacoes()
    {
        string novo = Nome("Tipo"), inativo = Nome("Tipo"), cla = Nome("Cla");
        int ti = p.CriaTipo(inativo);
        p.J("PUT", $"api/tipos/{ti}/{IpUser}", new { ID = ti, Designacao = inativo, Apagado = true });
        // Data starts in spreadsheet row 3 (row 1 empty, row 2 the header): the same name in rows
        // 3 and 4 gives "criado" then "já existe", and the inactive tipo sits in row 5.
        string msg = Importa("tipos", new object[] { novo }, new object[] { novo }, new object[] { inativo });
        Assert.Contains($"linha 3: Tipo {novo} criado com sucesso!", msg);
        Assert.Contains($"linha 4: Tipo {novo} já existe.", msg);
        Assert.Contains($"linha 5: Tipo {inativo} já existia mas encontrava-se inativo.", msg);
        Assert.NotNull(p.PorCampo("api/tipos", "designacao", novo));
        // Importing the inactive tipo's name sets it active again instead of creating a second
        // one.
        Assert.False((bool)p.Get("api/tipos/" + ti)["apagado"]);
        Assert.Contains($"linha 3: Classificacao {cla} criado com sucesso!", Importa("classificacoes", new object[] { cla }));
        Assert.NotNull(p.PorCampo("api/classificacoes", "designacao", cla));
    }

    [Fact]
    public void ImportaEntidadesValidandoCodigoPostal()
    {
        string ent = Nome("Ent"), resp = Nome("Resp"), ent2 = Nome("Ent"), resp2 = Nome("Resp");
        Func<string, string, string, object[]> linha = (nome, morada, cp) =>
            new object[] { nome, morada, cp, "Lisboa", "e@x.pt", "500000000", "210000000", null, null, "Exmos. Senhores", resp, "diretor" };
        // Five rows in spreadsheet rows 3 to 7: valid, código without its dash, código too short,
        // morada missing, and ent2 with index 10 left blank and its responsável moved to index 12.
        string msg = Importa("entidades", linha(ent, "Rua A", "1000-001"), linha(Nome("Ent"), "Rua B", "1000X001"),
            linha(Nome("Ent"), "Rua C", "100-01"), linha(Nome("Ent"), null, "1000-001"),
            linha(ent2, "Rua D", "1000-001").Take(10).Concat(new object[] { null, null, resp2, "obs" }).ToArray());
        // Asserted word for word, without a space after the colon.
        Assert.Contains($"linha 3:Entidade {ent} criada !", msg);
        // "1000X001" and "100-01" are rejected with two different messages.
        Assert.Contains("linha 4: O formato do codigo postal deve ser segundo o adotado em Portugal (ex:1111-111).", msg);
        Assert.Contains("linha 5: Código Postal com formato inválido.", msg);
        Assert.Contains("linha 6: Falta preencher um dos seguintes campos: Nome,Morada,CP e Localidade.", msg);
        Assert.Equal("1000-001", (string)p.Get("api/entidades/byNome/" + ent).Single()["codigoPostal"]);
        Assert.Contains(resp, Baixa("api/export/entidades").Single(l => l.Length > 0 && l[0] == ent));
        Assert.Contains(resp2, Baixa("api/export/entidades").Single(l => l.Length > 0 && l[0] == ent2));   // after a blank responsável
        // imported again unchanged: an inactive one becomes active, an active one already exists
        var e = (JObject)p.Get("api/entidades/byNome/" + ent).Single();
        // The whole JSON object is sent back with apagado set, so no other field changes before
        // the same row is imported twice more.
        e["apagado"] = true;
        p.J("PUT", $"api/entidades/{e["iD"]}/{IpUser}", e);
        Assert.Contains("linha 3: Entidade encontrava-se com estado inativo mas está novamente ativa.", Importa("entidades", linha(ent, "Rua A", "1000-001")));
        Assert.False((bool)p.Get("api/entidades/" + e["iD"])["apagado"]);
        Assert.Contains("linha 3: Entidade já existe.", Importa("entidades", linha(ent, "Rua A", "1000-001")));
    }

    [Fact]
    public void ImportaCorrespondenciasComONumeroDaLinhaEValidacoes()
    {
        // A fresh year keeps números 5 to 10 free of correspondências from other tests.
        int ano = NovoAno();
        var b = p.Bases();
        string assunto = Nome("Imp"), tipo = (string)p.Get("api/tipos/" + b[0])["designacao"],
            cla = (string)p.Get("api/classificacoes/" + b[1])["designacao"], ent = (string)p.Get("api/entidades/" + b[2])["designacao"];
        // Index 2 is the date as an OLE Automation serial and index 3 the time as a fraction of a
        // day (14.0 / 24 is 14:00); a lands at index 12 as the ano, and non-null c, e and t
        // replace the valid classificação, entidade and tipo names.
        Func<string, int, object, string, string, string, object[]> linha = (tc, num, a, c, e, t) => new object[]
            { tc, num, new DateTime(2024, 3, 4).ToOADate(), 14.0 / 24, "ref", assunto, c ?? cla, e ?? ent, t ?? tipo, "Sim", "Não", "Não", a, null, null, null, null, "vref", "nref" };
        // Seven rows in spreadsheet rows 3 to 9: valid, a duplicate of it, no ano, an unknown tipo
        // de correspondência, then an unknown classificação, entidade and tipo.
        string msg = Importa("correspondencias", linha("Entrada", 5, ano, null, null, null), linha("Entrada", 5, ano, null, null, null),
            linha("Entrada", 6, null, null, null, null), linha("Recebida", 7, ano, null, null, null), linha("Entrada", 8, ano, "Nenhuma", null, null),
            linha("Entrada", 9, ano, null, "Nenhuma", null), linha("Entrada", 10, ano, null, null, "Nenhum"));
        Assert.Contains($"linha 3: Registo com nº/ano:5/{ano} criado com sucesso!", msg);
        Assert.Contains($"linha 4: O registo de Entrada com o número 5 de {ano} já existe.", msg);
        Assert.Contains("linha 5: Falta preencher ano civil.", msg);
        Assert.Contains("linha 6: O tipo de correspondência deve ser do tipo 'Saida' ou 'Entrada'", msg);
        Assert.Contains("linha 7: A Classificação 'Nenhuma' não está criada no programa.", msg);
        Assert.Contains("linha 8: A Entidade 'Nenhuma' não está criada no programa.", msg);
        Assert.Contains("linha 9: O Tipo 'Nenhum' não está criado no programa.", msg);
        var c5 = p.Get($"api/Correspondencia/CorrespondenciaUnica/5/{ano}/Entrada");
        Assert.Equal(assunto, (string)c5["assunto"]);
        // The row's only "Sim" cell, index 9, is expected to set importante.
        Assert.True((bool)c5["importante"]);
        // The date serial for 2024-03-04 plus 14.0 / 24 gives 14:00 that day, even though the ano
        // column holds another year.
        Assert.Equal(new DateTime(2024, 3, 4, 14, 0, 0), (DateTime)c5["data"]);   // a whole hour is kept
        // Only row 3 was created in this year; every other row failed.
        Assert.Single(p.Get("api/Correspondencia/" + ano));
        // The next número after the imported 5 is 6, so imported numbers count toward the
        // sequence.
        Assert.Equal("6", p.Texto("GET", $"api/Correspondencia/ProximoNumero/Entrada/{ano}").Trim());
    }
}
