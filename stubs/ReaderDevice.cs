// Stand-in for a USB fingerprint reader, shared by the Futronic and Nitgen SDK stand-ins.
// A reader is attached while the WMI stand-in's USB folder lists a device of its vendor. A finger
// is an image file dropped into the folder of env READER_IMAGE_DIR: the oldest one is taken and
// removed (the finger is lifted).
using System.Drawing;
using System.Management;

namespace Stubs
{
    internal static class ReaderDevice
    {
        public static bool IsAttached(string vendorId) =>
            ManagementObjectSearcher.UsbDeviceIds().Any(t => t.IndexOf("VID_" + vendorId, StringComparison.OrdinalIgnoreCase) >= 0);

        private static string ImageDir => Environment.GetEnvironmentVariable("READER_IMAGE_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Path.GetTempPath(), "reader-images");

        private static readonly object takeLock = new();

        /// <summary>Waits for the next finger image; null when cancelled or after the timeout (milliseconds, negative waits without end).</summary>
        public static Bitmap? TakeImage(int timeout, CancellationToken cancel)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!cancel.IsCancellationRequested && (timeout < 0 || DateTime.UtcNow < until))
            {
                lock (takeLock)
                {
                    var files = Directory.Exists(ImageDir) ? new DirectoryInfo(ImageDir).GetFiles().OrderBy(t => t.LastWriteTimeUtc).ThenBy(t => t.Name).ToArray() : Array.Empty<FileInfo>();
                    foreach (var file in files)
                    {
                        try
                        {
                            var bytes = File.ReadAllBytes(file.FullName);
                            using var image = Image.FromStream(new MemoryStream(bytes));
                            var bitmap = new Bitmap(image);
                            file.Delete();
                            return bitmap;
                        }
                        catch (Exception) when (!cancel.IsCancellationRequested)
                        {
                            // Not a whole image yet (still being written): tried again on the next round.
                        }
                    }
                }
                cancel.WaitHandle.WaitOne(100);
            }
            return null;
        }
    }
}
