/*
 * Exposes classification records under api/classificacoes: list all, fetch one by id, check
 * whether one can be deleted, create, and update. The list is served from the ASP.NET cache entry
 * "classificacoes" when it exists. Otherwise it is read from ClassificacoesService, sorted by
 * descending ID and cached if non-empty. Create and update bind the request body, pass it to the
 * service with the ip and user route segments, then drop the cache entry so the next list request
 * reads fresh data.
 */
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.ModelBinding;
using System.Linq;
using System.Web;

namespace Correio.Api.Modules
{
    public class ClassificacoesModule : SecureNancyModule
    {
        const string rootPath = "api/classificacoes";

        public ClassificacoesModule()
        {
            Get[rootPath] = _ => GetClassificacoes();
            Get["api/classificacoes/{id}"] = b => this.GetClassificacao(b.id);
            Get["api/classificacoes/podeSerEliminada/{id}"] = b => this.PassivelEliminacao(b.id);
            Post["api/classificacoes/{ip}/{user}"] = b => this.PostClassificacao(b.ip, b.user);
            Put["api/classificacoes/{ip}/{user}"] = b => this.PutClassificacao(b.ip, b.user);
        }

        private object GetClassificacoes()
        {
            //--- Verifica se existe em cache ---
            var emCache = HttpContext.Current.Cache["classificacoes"];
            if (emCache != null)
            {
                // A cache hit returns the stored array as is, skipping the explicit 200 status and
                // model negotiation used for a fresh read.
                return emCache;
            }// if

            //--- Vai buscar ao Service ---
            Classificacao[] allData = ClassificacoesService
                .GetClassificacoes()
                .OrderByDescending(x => x.ID)
                .ToArray();

            //--- Verifica se existem dados ---
            if (allData.Count() != 0)
            {
                // An empty result is never cached, so an empty list is queried again on every
                // request. Inserted without expiry, the entry lasts until
                // LimparCacheClassificacoes removes it or the cache evicts it.
                HttpContext.Current.Cache.Insert("classificacoes", allData);
            }//if

            return Negotiate
                .WithStatusCode(HttpStatusCode.OK)
                .WithModel(allData);
        }

        private Classificacao GetClassificacao(int id)
        {
            var classificacao = ClassificacoesService.GetClassificacao(id);

            if (classificacao == null)
            {
                // A null from the service becomes a NotFound CorreioAppException rather than a
                // null response.
                throw new CorreioAppException(HttpStatusCode.NotFound, "Classificacao inexistente!");
            }// if

            return classificacao;

        }

        private object PassivelEliminacao(int id)
        {
            return ClassificacoesService.CanDelete(id);
        }

        private object PostClassificacao(string ip, string user)
        {
            var classificacao = this.Bind<Classificacao>();
            ClassificacoesService.Create(classificacao, ip, user);
            // The cache is cleared only after Create returns, so a failing create leaves the
            // cached list untouched.
            LimparCacheClassificacoes();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }// method

        private object PutClassificacao(string ip, string user)
        {
            var classificacao = this.Bind<Classificacao>();
            ClassificacoesService.Update(classificacao, ip, user);
            LimparCacheClassificacoes();
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }//method

        /// <summary>
        /// Invalidates the entry GetClassificacoes fills; removing an absent key has no effect.
        /// </summary>
        internal void LimparCacheClassificacoes()
        {
            HttpContext.Current.Cache.Remove("classificacoes");
        }//method

    }//class
}//namespace
