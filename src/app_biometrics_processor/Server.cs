/*
 * Hosts the local HTTP API on ASP.NET Core minimal hosting. The constructor stores the logger, the
 * app-information delegate and the reader manager in static fields so the static handlers can
 * reach them, then builds the app and registers middleware and routes. Start binds the app to
 * localhost on a given port. Every response gets a fresh ReportCode header. A logging middleware
 * records each request's path, status and body except under /Pretend and /Check, and an exception
 * handler logs failures and returns the report code as JSON.
 */
#region Imports

using app_biometrics_processor.Handlers;
using app_biometrics_processor.Models;
using app_biometrics_processor.Reader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using System.Globalization;
using System.Net.Http.Json;

#endregion

namespace app_biometrics_processor
{
    public class Server
    {
        #region Imports and properties

        private WebApplication? webApplication;
        /// <summary>
        /// Static so GetLogger and the middleware closures share one value; constructing another
        /// Server replaces it for all of them.
        /// </summary>
        private static DoLog? doLog;

        private static GetApplicationInformation? GetAppInfo;
        /// <summary>
        /// GetReaderInformation returns null until a Server has been constructed.
        /// </summary>
        private static ReaderManagerInterface? readerManagerInterface;

        #endregion


        #region Delegates


        /// <summary>
        /// Callers pass a message template with named holes such as {Path}, plus a data object.
        /// </summary>
        public delegate void DoLog(Log.LogTypes logType, string messageTemplate, params object[] data);
        public static DoLog? GetLogger()
        {
            return doLog;
        }

        public delegate AppInformation GetApplicationInformation();
        public delegate Serilog.ILogger SetupService(Microsoft.Extensions.DependencyInjection.IServiceCollection services);

        #endregion


        #region Private

        public static AppInformation? GetAppInformation()
        {
            // Returns null when no delegate has been registered.
            return GetAppInfo?.Invoke();
        }

        public static ReaderInformation[]? GetReaderInformation()
        {
            return readerManagerInterface?.GetDevices();
        }

        #endregion


        #region Public

        public Server(GetApplicationInformation GetAppInfo, DoLog doLog, ReaderManagerInterface readerManagerInterface)
        {
            Server.doLog = doLog;
            Server.GetAppInfo = GetAppInfo;
            Server.readerManagerInterface = readerManagerInterface;

            var builder = WebApplication.CreateBuilder();
            // The policy named cors allows any origin, method and header, and takes effect through
            // UseCors below.
            builder.Services.AddCors(p => p.AddPolicy("cors", builder =>
            {
                builder.WithOrigins("*").AllowAnyMethod().AllowAnyHeader();
            }));

            webApplication = builder.Build();

            // Add Report Code Header
            webApplication.Use((context, next) =>
            {
                // One new GUID per request, set before the rest of the pipeline runs, so the
                // logging middleware and the error handler read the same value the client
                // receives.
                var returnGuid = Guid.NewGuid();
                context.Response.Headers.Add("ReportCode", returnGuid.ToString());
                return next();
            });

            webApplication.UseCors("cors");

            // Application handlers
            webApplication.MapGet("/", () => "Ok");
            webApplication.MapGet("/Information", ApplicationHandler.Check);

            // Validator handlers
            webApplication.MapPost("/Validate", ReaderHandler.Validate);
            webApplication.MapPost("/Register", ReaderHandler.Register);

            webApplication.MapGet("/Check/{session}", ReaderHandler.CheckStatus);
            webApplication.MapDelete("/Abort/{session}", ReaderHandler.Abort);

            // Pretend Validation
            webApplication.MapPost("/Pretend", PretendHandler.PretendAsync);

            // Log Requests
            webApplication.Use(async (context, next) =>
            {
                // Stays null when the response has no body stream, and the entry is then logged
                // without a response.
                string? response = null;

                // The prefix match ignores case, and matching requests return before the doLog
                // call, so /Pretend and /Check requests get neither body capture nor a log entry.
                if (context.Request != null && context.Request.Path.Value != null && context.Request.Path.Value.StartsWith("/Pretend", true, CultureInfo.InvariantCulture))
                {
                    await next(context);
                    return;
                } 
                else
                if (context.Request != null && context.Request.Path.Value != null && context.Request.Path.Value.StartsWith("/Check", true, CultureInfo.InvariantCulture))
                {
                    await next(context);
                    return;
                }
                else
                {
                    if (context.Response.Body != null)
                    {
                        // The real body is swapped for a memory stream so the downstream output
                        // can be read for the log and then copied to the client.
                        var originalBody = context.Response.Body;
                        using (var memStream = new MemoryStream())
                        {
                            context.Response.Body = memStream;

                            await next(context);

                            // The stream is rewound once to read the text and again so CopyToAsync
                            // sends the body from its start.
                            memStream.Position = 0;
                            response = new StreamReader(memStream).ReadToEnd();
                            memStream.Position = 0;

                            await memStream.CopyToAsync(originalBody);
                        }
                    }
                }

                // Logged after the downstream pipeline has finished, so Status is the final status
                // code.
                doLog?.Invoke(Log.LogTypes.INFORMATION, "Request concluded at {Path}", new
                {
                    Path = context.Request.Path.ToString(),
                    ReportCode = context.Response.Headers["ReportCode"],
                    Status = context.Response.StatusCode,
                    Id = "Testando",
                    Response = response
                });
            });

            // Handles all errors
            webApplication.UseExceptionHandler(errorApp =>
            {
                // Runs for unhandled exceptions: it logs the path, status, report code and
                // message, then writes only the ReportCode as JSON, so the client gets the same
                // code that appears in the log.
                errorApp.Run(async context =>
                {
                    var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
                    var exception = exceptionHandlerPathFeature?.Error;

                    doLog?.Invoke(Log.LogTypes.ERROR, "Request error: {Exception}", new
                    {
                        Path = context.Request.Path.ToString(),
                        Status = context.Response.StatusCode,
                        ReportCode = context.Response.Headers["ReportCode"],
                        Exception = exception?.Message ?? "No exception"
                    });

                    await context.Response.WriteAsJsonAsync(new { ReportCode = context.Response.Headers["ReportCode"] });
                });

            });
        }

        public void Start(int port)
        {
            if (webApplication != null)
            {
                // Waits until the server listens, so a port already in use throws to the caller.
                webApplication.Urls.Add("http://localhost:" + port);
                webApplication.StartAsync().GetAwaiter().GetResult();
            }
        }

        public void Stop() {
            if (webApplication != null)
            {
                // StopAsync is not awaited, so Stop returns before shutdown completes.
                webApplication.StopAsync();
            }
        }

        #endregion
    }
}
