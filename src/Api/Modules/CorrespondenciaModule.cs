/*
 * Exposes correspondence records over HTTP as a Nancy module, routing each GET, POST, PUT and
 * DELETE path to a private handler that delegates to CorrespondenciaService or AnexosService.
 * Three list results are kept in the ASP.NET application cache under fixed keys, and every handler
 * that changes data calls LimparCacheCorrespondencias afterwards so later reads rebuild those
 * lists. Write handlers take the caller's ip and user from the route and pass them to the service
 * log methods. Attachments are written to disk under the path given by the injected root path
 * provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;

using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Correio.ApiDal;
using Correspondencia = Correio.Api.Models.Correspondencia;
using Oficios = Correio.ApiDal.Oficios;

namespace Correio.Api.Modules
{
    /// <summary>
    /// Módulo do Nancy que trata dos pedidos dos utilizadores relativos à Correspondencia.
    /// Os resultados em cache são chamados através do HttpContext.Current.Cache.
    /// </summary>
    public class CorrespondenciaModule : SecureNancyModule
    {
        /// <summary>
        /// The root path provider.
        /// </summary>
        private IRootPathProvider rootPathProvider;

        /// <summary>
        /// Endereço Base onde repousa o webapi da Correspondencia.
        /// </summary>
        private const string rootPath = "api/Correspondencia";

        /// <summary>
        /// Inicializa uma nova instância da classe CorrespondenciaModule.
        /// </summary>
        public CorrespondenciaModule(IRootPathProvider rootPathProvider)
        {
            // Kept for Anexar, which combines the root path with InfoFile paths to build the
            // upload folder and each attachment's absolute file path.
            this.rootPathProvider = rootPathProvider;

            #region Métodos GET
            
            // Route parameters arrive on the dynamic object b and are converted to each handler's
            // declared parameter types when the call is made.
            this.Get[rootPath] = _ => this.GetAllCorrespondencias();
            
            // Returns every record for one calendar year, for example GET api/Correspondencia/2020
            // calls the service with ano = 2020.
            this.Get[rootPath + "/{ano}"] = b => this.GetCorrespondenciasPorAnoCivil(b.ano);

            this.Get[rootPath + "/devolveEntradasAguardarResposta"] = _ => this.GetCorrespondenciasEntradaAguardarResposta();

            this.Get[rootPath + "/devolveSaidasAguardarResposta"] = _ => this.GetCorrespondenciasSaidasAguardarResposta();

            // Finds a single record by the combination of number, year and type rather than by
            // database ID.
            this.Get[rootPath + "/CorrespondenciaUnica/{num}/{ano}/{tipo}"] = b => this.GetCorrespondencia(
                b.num,
                b.ano,
                b.tipo);

            this.Get[rootPath + "/CorrespondenciaPeloID/{id}"] = b => this.GetCorrespondenciaByID(
                b.id);

            // Takes the type first and then the year in the route, and passes them to
            // ProximoNumero in that order.
            this.Get[rootPath + "/ProximoNumero/{tipo}/{ano}"] = b => this.ProximoNumero(b.tipo, b.ano);

            this.Get[rootPath + "/anos"] = _ => this.GetAnos();
            #endregion

            #region Métodos POST
            
            // The ip and user segments are not stored on the record; they only feed the creation
            // log.
            this.Post[rootPath + "/{ip}/{user}"] = b => this.PostCorrespondencia(b.ip, b.user);

            this.Post[rootPath + "/anexar/{id}/{nomeficheiro}/{ip}/{user}"] = b => this.Anexar(
                b.id,
                b.nomeficheiro,
                b.ip,
                b.user);

            // A POST because the record used for the lookup is sent in the request body and bound
            // there.
            this.Post[rootPath + "/GetCorrespondenciaID"] = _ => this.GetCorrespondenciaID();
            #endregion

            #region Métodos Put

            this.Put[rootPath + "/{id}/{ip}/{user}"] = b => this.PutCorrespondencia(
                b.id,
                b.ip,
                b.user);

            #endregion

            #region Métodos DELETE

            // This DELETE removes nothing: it only reports whether the record may be deleted, as
            // 202 or 423.
            this.Delete[rootPath + "/{id}"] = b => this.PassivelEliminacao(b.id);
                                                                      
            // The route that does delete is the one that also carries ip and user for the log.
            this.Delete[rootPath + "/{id}/{ip}/{user}"] = b => this.EliminarCorrespondencia(
                b.id,
                b.ip,
                b.user);
            #endregion
        }

        private object GetAllCorrespondencias()
        {
            // On a cache hit the stored collection is returned as is, without going through
            // Negotiate.
            var emCache = HttpContext.Current.Cache["correspondencias"];
            if (emCache != null)
            {
                return emCache;
            }

            var correspondencias = CorrespondenciaService.GetCorrespondencias();

            // The list is cached only when it has at least one item, so an empty result makes
            // every later request query the service again; Count() enumerates the whole sequence
            // to decide this.
            if (correspondencias.Count() != 0)
                HttpContext.Current.Cache.Insert("correspondencias", correspondencias);

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondencias);
        }

        private object GetCorrespondenciasPorAnoCivil(int ano)
        {
            // Per-year results are never cached, so a change made through this module is visible
            // here at once.
            var correspondencias = CorrespondenciaService.GetCorrespondenciasPorAno(ano);

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondencias);
        }

        /// <summary>
        /// Gets the correspondencia.
        /// </summary>
        /// <param name="num">
        /// The num.
        /// </param>
        /// <param name="ano">
        /// The ano.
        /// </param>
        /// <param name="tipo">
        /// The tipo.
        /// </param>
        /// <returns>
        /// The get correspondencia.
        /// </returns>
        private object GetCorrespondencia(int num, int ano, string tipo)
        {
            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(CorrespondenciaService.GetCorrespondencia(num, ano, tipo));
        }

        /// <summary>
        /// Gets the correspondencia by id.
        /// </summary>
        /// <param name="ID">
        /// The id.
        /// </param>
        /// <returns>
        /// The get correspondencia by id.
        /// </returns>
        private object GetCorrespondenciaByID(int ID)
        {
            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(CorrespondenciaService.GetCorrespondenciaByID(ID));
        }

        /// <summary>
        /// The get correspondencias entrada aguardar resposta.
        /// </summary>
        /// <returns>
        /// The get correspondencias entrada aguardar resposta.
        /// </returns>
        private object GetCorrespondenciasEntradaAguardarResposta()
        {
            var emCache = HttpContext.Current.Cache["EntradaAguardarResposta"];
            if (emCache != null)
            {
                return emCache;
            }

            var correspondencias = CorrespondenciaService.GetEntradasAguardarResposta();

            // Unlike the general list, this result is cached even when empty, so an empty answer
            // is reused until the cache is cleared.
            HttpContext.Current.Cache.Insert("EntradaAguardarResposta", correspondencias);

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondencias);
        }

        /// <summary>
        /// The get correspondencias saidas aguardar resposta.
        /// </summary>
        /// <returns>
        /// The get correspondencias saidas aguardar resposta.
        /// </returns>
        private object GetCorrespondenciasSaidasAguardarResposta()
        {
            var emCache = HttpContext.Current.Cache["SaidasAguardarResposta"];
            if (emCache != null)
            {
                return emCache;
            }

            var correspondencias = CorrespondenciaService.GetSaidasAguardarResposta();

            // Cached under its own key, which LimparCacheCorrespondencias also removes, so both
            // waiting lists are rebuilt after any change.
            HttpContext.Current.Cache.Insert("SaidasAguardarResposta", correspondencias);

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondencias);
        }

        private IEnumerable<int> GetAnos()
        {
            // Returned without Negotiate, leaving Nancy to serialise the sequence of years with
            // its default response handling.
            return CorrespondenciaService.GetAnosCorrespondencias();
        }

        /// <summary>
        /// The proximo numero.
        /// </summary>
        /// <param name="TipoCorrespondencia">
        /// The tipo correspondencia.
        /// </param>
        /// <param name="AnoCivil">
        /// The ano civil.
        /// </param>
        /// <returns>
        /// The proximo numero.
        /// </returns>
        private object ProximoNumero(string TipoCorrespondencia, int AnoCivil)
        {
            var proximo = CorrespondenciaService.GetNextNumber(TipoCorrespondencia, AnoCivil);

            // Sent as plain text rather than a negotiated model, so the client receives the value
            // with no JSON or XML wrapping.
            return
                this.Response.AsText(proximo);
        }

        /// <summary>
        /// The get correspondencia id.
        /// </summary>
        /// <returns>
        /// The get correspondencia id.
        /// </returns>
        private object GetCorrespondenciaID()
        {
            var correspondencia = this.Bind<Correspondencia>();

            int correspondenciaID;

            // A bound ID above zero is returned unchanged, for example 15 gives 15; an ID of 0 or
            // below makes the service look the record up from the other bound fields.
            if (correspondencia.ID > 0)
            {
                correspondenciaID = correspondencia.ID;
            }
            else
            {
                correspondenciaID = CorrespondenciaService.GetCorrespondenciaID(correspondencia);
            }

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondenciaID);
        }

        /// <summary>
        /// The post correspondencia.
        /// </summary>
        /// <param name="ip">
        /// The ip.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The post correspondencia.
        /// </returns>
        private object PostCorrespondencia(string ip, string user)
        {
            var correspondencia = this.Bind<Correspondencia>();

            // The service returns the new ID, which is written back into the bound object before
            // it is used again.
            correspondencia.ID = CorrespondenciaService.AddCorrespondencia(correspondencia);

            // Re-reading by ID makes both the response and the log reflect the record as stored,
            // not only what the client sent.
            correspondencia = CorrespondenciaService.GetCorrespondenciaByID(correspondencia.ID);

            // Cleared before logging so the cached lists are dropped even if writing the log
            // throws.
            LimparCacheCorrespondencias();

            CorrespondenciaService.GuardaLogCorrespondenciaCriada(correspondencia, ip, user);

            return
                this.Negotiate.WithStatusCode(HttpStatusCode.OK)
                .WithModel(correspondencia);
        }

        /// <summary>
        /// The put correspondencia.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="ip">
        /// The ip.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The put correspondencia.
        /// </returns>
        private object PutCorrespondencia(int id, string ip, string user)
        {
            var correspondencia = this.Bind<Correspondencia>();

            // The stored version is read before the update, using the ID from the body, so the log
            // can record the values that were replaced.
            var oldcorrespondencia = CorrespondenciaService.GetCorrespondenciaByID(correspondencia.ID);

            CorrespondenciaService.UpdateCorrespondecia(correspondencia);

            // A record sent with Apagado set is logged as deleted even though it arrives through
            // the update path; any other update is logged as an edit with old and new versions.
            if (correspondencia.Apagado)
            {
                CorrespondenciaService.GuardaLogCorrespondenciaApagada(oldcorrespondencia, ip, user);
            }
            else
            {
                CorrespondenciaService.GuardaLogCorrespondenciaEditada(oldcorrespondencia, correspondencia, ip, user);
            }

            // Runs after the log call, so if logging throws, the cached lists are not cleared.
            LimparCacheCorrespondencias();

            return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private object Anexar(int id, string nomeficheiro, string ip, string user)
        {
            var correspondencia = CorrespondenciaService.GetCorrespondenciaByID(id);

            // An unknown ID stops the upload before any folder is created or file is written.
            if (correspondencia == null)
            {
                return this.Negotiate.WithStatusCode(HttpStatusCode.NotFound);
            }

            var uploadpath = Path.Combine(rootPathProvider.GetRootPath(), InfoFile.SavePath);

            // The folder is created on the first upload, so a new deployment needs no prepared
            // directory.
            if (!Directory.Exists(uploadpath))
            {
                Directory.CreateDirectory(uploadpath);
            }

            // When an attachment with this record ID and file name already exists, no files are
            // written, but the cache is still cleared and 200 is returned.
            if (!AnexosService.AnexoExists(id, nomeficheiro))
            {
                // Every uploaded file in the request is saved with the same nomeficheiro from the
                // route, each getting its own new Guid.
                foreach (var file in this.Request.Files)
                {
                    var infoFile = new InfoFile();

                    infoFile.CorrespondenciaID = id;
                    infoFile.Guid = Guid.NewGuid().ToString();
                    infoFile.OriginalName = nomeficheiro;
                    infoFile.CaminhoAbsoluto = Path.Combine(rootPathProvider.GetRootPath(), infoFile.FilePath);

                    // Names containing either automatic-document marker are logged as a generated
                    // letter, built from the record's subject and the file name, instead of as an
                    // ordinary attachment.
                    if (nomeficheiro.Contains("OficioGeradoAuto") || nomeficheiro.Contains("FaxGeradoAuto"))
                    {
                        CorrespondenciaService.GuardaLogOficioCriado(
                            correspondencia,
                            new Oficios { Assunto = correspondencia.Assunto, Nome = infoFile.OriginalName },
                            ip,
                            user);
                    }
                    else
                    {
                        CorrespondenciaService.GuardaLogAnexoCriado(correspondencia, infoFile, ip, user);
                    }

                    // The log entry above is written before the bytes reach disk and before
                    // AddAnexo stores the attachment row.
                    File.WriteAllBytes(infoFile.CaminhoAbsoluto, file.Value.ToByteArrayNew());

                    AnexosService.AddAnexo(infoFile);
                }
            }

            // Runs on every path that passes the 404 check, including when nothing was uploaded.
            LimparCacheCorrespondencias();
            return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// The deletar correspondencia.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="ip">
        /// The ip.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The deletar correspondencia.
        /// </returns>
        public object EliminarCorrespondencia(int id, string ip, string user)
        {
            // The ip and user go to the service together with the ID, and the cache is cleared
            // only after Delete returns without throwing.
            CorrespondenciaService.Delete(id, ip, user);
            LimparCacheCorrespondencias();
            return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private object PassivelEliminacao(int id)
        {
            // 202 Accepted signals that deletion is allowed; 423 Locked signals that it is not,
            // with neither response changing any data.
            if (CorrespondenciaService.CanDeleteCorrespondencia(id))
            {
                return this.Negotiate.WithStatusCode(HttpStatusCode.Accepted);
            }

            return this.Negotiate.WithStatusCode(HttpStatusCode.Locked);
        }

        /// <summary>
        /// Removes all three cache keys used by this module, so the next read of each list goes
        /// back to the service; every data-changing handler here calls it.
        /// </summary>
        internal void LimparCacheCorrespondencias()
        {
            HttpContext.Current.Cache.Remove("correspondencias");
            HttpContext.Current.Cache.Remove("EntradaAguardarResposta");
            HttpContext.Current.Cache.Remove("SaidasAguardarResposta");
        }
    }
}
