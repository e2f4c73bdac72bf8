// Replacement for Nancy.Elmah, written for this project.
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Elmah;
using Nancy.Bootstrapper;

namespace Nancy.Elmah
{
    public static class Elmahlogging
    {
        // serve os erros registados, os mais recentes primeiro, em /{elmahModuleRoute}
        public static void Enable(IPipelines pipelines, string elmahModuleRoute)
        {
            var caminho = "/" + elmahModuleRoute.Trim('/');
            pipelines.BeforeRequest += ctx =>
            {
                if (!string.Equals(ctx.Request.Path.TrimEnd('/'), caminho, System.StringComparison.OrdinalIgnoreCase))
                    return null;
                var erros = ErrorLog.GetDefault(HttpContext.Current)?.GetErrors();
                var html = "<html><head><meta charset=\"utf-8\"><title>Erros</title></head><body><h1>Erros</h1><table border=\"1\">"
                    + "<tr><th>Data</th><th>Aplicação</th><th>Tipo</th><th>Mensagem</th><th>Detalhe</th></tr>"
                    + string.Concat((erros ?? new Error[0]).Select(e => "<tr><td>" + e.Time.ToString("yyyy-MM-dd HH:mm:ss") + "</td><td>"
                        + string.Join("</td><td>", new[] { e.ApplicationName, e.Type, e.Message }.Select(WebUtility.HtmlEncode))
                        + "</td><td><pre>" + WebUtility.HtmlEncode(e.Detail) + "</pre></td></tr>"))
                    + "</table></body></html>";
                return new Response
                {
                    ContentType = "text/html; charset=utf-8",
                    Contents = s => { var b = Encoding.UTF8.GetBytes(html); s.Write(b, 0, b.Length); }
                };
            };
        }
    }
}
