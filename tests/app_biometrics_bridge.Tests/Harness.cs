/*
 * Sets up one shared test process. A unique temp folder holds the app's config, a USB device
 * folder, an image folder, vendor data and an install folder, and environment variables point at
 * them. A static constructor runs once: it starts the VendorServer on a free port and the
 * program's Server on ServerPort, and aims URLCollection at the vendor server. Tests then choose
 * the listed devices with Readers, place images with Finger, make HTTP calls with Send, poll with
 * WaitStatus, and reset state with ClearFingers and ResetCompatibilityData. Parallel test runs are
 * turned off because all of this state is process-wide.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using app_biometrics_application.Reader;
using app_biometrics_processor;
using app_biometrics_processor.Connection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace app_biometrics_bridge.Tests
{
    /// <summary>
    /// What every test shares: a private AppData, USB folder and image folder for the stand-ins, a
    /// VendorServer, and one Server joined as Program joins it, on a test port.
    /// </summary>
    internal static class Harness
    {
        /// <summary>
        /// A new GUID for each test run keeps separate runs from sharing files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string UsbRoot = Path.Combine(Root, "usb"), ImageDir = Path.Combine(Root, "images"), VendorData = Path.Combine(Root, "vendor"), InstallDir = Path.Combine(Root, "installed");
        /// <summary>
        /// This is where ApplicationData resolves on Linux once XDG_CONFIG_HOME is set to
        /// Root/config, followed by the program's own folder.
        /// </summary>
        public static readonly string AppData = Path.Combine(Root, "config", Program.AppFolder);
        public static readonly int VendorPort = FreePort();
        /// <summary>
        /// A fixed port, unlike VendorPort; Http's base address is built from it.
        /// </summary>
        public const int ServerPort = 57655;
        public static readonly HttpClient Http = new() { BaseAddress = new Uri($"http://localhost:{ServerPort}/") };
        /// <summary>
        /// Counter for image file names, raised with Interlocked in Finger.
        /// </summary>
        private static int images;

        static Harness()
        {
            // The environment variables are set before either server is created, so code that
            // reads them while starting finds the test folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("WMI_USB_ROOT", UsbRoot);
            Environment.SetEnvironmentVariable("READER_IMAGE_DIR", ImageDir);
            Environment.SetEnvironmentVariable("MSI_INSTALL_DIR", InstallDir);
            // Walks up from the test binaries until a folder holds stubs/bin/cmd.exe, then puts
            // that stubs/bin folder first on PATH, so processes started by name, such as msiinfo,
            // are looked up there before anywhere else.
            var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "stubs", "bin", "cmd.exe"))) repo = repo.Parent;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The image folder must exist from the start, because ClearFingers lists it without
            // checking.
            Directory.CreateDirectory(ImageDir);

            new VendorServer.VendorServer(VendorPort, VendorData, "log.user", "log.key");
            URLCollection.FINGER_BIO_API = VendorUrl("development/finger");
            URLCollection.APP_UPDATER_URL = VendorUrl("control/versioning?application=biometric-middleware");
            URLCollection.COMPATIBILITY_DATA_URL = VendorUrl("control/versioning?application=biometric-middleware-data");

            // Start(ServerPort) serves at the address that Http points to.
            new Server(Program.GetAppInformation, Program.DoLog, new ReaderManager()).Start(ServerPort);
            // Polls the root path for up to 20 s, and a connection error counts as not ready yet;
            // the result is not checked, so a server that never answers shows up later as failing
            // requests.
            WaitFor(() => { try { return Http.GetAsync("").Result.IsSuccessStatusCode; } catch { return false; } }, 20000);
        }

        /// <summary>
        /// Empty; calling any static member, such as this one, runs the static constructor once,
        /// before the first test uses the servers.
        /// </summary>
        public static void Init() { }

        public static string VendorUrl(string path) => $"http://localhost:{VendorPort}/{path}";

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once, so
            // the port is released for VendorServer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // The condition is checked at least once and then every 50 ms; false comes back only
            // after the deadline has passed with the condition still false.
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Lists these USB devices (vendor, product) in the WMI stand-in's folder, and no other.</summary>
        public static void Readers(params (string Vendor, string Product)[] devices)
        {
            // Deleting the whole folder first drops devices from earlier calls; Readers() with no
            // arguments leaves no folder, and the WMI searcher then lists no devices.
            if (Directory.Exists(UsbRoot)) Directory.Delete(UsbRoot, true);
            for (int i = 0; i < devices.Length; i++)
            {
                // No serial file is written, so the DeviceID ends with the folder name:
                // Readers(FutronicReader) gives USB\VID_1491&PID_0020\1-0, and the trailing
                // newline is trimmed when the file is read.
                var folder = Directory.CreateDirectory(Path.Combine(UsbRoot, "1-" + i)).FullName;
                File.WriteAllText(Path.Combine(folder, "idVendor"), devices[i].Vendor + "\n");
                File.WriteAllText(Path.Combine(folder, "idProduct"), devices[i].Product + "\n");
            }
        }

        public static readonly (string, string) FutronicReader = ("1491", "0020"), NitgenReader = ("0a86", "0002");

        /// <summary>Puts a finger on the reader: one of two clearly different grey images.</summary>
        public static void Finger(bool other = false)
        {
            using var bitmap = new Bitmap(64, 48);
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 64; x++)
                {
                    // For example, at x = 10, y = 5 the default image has grey 45 and the other
                    // image 215; the modulo keeps x*4+y (up to 299) within 0..255, and 255-x*4
                    // never drops below 3.
                    int grey = other ? 255 - x * 4 : (x * 4 + y) % 256;
                    bitmap.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
                }
            // D4 pads the counter, as in finger0007, so names sort in creation order up to 9999.
            var name = Path.Combine(ImageDir, $"finger{Interlocked.Increment(ref images):D4}");
            // The file is written under .tmp and then renamed, so the .png name appears only once
            // the file is complete.
            bitmap.Save(name + ".tmp", ImageFormat.Png);
            File.Move(name + ".tmp", name + ".png");
        }

        public static void ClearFingers()
        {
            // Deletes every file in ImageDir, including any .tmp left behind by an interrupted
            // Finger.
            foreach (var file in Directory.GetFiles(ImageDir)) File.Delete(file);
        }

        public static (HttpStatusCode Status, JsonElement Json) Send(HttpMethod method, string path, object? body = null)
        {
            var request = new HttpRequestMessage(method, path);
            // The body is serialized as JSON, so an anonymous object's properties become the
            // request's fields by name.
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // Only a body starting with { or [ is parsed; an empty 204 answer gives default, whose
            // ValueKind is Undefined.
            return (response.StatusCode, text.Length > 0 && (text[0] == '{' || text[0] == '[') ? JsonDocument.Parse(text).RootElement : default);
        }

        /// <summary>Polls /Check/{session} until its status is the one asked for.</summary>
        public static JsonElement WaitStatus(string session, int status, int milliseconds = 10000)
        {
            JsonElement last = default;
            // Each poll keeps its answer in last, so after a timeout the assert below reports the
            // last status seen; if no JSON object ever arrived, GetProperty throws instead.
            WaitFor(() => (last = Send(HttpMethod.Get, "Check/" + session).Json).ValueKind == JsonValueKind.Object && last.GetProperty("status").GetInt32() == status, milliseconds);
            Xunit.Assert.Equal(status, last.GetProperty("status").GetInt32());
            return last;
        }

        /// <summary>
        /// Folder of cached compatibility lists, such as the 9.0.xml the engines test writes.
        /// </summary>
        public static string CacheDir => Path.Combine(AppData, "Reader", "ReaderData");

        /// <summary>A compatibility list: manufacturers and devices as XML elements.</summary>
        public static string CompatibilityList(string rev, string manufacturers, string devices) =>
            $"<?xml version=\"1.0\"?><CompatibilityData Rev=\"{rev}\"><Manufacturers>{manufacturers}</Manufacturers><ReaderDevices>{devices}</ReaderDevices></CompatibilityData>";

        /// <summary>Drops the cached lists, so the bundled list is loaded again.</summary>
        public static void ResetCompatibilityData()
        {
            // Init(true) runs after the delete, so the reload cannot pick up a cached list.
            if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true);
            app_biometrics_application.Reader.ReaderData.CompatibilityData.Init(true);
        }

        /// <summary>
        /// Each argument must be non-null, because the runtime types of the arguments select the
        /// overload of Program's non-public static method.
        /// </summary>
        public static object? CallProgram(string name, params object[] arguments) =>
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, null, arguments.Select(t => t.GetType()).ToArray(), null)!.Invoke(null, arguments);

        /// <summary>
        /// Returns null both when the field holds null and when its value is not a T; a field that
        /// does not exist throws.
        /// </summary>
        public static T? ProgramField<T>(string name) where T : class =>
            typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as T;
    }
}
