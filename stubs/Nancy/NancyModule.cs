// Replacement for Nancy 1.x (NancyModule, NancyContext, routes, Negotiate, model binding, RequiresAuthentication), written for this project.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Nancy.Bootstrapper;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using ServiceStack.Text;

namespace Nancy
{
    public class NancyContext
    {
        public Request Request { get; set; }
        public IUserIdentity CurrentUser { get; set; }
        public dynamic Parameters { get; set; } = new DynamicDictionary();
    }

    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        public BeforePipeline Before { get; set; } = new BeforePipeline();
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public Negotiator Negotiate => new Negotiator();

        public RouteBuilder Get => new RouteBuilder("GET", this);
        public RouteBuilder Post => new RouteBuilder("POST", this);
        public RouteBuilder Put => new RouteBuilder("PUT", this);
        public RouteBuilder Delete => new RouteBuilder("DELETE", this);
    }

    public class RouteBuilder
    {
        private readonly string method;
        private readonly NancyModule module;

        internal RouteBuilder(string method, NancyModule module)
        {
            this.method = method;
            this.module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set => module.Routes.Add(new Route { Method = method, Segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), Action = value });
        }
    }

    internal class Route
    {
        public string Method;
        public string[] Segments;
        public Func<dynamic, dynamic> Action;

        // Number of literal segments matched (captures filled into args), or -1 when the path does not fit.
        public int Match(string method, string[] path, DynamicDictionary args)
        {
            if (method != Method || path.Length != Segments.Length) return -1;
            var score = 0;
            for (var i = 0; i < path.Length; i++)
            {
                var s = Segments[i];
                // A segment such as {id:int}, {id?} or {path*} is captured under its whole inner
                // text as a plain name, since this stub does not handle Nancy's constraints or its
                // optional and greedy captures.
                if (s.StartsWith("{") && s.EndsWith("}")) args[s.Substring(1, s.Length - 2)] = path[i];
                else if (string.Equals(s, path[i], StringComparison.OrdinalIgnoreCase)) score++;
                else return -1;
            }
            return score;
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    public class Negotiator
    {
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
        public object Model { get; private set; }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Negotiator WithStatusCode(int statusCode) => WithStatusCode((HttpStatusCode)statusCode);

        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }
    }
}

namespace Nancy.Security
{
    /// <summary>
    /// Has only UserName, whereas Nancy 1.x's IUserIdentity also exposes Claims.
    /// </summary>
    public interface IUserIdentity
    {
        string UserName { get; }
    }

    public static class ModuleSecurity
    {
        public static void RequiresAuthentication(this NancyModule module)
        {
            module.Before += ctx => string.IsNullOrWhiteSpace(ctx.CurrentUser?.UserName)
                ? new Response { StatusCode = HttpStatusCode.Unauthorized } : null;
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        // The JSON body (or a new model), then form, query and route values over the properties they name.
        public static T Bind<T>(this NancyModule module)
        {
            var request = module.Request;
            request.Body.Position = 0;
            var body = new StreamReader(request.Body).ReadToEnd();
            request.Body.Position = 0;
            var model = request.Headers.ContentType.Contains("json") || body.TrimStart().StartsWith("{")
                ? JsonSerializer.DeserializeFromString<T>(body) : default(T);
            if (model == null) model = Activator.CreateInstance<T>();

            var sources = new DynamicDictionary[] { request.Form, request.Query, module.Context.Parameters };
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var converter = TypeDescriptor.GetConverter(p.PropertyType);
                var value = sources.Select(d => (string)d[p.Name]).FirstOrDefault(v => !string.IsNullOrEmpty(v));
                if (value != null && converter.CanConvertFrom(typeof(string)))
                    p.SetValue(model, converter.ConvertFromInvariantString(value));
            }
            return model;
        }
    }
}
