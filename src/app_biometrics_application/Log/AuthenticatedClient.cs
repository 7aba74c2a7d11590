/*
 * Supplies the HTTP client a Serilog HTTP sink uses to post entries, adding Basic authentication
 * and headers that identify the application and the client. AuthenticatedClient builds one
 * CustomHttpClient in its constructor, which sets the Authorization header and then the
 * application headers, and reuses it for every PostAsync until Dispose releases it.
 */
using app_biometrics_bridge;
using app_biometrics_processor.Models;
using Microsoft.Extensions.Configuration;
using Serilog.Sinks.Http;
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;

namespace app_biometrics_application.Log
{
    public class CustomHttpClient : HttpClient
    {

        public CustomHttpClient(string username, string password)
        {
            // Prepare Basic auth
            var authenticationString = $"{username}:{password}";
            // ASCII encoding turns any non-ASCII character in the name or password into '?', so
            // such credentials are sent altered.
            var base64String = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authenticationString));

            DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64String);
        }

        /// <summary>
        /// Returns the same client so the call can be chained after construction.
        /// </summary>
        public CustomHttpClient setupAppinformation(AppInformation appInformation)
        {
            this.DefaultRequestHeaders.Add("Application-Name", appInformation.AppName);
            this.DefaultRequestHeaders.Add("Application-Version", appInformation.Version);
            this.DefaultRequestHeaders.Add("Application-Environment", appInformation.System);
            // When no user GUID is available the header carries "n/a" rather than being left out.
            this.DefaultRequestHeaders.Add("Client-Guid", Program.GetUserGuid()?.ToString() ?? "n/a");

            return this;
        }
    }

    public class AuthenticatedClient : IHttpClient
    {

        private readonly CustomHttpClient httpClient;

        private string username;
        private string password;
        private  AppInformation appInformation;

        
        public AuthenticatedClient(string username, string password, AppInformation appInformation)
        {
            this.username = username;
            this.password = password;
            this.appInformation = appInformation;

            httpClient = new CustomHttpClient(username, password);
            httpClient.setupAppinformation(appInformation);
        }

        /// <summary>
        /// Does nothing; all settings come from the constructor arguments.
        /// </summary>
        public void Configure(IConfiguration configuration)
        { }
        
        public async Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken)
        {
            // The content wrapper is disposed once the post finishes, after the awaited response
            // is obtained.
            using (var content = new StreamContent(contentStream))
            {
                content.Headers.Add("Content-Type", "application/json");
                content.Headers.Add("Accept-Type", "application/json");
                return await httpClient.PostAsync(requestUri, content, cancellationToken).ConfigureAwait(false);
            }
        }
        public void Dispose()
        {
            httpClient?.Dispose();
        }
    }
}
