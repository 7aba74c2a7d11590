// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException.
// Lists USB devices from a sysfs-like folder (env WMI_USB_ROOT, default /sys/bus/usb/devices):
// every sub-folder with idVendor and idProduct files (and an optional serial) is one device,
// reported with the DeviceID USB\VID_xxxx&PID_xxxx\serial. Only the query the program makes
// (USB Plug and Play entities) is answered.
using System.Collections;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties)
        {
            this.properties = properties;
        }

        public object? GetPropertyValue(string propertyName) => properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public static string UsbRoot => Environment.GetEnvironmentVariable("WMI_USB_ROOT") is { Length: > 0 } root ? root : "/sys/bus/usb/devices";

        /// <summary>The DeviceIDs of the USB devices listed now, as Win32_PnPEntity reports them.</summary>
        public static IEnumerable<string> UsbDeviceIds()
        {
            if (!Directory.Exists(UsbRoot))
            {
                yield break;
            }

            foreach (var folder in Directory.GetDirectories(UsbRoot).OrderBy(t => t, StringComparer.Ordinal))
            {
                string vendor = Path.Combine(folder, "idVendor"), product = Path.Combine(folder, "idProduct"), serial = Path.Combine(folder, "serial");
                if (File.Exists(vendor) && File.Exists(product))
                {
                    yield return $"USB\\VID_{File.ReadAllText(vendor).Trim().ToUpperInvariant()}&PID_{File.ReadAllText(product).Trim().ToUpperInvariant()}\\"
                        + (File.Exists(serial) ? File.ReadAllText(serial).Trim() : Path.GetFileName(folder));
                }
            }
        }

        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementBaseObject>();
            if (query.IndexOf("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.AddRange(UsbDeviceIds().Select(id => new ManagementBaseObject(new Dictionary<string, object?> { ["DeviceID"] = id })));
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose() { }
    }
}
