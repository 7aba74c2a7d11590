// Stand-in for the ASP.NET Core 6+ minimal-API surface (WebApplication, MapGet/MapPost/MapDelete,
// Results, IResult, WriteAsJsonAsync), which does not exist for net48. Only the members the
// program calls; it hands on to the ASP.NET Core 2.3 packages (Kestrel, Hosting, the middleware).
// Middleware runs in the order it was added and the mapped endpoints run after all of it.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder.Internal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationBuilder
    {
        public IServiceCollection Services { get; } = new ServiceCollection();

        public WebApplication Build() => new WebApplication(Services);
    }

    public sealed class WebApplication : IApplicationBuilder
    {
        private readonly IWebHost host;
        private readonly IApplicationBuilder middleware;
        private readonly List<(string Method, string[] Template, Delegate Handler)> endpoints = new();
        private RequestDelegate? pipeline;

        public static WebApplicationBuilder CreateBuilder() => new WebApplicationBuilder();

        internal WebApplication(IServiceCollection services)
        {
            host = new WebHostBuilder()
                .UseKestrel()
                .ConfigureServices(s => { foreach (var d in services) s.Add(d); })
                .Configure(app => app.Run(context => (pipeline ??= BuildPipeline())(context)))
                .Build();
            middleware = new ApplicationBuilder(host.Services, host.Services.GetRequiredService<IServer>().Features);
        }

        public IServiceProvider ApplicationServices { get => middleware.ApplicationServices; set => middleware.ApplicationServices = value; }
        public IFeatureCollection ServerFeatures => middleware.ServerFeatures;
        public IDictionary<string, object> Properties => middleware.Properties;
        public IApplicationBuilder Use(Func<RequestDelegate, RequestDelegate> component) => middleware.Use(component);
        public IApplicationBuilder New() => middleware.New();
        public RequestDelegate Build() => middleware.Build();

        public WebApplication Use(Func<HttpContext, RequestDelegate, Task> component)
        {
            middleware.Use(next => context => component(context, next));
            return this;
        }

        public WebApplication Use(Func<HttpContext, Func<Task>, Task> component)
        {
            middleware.Use(next => context => component(context, () => next(context)));
            return this;
        }

        public void MapGet(string pattern, Delegate handler) => Map("GET", pattern, handler);
        public void MapPost(string pattern, Delegate handler) => Map("POST", pattern, handler);
        public void MapDelete(string pattern, Delegate handler) => Map("DELETE", pattern, handler);

        private void Map(string method, string pattern, Delegate handler)
        {
            endpoints.Add((method, Segments(pattern), handler));
        }

        private static string[] Segments(string path) => path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        public ICollection<string> Urls => host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;

        /// <summary>Ends when the server listens; fails when it cannot, as on a port already in use.</summary>
        public Task StartAsync() => host.StartAsync();

        public Task StopAsync() => host.StopAsync();

        private RequestDelegate BuildPipeline()
        {
            middleware.Run(Dispatch);
            return middleware.Build();
        }

        private async Task Dispatch(HttpContext context)
        {
            var path = Segments(context.Request.Path.Value ?? "");
            // Endpoints are tried in the order they were mapped, and the first whose template and
            // method match answers the request. ASP.NET Core routing instead ranks a literal
            // segment above a {parameter}, whatever order they were mapped in.
            foreach (var (method, template, handler) in endpoints)
            {
                var routeValues = Match(template, path);
                if (routeValues == null || !string.Equals(method, context.Request.Method, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var parameters = handler.Method.GetParameters();
                var arguments = new object?[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = await Bind(context, parameters[i], routeValues);
                }

                object? result;
                try
                {
                    result = handler.DynamicInvoke(arguments);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }

                if (result is Task task)
                {
                    await task;
                    result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                }

                switch (result)
                {
                    case IResult r: await r.ExecuteAsync(context); break;
                    case string text:
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        await context.Response.WriteAsync(text);
                        break;
                    case null: break;
                    default: await context.Response.WriteAsJsonAsync(result); break;
                }
                return;
            }

            // When no endpoint matches, the answer is 404, even when the path matched and only the
            // HTTP method differed. ASP.NET Core answers 405 in that case.
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }

        private static Dictionary<string, string>? Match(string[] template, string[] path)
        {
            if (template.Length != path.Length)
            {
                return null;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < template.Length; i++)
            {
                if (template[i].StartsWith("{") && template[i].EndsWith("}"))
                {
                    values[template[i].Trim('{', '}')] = Uri.UnescapeDataString(path[i]);
                }
                else if (!string.Equals(template[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return values;
        }

        private static async Task<object?> Bind(HttpContext context, ParameterInfo parameter, Dictionary<string, string> routeValues)
        {
            if (parameter.ParameterType == typeof(HttpContext))
            {
                return context;
            }
            // A route value binds as its raw string whatever the parameter's type. ASP.NET Core
            // converts it, to int for example, and answers 400 when the conversion fails.
            if (parameter.Name != null && routeValues.TryGetValue(parameter.Name, out var value))
            {
                return value;
            }

            // Every other parameter is read from the JSON body, and an empty body gives null.
            // ASP.NET Core binds simple types such as string from the query string, and answers
            // 400 when a required body is missing.
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize(body, parameter.ParameterType, HttpResponseJsonExtensions.WebDefaults);
        }
    }
}

namespace Microsoft.AspNetCore.Http
{
    public interface IResult
    {
        Task ExecuteAsync(HttpContext httpContext);
    }

    public static class Results
    {
        public static IResult Ok(object? value = null) => new JsonResult(StatusCodes.Status200OK, value);
        public static IResult BadRequest() => new JsonResult(StatusCodes.Status400BadRequest, null);
        public static IResult NoContent() => new JsonResult(StatusCodes.Status204NoContent, null);
        public static IResult Problem(ProblemDetails problemDetails) => new JsonResult(problemDetails.Status ?? StatusCodes.Status500InternalServerError, problemDetails, "application/problem+json");

        private sealed class JsonResult : IResult
        {
            private readonly int statusCode;
            private readonly object? value;
            private readonly string contentType;

            public JsonResult(int statusCode, object? value, string contentType = "application/json")
            {
                this.statusCode = statusCode;
                this.value = value;
                this.contentType = contentType;
            }

            public Task ExecuteAsync(HttpContext httpContext)
            {
                httpContext.Response.StatusCode = statusCode;
                return value == null ? Task.CompletedTask : httpContext.Response.WriteAsJsonAsync(value, contentType);
            }
        }
    }

    public static class HttpResponseJsonExtensions
    {
        internal static readonly JsonSerializerOptions WebDefaults = new(JsonSerializerDefaults.Web);

        public static async Task WriteAsJsonAsync(this HttpResponse response, object? value, string contentType = "application/json")
        {
            response.ContentType = contentType + "; charset=utf-8";
            await JsonSerializer.SerializeAsync(response.Body, value, value?.GetType() ?? typeof(object), WebDefaults);
        }
    }
}
