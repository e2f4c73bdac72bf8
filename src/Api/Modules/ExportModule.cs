/*
 * Offers four spreadsheet downloads. Each route takes a byte array built by Utils and passes it to
 * BuildFileResponse with a fixed .xls file name.
 */
using Nancy;
using Nancy.Responses;
using System.IO;
using Correio.Api.DataServices;
using System;

namespace Correio.Api.Modules
{
    public class ExportModule : SecureNancyModule
    {
        private const string rootPath = "api/export";
        public ExportModule()
        {
            Get[rootPath] = _ => ExportaCorrespondencia();

            Get["api/export/entidades"] = _ => ExportaEntidades();

            Get["api/export/tipos"] = _ => ExportaTipos();

            Get["api/export/classificacoes"] = _ => ExportaClassificacoes();
        }

        private Response ExportaCorrespondencia()
        {
            return BuildFileResponse(Utils.CorrespondenciaToExcel(), "Correspondencia.xls");
        }

        private Response ExportaEntidades()
        {
            return BuildFileResponse(Utils.EntidadesToExcel(), "Entidades.xls");
        }

        private Response ExportaTipos()
        {
            return BuildFileResponse(Utils.TiposToExcel(), "Tipos.xls");
        }

        private Response ExportaClassificacoes()
        {
            return BuildFileResponse(Utils.ClassificacoesToExcel(), "Classificacoes.xls");
        }

        /// <summary>
        /// Wraps the bytes in a stream and picks the content type from the file name's extension.
        /// AsAttachment makes the browser save the file under that name. The factory lambda returns
        /// the same stream on every call.
        /// </summary>
        private Response BuildFileResponse(Byte[] File, string FileName)
        {
            var msFile = new BufferedStream(new MemoryStream(File));

            return new StreamResponse(() => msFile, MimeTypes.GetMimeType(FileName))
                .AsAttachment(FileName);
        }
    }
}
