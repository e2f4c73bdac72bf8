/*
 * Loads and saves the application settings through ModelPersister, logging a change of civil year
 * when a save alters it.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using ServiceStack.Text;
using ServiceStack;

namespace Correio.Api.DataServices.Services
{
    public class ConfiguracaoesService
    {
        public static Configuracoes GetConfig()
        {
            return ModelPersister.Load<Configuracoes>();
        }

        public static Configuracoes Save(Configuracoes conf, string ip, string user)
        {
            // The stored settings are loaded before the save so that the old year can be compared;
            // swapping these steps would compare the new year with itself and never log a change.
            GuardaAlteracaoAnoCivil(ModelPersister.Load<Configuracoes>().Ano, conf.Ano, ip, user);
            ModelPersister.Save(conf);
            return conf;
        }

        private static void GuardaAlteracaoAnoCivil(string anoAnterior, string anoAtual, string ip, string user)
        {
            if (anoAnterior != anoAtual)
            {
                var anoCivilAlterado = new AnoCivilAlterado() { Ano = anoAtual, AnoAnterior = anoAnterior };
                LogService.AddLog(ip, user, anoCivilAlterado.SerializeToString(), anoCivilAlterado.GetType().FullName);
            }
        }
    }
}
