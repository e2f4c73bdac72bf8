// The program as the README starts it (start.sh on its own port and web root), and the calls the tests make to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using Xunit;

/// <summary>
/// Marks Programa as the single shared instance for the "Correio" collection; xUnit runs the tests
/// of one collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("Correio")]
public class CorreioCollection : ICollectionFixture<Programa> { }

/// <summary>
/// Starts the program from the repository's start.sh in its own temporary folder, waits until it
/// answers, and gives the tests helpers for HTTP, creating records, SQLite queries and .xls files;
/// Dispose stops the whole process group and deletes the folder.
/// </summary>
public class Programa : IDisposable
{
    /// <summary>
    /// Sent as the last two path segments of write routes; TabelasTests expects the log to record
    /// the authenticated user and the request's own address instead.
    /// </summary>
    public const string IpUser = "127.0.0.1/teste";
    /// <summary>
    /// Static, so every instance draws years from the same counter; NovoAno's first result is 3001.
    /// </summary>
    static int anos = 3000;
    static readonly string Repo = AcharRepo();
    public int Porta;
    public string Base, WebRoot;
    /// <summary>
    /// Redirects are not followed, so 303 and 307 answers and their Location reach the tests; a
    /// request may run up to five minutes before it times out.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// The constructor xUnit uses when it creates the collection's instance.
    /// </summary>
    public Programa() : this(null) { }

    internal Programa(string baseDir)
    {
        // A new folder with a GUID in its name for each instance unless a base folder is given.
        Base = baseDir ?? Path.Combine(Path.GetTempPath(), "correio-" + Guid.NewGuid().ToString("N"));
        WebRoot = Path.Combine(Base, "www");
        Directory.CreateDirectory(WebRoot);
        var rnd = new Random();
        // Random ports are tried until both Porta and Porta + 10000 can be bound on loopback at
        // this moment.
        do Porta = rnd.Next(20000, 45000); while (!Livre(Porta) || !Livre(Porta + 10000));
        string log = Path.Combine(Base, "start.log"), pgid = Path.Combine(Base, "pgid");
        // Removed first, so with a reused base folder the waits below only see files from this
        // start.
        File.Delete(pgid);
        File.Delete(log);
        // setsid starts a new session whose leader bash writes its PID, which is also the process
        // group id, into pgid; exec keeps that PID for start.sh, and Para later signals the whole
        // group.
        var p = Process.Start(new ProcessStartInfo("setsid",
            $"bash -c \"echo $$ > {pgid}; exec bash {Repo}/start.sh {Porta} {WebRoot} > {log} 2>&1\"") { UseShellExecute = false });
        // Both wait loops share one ten-minute deadline.
        var fim = DateTime.Now.AddMinutes(10);
        // The log text becomes the failure message when start.sh exits or the deadline passes.
        Func<string> estado = () => "start.sh: " + (File.Exists(log) ? File.ReadAllText(log) : "");
        while (!File.Exists(log) || !File.ReadAllText(log).Contains("Correio: http"))
        {
            Assert.False(p.HasExited || DateTime.Now > fim, estado());
            Thread.Sleep(500);
        }
        // the first request runs the database updates; it comes as http://localhost:PORT/, where anonymization would run if set
        while (true)
        {
            // Connection errors while the server is still starting are ignored and the request is
            // retried every two seconds, without credentials and with the Host header set to
            // localhost.
            try { if (Pede("GET", "api/versao", auth: false, host: "localhost:" + Porta).IsSuccessStatusCode) break; }
            catch (Exception) { }
            Assert.False(p.HasExited || DateTime.Now > fim, estado());
            Thread.Sleep(2000);
        }
    }

    public void Dispose() => Para(true);

    public void Para(bool apaga)
    {
        // The id written by the bash started in the constructor; kill with "-- -id" signals the
        // whole group.
        string g = File.ReadAllText(Path.Combine(Base, "pgid")).Trim();
        Func<string, bool> kill = s => { var k = Process.Start(new ProcessStartInfo("kill", s + " -- -" + g) { UseShellExecute = false, RedirectStandardError = true }); k.WaitForExit(); return k.ExitCode == 0; };
        kill("-TERM");
        // Signal 0 only tests whether the group still exists: up to 30 checks at 500 ms, about 15
        // seconds, for TERM to work before KILL is sent.
        for (int i = 0; i < 30 && kill("-0"); i++) Thread.Sleep(500);
        kill("-KILL");
        // Errors while deleting are ignored; with apaga false the folder and its files stay in
        // place.
        if (apaga) try { Directory.Delete(Base, true); } catch (Exception) { }
    }

    static bool Livre(int porta)
    {
        // A port counts as free only if a loopback listener can start on it.
        try { var l = new TcpListener(IPAddress.Loopback, porta); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    static string AcharRepo()
    {
        // Climbs from that folder, one parent at a time, to the first folder that holds start.sh.
        var d = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(Programa).Assembly.CodeBase).LocalPath));   // CodeBase: the build folder, even when shadow-copied
        while (!File.Exists(Path.Combine(d.FullName, "start.sh"))) d = d.Parent;
        return d.FullName;
    }

    /// <summary>
    /// The prefix followed by the first 10 hex digits of a new GUID, so names made by different
    /// tests don't collide.
    /// </summary>
    public static string Nome(string prefixo) => prefixo + Guid.NewGuid().ToString("N").Substring(0, 10);
    /// <summary>
    /// Atomic increment: each call gets a different year even from tests running in parallel.
    /// </summary>
    public static int NovoAno() => Interlocked.Increment(ref anos);

    // ---- HTTP ----
    public HttpResponseMessage Pede(string metodo, string caminho, HttpContent corpo = null, bool auth = true, string host = null, string credenciais = "teste:segredo")
    {
        var req = new HttpRequestMessage(new HttpMethod(metodo), $"http://127.0.0.1:{Porta}/{caminho}") { Content = corpo };
        // Basic authentication with the UTF-8 bytes of the user:password pair in Base64.
        if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credenciais)));
        req.Headers.Accept.ParseAdd("application/json");
        if (host != null) req.Headers.Host = host;
        // Blocks until the answer arrives.
        return http.SendAsync(req).Result;
    }

    /// <summary>
    /// A JToken is sent as it is, any other object is converted with JToken.FromObject, and null
    /// gives a request with no body.
    /// </summary>
    public static HttpContent Json(object o) => o == null ? null :
        new StringContent(o is JToken t ? t.ToString() : JToken.FromObject(o).ToString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// Always decoded as UTF-8, whatever charset the answer declares.
    /// </summary>
    public static string Corpo(HttpResponseMessage r) => Encoding.UTF8.GetString(r.Content.ReadAsByteArrayAsync().Result);

    // the body of a 2xx answer, a JSON string decoded to its text
    public string Texto(string metodo, string caminho, HttpContent corpo = null)
    {
        var r = Pede(metodo, caminho, corpo);
        string s = Corpo(r);
        Assert.True(r.IsSuccessStatusCode, $"{metodo} {caminho}: {(int)r.StatusCode} {s}");
        // A body that starts with a quote is parsed as a JSON string, so "\"ok\"" comes back as
        // ok; any other body is returned unchanged.
        return s.TrimStart().StartsWith("\"") ? (string)JToken.Parse(s) : s;
    }

    public JToken J(string metodo, string caminho, object json = null)
    {
        string s = Texto(metodo, caminho, Json(json));
        // An empty body becomes a JSON null instead of a parse error.
        return string.IsNullOrWhiteSpace(s) ? JValue.CreateNull() : JToken.Parse(s);
    }

    public JToken Get(string caminho) => J("GET", caminho);

    /// <summary>
    /// The response is passed back so callers can read its headers, such as Content-Disposition.
    /// </summary>
    public byte[] Bytes(string caminho, out HttpResponseMessage r)
    {
        r = Pede("GET", caminho);
        Assert.True(r.IsSuccessStatusCode, $"GET {caminho}: {(int)r.StatusCode} {Corpo(r)}");
        return r.Content.ReadAsByteArrayAsync().Result;
    }

    // a multipart/form-data body as a browser sends it, with one file in field "file"
    public static HttpContent Ficheiro(byte[] dados, string nome)
    {
        // The boundary gets a GUID, so it cannot appear inside the file's bytes; the body has a
        // single part and ends with the closing --boundary--.
        string b = "----correio" + Guid.NewGuid().ToString("N");
        var cab = Encoding.UTF8.GetBytes($"--{b}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{nome}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
        var c = new ByteArrayContent(cab.Concat(dados).Concat(Encoding.UTF8.GetBytes($"\r\n--{b}--\r\n")).ToArray());
        c.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + b);
        return c;
    }

    // ---- data the tests make ----
    public JObject PorCampo(string lista, string campo, string valor) =>
        (JObject)Get(lista).FirstOrDefault(x => (string)x[campo] == valor);

    public int CriaTipo(string nome)
    {
        J("POST", "api/tipos/" + IpUser, new { Designacao = nome });
        // The id is read back by designação, which relies on Nome making the name unique.
        return (int)PorCampo("api/tipos", "designacao", nome)["iD"];
    }

    public int CriaClassificacao(string nome)
    {
        J("POST", "api/classificacoes/" + IpUser, new { Designacao = nome });
        return (int)PorCampo("api/classificacoes", "designacao", nome)["iD"];
    }

    /// <summary>
    /// The POST answers with the new id as a JSON string, which is then parsed.
    /// </summary>
    public int CriaEntidade(string nome) => int.Parse((string)J("POST", "api/entidades/" + IpUser,
        new { Designacao = nome, Morada = "Rua " + nome, CodigoPostal = "1000-001", CodigoPostalLocalidade = "Lisboa", Email = "e@x.pt", NIF = "500000000", Telefone = "210000000", Telemovel = "", Fax = "", Tratamento = "Exmos. Senhores" }));

    public int CriaResponsavel(int entidade, string nome)
    {
        // The responsável is tied to its entity by the nested IDentidade object.
        J("POST", "api/responsaveis/" + IpUser, new { Nome = nome, Observacao = "obs", IDentidade = new { ID = entidade } });
        return (int)PorCampo("api/responsaveis", "nome", nome)["iD"];
    }

    // a tipo, classificação, entidade and responsável of its own, for correspondências
    public int[] Bases()
    {
        int e = CriaEntidade(Nome("Ent"));
        // Order is tipo, classificação, entidade, responsável, as Correspondencia reads b[0] to
        // b[3]; the responsável belongs to that entidade.
        return new[] { CriaTipo(Nome("Tipo")), CriaClassificacao(Nome("Cla")), e, CriaResponsavel(e, Nome("Resp")) };
    }

    public static JObject Correspondencia(string tipo, int ano, string assunto, int[] b, bool aguarda = false,
        string resposta = "", string respostaNumeroSaida = "", string respostaDataSaida = "") => JObject.FromObject(new
    {
        ID = 0, TipoCorrespondencia = tipo, AnoCivil = ano, Data = $"{ano}-03-04T10:30:00", Assunto = assunto, Referencia = "ref",
        Observacao = "", TipoID = new { ID = b[0] }, ClassificacaoID = new { ID = b[1] }, EntidadeID = new { ID = b[2] }, ResponsavelID = new { ID = b[3] },
        Aguardaresposta = aguarda, Importante = false, Confidencial = false, Apagado = false, Resposta = resposta,
        RespostaNumeroSaida = respostaNumeroSaida, RespostaDataSaida = respostaDataSaida, NossaResposta = "", VossaResposta = "",
        FormatoDoc = "", Ccs = "", Tratamento = ""
    });

    public JObject CriaCorrespondencia(JObject c) => (JObject)J("POST", "api/Correspondencia/" + IpUser, c);

    // the logs whose stored description holds the text
    public List<JToken> Logs(string contem) => Get("api/logs").Where(l => ((string)l["descricao"] ?? "").Contains(contem)).ToList();

    public string Sql(string bd, string consulta)
    {
        // The query runs on the named database inside WebRoot/App_Data; stderr is added after
        // stdout, so error text comes back in the result.
        var p = Process.Start(new ProcessStartInfo("sqlite3", $"{Path.Combine(WebRoot, "App_Data", bd)} \"{consulta}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string s = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return s.Trim();
    }

    // ---- .xls ----
    // first row empty, header in the second, data from the third (null leaves a cell empty)
    public static byte[] Xls(IList<string> cabecalho, params object[][] linhas)
    {
        var wb = new HSSFWorkbook();
        var folha = wb.CreateSheet("Folha1");
        // Row 0 stays empty, the header goes in row 1 and data from row 2 on, which spreadsheet
        // rows 1, 2 and 3 show.
        folha.CreateRow(0);
        var todas = new[] { cabecalho.Cast<object>().ToArray() }.Concat(linhas).ToArray();
        for (int i = 0; i < todas.Length; i++)
        {
            var row = folha.CreateRow(i + 1);
            for (int j = 0; j < todas[i].Length; j++)
            {
                object v = todas[i][j];
                if (v is string s) row.CreateCell(j).SetCellValue(s);
                else if (v != null) row.CreateCell(j).SetCellValue(Convert.ToDouble(v));
            }
        }
        var ms = new MemoryStream();
        wb.Write(ms);
        return ms.ToArray();
    }

    public static List<string[]> LeXls(byte[] xls)
    {
        var folha = new HSSFWorkbook(new MemoryStream(xls)).GetSheetAt(0);
        var linhas = new List<string[]>();
        for (int i = 0; i <= folha.LastRowNum; i++)
        {
            var row = folha.GetRow(i);
            // Missing cells read as "", so each index matches its column; a row with no cells, or
            // only empty ones, becomes an empty array, so list indices stay equal to sheet row
            // numbers.
            var celulas = row == null || row.LastCellNum <= 0 ? new string[0]
                : Enumerable.Range(0, row.LastCellNum).Select(j => row.GetCell(j)?.ToString() ?? "").ToArray();
            linhas.Add(celulas.All(c => c == "") ? new string[0] : celulas);
        }
        return linhas;
    }
}
