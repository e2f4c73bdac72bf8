// Replacement for Nancy.Hosting.Aspnet (the ASP.NET handler that runs the Nancy application), written for this project.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Compilation;
using Nancy.Json;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using ServiceStack.Text;

namespace Nancy.Hosting.Aspnet
{
    public class NancyHttpRequestHandler : IHttpHandler
    {
        private static readonly object sync = new object();
        private static volatile DefaultNancyBootstrapper bootstrapper;
        private static Type[] modules;

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext httpContext)
        {
            if (bootstrapper == null)
                lock (sync)
                    if (bootstrapper == null) Initialise();

            var context = new NancyContext { Request = new Request(httpContext.Request) };
            Response response;
            byte[] body;
            try
            {
                response = Handle(context);
                body = Render(response);
            }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
                response = bootstrapper.Pipelines.OnError.Invoke(context, e) ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
                body = Render(response);
            }

            var output = httpContext.Response;
            output.SuppressFormsAuthenticationRedirect = true;
            output.StatusCode = (int)response.StatusCode;
            output.ContentType = response.ContentType;
            foreach (var header in response.Headers) output.AppendHeader(header.Key, header.Value);
            if (body.Length > 0) output.OutputStream.Write(body, 0, body.Length);
        }

        // Once: the application's bootstrapper (CustomBootstrapper) runs its configuration and start-up; the modules are found.
        private static void Initialise()
        {
            try { BuildManager.GetReferencedAssemblies(); } catch (Exception) { }
            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).Where(t => t.IsClass && !t.IsAbstract).ToArray();

            // Throws when no DefaultNancyBootstrapper subclass exists, whereas Nancy uses
            // DefaultNancyBootstrapper itself in that case.
            var type = types.First(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper)));
            var instance = (DefaultNancyBootstrapper)Activator.CreateInstance(type);
            instance.Initialise();
            modules = types.Where(t => t.IsSubclassOf(typeof(NancyModule))).ToArray();
            bootstrapper = instance;
        }

        private static Response Handle(NancyContext context)
        {
            var rootPath = new DefaultRootPathProvider().GetRootPath();
            return bootstrapper.Conventions.StaticContentsConventions.Select(c => c(context, rootPath)).FirstOrDefault(r => r != null)
                ?? bootstrapper.Pipelines.BeforeRequest.Invoke(context)
                ?? InvokeRoute(context);
        }

        // The route with most literal segments that fits the path (the first one on a tie), in a new module.
        private static Response InvokeRoute(NancyContext context)
        {
            var path = context.Request.RawPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            NancyModule module = null;
            Route route = null;
            DynamicDictionary parameters = null;
            var best = -1;
            foreach (var type in modules)
            {
                var candidate = CreateModule(type);
                foreach (var r in candidate.Routes)
                {
                    var args = new DynamicDictionary();
                    var score = r.Match(context.Request.Method, path, args);
                    if (score <= best) continue;
                    best = score;
                    module = candidate;
                    route = r;
                    parameters = args;
                }
            }
            if (module == null) return new Response { StatusCode = HttpStatusCode.NotFound };

            module.Context = context;
            context.Parameters = parameters;
            return module.Before.Invoke(context) ?? ToResponse(route.Action(parameters));
        }

        private static NancyModule CreateModule(Type type)
        {
            // Only IRootPathProvider parameters get a value and every other constructor argument
            // is null, whereas Nancy resolves module dependencies from its container.
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return (NancyModule)constructor.Invoke(constructor.GetParameters()
                .Select(p => p.ParameterType == typeof(IRootPathProvider) ? new DefaultRootPathProvider() : null).ToArray());
        }

        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case Response response: return response;
                // The model is always written as JSON here, whereas Nancy's Negotiator picks the
                // response format from the request's Accept header.
                case Negotiator negotiator: return Json(negotiator.Model, negotiator.StatusCode);
                case string text: return new TextResponse(text);
                default: return Json(result, HttpStatusCode.OK);
            }
        }

        private static Response Json(object model, HttpStatusCode statusCode)
        {
            if (model == null) return new Response { StatusCode = statusCode };
            var json = new StringBuilder();
            WriteJson(json, model);
            if (json.Length > JsonSettings.MaxJsonLength)
                throw new InvalidOperationException("The length of the JSON string exceeds the value set on JsonSettings.MaxJsonLength.");
            return new TextResponse(json.ToString(), "application/json") { StatusCode = statusCode };
        }

        // As Nancy 1.x's default serializer: each name with its first letter lower-cased, ISO 8601 dates, nulls kept.
        private static void WriteJson(StringBuilder json, object value)
        {
            if (value == null) json.Append("null");
            else if (value is DateTime date) json.Append('"').Append(date.ToString("o", CultureInfo.InvariantCulture)).Append('"');
            else if (value is string || value.GetType().IsPrimitive || value is decimal || value is Guid)
                json.Append(JsonSerializer.SerializeToString(value, value.GetType()));
            else if (value is IEnumerable items)
            {
                // A dictionary is enumerable, so here it comes out as an array of
                // {"key":...,"value":...} objects, while Nancy's serializer writes a dictionary as
                // a JSON object.
                json.Append('[');
                foreach (var item in items)
                {
                    if (json[json.Length - 1] != '[') json.Append(',');
                    WriteJson(json, item);
                }
                json.Append(']');
            }
            else
            {
                json.Append('{');
                var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
                foreach (var p in properties)
                {
                    if (json[json.Length - 1] != '{') json.Append(',');
                    json.Append('"').Append(char.ToLowerInvariant(p.Name[0])).Append(p.Name.Substring(1)).Append("\":");
                    WriteJson(json, p.GetValue(value));
                }
                json.Append('}');
            }
        }

        private static byte[] Render(Response response)
        {
            var stream = new MemoryStream();
            response.Contents(stream);
            return stream.ToArray();
        }
    }
}
