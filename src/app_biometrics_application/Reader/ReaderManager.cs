/*
 * Finds USB devices through WMI whose IDs match entries in the compatibility data and grades each
 * against the running application's version. ListDevices loads CompatibilityData, queries
 * Win32_PnPEntity for USB device IDs, matches manufacturers by VID and devices by VID plus PID,
 * and builds ReaderInformation entries. CheckVersionCompatibility, which defers to
 * CheckDeviceVersionCompatibility, turns version limits into an ENGINE_COMPATIBILITY value, and
 * ParseComputeEngine picks the engine. Results come back sorted by compatibility value, highest
 * first; when the compatibility data cannot be loaded the list is empty.
 */
using app_biometrics_application.Reader.ReaderData;
using app_biometrics_bridge;
using app_biometrics_processor.Log;
using app_biometrics_processor.Models;
using app_biometrics_processor.Reader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace app_biometrics_application.Reader
{
    class ReaderManager : ReaderManagerInterface
    {
        /// <summary>
        /// Any exception while handling one device, including an unparsable app version, drops only
        /// that device from the list.
        /// </summary>
        public static ReaderInformation[] ListDevices()
        {
            CompatibilityData compatibilityData = CompatibilityData.Init();
            List<ReaderInformation> devList = new List<ReaderInformation>();
            if (compatibilityData != null)
            {
                // Matches "PID_" followed by hex digits: "PID_0012" yields "PID_0012", "PID_00AB"
                // yields "PID_00AB". Because "*" allows zero digits, "PID_" alone also matches.
                Regex regex = new Regex("PID_[0-9A-F]*");
                // WQL LIKE with 'USB%' keeps only entities whose DeviceID starts with "USB".
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity where DeviceID like 'USB%'"))
                using (var collection = searcher.Get())
                {
                    foreach (var device in collection)
                    {
                        try
                        {
                            string deviceId = (string)device.GetPropertyValue("DeviceID");
                            // Only the first "PID_" occurrence is taken; for an ID containing
                            // "VID_1234&PID_5678" the value is "PID_5678".
                            Match pid = regex.Match(deviceId);
                            if (pid.Success)
                            {
                                // A plain, case-sensitive substring test on the whole device ID,
                                // so it succeeds wherever the VID text appears.
                                var manufacturer = compatibilityData.Manufacturers.Where(t => deviceId.Contains(t.VID));
                                if (manufacturer.Any())
                                {
                                    // The query is lazy and runs again for Count and for the loop.
                                    var matches = from u in manufacturer
                                                      join t in compatibilityData.ReaderDevices on u.VID equals t.VID
                                                      where deviceId.Contains(t.PID)
                                                      select new { manufacturer = u, device = t };

                                    if (matches == null || matches.Count() == 0) {
                                        // A known vendor with no matching product is still listed,
                                        // using the first matching manufacturer, flagged as not
                                        // identified and not connected, and graded on manufacturer
                                        // limits alone.
                                        devList.Add(new ReaderInformation()
                                        {
                                            Manufacturer = manufacturer.First().Name,
                                            Identified = false,
                                            Model = "Unknown device",
                                            Connected = false,
                                            ProductId = pid.Value,
                                            VendorId = manufacturer.First().VID,
                                            Compatibility = ReaderManager.CheckVersionCompatibility(null, manufacturer.First()),
                                            Engine = ReaderManager.ParseComputeEngine(null, manufacturer.First())
                                        });
                                    }
                                    else {
                                        List<ReaderInformation> readers = new List<ReaderInformation>();
                                        foreach (var match in matches) {
                                            if (match != null && match.device != null && match.manufacturer != null)
                                            {
                                                readers.Add(new ReaderInformation()
                                                {
                                                    Manufacturer = match.manufacturer.Name,
                                                    Identified = true,
                                                    Model = match.device.Name,
                                                    Connected = true,
                                                    ProductId = match.device.PID,
                                                    VendorId = match.manufacturer.VID,
                                                    Compatibility = ReaderManager.CheckVersionCompatibility(match.device, match.manufacturer),
                                                    Engine = ReaderManager.ParseComputeEngine(match.device, match.manufacturer)
                                                });
                                            }
                                        }
                                        // Legacy matches are dropped only when another match is
                                        // not legacy; e.g. matches graded LEGACY_DEVICE and DEVICE
                                        // add only the DEVICE one, while two LEGACY_DEVICE matches
                                        // are both added.
                                        var compatibleReaders = readers.Where(t => t.Compatibility != ReaderInformation.ENGINE_COMPATIBILITY.LEGACY_DEVICE);
                                        devList.AddRange(compatibleReaders.Any() ? compatibleReaders : readers);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Sorts on the enum's numeric value; entries with equal values keep their discovery
            // order.
            return devList.OrderByDescending(t => (int)t.Compatibility).ToArray();
        }

        /// <summary>
        /// Instance entry point for the interface; it does the same work as the static ListDevices.
        /// </summary>
        public ReaderInformation[] GetDevices()
        {
            return ReaderManager.ListDevices();
        }

        /// <summary>
        /// Order matters: a manufacturer MaxCompatibility below the app version wins first. With
        /// app 2.0: Max "1.5" gives LEGACY_DEVICE; no Max and Compatibility "1.0" defers to the
        /// device check, whose UNCERTAIN becomes MANUFACTURER; Compatibility "3.0" gives OUTDATED;
        /// no Compatibility returns the device result directly.
        /// </summary>
        public static ReaderInformation.ENGINE_COMPATIBILITY CheckVersionCompatibility(ReaderDevice device, Manufacturer manufacturer)
        {
            // The app version is parsed outside any try, so a malformed value throws to the
            // caller.
            Version appVersion = Program.appInfo != null ? new Version(Program.appInfo.Version) : null;

            if (appVersion != null && manufacturer != null)
            {

                if (!string.IsNullOrEmpty(manufacturer.MaxCompatibility))
                {
                    try
                    {
                        // A malformed MaxCompatibility is ignored and the Compatibility check
                        // still runs.
                        Version compatibility = new Version(manufacturer.MaxCompatibility);
                        if (compatibility != null && compatibility < appVersion)
                        {
                            return ReaderInformation.ENGINE_COMPATIBILITY.LEGACY_DEVICE;
                        }
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(manufacturer.Compatibility))
                {
                    try
                    {
                        Version compatibility = new Version(manufacturer.Compatibility);
                        if (compatibility != null && compatibility <= appVersion)
                        {
                            ReaderInformation.ENGINE_COMPATIBILITY deviceCompatibility = ReaderManager.CheckDeviceVersionCompatibility(device);
                            return deviceCompatibility == ReaderInformation.ENGINE_COMPATIBILITY.UNCERTAIN ? 
                                ReaderInformation.ENGINE_COMPATIBILITY.MANUFACTURER : deviceCompatibility;
                        }
                        else if (compatibility != null && compatibility > appVersion) {
                            return ReaderInformation.ENGINE_COMPATIBILITY.OUTDATED;
                        }
                        return ReaderManager.CheckDeviceVersionCompatibility(device);
                    }
                    catch { }
                }
                else { return ReaderManager.CheckDeviceVersionCompatibility(device); }

            }
            // Reached when the app version or manufacturer is null, or when Compatibility cannot
            // be parsed.
            return ReaderInformation.ENGINE_COMPATIBILITY.UNCERTAIN;
        }

        /// <summary>
        /// Same rules at device level: MaxCompatibility below the app version gives LEGACY_DEVICE,
        /// Compatibility at or below it gives DEVICE, above it OUTDATED. With app 2.0, Max "2.0" is
        /// not below, so the device stays supported. A null device, no limits or unparsable values
        /// give UNCERTAIN.
        /// </summary>
        public static ReaderInformation.ENGINE_COMPATIBILITY CheckDeviceVersionCompatibility(ReaderDevice device)
        {
            Version appVersion = Program.appInfo != null ? new Version(Program.appInfo.Version) : null;

            if (appVersion != null && device != null)
            {

                if (!string.IsNullOrEmpty(device.MaxCompatibility))
                {
                    try
                    {
                        Version compatibility = new Version(device.MaxCompatibility);
                        if (compatibility != null && compatibility < appVersion)
                        {
                            return ReaderInformation.ENGINE_COMPATIBILITY.LEGACY_DEVICE;
                        }
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(device.Compatibility))
                {
                    try
                    {
                        Version compatibility = new Version(device.Compatibility);
                        if (compatibility != null && compatibility <= appVersion)
                        {
                            return ReaderInformation.ENGINE_COMPATIBILITY.DEVICE;
                        }
                        else if (compatibility != null && compatibility > appVersion)
                        {
                            return ReaderInformation.ENGINE_COMPATIBILITY.OUTDATED;
                        }
                    }
                    catch { }
                }
            }
            return ReaderInformation.ENGINE_COMPATIBILITY.UNCERTAIN;
        }

        /// <summary>
        /// The device's number is used when it is a defined COMPUTE_ENGINE value other than
        /// UNKNOWN; otherwise the manufacturer's number is tried the same way, and UNKNOWN remains
        /// if neither fits.
        /// </summary>
        private static ReaderInformation.COMPUTE_ENGINE ParseComputeEngine(ReaderDevice? device, Manufacturer? manufacturer)
        {
            ReaderInformation.COMPUTE_ENGINE engine = ReaderInformation.COMPUTE_ENGINE.UNKNOWN;

            if (device != null && Enum.IsDefined(typeof(ReaderInformation.COMPUTE_ENGINE), device.Engine))
            {
                engine = (ReaderInformation.COMPUTE_ENGINE)device.Engine;
            }

            if (manufacturer != null && engine == ReaderInformation.COMPUTE_ENGINE.UNKNOWN && Enum.IsDefined(typeof(ReaderInformation.COMPUTE_ENGINE), manufacturer.Engine))
            {
                engine = (ReaderInformation.COMPUTE_ENGINE)manufacturer.Engine;
            }

            return engine;
        }
    }
}
