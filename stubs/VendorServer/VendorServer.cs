// Stand-in for the vendor's remote servers, as one small HttpListener program:
//   POST /development/finger          the biometry API (FINGER_BIO_API): multipart form with token,
//                                     operation (register | verify), uid parts and image parts.
//                                     register keeps the images under the token (201); verify
//                                     compares the posted image with them: 200 on a match, 202
//                                     when none matches; no token or no image is 400.
//   GET  /control/versioning?application=NAME
//                                     the JSON {version, url} kept in DATA/versioning/NAME.json; 404 without it.
//   GET  /files/NAME                  the file DATA/files/NAME (what the versioning urls point at).
//   POST /log                         the log endpoint (LOG_WELVAZA_URL): checks the Basic
//                                     credentials (401 when wrong) and records each batch with its
//                                     request headers as one JSON line in DATA/log.jsonl.
// Usage: VendorServer PORT DATA_DIR [LOG_USER LOG_KEY]
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VendorServer
{
    public class VendorServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly string dataDir;
        private readonly string logCredentials;
        private readonly ConcurrentDictionary<string, List<byte[]>> registered = new();

        public VendorServer(int port, string dataDir, string logUser = "log.user", string logKey = "log.key")
        {
            this.dataDir = dataDir;
            logCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{logUser}:{logKey}"));
            Directory.CreateDirectory(dataDir);
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(Listen);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: VendorServer PORT DATA_DIR [LOG_USER LOG_KEY]");
                Environment.Exit(2);
            }
            using var server = args.Length >= 4 ? new VendorServer(int.Parse(args[0]), args[1], args[2], args[3]) : new VendorServer(int.Parse(args[0]), args[1]);
            Console.WriteLine($"VendorServer listening on http://localhost:{args[0]}/, data in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            (int status, string body) answer;
            try
            {
                answer = (request.HttpMethod, path) switch
                {
                    ("POST", "/development/finger") => Finger(request),
                    ("GET", "/control/versioning") => File.Exists(DataFile("versioning", request.QueryString["application"] + ".json"))
                        ? (200, File.ReadAllText(DataFile("versioning", request.QueryString["application"] + ".json"))) : (404, "{\"error\":\"unknown application\"}"),
                    ("POST", "/log") => Log(request),
                    ("GET", _) when path.StartsWith("/files/") => ServeFile(context, path.Substring("/files/".Length)),
                    _ => (404, "{\"error\":\"not found\"}"),
                };
            }
            catch (Exception ex)
            {
                answer = (500, JsonSerializer.Serialize(new { error = ex.Message }));
            }

            if (answer.body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.body);
                context.Response.StatusCode = answer.status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private string DataFile(string folder, string name) => Path.Combine(dataDir, folder, Path.GetFileName(name ?? ""));

        private (int, string) ServeFile(HttpListenerContext context, string name)
        {
            var path = DataFile("files", Uri.UnescapeDataString(name));
            if (!File.Exists(path))
            {
                return (404, "{\"error\":\"no such file\"}");
            }
            context.Response.ContentType = "application/octet-stream";
            using (var file = File.OpenRead(path))
            {
                context.Response.ContentLength64 = file.Length;
                file.CopyTo(context.Response.OutputStream);
            }
            return (200, null!);
        }

        private (int, string) Log(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Basic " + logCredentials)
            {
                return (401, "{\"error\":\"unauthorized\"}");
            }
            using var reader = new StreamReader(request.InputStream);
            var record = JsonSerializer.Serialize(new
            {
                headers = request.Headers.AllKeys.ToDictionary(t => t, t => request.Headers[t]),
                body = reader.ReadToEnd()
            });
            lock (listener)
            {
                File.AppendAllText(Path.Combine(dataDir, "log.jsonl"), record + "\n");
            }
            Console.WriteLine("Log batch: " + record);
            return (200, "{}");
        }

        private (int, string) Finger(HttpListenerRequest request)
        {
            var parts = Multipart.Parse(request);
            string? token = parts.FirstOrDefault(t => t.Name == "token")?.Text, operation = parts.FirstOrDefault(t => t.Name == "operation")?.Text;
            var images = parts.Where(t => t.Name == "image" && t.Data.Length > 0).Select(t => t.Data).ToList();
            if (string.IsNullOrEmpty(token) || images.Count == 0)
            {
                return (400, "{\"error\":\"token and image are required\"}");
            }

            switch (operation)
            {
                case "register":
                    registered[token!] = images;
                    return (201, JsonSerializer.Serialize(new { token, registered = images.Count }));
                case "verify":
                    var kept = registered.TryGetValue(token!, out var list) ? list : new List<byte[]>();
                    var match = images.Any(image => kept.Any(t => Fingerprint.Same(image, t)));
                    return (match ? 200 : 202, JsonSerializer.Serialize(new { token, uid = parts.Where(t => t.Name == "uid").Select(t => t.Text), match }));
                default:
                    return (400, "{\"error\":\"unknown operation\"}");
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>Two images are the same finger when they have one size and their grey levels differ by little.</summary>
    internal static class Fingerprint
    {
        public static bool Same(byte[] a, byte[] b)
        {
            using Bitmap first = new(new MemoryStream(a)), second = new(new MemoryStream(b));
            if (first.Width != second.Width || first.Height != second.Height)
            {
                return false;
            }
            long difference = 0;
            for (int y = 0; y < first.Height; y++)
            {
                for (int x = 0; x < first.Width; x++)
                {
                    difference += Math.Abs(Grey(first.GetPixel(x, y)) - Grey(second.GetPixel(x, y)));
                }
            }
            return difference <= 8L * first.Width * first.Height;
        }

        private static int Grey(Color c) => (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
    }

    internal class Multipart
    {
        public string Name = "";
        public byte[] Data = Array.Empty<byte>();
        public string Text => Encoding.UTF8.GetString(Data);

        public static List<Multipart> Parse(HttpListenerRequest request)
        {
            var boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
            using var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            var result = new List<Multipart>();
            if (boundary.Length == 0)
            {
                return result;
            }

            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length + 2; // after the boundary's CRLF
                int next = IndexOf(body, delimiter, partStart);
                if (next < 0)
                {
                    break;
                }
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                if (headerEnd > 0 && headerEnd < next)
                {
                    var headers = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
                    int dataStart = headerEnd + 4, dataEnd = next - 2; // before the CRLF that ends the part
                    result.Add(new Multipart
                    {
                        Name = Regex.Match(headers, "name=\"?([^\";\r\n]+)\"?", RegexOptions.IgnoreCase).Groups[1].Value,
                        Data = body.Skip(dataStart).Take(Math.Max(0, dataEnd - dataStart)).ToArray()
                    });
                }
                start = next;
            }
            return result;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
