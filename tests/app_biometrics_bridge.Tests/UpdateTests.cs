/*
 * Runs the program's update check against a vendor server that serves versioning JSON and files
 * from VendorData. The static constructor starts the tray icon once for the class, on its own STA
 * thread with a message loop, and waits until the currentIcon field is set. Each test empties the
 * served folders; Dispose removes the download folder and resets compatibility data. The tests
 * cover a newer MSI built with wixl being downloaded, offered and installed, and a newer list
 * being cached. They also cover equal versions changing nothing, and a non-MSI download or an
 * invalid list being refused.
 */
using System.Diagnostics;
using System.Windows.Forms;
using app_biometrics_application;
using app_biometrics_application.Reader;
using app_biometrics_application.UserInterface;
using Xunit;
using static app_biometrics_bridge.Tests.Harness;

namespace app_biometrics_bridge.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Downloaded installers land here named by version, as with 2.0.0.0.msi; Dispose deletes
        /// it so one test's download cannot show up in the next.
        /// </summary>
        private static readonly string UpdateDir = Path.Combine(AppData, "Update");

        static UpdateTests()
        {
            // The tray icon on a thread with a message loop of its own, as Program.Main makes it.
            var tray = new Thread(() => { CallProgram("UpdateContextMenu"); Application.Run(); }) { IsBackground = true };
            // Windows Forms needs an STA thread, and Application.Run gives the tray its message
            // loop; IsBackground lets the test process exit while that loop still runs.
            tray.SetApartmentState(ApartmentState.STA);
            tray.Start();
            WaitFor(() => ProgramField<NotifyIcon>("currentIcon") != null);
        }

        public UpdateTests()
        {
            Init();
            // Both served folders are emptied and recreated, so a check only sees what the current
            // test serves; a versioning file left by an earlier test would otherwise offer an
            // update.
            foreach (var folder in new[] { "versioning", "files" })
            {
                if (Directory.Exists(Path.Combine(VendorData, folder))) Directory.Delete(Path.Combine(VendorData, folder), true);
                Directory.CreateDirectory(Path.Combine(VendorData, folder));
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, true);
            ResetCompatibilityData();
        }

        /// <summary>Serves {version, url} for the application NAME, and the file the url points at.</summary>
        private static void Serve(string application, string version, string fileName, byte[] file)
        {
            File.WriteAllBytes(Path.Combine(VendorData, "files", fileName), file);
            // The doubled braces make literal JSON braces, so version "1.1" and file
            // "list-1.1.xml" give {"version":"1.1","url":"<VendorUrl of files/list-1.1.xml>"}.
            // Values are inserted unescaped, so they must contain no quote.
            File.WriteAllText(Path.Combine(VendorData, "versioning", application + ".json"), $"{{\"version\":\"{version}\",\"url\":\"{VendorUrl("files/" + fileName)}\"}}");
        }

        private static byte[] BuildMsi(string version)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, "msi-" + version)).FullName;
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "version " + version);
            var payload = new byte[2_000_000];
            // The fixed seed 1 gives the same payload bytes on every run.
            new Random(1).NextBytes(payload);
            File.WriteAllBytes(Path.Combine(folder, "payload.bin"), payload); // large enough to arrive in many reads
            // The readme records the version, so a test can check which MSI was installed by
            // reading it from the install folder.
            File.WriteAllText(Path.Combine(folder, "update.wxs"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Wix xmlns=""http://schemas.microsoft.com/wix/2006/wi"">
  <Product Id=""*"" Name=""Validador de Biometria"" Language=""1033"" Version=""{version}"" Manufacturer=""Tests"" UpgradeCode=""3f0e7c1a-5a56-4c59-9d4a-0b1b6f3c2d10"">
    <Package InstallerVersion=""200"" Compressed=""yes"" Description=""Update {version}"" />
    <Media Id=""1"" Cabinet=""product.cab"" EmbedCab=""yes"" />
    <Directory Id=""TARGETDIR"" Name=""SourceDir""><Directory Id=""ProgramFilesFolder""><Directory Id=""INSTALLDIR"" Name=""Bridge"">
      <Component Id=""Main"" Guid=""*""><File Id=""ReadMe"" Source=""readme.txt"" KeyPath=""yes"" /><File Id=""Payload"" Source=""payload.bin"" /></Component>
    </Directory></Directory></Directory>
    <Feature Id=""Main"" Level=""1""><ComponentRef Id=""Main"" /></Feature>
  </Product>
</Wix>");
            // wixl runs inside the folder so the relative Source paths resolve; asserting exit
            // code 0 makes a build failure stop the test here instead of surfacing later as a
            // missing file.
            using (var wixl = Process.Start(new ProcessStartInfo("wixl", "-o update.msi update.wxs") { WorkingDirectory = folder, UseShellExecute = false }))
            {
                wixl.WaitForExit();
                Assert.Equal(0, wixl.ExitCode);
            }
            return File.ReadAllBytes(Path.Combine(folder, "update.msi"));
        }

        /// <summary>Runs the update check as the scheduler does and waits until it is done.</summary>
        private static UpdateSchedulerState Check()
        {
            // The state starts as running and processing, the way the scheduler hands it over; the
            // check clears processing when done, and Check polls for that with a limit of 20000.
            var state = new UpdateSchedulerState { running = true, processing = true };
            CallProgram("CheckUpdate", state);
            Assert.True(WaitFor(() => !state.processing, 20000));
            return state;
        }

        [Fact]
        public void A_newer_app_version_is_downloaded_offered_and_installed()
        {
            var msi = BuildMsi("2.0.0.0");
            Serve("biometric-middleware", "2.0.0.0", "update-2.0.0.0.msi", msi);
            var state = new UpdateSchedulerState { running = true, processing = true };

            CallProgram("CheckUpdate", state);

            UpdaterInterface? window = null;
            // The offer is ready once the window field holds an undisposed, visible window and the
            // check has stored a callback in the state.
            Assert.True(WaitFor(() => (window = ProgramField<UpdaterInterface>("UpdaterInterface")) is { IsDisposed: false, Visible: true } && state.callback != null, 20000));
            // The downloaded installer must match the served bytes exactly.
            Assert.Equal(msi, File.ReadAllBytes(Path.Combine(UpdateDir, "2.0.0.0.msi")));
            var install = window!.Controls.OfType<Button>().Single(t => t.Text == "Instalar");
            // The button belongs to the tray thread, so it is clicked through Invoke and not from
            // the test thread.
            window.Invoke(new Action(() => install.PerformClick()));

            Assert.True(WaitFor(() => File.Exists(Path.Combine(InstallDir, "Program Files", "Bridge", "readme.txt"))));
            Assert.Equal("version 2.0.0.0", File.ReadAllText(Path.Combine(InstallDir, "Program Files", "Bridge", "readme.txt")));
            Assert.False(state.processing);
            window.Invoke(new Action(() => window.Close()));
        }

        [Fact]
        public void A_newer_compatibility_list_is_cached_and_rates_the_readers()
        {
            Serve("biometric-middleware-data", "1.1", "list-1.1.xml", System.Text.Encoding.UTF8.GetBytes(CompatibilityList("1.1",
                "<Manufacturer VID=\"VID_1491\" Name=\"Futronic\" Engine=\"1\" />",
                "<ReaderDevice VID=\"VID_1491\" PID=\"PID_0077\" Name=\"Novo leitor\" Compatibility=\"1.0.0.0\" />")));

            Check();

            Assert.True(File.Exists(Path.Combine(CacheDir, "1.1.xml")));
            // Product 0077 appears only in the served list, so ListDevices naming it shows the
            // cached 1.1 list is now the one in use.
            Readers(("1491", "0077"));
            Assert.Equal("Novo leitor", ReaderManager.ListDevices().Single().Model);
        }

        [Fact]
        public void An_older_or_equal_remote_version_changes_nothing()
        {
            Serve("biometric-middleware", "1.0.0.0", "same.msi", BuildMsi("1.0.0.0"));
            Serve("biometric-middleware-data", "1.0", "same.xml", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reader", "ReaderData", "CompatibilityData.xml")));

            Check();

            // Passes whether each folder is missing or empty; the check must have written no file
            // to either.
            Assert.False(Directory.Exists(UpdateDir) && Directory.GetFiles(UpdateDir).Any());
            Assert.False(Directory.Exists(CacheDir) && Directory.GetFiles(CacheDir).Any());
        }

        [Fact]
        public void A_download_that_is_not_an_MSI_is_refused_and_an_invalid_list_is_not_cached()
        {
            Serve("biometric-middleware", "3.0.0.0", "fake.msi", System.Text.Encoding.UTF8.GetBytes("not an installer"));
            Serve("biometric-middleware-data", "1.1", "valid.xml", System.Text.Encoding.UTF8.GetBytes(CompatibilityList("1.1", "<Manufacturer VID=\"VID_1491\" Name=\"Futronic\" Engine=\"1\" />",
                "<ReaderDevice VID=\"VID_1491\" PID=\"PID_0077\" Name=\"Novo leitor\" Compatibility=\"1.0.0.0\" />")));

            var state = Check();
            // The refused download leaves no version in the state.
            Assert.Null(state.version);
            Assert.False(File.Exists(Path.Combine(CacheDir, "1.1.xml"))); // the refusal ends the check before the list

            // Removing the app's versioning file lets the second check reach the list; the 1.2
            // list has a manufacturer without a Name and no devices, so it must not be cached.
            File.Delete(Path.Combine(VendorData, "versioning", "biometric-middleware.json"));
            Serve("biometric-middleware-data", "1.2", "invalid.xml", System.Text.Encoding.UTF8.GetBytes(CompatibilityList("1.2", "<Manufacturer VID=\"VID_1491\" />", "")));
            Check();
            Assert.False(File.Exists(Path.Combine(CacheDir, "1.2.xml")));
        }
    }
}
