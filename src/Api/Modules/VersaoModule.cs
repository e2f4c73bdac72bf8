/*
 * Nancy module answering GET api/versao with a VersaoAPI object. The object holds a fixed app
 * number, the school name, the request's base URL, the web application's assembly version and the
 * database version from BDsupdater ("0.0" when none is stored).
 */
using Correio.Api.DataServices;
using Correio.Api.DataServices.Services;
using Correio.Api.Models;
using Nancy;
using Nancy.ModelBinding;
using System;
using System.Web;

namespace Correio.Api.Modules
{
    public class VersaoModule : NancyModule
    {
        public VersaoModule()
        {
            // Recurso: GET /api/versao
            Get["api/versao"] = _ => GetVersao();
        }

        private object GetVersao()
        {
            return new VersaoAPI
            {
                App = 16,
                NomeEscola = DadosEscolaService.GetDadosEscola().Nome,
                URL = GetBaseURL(),
                Version = GetAppVersion(),
                DBVersion = new BDsupdater(0).DaVersaoBaseDados(),
            };
        }

        /// <summary>
        /// Same rule as AtualizacaoService.GetBaseURL: the lower-cased URL is cut before the first
        /// of "route", "inicial.wgx" or "api", tried in that order, and the result is empty without
        /// an HTTP context.
        /// </summary>
        private string GetBaseURL()
        {
            if (HttpContext.Current == null)
                return "";
            string sUrl = HttpContext.Current.Request.Url.OriginalString.ToLower();
            string sOut = sUrl;
            if (sUrl.Contains("route")) { sOut = sUrl.Split(new string[] { "route" }, StringSplitOptions.None)[0]; }
            else if (sUrl.Contains("inicial.wgx")) { sOut = sUrl.Split(new string[] { "inicial.wgx" }, StringSplitOptions.None)[0]; }
            else if (sUrl.Contains("api")) { sOut = sUrl.Split(new string[] { "api" }, StringSplitOptions.None)[0]; }
            return sOut;
        }

        private string GetAppVersion()
        {
            // The application instance's runtime type is generated from Global.asax in the ASP
            // namespace. Walking up its base types until leaving that namespace reaches the
            // project's own application class, whose assembly carries the version.
            Type baseType = (HttpContext.Current != null && HttpContext.Current.ApplicationInstance != null) ? HttpContext.Current.ApplicationInstance.GetType() : null;
            while (baseType != null && baseType.Namespace == "ASP")
            {
                baseType = baseType.BaseType;
            }

            if (baseType == null)
                return "";

            return VersionPrettyPrint(baseType.Assembly.GetName().Version);
        }

        private string VersionPrettyPrint(Version VersionInfo)
        {
            return string.Format("{0}.{1:d3} r{2}", VersionInfo.Major, VersionInfo.Minor, VersionInfo.Revision);
        }
    }
}
