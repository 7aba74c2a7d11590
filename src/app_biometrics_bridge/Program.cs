/*
 * Runs a Windows tray application that keeps a single instance alive, serves a local HTTP server
 * on a fixed port, and periodically checks remote endpoints for a newer MSI installer and for
 * newer reader compatibility data. Main closes other copies of the process and applies environment
 * overrides to the endpoint URLs. It then ensures a per-user GUID, sets up logging and the tray
 * menu, and starts the server and the update timer before entering the message loop. Each timer
 * tick runs a chain of asynchronous HTTP callbacks: the app version check, an optional download
 * and install, the compatibility data check, and finally FinishUpdating. One UpdateSchedulerState
 * object travels through the whole chain, and several steps check its running flag so that a chain
 * whose state was replaced stops quietly.
 */
using app_biometrics_application;
using app_biometrics_application.UserInterface;
using app_biometrics_application.Reader;
using app_biometrics_application.Reader.ReaderData;
using app_biometrics_processor;
using app_biometrics_processor.Models;
using app_biometrics_processor.Connection;
using app_biometrics_processor.Log;
using app_biometrics_bridge;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Text.Json;
using Serilog;
using app_biometrics_application.Connection;
using app_biometrics_application.Log;
using System.Configuration;
using System.Text.RegularExpressions;
using app_biometrics_application.Models;
using System.Drawing;
using Microsoft.Deployment.WindowsInstaller;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace app_biometrics_bridge
{
    static class Program
    {
        /// <summary>
        /// User-scoped settings persisted through ApplicationSettingsBase; it holds a single
        /// per-user GUID that is null until Main creates and saves one.
        /// </summary>
        public class UserSettings : ApplicationSettingsBase
        {
            [UserScopedSetting()]
            [DefaultSettingValue(null)]
            public Guid? Guid
            {
                get
                {
                    return (Guid?)this["Guid"];
                }
                set
                {
                    this["Guid"] = value;
                }
            }
        }

        /// <summary>
        /// Fixed local port for the HTTP server; Main refuses to start when something already
        /// accepts connections on it.
        /// </summary>
        const int httpPort = 57654;

        static Popup? currentForm = null;
        static NotifyIcon? currentIcon = null;
        static string label = $"Validador de Biometria V{System.Reflection.Assembly.GetExecutingAssembly().GetName()?.Version?.ToString()}";

        /// <summary>
        /// Timer that drives the periodic update chain; ScheduleUpdate disposes and replaces it
        /// whenever it creates a new state.
        /// </summary>
        static System.Threading.Timer? updateScheduler;
        /// <summary>
        /// State shared by the timer tick and every callback of one update chain; replacing it
        /// after clearing the old running flag detaches any older chain.
        /// </summary>
        static UpdateSchedulerState updateSchedulerState;
        /// <summary>
        /// Interval between timer ticks: 1000 × 60 × 60 × 4 = 14,400,000 ms.
        /// </summary>
        const int ScheduleDelay = 1000 * 60 * 60 * 4; // 4 Hour

        /// <summary>
        /// Snapshot taken at type initialization; the update check compares the remote version
        /// against its Version string.
        /// </summary>
        public static AppInformation appInfo = GetAppInformation();
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Folder under the roaming AppData directory that holds downloaded installers (Update) and
        /// compatibility files (Reader\ReaderData).
        /// </summary>
        public static string AppFolder = "Welvaza";

        /// <summary>
        /// Currently open updater window, if any; it is reset to null when the window closes so
        /// that later steps open a new one.
        /// </summary>
        static UpdaterInterface? UpdaterInterface = null;

        [STAThread]
        static void Main()
        {
            // Finds processes whose name matches the entry assembly's file name and excludes this
            // process from the list.
            var currentProcess = Process.GetCurrentProcess();
            var sametask = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly()?.Location));
            var otherTask = sametask?.Where(t => t.Id != currentProcess.Id);

            // Any other copy is killed, and a one-second sleep follows before the port check. If
            // killing throws, the user is told and this copy exits.
            if (otherTask?.Count() > 0)
            {
                try
                {
                    foreach (var process in otherTask)
                    {
                        process.Kill();
                    }

                    try
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch { }
                }
                catch
                {
                    MessageBox.Show("Outra instância deste programa está em execução. Por favor, finalize a instância atual ou renicie o computador e então tente novamente.", "Validador de Biometria - Zaldarix Welvaza");
                    return;
                }
            }

            // True only when a connection to the port succeeds, which means another program is
            // already listening there.
            if (IsPortOpen())
            {
                MessageBox.Show($"Outro programa está utilizando a porta {httpPort}. Por favor, finalize a instância atual ou renicie o computador e então tente novamente.", "Validador de Biometria - Zaldarix Welvaza");
                return;
            }

            // Settings that point the program at other servers, read once at start.
            URLCollection.FINGER_BIO_API = Setting("FINGER_BIO_API", URLCollection.FINGER_BIO_API);
            URLCollection.COMPATIBILITY_DATA_URL = Setting("COMPATIBILITY_DATA_URL", URLCollection.COMPATIBILITY_DATA_URL);
            URLCollection.APP_UPDATER_URL = Setting("APP_UPDATER_URL", URLCollection.APP_UPDATER_URL);
            URLCollection.LOG_WELVAZA.URL = Setting("LOG_WELVAZA_URL", URLCollection.LOG_WELVAZA.URL);
            URLCollection.LOG_WELVAZA.USER = Setting("LOG_WELVAZA_USER", URLCollection.LOG_WELVAZA.USER);
            URLCollection.LOG_WELVAZA.KEY = Setting("LOG_WELVAZA_KEY", URLCollection.LOG_WELVAZA.KEY);

            // A new GUID is assigned once per user and saved, so the same value persists across
            // runs.
            var settings = new UserSettings();

            if (settings.Guid is null || settings.Guid == Guid.Empty)
            {
                settings.Guid = Guid.NewGuid();
                settings.Save();
            }

            // Applies the project's WinForms defaults before any form or tray control is created.
            ApplicationConfiguration.Initialize();

            // The logger must exist before the first DoLog call; events are sent to the remote
            // endpoint in batches of up to 1000 and echoed to the console.
            initializeLogger();
            Serilog.Log.Logger.Information("Initialized Application {@App}", appInfo);
            Serilog.Log.Logger.Information("Detected devices {@Devices}", ReaderManager.ListDevices());

            // Creates the tray icon and its menu on the UI thread before the message loop starts.
            UpdateContextMenu();

            // The server receives the GetAppInformation delegate rather than appInfo, so it gets a
            // freshly built value on each call.
            var server = new Server(GetAppInformation, DoLog, new ReaderManager());
            server.Start(httpPort);

            // The first automatic check runs two minutes after start.
            ScheduleUpdate();

            // Runs the message loop without a main form; the process ends only when Exit calls
            // Application.Exit.
            Application.Run();
        }

        /// <summary>
        /// Returns the environment variable called name when it is set and non-empty, otherwise the
        /// given default; e.g. an empty FINGER_BIO_API keeps the built-in URL.
        /// </summary>
        static string Setting(string name, string value)
        {
            var setting = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(setting) ? value : setting;
        }

        /// <summary>
        /// Builds the tray icon on the first call, then rebuilds its menu. When InvokeRequired is
        /// true, as it can be for calls from update callbacks, the method re-invokes itself on the
        /// thread that owns the menu before touching its items.
        /// </summary>
        static void UpdateContextMenu()
        {
            if (currentIcon is null)
            {
                currentIcon = new NotifyIcon()
                {
                    Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "logo_color.ico")),
                    ContextMenuStrip = new ContextMenuStrip(),
                    Visible = true,
                    Text = label,
                };

                currentIcon.MouseDoubleClick += IconDoubleClick;
            }

            if (currentIcon.ContextMenuStrip.InvokeRequired)
            {
                currentIcon.ContextMenuStrip.Invoke(new Action(() => UpdateContextMenu()));

                return;
            }
            var updateMenu = new ToolStripMenuItem("Verificar Atualizações", null, CheckUpdate, "Verificação Atualizações");

            // While a chain is both running and processing, the update entry is replaced by a
            // disabled label so the user cannot start a second check.
            if (updateSchedulerState != null && updateSchedulerState.processing && updateSchedulerState.running)
            {
                updateMenu = new ToolStripMenuItem("Verificando atualizações", null, null, "Verificando atualizações");
                updateMenu.Enabled = false;
            }

            var items = new ToolStripItem[]{
                new ToolStripMenuItem("Informações", null, Open, "Informações"),
                updateMenu,
                new ToolStripMenuItem("Fechar", null, Exit, "Fechar")
            };

            // Clearing first keeps the menu at exactly three entries across repeated refreshes.
            currentIcon.ContextMenuStrip.Items.Clear();
            currentIcon.ContextMenuStrip.Items.AddRange(items);
        }

        static void initializeLogger()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Http(
                    requestUri: URLCollection.LOG_WELVAZA.URL,
                    queueLimitBytes: null,
                    logEventsInBatchLimit: 1000,
                    httpClient: new AuthenticatedClient(URLCollection.LOG_WELVAZA.USER, URLCollection.LOG_WELVAZA.KEY, appInfo)
                ).WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        /// <summary>
        /// Disposes the windows and the tray icon with errors ignored, so Application.Exit is
        /// always reached; disposing the icon removes it from the tray.
        /// </summary>
        static void Exit(object? sender, EventArgs e)
        {
            try
            {
                currentForm?.Dispose();
                currentIcon?.Dispose();
                UpdaterInterface?.Dispose();
                
            }
            catch { }

            Application.Exit();
        }

        static void Open(object? sender, EventArgs e)
        {
            showInterface();
        }

        /// <summary>
        /// Manual check: starts the chain immediately and opens the updater window.
        /// </summary>
        static void CheckUpdate(object? sender, EventArgs e)
        {
            ScheduleUpdate(true);
        }

        static void IconDoubleClick(object? sender, MouseEventArgs e)
        {
            showInterface();
        }

        /// <summary>
        /// Disposes any previous window, then shows a new one modally. This call blocks until the
        /// user closes the window, and FormClosed then clears currentForm.
        /// </summary>
        static void showInterface()
        {
            if (currentForm != null)
            {
                try
                {
                    currentForm.Dispose();
                }
                catch { }
            }

            currentForm = new Popup();
            currentForm.MaximizeBox = false;
            currentForm.FormBorderStyle = FormBorderStyle.Fixed3D;
            currentForm.Text = label;
            currentForm.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "logo_color.ico"));

            currentForm.FormClosed += CurrentForm_FormClosed;
            currentForm.WindowState = FormWindowState.Normal;
            currentForm.ShowDialog();
        }

        static void CurrentForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            currentForm = null;
        }

        class DisplayTip
        {
            public string title;
            public string body;
        }

        /// <summary>
        /// Last check of an update chain. A non-2xx or missing status is logged. Otherwise the
        /// remote FileVersioning is compared with the Rev of the local compatibility data, and only
        /// a strictly newer version hands off to DoUpdateCompatibilityData, which then finishes the
        /// chain itself. Every other outcome falls through to FinishUpdating.
        /// </summary>
        static void CheckCompatibilityData(UpdateSchedulerState state)
        {
            HttpConnection.Send(URLCollection.COMPATIBILITY_DATA_URL, new HttpConnection.RequestParameters()
            {
                responseParser = async (con, code, response) =>
                {
                    if (state.running)
                    {
                        // Status test: code − 200 must fall in 0..99. For 200 the value is 0
                        // (success); for 404 it is 204 (error); a null code becomes −1, giving
                        // −201 (error).
                        if ((int)(code ?? (HttpStatusCode)(-1)) - 200 is < 0 or >= 100)
                        {
                            try
                            {
                                DoLog(LogTypes.ERROR, "Error checking compatibility data: {error}", new
                                {
                                    code = code,
                                    content = response?.Content != null ? await response.Content.ReadAsStringAsync() : "N/A"
                                });
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                var file = await response.Content.ReadFromJsonAsync<FileVersioning>();

                                if (file is not null && !string.IsNullOrEmpty(file.Version) && !string.IsNullOrEmpty(file.Url))
                                {
                                    var cd = CompatibilityData.Init(false);
                                    // Version compares numerically component by component, so a
                                    // remote 2.10 is newer than a local 2.9. Without local data no
                                    // comparison is made and the chain just finishes.
                                    Version? currentCompatibilityData = cd != null ? new Version(cd.Rev) : null;
                                    if (currentCompatibilityData is not null)
                                    {
                                        try
                                        {
                                            var remote = new Version(file.Version);
                                            if (remote is not null && remote > currentCompatibilityData)
                                            {
                                                DoUpdateCompatibilityData(state, remote.ToString(), file.Url);
                                                // Returning here skips the FinishUpdating below,
                                                // because the download step calls it itself.
                                                return;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError("Error updating compatibility data: {Exception}", ex);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError("Error updating compatibility data: {Exception}", ex);
                            }
                        }

                        FinishUpdating(state);
                    }
                }
            });
        }

        /// <summary>
        /// Stores compatibility data per version as
        /// AppData\Welvaza\Reader\ReaderData\{version}.xml. An existing file for that version is
        /// reloaded through Init(true) instead of being downloaded. A downloaded body is written to
        /// disk only after it deserializes as CompatibilityData and validate() returns true.
        /// FinishUpdating runs on every path.
        /// </summary>
        static void DoUpdateCompatibilityData(UpdateSchedulerState state, string version, string url)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "Reader", "ReaderData", $"{version}.xml");

            if (File.Exists(path))
            {
                CompatibilityData.Init(true);
                FinishUpdating(state);
                return;
            }

            HttpConnection.Send(url, new HttpConnection.RequestParameters()
            {
                responseStreamParser = async (con, resStream) =>
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(CompatibilityData));
                        CompatibilityData? result = (CompatibilityData?)serializer.Deserialize(resStream.Result);

                        if (result is not null && result.validate())
                        {
                            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "Reader", "ReaderData"));

                            using StreamWriter sw = new StreamWriter(path);
                            serializer.Serialize(sw, result);

                            CompatibilityData.Init(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError("Error updating compatibility data: {Exception}", ex);
                    }

                    FinishUpdating(state);
                }
            });
        }

        /// <summary>
        /// Creates a fresh state and timer only when no chain is processing. Otherwise the current
        /// chain is left alone and, if asked, its window is shown. The old state's running flag is
        /// cleared first so that its pending callbacks stop.
        /// </summary>
        static void ScheduleUpdate(bool displayInterface = false)
        {
            if (updateSchedulerState is null || !updateSchedulerState.processing)
            {
                if (updateSchedulerState != null)
                {
                    try
                    {
                        updateSchedulerState.running = false;
                    }
                    catch { }
                }

                updateSchedulerState = new()
                {
                    running = true
                };

                if (updateScheduler != null)
                {
                    try
                    {
                        updateScheduler.Dispose();
                    }
                    catch { }
                }

                // Timer callbacks run on thread-pool threads. Each tick sets processing before
                // starting the chain, so later ticks skip while a chain is active. The due time is
                // 0 for a manual check and 120,000 ms otherwise, and ticks then repeat every
                // ScheduleDelay.
                updateScheduler = new System.Threading.Timer((state) =>
                {
                    if (state is UpdateSchedulerState schedulerState && schedulerState.running && !schedulerState.processing)
                    {
                        schedulerState.processing = true;
                        
                        CheckUpdate(schedulerState);
                    }
                }, updateSchedulerState, displayInterface ? 0 : 1000 * 60 * 2, ScheduleDelay);
            }

            if (displayInterface)
            {
                DisplayUpdateInterface(updateSchedulerState);
            }
        }

        /// <summary>
        /// Replaces any open updater window with a new one bound to the given state and shows it
        /// modally, which blocks the caller until it closes.
        /// </summary>
        static void DisplayUpdateInterface(UpdateSchedulerState state)
        {
            if (UpdaterInterface != null)
            {
                try
                {
                    UpdaterInterface.Dispose();
                }
                catch { }
            }

            UpdaterInterface = new UpdaterInterface(state);
            UpdaterInterface.MaximizeBox = false;
            UpdaterInterface.FormBorderStyle = FormBorderStyle.Fixed3D;
            UpdaterInterface.Text = label;
            UpdaterInterface.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "logo_color.ico"));

            UpdaterInterface.FormClosed += UpdaterInterface_FormClosed;
            UpdaterInterface.WindowState = FormWindowState.Normal;
            UpdaterInterface.ShowDialog();
        }

        static void UpdaterInterface_FormClosed(object? sender, FormClosedEventArgs e)
        {
            UpdaterInterface = null;
        }

        /// <summary>
        /// End of every update chain: releases the state, refreshes the tray menu so the check
        /// entry is enabled again, and tells an open updater window which version is now running.
        /// </summary>
        static void FinishUpdating(UpdateSchedulerState state)
        {
            state.DoneProcessing();
            UpdateContextMenu();

            if (UpdaterInterface != null && !UpdaterInterface.IsDisposed)
            {
                try
                {
                    UpdaterInterface.DisplayUpdated(appInfo.Version);
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks the user about a downloaded installer. If no updater window is open, one is opened
        /// for this state; otherwise the open window is given the version and the callback. If that
        /// throws, the callback is called with false, which moves on to the compatibility check.
        /// </summary>
        static void NewVersionAvailable(UpdateSchedulerState state)
        {
            if (state.running && state.processing)
            {
                if (UpdaterInterface is null || UpdaterInterface.IsDisposed)
                {
                    DisplayUpdateInterface(state);
                }
                else
                {
                    try
                    {
                        UpdaterInterface.DisplayUpdate(state.version, state.callback);
                    }
                    catch
                    {
                        state.callback(false);
                    }
                }
            }
        }

        /// <summary>
        /// Maps LogTypes to Serilog levels and passes the data array as the template's property
        /// values. Any value other than the three handled writes nothing.
        /// </summary>
        public static void DoLog(LogTypes logType, string messageTemplate, params object?[]? data)
        {
            if (Log.Logger != null)
            {
                switch (logType)
                {
                    case LogTypes.INFORMATION:
                        Log.Logger.Information(messageTemplate, data);
                        break;
                    case LogTypes.VERBOSE:
                        Log.Logger.Verbose(messageTemplate, data);
                        break;
                    case LogTypes.ERROR:
                        Log.Logger.Error(messageTemplate, data);
                        break;
                }
            }
        }

        /// <summary>
        /// Logs only the exception message, wrapped in an object, or "No exception" when the
        /// exception is null.
        /// </summary>
        static void LogError(string messageTemplate, Exception? exception)
        {
            DoLog(LogTypes.ERROR, messageTemplate, new
            {
                Exception = exception?.Message ?? "No exception"
            });
        }

        /// <summary>
        /// Reads the saved per-user GUID, which is null if Main has not stored one yet.
        /// </summary>
        public static Guid? GetUserGuid()
        {
            var settings = new UserSettings();
            return settings.Guid;
        }

        public static AppInformation GetAppInformation()
        {
            return new AppInformation()
            {
                System = Environment.OSVersion.ToString(),
                AppName = AppDomain.CurrentDomain.FriendlyName,
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName()?.Version?.ToString() ?? ""
            };
        }

        /// <summary>
        /// Reports whether something accepts a TCP connection on httpPort within one second. A
        /// refused connection makes EndConnect throw and lands in the catch, so the method returns
        /// false.
        /// </summary>
        static bool IsPortOpen()
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var result = client.BeginConnect("localhost", httpPort, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(1000); // 1 second timeout
                    client.EndConnect(result);
                    return success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes every non-empty .msi in AppData\Welvaza\Update whose name is dotted digits, such
        /// as "2.1.0.msi", and keeps a file like "setup.msi". Files that cannot be deleted are
        /// skipped.
        /// </summary>
        static void ClearUpdates()
        {
            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "Update"));

            if (dir.Exists)
            {
                var regx = new Regex(@"^([0-9]+\.)*[0-9]+\.msi$");

                foreach (var file in dir.GetFiles("*.msi").Where(t => t.Length > 0 && regx.IsMatch(t.Name)).Select(t => new { name = t.Name, size = t.Length, version = Version.TryParse(t.Name, out Version? version) ? version : null, path = t.FullName }).Where(t => t != null).OrderByDescending(t => t.version).ToArray())
                {
                    try
                    {
                        File.Delete(file.path);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// First step of an update chain, run by the timer. It fetches the remote FileVersioning
        /// and hands off to DoUpdateApp when that version is strictly newer than appInfo.Version.
        /// Any error, or no newer version, moves on to CheckCompatibilityData. Nothing happens if
        /// the state was replaced before the response arrived.
        /// </summary>
        static void CheckUpdate(UpdateSchedulerState state)
        {
            HttpConnection.Send(URLCollection.APP_UPDATER_URL, new HttpConnection.RequestParameters()
            {
                responseParser = async (con, code, response) =>
                {
                    if (state.running)
                    {
                        if ((int)(code ?? (HttpStatusCode)(-1)) - 200 is < 0 or >= 100)
                        {
                            try
                            {
                                DoLog(LogTypes.ERROR, "Error checking update: {error}", new
                                {
                                    code = code,
                                    content = response?.Content != null ? await response.Content.ReadAsStringAsync() : "N/A"
                                });
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                var file = await response.Content.ReadFromJsonAsync<FileVersioning>();

                                if (file is not null && !string.IsNullOrEmpty(file.Version) && !string.IsNullOrEmpty(file.Url))
                                {
                                    // appInfo.Version is empty when the assembly has no version;
                                    // new Version then throws, and the outer catch logs the error.
                                    Version? currentVersion = appInfo is not null ? new Version(appInfo.Version) : null;
                                    if (currentVersion is not null)
                                    {
                                        try
                                        {
                                            var remote = new Version(file.Version);
                                            if (remote is not null && remote > currentVersion)
                                            {
                                                DoUpdateApp(state, remote.ToString(), file.Url);
                                                return;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError("Error checking update: {Exception}", ex);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError("Error checking update: {Exception}", ex);
                            }
                        }

                        CheckCompatibilityData(state);
                    }
                }
            });
        }

        /// <summary>
        /// The target path is AppData\Welvaza\Update\{version}.msi. Dotted-digit installers are
        /// removed first. If the target still exists, the download is skipped and the chain
        /// continues with compatibility data. Otherwise the response stream is written to the path
        /// and passed to InstallUpdate, and any failure is logged before the chain continues with
        /// compatibility data.
        /// </summary>
        static void DoUpdateApp(UpdateSchedulerState state, string version, string url)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "Update", $"{version}.msi");

            ClearUpdates();

            if (File.Exists(path))
            {
                CheckCompatibilityData(state);
                return;
            }

            HttpConnection.Send(url, new HttpConnection.RequestParameters()
            {
                responseStreamParser = async (con, resStream) =>
                {
                    if (state.running)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "Update"));

                            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
                            {
                                await resStream.Result.CopyToAsync(fs);
                            }

                            InstallUpdate(version, state, path);
                        }
                        catch (Exception ex)
                        {
                            LogError("Error downloading/installing update: {Exception}", ex);
                            CheckCompatibilityData(state);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Confirms that the file is an MSI package, then logs its summary info and its
        /// ProductCode, UpgradeCode and ProductVersion properties. It then stores the version and a
        /// callback on the state and asks the user. Accepting runs msiexec and finishes the chain;
        /// declining continues to the compatibility check.
        /// </summary>
        static void InstallUpdate(string version, UpdateSchedulerState state, string path)
        {
            if (File.Exists(path))
            {

                if (!Installer.VerifyPackage(path))
                {
                    DoLog(LogTypes.ERROR, "Downloaded update is not a MSI installer");
                    FinishUpdating(state);
                    return;
                }

                using (Database database = new Database(path))
                {
                    DoLog(LogTypes.INFORMATION, "Update version downloaded and ready @{request}", new
                    {
                        Revision = database.SummaryInfo.RevisionNumber,
                        Author = database.SummaryInfo.Author,
                        Title = database.SummaryInfo.Title,
                        Subject = database.SummaryInfo.Subject,
                        Product = database.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductCode'"),
                        UpgradeCode = database.ExecuteScalar("SELECT `Value` FROM  `Property` WHERE `Property` = 'UpgradeCode'"),
                        Version = database.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductVersion'"),
                        NewVersion = version
                    });
                }

                // If the chain was replaced or released during the download, the prompt is skipped
                // and the chain just finishes.
                if (state.running && state.processing)
                {
                    state.version = version;
                    state.callback = (t) =>
                    {
                        if (t)
                        {
                            // cmd /C starts msiexec with /i on the downloaded path; /passive shows
                            // only a progress bar and /norestart suppresses any reboot.
                            new Process()
                            {
                                StartInfo = new ProcessStartInfo()
                                {
                                     WindowStyle = ProcessWindowStyle.Hidden,
                                     FileName = "cmd.exe",
                                     CreateNoWindow = true,
                                     Arguments = $"/C Msiexec /i \"{path}\" /passive /norestart"
                                }
                            }.Start();

                            FinishUpdating(state);
                        }
                        else
                            CheckCompatibilityData(state);
                    };

                    NewVersionAvailable(state);
                }
                else
                    FinishUpdating(state);
            }
            else
                FinishUpdating(state);
        }



    }
}
