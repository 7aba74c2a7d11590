/*
 * Sends one HTTP request in the background and reports the outcome through callbacks instead of a
 * return value. Send copies the optional RequestParameters onto a new HttpConnection, starts the
 * request on a pool thread and returns that object at once, before any response exists. Every
 * request's client shares the static cookie container, so cookies set by one response are sent
 * with later requests. When a stream parser is set it takes precedence: a GET stream is handed
 * over and ResponseParser is not called; otherwise the chosen method runs and ResponseParser
 * receives the status and message before the message is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace app_biometrics_application.Connection {
    class HttpConnection
    {
        /// <summary>
        /// Called on the pool thread; statusCode and response are null when the request itself
        /// threw, and response is disposed as soon as this callback returns, so it must not be
        /// kept.
        /// </summary>
        public delegate void ResponseParser(HttpConnection request, HttpStatusCode? statusCode, HttpResponseMessage response);
        /// <summary>
        /// Receives the stream task without it being awaited; the task is disposed right after the
        /// callback returns, and any exception thrown here is swallowed.
        /// </summary>
        public delegate void ResponseStreamParser(HttpConnection request, Task<Stream> response);
        public delegate HttpContent ContentSetter();

        /// <summary>
        /// GET, value 0, is what a request uses when no parameters are given.
        /// </summary>
        public enum Methods { GET = 0, PUT = 1, POST = 2, PATCH = 3, DELETE = 4 }
        public enum Types { TEXT = 0, JSON = 1, XML = 2, FORM = 3 }

        /// <summary>
        /// Static and shared by all requests on all threads, so login cookies persist for the life
        /// of the process.
        /// </summary>
        public static CookieContainer COOKIES = new CookieContainer();

        public Uri address { get; private set; }
        public Methods method { get; private set; }
        public Types type { get; private set; }
        public ContentSetter contentSetter { get; set; }
        public ResponseParser responseParser { get; set; }
        public ResponseStreamParser responseStreamParser { get; set; }

        private class RequestResponse {
            public HttpConnection request { get; }
            public HttpStatusCode code { get; }
            public Object? result { get; }

            public RequestResponse(HttpConnection request, HttpStatusCode code, Object? result) {
                this.request = request;
                this.code = code;
                this.result = result;
            }
        }

        public class RequestParameters {
            public Methods method { get; set; }
            public Types type { get; set; }
            public ContentSetter? contentSetter { get; set; }
            public ResponseParser? responseParser { get; set; }
            public ResponseStreamParser? responseStreamParser { get; set; }
        }

        /// <summary>
        /// Returns before the request completes, and the returned task is not exposed, so results
        /// arrive only through the callbacks. An invalid url throws from the Uri constructor here,
        /// before anything is started.
        /// </summary>
        public static HttpConnection Send(String url, RequestParameters? parameters = null)
        {
            HttpConnection request = new HttpConnection();
            request.address = new Uri(url);
            // With null parameters each ?? falls back to the fresh object's defaults: GET, TEXT
            // and no callbacks.
            request.method = parameters?.method ?? request.method;
            request.type = parameters?.type ?? request.type;
            request.contentSetter = parameters?.contentSetter ?? request.contentSetter;
            request.responseParser = parameters?.responseParser ?? request.responseParser;
            request.responseStreamParser = parameters?.responseStreamParser ?? request.responseStreamParser;
            Task.Run(async () =>
            {
                // A new handler and client are built per request, but they reuse the shared
                // COOKIES.
                HttpClientHandler handler = new HttpClientHandler { CookieContainer = COOKIES, UseCookies = true };
                using (HttpClient client = new HttpClient(handler))
                {
                    // A body is built only for POST, PUT and PATCH. The setter runs on the pool thread.
                    HttpContent? content = request.method == Methods.POST || request.method == Methods.PUT || request.method == Methods.PATCH ? parameters?.contentSetter?.Invoke() : null;
                    // This branch ignores the method and any body: GetStreamAsync always issues a
                    // GET.
                    if (request?.responseStreamParser != null)
                    {
                        Task<Stream> stream = client.GetStreamAsync(request.address);

                        try
                        {
                            request.responseStreamParser(request, stream);
                        }
                        catch (Exception ex)
                        {

                        }

                        try
                        {
                            stream?.Dispose();
                        }
                        catch (Exception ex) { }

                        return;
                    }

                    HttpResponseMessage? message = null;

                    // A request that fails, such as to an unreachable host, leaves message null, so
                    // the parser receives a null status and response.
                    try
                    {
                        switch (request.method)
                        {
                            case Methods.GET:
                                message = await client.GetAsync(request.address);
                                break;
                            case Methods.DELETE:
                                message = await client.DeleteAsync(request.address);
                                break;
                            case Methods.POST:
                                message = await client.PostAsync(request.address, content);
                                break;
                            case Methods.PUT:
                                message = await client.PutAsync(request.address, content);
                                break;
                            case Methods.PATCH:
                                // PATCH goes through SendAsync with an explicit method, carrying
                                // the same content as POST and PUT.
                                message = await client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), request.address) { Content = content });
                                break;
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        if (request?.responseParser != null)
                        {
                            // Exceptions from the parser are caught below, so a failing parser
                            // still lets the message be disposed.
                            request.responseParser(request, message?.StatusCode, message);
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        message?.Dispose();
                    }
                    catch (Exception ex) { }

                    return;
                }
            });
            return request;
        }
    }
}
