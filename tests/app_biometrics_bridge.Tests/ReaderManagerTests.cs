using app_biometrics_application.Reader;
using app_biometrics_application.Reader.ReaderData;
using app_biometrics_processor.Models;
using app_biometrics_processor.Reader.Helper.Futronic;
using app_biometrics_processor.Reader.Helper.Nitgen;
using Xunit;
using static app_biometrics_bridge.Tests.Harness;
using static app_biometrics_processor.Models.ReaderInformation.ENGINE_COMPATIBILITY;

namespace app_biometrics_bridge.Tests
{
    public class ReaderManagerTests : IDisposable
    {
        public ReaderManagerTests() => Init();

        public void Dispose() => ResetCompatibilityData();

        /// <summary>
        /// Each row gives the manufacturer's Compatibility and MaxCompatibility, then the device's,
        /// then the rating; the expected value is passed as object so the InlineData enum constants
        /// compare as boxed values.
        /// </summary>
        [Theory]
        // The app is 1.0.0.0.
        [InlineData("1.0.0.0", "0.9", "1.0.0.0", null, LEGACY_DEVICE)]     // manufacturer no longer supports this version
        [InlineData("2.0", null, "1.0.0.0", null, OUTDATED)]                // manufacturer needs a newer app
        [InlineData("1.0.0.0", null, "1.0.0.0", null, DEVICE)]              // device tested
        [InlineData("1.0.0.0", null, null, null, MANUFACTURER)]             // only the manufacturer tested
        [InlineData("1.0.0.0", null, "1.0.0.0", "0.5", LEGACY_DEVICE)]      // device no longer supported
        [InlineData(null, null, "3.0", null, OUTDATED)]                     // no manufacturer rating: the device's
        [InlineData("not a version", null, "1.0.0.0", null, UNCERTAIN)]
        public void CheckVersionCompatibility_rates_manufacturer_then_device(string? manufacturerCompatibility, string? manufacturerMax, string? deviceCompatibility, string? deviceMax, object expected)
        {
            var manufacturer = new Manufacturer { Compatibility = manufacturerCompatibility, MaxCompatibility = manufacturerMax };
            var device = new ReaderDevice { Compatibility = deviceCompatibility, MaxCompatibility = deviceMax };

            // The last row shows that an unreadable manufacturer version gives UNCERTAIN and does
            // not fall through to the device's valid version.
            Assert.Equal(expected, ReaderManager.CheckVersionCompatibility(device, manufacturer));
        }

        [Fact]
        public void CheckDeviceVersionCompatibility_is_uncertain_without_a_device_or_a_readable_version()
        {
            // The null! arguments and the unparsable "x.y" must each give UNCERTAIN rather than
            // throw.
            Assert.Equal(UNCERTAIN, ReaderManager.CheckDeviceVersionCompatibility(null!));
            Assert.Equal(UNCERTAIN, ReaderManager.CheckDeviceVersionCompatibility(new ReaderDevice { Compatibility = "x.y" }));
            Assert.Equal(UNCERTAIN, ReaderManager.CheckVersionCompatibility(new ReaderDevice(), null!));
        }

        [Fact]
        public void IsAvailable_gives_each_helper_its_engine_and_sees_whether_a_Nitgen_reader_is_attached()
        {
            // FutronicHelper is only required not to be NOT_COMPATIBLE; no reader is attached for
            // it here.
            Assert.NotEqual(READER_COMPATIBILITY.NOT_COMPATIBLE, FutronicHelper.IsAvailable()!.checkCompatibility());

            // Readers() with no arguments leaves no reader attached, so the helper must report
            // Connected false; attaching NitgenReader must switch it to true with its manufacturer
            // and engine.
            Readers();
            Assert.False(NitgenHelper.IsAvailable()!.Connected);
            Readers(NitgenReader);
            var nitgen = NitgenHelper.IsAvailable()!;
            Assert.Equal((true, "NITGEN", ReaderInformation.COMPUTE_ENGINE.NITGEN), (nitgen.Connected, nitgen.Manufacturer, nitgen.Engine));
        }

        [Fact]
        public void ListDevices_drops_legacy_matches_unless_all_are_legacy_and_sorts_by_rating()
        {
            // The cached 9.0 list is loaded by Init(true). Reader 2222/0002 matches only the
            // legacy OnlyOld, which is kept because nothing better matches. Reader 2222/0077 has
            // no device entry, so it becomes "Unknown device" rated by manufacturer Two. Reader
            // 1111/0001 matches Old and New, and Old is dropped. Sorting then gives DEVICE,
            // MANUFACTURER, LEGACY_DEVICE.
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(Path.Combine(CacheDir, "9.0.xml"), CompatibilityList("9.0",
                "<Manufacturer VID=\"VID_1111\" Name=\"One\" Engine=\"1\" /><Manufacturer VID=\"VID_2222\" Name=\"Two\" Engine=\"2\" Compatibility=\"1.0.0.0\" />",
                "<ReaderDevice VID=\"VID_1111\" PID=\"PID_0001\" Name=\"Old\" MaxCompatibility=\"0.5\" />" +
                "<ReaderDevice VID=\"VID_1111\" PID=\"PID_0001\" Name=\"New\" Compatibility=\"1.0.0.0\" />" +
                "<ReaderDevice VID=\"VID_2222\" PID=\"PID_0002\" Name=\"OnlyOld\" MaxCompatibility=\"0.5\" />"));
            CompatibilityData.Init(true);
            Readers(("2222", "0002"), ("2222", "0077"), ("1111", "0001"));

            var devices = ReaderManager.ListDevices();

            Assert.Equal(new[] { "New", "Unknown device", "OnlyOld" }, devices.Select(t => t.Model));
            Assert.Equal(new[] { DEVICE, MANUFACTURER, LEGACY_DEVICE }, devices.Select(t => t.Compatibility).ToArray());
        }

        [Fact]
        public void Init_takes_the_newest_valid_cache_file_and_deletes_older_ones()
        {
            Directory.CreateDirectory(CacheDir);
            var valid = "<Manufacturer VID=\"VID_1491\" Name=\"F\" />";
            var device = "<ReaderDevice VID=\"VID_1491\" PID=\"PID_0020\" />";
            // 3.0 is the newest file but holds no device entry. So 2.0 must be chosen as the
            // newest valid list, the older 1.5 deleted and 3.0 left in place.
            File.WriteAllText(Path.Combine(CacheDir, "3.0.xml"), CompatibilityList("3.0", valid, ""));
            File.WriteAllText(Path.Combine(CacheDir, "2.0.xml"), CompatibilityList("2.0", valid, device));
            File.WriteAllText(Path.Combine(CacheDir, "1.5.xml"), CompatibilityList("1.5", valid, device));

            Assert.Equal("2.0", CompatibilityData.Init(true).Rev);
            Assert.False(File.Exists(Path.Combine(CacheDir, "1.5.xml")));
            Assert.True(File.Exists(Path.Combine(CacheDir, "3.0.xml")));

            // With 2.0 gone, only the invalid 3.0 is cached, so Init falls back to revision 1.0,
            // which the cache does not hold.
            File.Delete(Path.Combine(CacheDir, "2.0.xml"));
            Assert.Equal("1.0", CompatibilityData.Init(true).Rev);
        }
    }
}
