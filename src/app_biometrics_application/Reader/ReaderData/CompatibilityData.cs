/*
 * Loads the list of supported reader manufacturers and devices from XML and caches it in a static
 * field. Init scans a cache folder under the user's application data for files named like version
 * numbers, tries them newest first, keeps the first one that deserializes and passes validate, and
 * deletes every file after that one. If no cache file qualifies it falls back to the XML shipped
 * beside the executable. Manufacturer and ReaderDevice are the serialized entries that
 * ReaderManager matches against USB IDs and version limits.
 */
using app_biometrics_bridge;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace app_biometrics_application.Reader.ReaderData
{
    public class CompatibilityData
    {
        /// <summary>
        /// Process-wide cache shared by every caller; null until a load succeeds.
        /// </summary>
        private static CompatibilityData data;
        [XmlAttribute]
        public string Rev = "N/A";
        [XmlAttribute]
        public DateTime RevDate;
        public Manufacturer[] Manufacturers = Array.Empty<Manufacturer>();
        public ReaderDevice[] ReaderDevices = Array.Empty<ReaderDevice>();

        /// <summary>
        /// Returns the cached list unless shouldUpdate is set. On reload, the newest valid cache
        /// file wins, with the bundled file as a fallback. Returns null when neither gives a valid
        /// list.
        /// </summary>
        public static CompatibilityData Init(bool shouldUpdate = false)
        {
            if (data == null || shouldUpdate)
            {
                // Cleared first so a reload that finds nothing valid yields null rather than the
                // previous list.
                data = null;
                DirectoryInfo cacheRoot = new DirectoryInfo(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Program.AppFolder, "Reader", "ReaderData"));
                // Accepts names such as "1.2.10.xml" or "12.xml"; rejects "v1.xml" and "1..2.xml".
                Regex regx = new Regex("^([0-9]+\\.)*[0-9]+\\.xml$");
                XmlSerializer serializer = new XmlSerializer(typeof(CompatibilityData));

                if (cacheRoot.Exists)
                {

                    foreach (var file in cacheRoot.GetFiles("*.xml")
                        .Where(t => t.Length > 0 && regx.IsMatch(t.Name))
                        .Select(t => {
                            Version version;
                            // When TryParse fails, as for "12.xml" which has one component,
                            // version is null and the entry is still kept; null versions sort last
                            // below. Parsed versions compare numerically, so "1.10.xml" is tried
                            // before "1.9.xml".
                            return Version.TryParse(Path.GetFileNameWithoutExtension(t.Name), out version) || version == null ? new { name = t.Name, length = t.Length, version=version, path = t.FullName } : null; })
                        .Where(t=>t != null).OrderByDescending(t => t.version).ToArray())
                    {
                        if (data == null)
                        {
                            try
                            {
                                using (var reader = new StreamReader(file.path))
                                {
                                    CompatibilityData loadedData = (CompatibilityData)serializer.Deserialize(reader);
                                    // A file that parses but fails validate is skipped and left on
                                    // disk.
                                    if (loadedData?.validate() == true)
                                    {
                                        data = loadedData;
                                    }
                                }
                            }
                            catch
                            {
                                // A file that cannot be read or parsed is skipped and also left on
                                // disk.
                                continue;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Once a file is accepted, every remaining, older file is removed;
                                // deletion failures are ignored.
                                File.Delete(file.path);
                            }
                            catch { }
                        }
                    }

                }

                if (data == null)
                {
                    string defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reader", "ReaderData", "CompatibilityData.xml");

                    if (File.Exists(defaultPath))
                    {
                        using (var reader = new StreamReader(defaultPath))
                        {
                            // Unlike the cache files, an exception while reading the bundled file
                            // is not caught here and reaches the caller.
                            data = (CompatibilityData)serializer.Deserialize(reader);
                            if  (data == null || !data.validate()) { data = null;  return null; }
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Requires a non-empty Rev plus at least one manufacturer and one device. Rev starts as
        /// "N/A", so a file without a Rev attribute still passes.
        /// </summary>
        public bool validate()
        {
            return !string.IsNullOrEmpty(Rev) && this.Manufacturers != null
                && this.Manufacturers.Length > 0 && this.ReaderDevices != null
                && this.ReaderDevices.Length > 0;
        }
    }

    /// <summary>
    /// VID is matched as text inside a USB device ID; Compatibility is the lowest app version
    /// supported and MaxCompatibility the highest, both parsed as Version; Engine is a number
    /// mapped to COMPUTE_ENGINE.
    /// </summary>
    public class Manufacturer
    {
        [XmlAttribute]
        public string VID = "0";
        [XmlAttribute]
        public string Name = "N/A";
        [XmlAttribute]
        public string? Compatibility;
        [XmlAttribute]
        public string? MaxCompatibility;
        [XmlAttribute]
        public int Engine;
        [XmlAttribute]
        public string Description = "";
    }

    /// <summary>
    /// Joined to a manufacturer by equal VID text and matched to a USB device when its PID text
    /// occurs in the device ID.
    /// </summary>
    public class ReaderDevice {
        [XmlAttribute]
        public string PID = "0";
        [XmlAttribute]
        public string VID = "0";
        [XmlAttribute]
        public string Name = "N/A";
     [XmlAttribute]
        public string? Compatibility;
        [XmlAttribute]
        public string? MaxCompatibility;
        [XmlAttribute]
        public int Engine;
        [XmlAttribute]
        public string Description = "";
    }
}
