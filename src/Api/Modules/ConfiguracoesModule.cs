/*
 * Reads and saves the application configuration. GET returns whatever
 * ConfiguracaoesService.GetConfig yields. POST binds the body into Configuracoes and saves it with
 * the ip and user route segments. It then answers 201 Created with the object returned by Save,
 * which may differ from the posted one.
 */
using Nancy;
using System.Web;
using Correio.Api.DataServices.Services;
using Nancy.ModelBinding;
using Correio.Api.Models;
using ServiceStack.Text;
using Nancy.Security;
using Correio.Api.Models.Logs_Models;

namespace Correio.Api.Modules
{
    public class ConfiguracoesModule : SecureNancyModule
    {
        const string rootPath = "api/configuracoes";

        public ConfiguracoesModule()
        {
            Get[rootPath] = _ => GetConfig();
            Post["api/configuracoes/{ip}/{user}"] = b => this.PostConfigEditor(b.ip, b.user);
        }

        private Configuracoes GetConfig()
        {
            return ConfiguracaoesService.GetConfig();
        }

        private object PostConfigEditor(string ip, string user)
        {
            Configuracoes cfg = this.Bind<Configuracoes>();
            cfg = ConfiguracaoesService.Save(cfg, ip, user);
            return Negotiate.WithStatusCode(HttpStatusCode.Created).WithModel(cfg);
        }

        /// <summary>
        /// Writes a log entry only when the two year strings differ, with an ordinal comparison.
        /// The entry is stored as JSON, typed by AnoCivilAlterado's full type name.
        /// </summary>
        private void GuardaAlteracaoAnoCivil(string anoAnterior, string anoAtual, string ip, string user)
        {
            if (anoAnterior != anoAtual)
            {
                AnoCivilAlterado log = new AnoCivilAlterado
                {
                    Ano = anoAtual,
                    AnoAnterior = anoAnterior
                };

                LogService.AddLog(ip, user, JsonSerializer.SerializeToString(log), log.GetType().FullName);
            }
        }


    }
}
