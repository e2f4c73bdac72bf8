// Replacement for Nancy 1.x (bootstrapper, pipelines, conventions, TinyIoC, root path) and Nancy.Authentication.Stateless, written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Responses;
using Nancy.Security;
using Nancy.TinyIoc;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        internal NancyConventions Conventions { get; } = new NancyConventions();
        internal Pipelines Pipelines { get; } = new Pipelines();

        internal void Initialise()
        {
            var container = new TinyIoCContainer();
            ConfigureConventions(Conventions);
            ConfigureApplicationContainer(container);
            ApplicationStartup(container, Pipelines);
        }

        protected virtual void ConfigureConventions(NancyConventions nancyConventions) { }
        /// <summary>
        /// Empty here, whereas Nancy's DefaultNancyBootstrapper auto-registers the application's
        /// types in the container at this step.
        /// </summary>
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container) { }
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }
    }

    public interface IRootPathProvider
    {
        string GetRootPath();
    }

    public class DefaultRootPathProvider : IRootPathProvider
    {
        public string GetRootPath() => HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>
    /// Has no members, unlike TinyIoC, so nothing can be registered in or resolved from the
    /// container passed to the bootstrapper hooks.
    /// </summary>
    public class TinyIoCContainer { }
}

namespace Nancy.Bootstrapper
{
    /// <summary>
    /// Only BeforeRequest and OnError exist here; Nancy's IPipelines also has AfterRequest.
    /// </summary>
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; set; }
        ErrorPipeline OnError { get; set; }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; set; } = new BeforePipeline();
        public ErrorPipeline OnError { get; set; } = new ErrorPipeline();
    }

    // Hooks run in order; the first Response returned answers the request.
    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> items = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> item)
        {
            pipeline.items.Add(item);
            return pipeline;
        }

        internal Response Invoke(NancyContext context)
        {
            foreach (var item in items)
            {
                var response = item(context);
                if (response != null) return response;
            }
            return null;
        }
    }

    public class ErrorPipeline
    {
        private readonly List<Func<NancyContext, Exception, Response>> items = new List<Func<NancyContext, Exception, Response>>();

        public static ErrorPipeline operator +(ErrorPipeline pipeline, Func<NancyContext, Exception, Response> item)
        {
            pipeline.items.Add(item);
            return pipeline;
        }

        // Every hook runs; the first Response returned answers the request.
        internal Response Invoke(NancyContext context, Exception exception)
        {
            Response result = null;
            foreach (var item in items)
            {
                var response = item(context, exception);
                if (result == null) result = response;
            }
            return result;
        }
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
    }

    public static class StaticContentConventionBuilder
    {
        // Serves the files under rootPath/contentPath for requests below /requestedPath/.
        public static Func<NancyContext, string, Response> AddDirectory(string requestedPath, string contentPath)
        {
            var prefix = "/" + requestedPath.Trim('/') + "/";
            return (ctx, rootPath) =>
            {
                if (!ctx.Request.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
                var dir = Path.GetFullPath(Path.Combine(rootPath, contentPath.Trim('/')));
                var file = Path.GetFullPath(Path.Combine(dir, ctx.Request.Path.Substring(prefix.Length)));
                if (!file.StartsWith(dir + Path.DirectorySeparatorChar) || !File.Exists(file)) return null;
                return new StreamResponse(() => File.OpenRead(file), MimeTypes.GetMimeType(file));
            };
        }
    }
}

namespace Nancy.Authentication.Stateless
{
    public class StatelessAuthenticationConfiguration
    {
        public StatelessAuthenticationConfiguration(Func<NancyContext, IUserIdentity> getUserIdentity)
        {
            GetUserIdentity = getUserIdentity;
        }

        public Func<NancyContext, IUserIdentity> GetUserIdentity { get; }
    }

    public static class StatelessAuthentication
    {
        public static void Enable(IPipelines pipelines, StatelessAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest += ctx =>
            {
                ctx.CurrentUser = configuration.GetUserIdentity(ctx);
                return null;
            };
        }
    }
}
