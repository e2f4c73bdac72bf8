/*
 * Stores and serves a single Word template file. GET downloads the stored bytes as an octet-stream
 * attachment named "modelo", sending an empty stream when nothing is stored. POST parses the
 * multipart body by hand. It takes the boundary from Content-Type, finds the part named exactly
 * "file", reads it fully into a byte array and hands it to WordService. It returns false when the
 * content type is not multipart, there are no parts, or no part is named "file".
 */
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.Responses;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


namespace Correio.Api.Modules
{
    public class WordModule : SecureNancyModule
    {

        const string rootPath = "api/word";

        public WordModule()
        {
            Get["api/word/getModelo"] = x => this.GetModelo();
            Post["api/word/saveModelo"] = x => this.SaveModelo();
        }

        private Response GetModelo()
        {
            MemoryStream ms;
            byte[] fileBytes = WordService.GetModelo();
            if (fileBytes != null)
            {
                ms = new MemoryStream(fileBytes);
            }
            else
            {
                ms = new MemoryStream();
            }

            // The stream factory returns the one MemoryStream built above, so the body is that
            // stream read from position zero.
            return new StreamResponse(() => ms, "application/octet-stream").AsAttachment("modelo");      
        }


        private bool SaveModelo()
        {
            var ficheiro = CatchFile(this.Request);
            if (ficheiro == null)
                return false;

            WordService.SaveModelo(ficheiro.Conteudo);
            return true;
        }

        //metodo para receber o ficheiro
        private static MyFile CatchFile(Request req)
        {
            // Group 1 captures everything after "boundary=" to the end of the header value.
            Regex r = new Regex("^multipart/form-data;\\s*boundary=(.*)$", RegexOptions.IgnoreCase);

            Stream conteudoFicheiro = null;
            string fileName = "";
            if (r.IsMatch(req.Headers.ContentType))
            {
                var boundary = r.Match(req.Headers.ContentType).Groups[1].Value;
                var formData = new HttpMultipart(req.Body, boundary);
                var httpFiles = formData.GetBoundaries();
                if (0 == httpFiles.Count())
                    return null;

                // The part name must equal "file" exactly, case included.
                var httpFile = httpFiles.FirstOrDefault(b => b.Name.Equals("file"));
                if (httpFile == null)
                    return null;

                conteudoFicheiro = httpFile.Value;
                fileName = httpFile.Filename;
            }
            else
                return null;

            return new MyFile
            {
                Nome = fileName,
                Conteudo = ReadFully(conteudoFicheiro)
            };
        }

        /// <summary>
        /// Copies from the stream's current position to its end; the buffer is disposed once its
        /// bytes are copied out.
        /// </summary>
        private static byte[] ReadFully(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }



    }
}
