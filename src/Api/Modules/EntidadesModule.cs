/*
 * Serves entity records over HTTP through routes registered in the constructor, each handing its
 * work to EntidadesService. The full list is kept in the ASP.NET application cache under the key
 * "entidades". The create and update routes remove that entry after writing, so the next list
 * request reloads it from the service. A lookup by id that finds nothing raises
 * CorreioAppException with a 404 status.
 */
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.ModelBinding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Correio.Api.Modules
{
    public class EntidadesModule : SecureNancyModule
    {
        private const string rootPath = "api/entidades";

        public EntidadesModule()
        {
            Get[rootPath] = _ => GetEntidades();

            Get["api/entidades/byNome/{nome}"] = x => GetEntidadesByDesignacao((string)x.nome);

            Get["api/entidades/{id}"] = x => GetEntidade((int)x.id);

            Get["api/entidades/exists/{nome}"] = x => ExisteEntidadeComMesmaDesignacao((string)x.nome);

            // The extra segment is passed to the service as an id to leave out of the name match.
            Get["api/entidades/exists/{nome}/{idIgnorar}"] = x => ExisteEntidadeComMesmaDesignacao((string)x.nome, (int)x.idIgnorar);

            Get["api/entidades/podeSerEliminada/{id}"] = x => PassivelEliminacao((int)x.id);

            // The client and user values come from URL segments and go to the service together
            // with the entity bound from the request body.
            Post["api/entidades/{ip}/{user}"] = x => PostEntidade((string)x.ip, (string)x.user);

            Put["api/entidades/{id}/{ip}/{user}"] = x => PutEntidade((int)x.id, (string)x.ip, (string)x.user);
        }

        private object GetEntidades()
        {
            // A cache hit returns the stored array as-is, without the status and negotiation
            // wrapper used below.
            var cachedEntidades = HttpContext.Current.Cache["entidades"];
            if (cachedEntidades != null)
            {
                return cachedEntidades;
            }
            // Newest IDs come first: IDs 3, 7 and 5 are returned as 7, 5, 3.
            var entidades = EntidadesService.GetEntidades().OrderByDescending(x => x.ID).ToArray();

            // An empty result is not cached, so every list request queries the service again until
            // an entity exists.
            if (entidades.Count() != 0)
            {
                // Stored with no expiry, so it stays until LimparCacheEntidades removes it or the
                // cache evicts it.
                HttpContext.Current.Cache.Insert("entidades", entidades);
            }

            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(entidades);
        }

        private object GetEntidadesByDesignacao(string designacao)
        {
            var entidades = EntidadesService.GetEntidadesByDesignacao(designacao);

            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(entidades);
        }

        private object ExisteEntidadeComMesmaDesignacao(string designacao)
        {
            return EntidadesService.ExisteEntidadeComMesmaDesignacao(designacao);
        }

        private object ExisteEntidadeComMesmaDesignacao(string designacao, int idIgnorar)
        {
            return EntidadesService.ExisteEntidadeComMesmaDesignacao(designacao, idIgnorar);
        }

        private Entidade GetEntidade(int id)
        {
            var entidade = EntidadesService.GetEntidade(id);

            if (entidade == null)
            {
                throw new CorreioAppException(HttpStatusCode.NotFound, "Entidade inexistente!");
            }
            return entidade;
        }

        private object PassivelEliminacao(int id)
        {
            return EntidadesService.CanDelete(id);
        }

        private object PostEntidade(string ip, string user)
        {
            // The response body is the new entity's ID as a string, such as "42".
            var finalEntidade = EntidadesService.Create(this.Bind<Entidade>(), ip, user);

            LimparCacheEntidades();

            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(finalEntidade.ID.ToString());
        }

        private object PutEntidade(int id, string ip, string user)
        {
            EntidadesService.Update(this.Bind<Entidade>(), ip, user);

            LimparCacheEntidades();

            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// Internal, so other code in the assembly can force the next list request to reload.
        /// </summary>
        internal void LimparCacheEntidades()
        {
            HttpContext.Current.Cache.Remove("entidades");
        }
    }
}
