/*
 * Serves HTTP routes for Tipo records through TiposService, keeping the full list in the ASP.NET
 * cache under "tipos". The list route fills that cache, and the create and update routes clear it
 * after writing so the next list request reloads from the service.
 */
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Elmah;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Linq;
using System.Web;

namespace Correio.Api.Modules
{
    public class TiposModule : SecureNancyModule
    {
        private const string rootPath = "api/tipos";
        public TiposModule()
        {
            Get[rootPath] = _ => GetTipos();
            Get["api/tipos/{id}"] = _ => GetTipo(_.id);
            Get["api/tipos/podeSerEliminada/{id}"] = _ => PassivelEliminacao(_.id);

            Post["api/tipos/{ip}/{user}"] = _ => PostTipo(_.ip, _.user);

            Put["api/tipos/{id}/{ip}/{user}"] = _ => PutTipo(_.id, _.ip, _.user);
        }
        object GetTipos()
        {
            // On a cache hit the stored array is returned as is, without the status code and
            // negotiation applied on a miss.
            var emCache = HttpContext.Current.Cache["tipos"];
            if (emCache != null)
                return emCache;

            var tipos = TiposService.GetTipos().OrderByDescending(x => x.ID).ToArray();

            // An empty list is not cached, so each request queries the service again until a Tipo
            // exists.
            if (tipos.Count() != 0)
                HttpContext.Current.Cache.Insert("tipos", tipos);

            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(tipos);
        }

        Tipo GetTipo(int id)
        {
            var tipo = TiposService.GetTipo(id);

            // A missing id becomes a 404 response through CorreioAppException, not a null body.
            if (tipo == null)
                throw new CorreioAppException(HttpStatusCode.NotFound, "Tipo inexistente!");

            return tipo;
        }

        object PassivelEliminacao(int id)
        {
            return TiposService.CanDelete(id);
        }

        object PostTipo(string ip, string user)
        {
            TiposService.Create(this.Bind<Tipo>(), ip, user);
            // The cache is cleared only after Create returns, so a write that throws leaves the
            // cached list in place.
            LimparCacheTipos();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        object PutTipo(int id, string ip, string user)
        {
            TiposService.Update(this.Bind<Tipo>(), ip, user);
            LimparCacheTipos();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        internal void LimparCacheTipos()
        {
            HttpContext.Current.Cache.Remove("tipos");            
        }
    }
}
