/*
 * Exposes HTTP routes for Responsavel records and hands each request to ResponsaveisService. The
 * full list is kept in the ASP.NET cache under the key "responsaveis". GetResponsaveis reads that
 * entry, and every create, update or delete removes it, so the next list request reloads the data
 * from the service.
 */
using System;
using System.Linq;
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.ModelBinding;
using System.Web;

namespace Correio.Api.Modules
{
    public class ResponsaveisModule : SecureNancyModule
    {
        private const string rootPath = "api/responsaveis";

        public ResponsaveisModule()
        {
            Get[rootPath] = _ => GetResponsaveis();

            Get[rootPath + "/{id}"] = b => GetResponsavel(b.id);

            Get[rootPath + "/podeSerEliminada/{id}"] = b => PassivelEliminacao(b.id);

            // The ip and user route segments go unchanged to the service alongside the record
            // being written.
            Delete[rootPath + "/{id}/{ip}/{user}"] = b => DeleteResponsavel(b.id, b.ip, b.user);

            Post[rootPath + "/{ip}/{user}"] = b => PostResponsaveis(b.ip, b.user);

            Put[rootPath + "/{ip}/{user}"] = b => PutResponsavel(b.ip, b.user);
        }

        private Object GetResponsaveis()
        {
            var emCache = HttpContext.Current.Cache["responsaveis"];
            // On a cache hit the stored array is returned as it is, bypassing the Negotiate call
            // below.
            if (emCache != null)
            {
                return emCache;
            }

            var responsaveis = ResponsaveisService.GetResponsaveis().OrderByDescending(x => x.ID).ToArray();
            // An empty result is not cached, so each list request queries the service again until
            // a record exists.
            if (responsaveis.Count() != 0) { HttpContext.Current.Cache.Insert("responsaveis", responsaveis); }
            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(responsaveis);
        }

        private Responsavel GetResponsavel(int id)
        {
            Responsavel ret = ResponsaveisService.GetResponsavel(id);

            // A missing id becomes a 404 through CorreioAppException instead of returning null.
            if (ret == null)
                throw new CorreioAppException(HttpStatusCode.NotFound, "Responsavel inexistente!");

            return ret;
        }

        private object PassivelEliminacao(int id)
        {
            return ResponsaveisService.CanDelete(id);
        }

        private object PostResponsaveis(string ip, string user)
        {
            var responsavel = this.Bind<Responsavel>();
            ResponsaveisService.Create(responsavel, ip, user);
            // Removing the cached list here makes the next GET reflect this write.
            LimparCacheResponsaveis();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private object DeleteResponsavel(int id, string ip, string user)
        {
            ResponsaveisService.Delete(id, ip, user);
            LimparCacheResponsaveis();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private object PutResponsavel(string ip, string user)
        {
            var responsavel = this.Bind<Responsavel>();
            ResponsaveisService.Update(responsavel, ip, user);
            LimparCacheResponsaveis();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private void LimparCacheResponsaveis()
        {
            HttpContext.Current.Cache.Remove("responsaveis");
        }
    }
}
