using System.Collections.Generic;
using System.Linq;
using System.Web;
using Nancy;
using Nancy.ModelBinding;
using Correio.Api.DataServices.Services;
using Correio.Api.Models;

namespace Correio.Api.Modules
{
    public class OficiosModule: SecureNancyModule
    {
        /// <summary>
        /// The other routes repeat this prefix as literals, so changing it means changing every
        /// route below.
        /// </summary>
        private const string rootPath = ("api/oficios");

        public OficiosModule()
        {
            // GETs
            this.Get[rootPath] = _ => GetOficios();
            this.Get["api/oficios/{id}"] = b => GetOficio(b.id);
            this.Get["api/oficios/SugereNomeDuplicado/{nomeOriginal}"] = b => SugereNomeOficioDuplicado(b.nomeOriginal);
            
            // POSTs
            this.Post["api/oficios/{ip}/{user}"] = b => PostOficio(b.ip, b.user);
            
            // DELETEs
            this.Delete["api/oficios/{id}/{ip}/{user}"] = b => DeleteOficio(b.id, b.ip, b.user);
            
            // PUTs
            this.Put["api/oficios/{ip}/{user}"] = b => PutOficio(b.ip, b.user);
        }

        #region Metodos

        /// <summary>
        /// Serves the list from the "oficios" cache entry and reloads from the service only when
        /// the cache is missing or empty. Records with ID 0 are filtered out. An empty result is
        /// never cached, so every call hits the database until at least one record exists.
        /// </summary>
        private object GetOficios()
        {
            // Busco cache de todos os oficios
            var cacheOficios = DaCacheOficios();

            // Verifico se não tem cache, ou se o cache não tem nenhum Oficio
            if (!cacheOficios.HasItems())
            {
                // Busca todos Oficios do banco de dados
                cacheOficios = OficiosService.GetOficios().Where(x => x.ID != 0);

                // Caso tenha dados
                if (cacheOficios.Any())
                {
                    // Guarda no cache os Oficios que voltaram do banco de dados
                    HttpContext.Current.Cache.Insert("oficios", cacheOficios);
                }
            }

            // Retorna o status 200, conforme solicitado
            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(cacheOficios);
        }

        private Oficios GetOficio(int id)
        {
            // Busca só um Oficio do banco de dados
            var oficio = OficiosService.GetOficio(id);

            // Verifica se o Oficio veio do banco de dados
            if (oficio == null)
            {
                // A missing record is reported as 404, not as an empty 200.
                throw new CorreioAppException(HttpStatusCode.NotFound, "Oficio inexistente!");
            }

            // Retorna o oficio conforme solicitado
            return oficio;
        }

        private string SugereNomeOficioDuplicado(string nomeOriginal)
        {
            // Chama o servico de rertorno e sugestao de nome de oficios repetidos)
            return OficiosService.SugereNomeOficioDuplicado(nomeOriginal);
        }

        /// <summary>
        /// The cache is cleared only after Create returns, so if the service throws, the old cached
        /// list stays in place.
        /// </summary>
        private dynamic PostOficio(string ip, string user)
        {
            // Chama o servico de Incluir
            OficiosService.Create(this.Bind<Oficios>(), ip, user);

            // Como a rota de Post é uma rota jah conhecida, simplesmente chamo um metodo responsavel por limpar o cache
            LimparCacheOficios();

            // Retorna o status 200, conforme solicitado
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private dynamic PutOficio(string ip, string user)
        {
            // Chama o servico de Update
            OficiosService.Update(this.Bind<Oficios>(), ip, user);

            // Como a rota de Put é uma rota jah conhecida, simplesmente chamo um metodo responsavel por limpar o cache
            LimparCacheOficios();

            // Retorna o status 200, conforme solicitado
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// When nothing is deleted, the exception is thrown before the cache is cleared, so the
        /// cached list is kept.
        /// </summary>
        private dynamic DeleteOficio(int id, string ip, string user)
        {
            // Chama o servico de Delete
            var oficioFoiEncontrado = OficiosService.Delete(id, ip, user);

            // Verifica se o Oficio existe para ser apagado, caso contrario, gera uma erro
            if (!oficioFoiEncontrado) throw new CorreioAppException(HttpStatusCode.NotFound, "Oficio inexistente!");

            // Como a rota de delete é uma rota jah conhecida, simplesmente chamo um metodo responsavel por limpar o cache
            LimparCacheOficios();

            // Retorna o status 200, conforme solicitado
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// The key must match the one read in DaCacheOficios and written in GetOficios.
        /// </summary>
        private void LimparCacheOficios()
        {
            HttpContext.Current.Cache.Remove("oficios");
        }

        /// <summary>
        /// Returns null when nothing is cached. The cast assumes only Oficios sequences are ever
        /// stored under this key.
        /// </summary>
        private IEnumerable<Oficios> DaCacheOficios()
        {
            // Verifica se tem cache
            var emCache = HttpContext.Current.Cache["oficios"];
            if (emCache != null)
            {
                // Retorna o cache convertido em uma lista de objetos
                return (IEnumerable<Oficios>) emCache;
            }

            // Retorna caso nao tenha dados no cache
            return null;
        }

        #endregion
    }
}
