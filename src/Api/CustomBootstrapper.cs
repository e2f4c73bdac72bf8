/*
 * Nancy bootstrapper that configures JSON size, static files and outgoing certificate checks, then
 * wires startup work, Elmah logging and stateless authentication. At startup, database update
 * routines run before any pipeline hook is registered. Any unhandled request exception is first
 * raised to Elmah and then turned into a plain-text response. Elmah finds its XML error log
 * through a service-provider callback. Each request's Authorization header is mapped to a
 * UserIdentity.
 */
using System;
using System.IO;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Correio.Api.DataServices;

using Nancy;
using HttpStatusCode = Nancy.HttpStatusCode;
using Nancy.Bootstrapper;
using Nancy.Authentication.Stateless;
using Nancy.Conventions;
using Nancy.Json;
using Nancy.Security;
using Nancy.TinyIoc;

using Elmah;
using Nancy.Elmah;

public class CustomBootstrapper : DefaultNancyBootstrapper
{
    protected override void ConfigureConventions(NancyConventions nancyConventions)
    {
        JsonSettings.MaxJsonLength = 1024 * 1024 * 15; //15Mb, default value is 102400

        nancyConventions.StaticContentsConventions.Add(
            StaticContentConventionBuilder.AddDirectory("app", @"app"));

        // Runs during convention setup, so the chosen policy is in place before any module makes
        // outgoing calls.
        this.ActivateSslCertificateValidationPolicy();

        base.ConfigureConventions(nancyConventions);
    }

    protected override void ConfigureApplicationContainer(TinyIoCContainer container)
    {

    }

    protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
    {
        // The base URL is read from the current HttpContext; with none, an empty string is passed.
        AtualizacaoService.RunUpdates();
        AtualizacaoService.CheckIfAnonimizaBaseDados(GetBaseURL());

        ServiceCenter.Current = ElmahServiceProviderQueryHandler;

        // Elmah logging happens before the response is built, so the error is recorded even if
        // building the response fails.
        pipelines.OnError += (ctx, ex) =>
        {
            ErrorSignal.FromCurrentContext().Raise(ex);
            return ErrorResponse(ex);
        };

        var configuration = new StatelessAuthenticationConfiguration(ctx => ValidateAuthHeader(ctx.Request.Headers.Authorization));

        StatelessAuthentication.Enable(pipelines, configuration);
        
        Elmahlogging.Enable(pipelines, "elmah");
    }

    /// <summary>
    /// The exact type comparison means subclasses of CorreioAppException fall into the else branch
    /// and get 400 BadRequest.
    /// </summary>
    private static Response ErrorResponse(Exception ex)
    {
        if (ex.GetType() == typeof(CorreioAppException))
            return new Response
            {
                StatusCode = (ex as CorreioAppException).HttpStatus,
                ContentType = "text/plain",
                Contents = stream => new StreamWriter(stream) { AutoFlush = true }.Write(ex.ToStringVerbose())
            };
        else 
            return new Response
            {
                StatusCode = HttpStatusCode.BadRequest,
                ContentType = "text/plain",
                Contents = stream => new StreamWriter(stream) { AutoFlush = true }.Write(ex.ToStringVerbose())
            };
    }

    /// <summary>
    /// A missing setting falls back to "enforce_good_certificate", which, like any value other than
    /// "ignore", leaves .NET's default validation untouched.
    /// </summary>
    private void ActivateSslCertificateValidationPolicy()
    {
        var policy = ConfigurationManager.AppSettings["ssl_certificate_validation_policy"] ?? "enforce_good_certificate";

        switch (policy)
        {
            case "ignore":
                // Replaces the process-wide callback, so every outgoing HTTPS call made through
                // ServicePointManager accepts any server certificate.
                ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => true;
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Returns null, meaning an anonymous request, when the header is empty or the decoded text has
    /// no colon. Non-Base64 input makes FromBase64String throw FormatException instead. A decoded
    /// value of "ana:secret" yields UserName "ana"; only the part before the first colon is kept.
    /// </summary>
    protected IUserIdentity ValidateAuthHeader(string authHeader)
    {
        if (string.IsNullOrEmpty(authHeader))
            return null;

        authHeader = authHeader.Replace("Basic ", "");
        authHeader = Encoding.Default.GetString(Convert.FromBase64String(authHeader));

        string[] authData = authHeader.Split(':');
        if (authData.Length < 2)
            return null;

        string login = authData[0];
        string password = authData[1];

        return new UserIdentity { UserName = login };
    }

    /// <summary>
    /// Called whenever Elmah asks for services; each call builds a new container that registers an
    /// XML error log in the "errors" folder under the Nancy root path.
    /// </summary>
    private static IServiceProvider ElmahServiceProviderQueryHandler(object context)
    {
        var rootPathProvider = new DefaultRootPathProvider();
        var services = new System.ComponentModel.Design.ServiceContainer(context as IServiceProvider);
        var log = new XmlFileErrorLog(Path.Combine(rootPathProvider.GetRootPath(), "errors"))
            {
                ApplicationName = "Correiar"
            };
        services.AddService(typeof(ErrorLog), log);
        return services;
    }

    private string GetBaseURL()
    {
        if(HttpContext.Current == null) 
            return "";

        var url = HttpContext.Current.Request.Url.OriginalString.ToLower();

        var baseURL = url;

        if(url.Contains("route"))
            baseURL = url.Split(new[] { "route" }, StringSplitOptions.None)[0];
        else
        if(url.Contains("inicial.wgx"))
            baseURL = url.Split(new[] { "inicial.wgx" }, StringSplitOptions.None)[0];
        else
        if(url.Contains("api"))
            baseURL = url.Split(new[] { "api" }, StringSplitOptions.None)[0];

        return baseURL;
    }
}
