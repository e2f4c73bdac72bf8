/*
 * Runs the database update chain, optionally anonymizes the Correio and Escola databases, and
 * derives a base URL from the current request. CheckIfAnonimizaBaseDados reads a config flag and
 * passes control to AnonimizaBaseDados, which acts only when the URL points at a localhost or demo
 * host path. There, the anonymizer's scripts are refreshed before it runs.
 */
using Correio.ApiDal;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;
using System;
using System.Configuration;
using System.Linq;
using System.Web;

namespace Correio.Api.DataServices
{
    public class AtualizacaoService
    {
        public static void RunUpdates()
        {
            new BDsupdater(1).Run();
        }

        public static void CheckIfAnonimizaBaseDados(string url)
        {
            var runAnon = System.Configuration.ConfigurationManager.AppSettings["runAnonymized"];

            if (string.IsNullOrWhiteSpace(runAnon))
                return;
            // Only "true" or "1", in any letter case, enable anonymization; any other value
            // returns without doing anything.
            if (!(new[] { "true", "1" }).Contains(runAnon.ToLower()))
                return;
            AnonimizaBaseDados(url);
        }

        private static void AnonimizaBaseDados(string url)
        {
            if (!url.Contains("/localhost") && !url.Contains("/demo.school.example/"))
                return;
            var anonimizador = new Anonimizacao.AnonimizadorBDs(new[] { BdItem.Correio, BdItem.Escola });
            anonimizador.UpdateScripts();
            anonimizador.Run(false);
        }

        public static string GetBaseURL()
        {
            if (HttpContext.Current == null)
                return "";
            string sUrl = HttpContext.Current.Request.Url.OriginalString.ToLower();

            string sOut = sUrl;
            if (sUrl.Contains("route")) { sOut = sUrl.Split(new string[] { "route" }, System.StringSplitOptions.None)[0]; }
            else if (sUrl.Contains("inicial.wgx")) { sOut = sUrl.Split(new string[] { "inicial.wgx" }, System.StringSplitOptions.None)[0]; }
            else if (sUrl.Contains("api")) { sOut = sUrl.Split(new string[] { "api" }, System.StringSplitOptions.None)[0]; }

            return sOut;
        }
    }
}
