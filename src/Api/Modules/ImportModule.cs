/*
 * Serves HTTP endpoints for importing spreadsheet data. GET routes return one of four .xls
 * templates as downloads. POST routes take an uploaded file plus ip and user URL segments and pass
 * the file to ImportService. Shorter alias routes redirect to the canonical routes under rootPath.
 * After each import, a new instance of the matching module is created only to clear its cache, so
 * later reads of that data are reloaded.
 */
using Nancy;
using Nancy.Responses;
using System.Linq;
using Correio.Api.DataServices.Services;
using Correio.Api.DataServices;
using Correio.Api.Enums;
using System.IO;

namespace Correio.Api.Modules
{
    public class ImportModule : SecureNancyModule
    {
        /// <summary>
        /// Prefix for every canonical route and every redirect target. Segments are joined by plain
        /// concatenation, so rootPath + templatePath + tipos gives "api/import/template/tipos".
        /// </summary>
        private const string rootPath = "api/import";
        public ImportModule()
        {

            string templatePath = "/template";
            string correspondencia = "/correspondencias";
            string tipos = "/tipos";
            string classificacoes = "/classificacoes";
            string entidades= "/entidades";

            // The four template routes differ only in which Utils method supplies the bytes. The
            // in-memory bytes are wrapped in a stream that the StreamResponse factory hands back.
            // AsAttachment makes the browser download the file as "file.xls", and the MIME type
            // comes from that extension.
            Get[rootPath + templatePath + correspondencia] = _ =>
            {
                byte[] fileContents = DataServices.Utils.TemplateImportacao();
                string fileName = "file.xls";
                var file = new BufferedStream(new MemoryStream(fileContents));
                return new StreamResponse(() => file, MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);
            };

            Get[rootPath + templatePath + tipos] = _ =>
            {
                byte[] fileContents = DataServices.Utils.TemplateImportacaoTipos();
                string fileName = "file.xls";
                var file = new BufferedStream(new MemoryStream(fileContents));
                return new StreamResponse(() => file, MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);
            };

            Get[rootPath + templatePath + classificacoes] = _ =>
            {
                byte[] fileContents = DataServices.Utils.TemplateImportacaoClassificacoes();
                string fileName = "file.xls";
                var file = new BufferedStream(new MemoryStream(fileContents));
                return new StreamResponse(() => file, MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);
            };

            Get[rootPath + templatePath + entidades] = _ =>
            {
                byte[] fileContents = DataServices.Utils.TemplateImportacaoEntidades();
                string fileName = "file.xls";
                var file = new BufferedStream(new MemoryStream(fileContents));
                return new StreamResponse(() => file, MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);
            };

            // These alias GET routes hold no logic of their own. Each redirects to the matching
            // template route, for example "api/templatetipos" to "~/api/import/template/tipos".
            Get["api/up"] = _ =>
            {
                return Response.AsRedirect("~/" + rootPath + templatePath + correspondencia);
            };

            Get["api/templatetipos"] = _ =>
            {
                return Response.AsRedirect("~/" + rootPath + templatePath + tipos);
            };

            Get["api/templateclassificacoes"] = _ =>
            {
                return Response.AsRedirect("~/" + rootPath + templatePath + classificacoes);
            };

            Get["api/templateentidades"] = _ =>
            {
                return Response.AsRedirect("~/" + rootPath + templatePath + entidades);
            };

            // Nancy captures {ip} and {user} as dynamic values, and the private handlers receive
            // them as strings. These values go to ImportService along with the file and are not
            // checked here.
            Post[rootPath + correspondencia + "/{ip}/{user}"] = b =>
            {
                return ImportaCorrespondencias(b.ip, b.user);
            };

            Post[rootPath + classificacoes + "/{ip}/{user}"] = b =>
            {
                return ImportaClassificacoes(b.ip, b.user);
            };

            Post[rootPath + tipos + "/{ip}/{user}"] = b =>
            {
                return ImportaTipos(b.ip, b.user);
            };

            Post[rootPath + entidades + "/{ip}/{user}"] = b =>
            {
                return ImportaEntidades(b.ip, b.user);
            };

            Post["api/up/{ip}/{user}"] = b =>
            {
                string voltar = "~/" + rootPath + correspondencia + "/" + b.ip + "/" + b.user;
                return Response.AsRedirect(voltar, RedirectResponse.RedirectType.Temporary);
            };

            Post["api/importacaotipos/{ip}/{user}"] = b =>
            {
                string voltar = "~/" + rootPath + tipos + "/" + b.ip + "/" + b.user;
                return Response.AsRedirect(voltar, RedirectResponse.RedirectType.Temporary);
            };

            Post["api/importacaoclassificacao/{ip}/{user}"] = b =>
            {
                string voltar = "~/" + rootPath + classificacoes + "/" + b.ip + "/" + b.user;
                return Response.AsRedirect(voltar, RedirectResponse.RedirectType.Temporary);
            };

            Post["api/importacaoentidade/{ip}/{user}"] = b =>
            {
                string voltar = "~/" + rootPath + entidades + "/" + b.ip + "/" + b.user;
                return Response.AsRedirect(voltar, RedirectResponse.RedirectType.Temporary);
            };
        }

        #region importacao Correspondencias
        /// <summary>
        /// Handles the correspondence upload: it checks that a file is present, runs the import,
        /// clears the correspondence cache and returns the service's message.
        /// </summary>
        private dynamic ImportaCorrespondencias(string ip,string user)
        {
            //verifica se ha algum ficheiro submetido
            if (Request.Files.Count() == 0)
            {
                // A missing file still returns status 200, so clients must read the message text
                // to tell this case apart from a successful import.
                return Negotiate
                   .WithStatusCode(HttpStatusCode.OK)
                   .WithModel("Não indicou o ficheiro a importar.");
            }

            // Only the first uploaded file is imported, and any others in the request are ignored.
            var resultado = ImportService.ImportaCorrespondencias(Request.Files.First().Value,ip,user);
            // The module is built here only to reach its cache-clearing method, and it needs a
            // root path provider to be constructed. The cache is cleared whatever the import
            // result was.
            CorrespondenciaModule correspondenciaApi = new CorrespondenciaModule(new DefaultRootPathProvider());
            correspondenciaApi.LimparCacheCorrespondencias();
            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(resultado.Message);
        }
        #endregion

        #region importacao Tipos
        private dynamic ImportaTipos(string ip, string user)
        {
            // Tipos and classificacoes share one handler, and the enum value decides which import
            // runs.
            return this.ImportaTiposOuClassificacoes(Importacoes.ImportacaoTipos, Request.Files, ip, user);
        }
        #endregion

        #region importacao Classificacoes
        private dynamic ImportaClassificacoes(string ip, string user)
        {
            return this.ImportaTiposOuClassificacoes(Importacoes.ImportacaoClassificacoes, Request.Files, ip, user);
        }
        #endregion

        #region importacao tipos, classificacoes
        /// <summary>
        /// The importacao value selects both the ImportService operation and the cache to clear
        /// afterwards. Any other enum value still calls the service but clears no cache.
        /// </summary>
        private dynamic ImportaTiposOuClassificacoes(Importacoes importacao, System.Collections.Generic.IEnumerable<HttpFile> ficheiros, string ip, string user)
        {
            //verifica se ha algum ficheiro submetido
            if (ficheiros.Count() == 0)
            {
                return Negotiate
                   .WithStatusCode(HttpStatusCode.OK)
                   .WithModel("Não indicou o ficheiro a importar.");
            }

            // As with correspondences, only the first file in ficheiros is passed on.
            var resultado = ImportService.ImportaTiposOuClassificacoes(importacao, ficheiros.First().Value, ip, user);
            switch (importacao)
            {
                case Importacoes.ImportacaoTipos:
                    TiposModule tiposApi = new TiposModule();
                    tiposApi.LimparCacheTipos();
                    break;
                case Importacoes.ImportacaoClassificacoes:
                    ClassificacoesModule classificacoesApi = new ClassificacoesModule();
                    classificacoesApi.LimparCacheClassificacoes();
                    break;
                default:
                    break;
            }
            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(resultado.Message);
        }
        #endregion

        #region importacao entidades
        /// <summary>
        /// Follows the same steps as the correspondence import: check for a file, import the first
        /// one, clear the entity cache and return the message with status 200.
        /// </summary>
        private dynamic ImportaEntidades(string ip, string user)
        {
            //verifica se ha algum ficheiro submetido
            if (Request.Files.Count() == 0)
            {
                return Negotiate
                   .WithStatusCode(HttpStatusCode.OK)
                   .WithModel("Não indicou o ficheiro a importar.");
            }

            var resultado = ImportService.ImportaEntidades(Request.Files.First().Value, ip, user);
            EntidadesModule entidadesApi = new EntidadesModule();
            entidadesApi.LimparCacheEntidades();
            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(resultado.Message);
        }
        #endregion
    }
}
