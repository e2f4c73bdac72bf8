/*
 * Nancy module for correspondence attachments. It downloads a stored file by id, returns the user
 * manual PDF when the id is 0, deletes an attachment, and renames one from a posted InfoFile.
 * After each change, it calls LimparCacheCorrespondencias on a new CorrespondenciaModule, so later
 * correspondence reads reflect the change.
 */
using System.IO;
using Correio.Api.Models;
using Nancy;
using Nancy.IO;
using Nancy.ModelBinding;
using Nancy.Responses;
using System.Security.Permissions;
using Correio.Api.DataServices;
using Correio.Api.DataServices.Services;

namespace Correio.Api.Modules
{
    public class AnexosModule : SecureNancyModule
    {
        private IRootPathProvider caminhoAPI;
        private const string rootPath = "api/anexos";

        public AnexosModule(IRootPathProvider caminho)
        {
            caminhoAPI = caminho;

            Get["api/anexos/{id}"] = _ => GetAnexo(_.id);

            Delete["api/anexos/{id}/{ip}/{user}"] = _ => DeleteAnexo(_.id, _.ip, _.user);

            Post[rootPath] = _ => AlterarNome();
        }

        private Response GetAnexo(int id)
        {
            // Id 0 is reserved for the manual and never reaches the attachment lookup.
            if (id==0) return DevolveManual();
            var infoFile = AnexosService.GetAnexo(id);
            var pathFile = Path.Combine(caminhoAPI.GetRootPath(), infoFile.FilePath);

            if(File.Exists(pathFile))
            {
                // Opened before the response is built and handed to StreamResponse for streaming;
                // FileShare.Read lets other readers open it at the same time.
                var file = new FileStream(pathFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                return new StreamResponse(() => file, MimeTypes.GetMimeType(infoFile.OriginalName)).AsAttachment(infoFile.OriginalName);
            }
            else
                return new Response() {StatusCode = HttpStatusCode.NotFound };
        }


        private Response DevolveManual()
        {
            var manualByteArray = AnexosService.GetManualUtilizador(caminhoAPI.GetRootPath());
            var manualStream = new MemoryStream(manualByteArray);
            var contentType = MimeTypes.GetMimeType(".pdf");
            return new StreamResponse(() => manualStream, contentType).AsAttachment("Manual");
            
        }

        private object DeleteAnexo(int id, string ip, string user)
        {
            // The final true argument is passed through to AnexosService.DeleteAnexo.
            AnexosService.DeleteAnexo(id, ip, user, true);
            new CorrespondenciaModule(caminhoAPI).LimparCacheCorrespondencias();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private object AlterarNome()
        {
            // Binds the request body into an InfoFile before calling the service.
            AnexosService.AlterarNome(this.Bind<InfoFile>());
            new CorrespondenciaModule(caminhoAPI).LimparCacheCorrespondencias();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }
    }
}
