// Stand-in for the Nitgen SDK (NITGEN.SDK.NBioBSP): the reader of Stubs.ReaderDevice (Nitgen,
// VID 0A86). Capture waits up to its timeout for a finger image and fails with an error code when
// none comes or the device is closed; NBioBSPToImage gives its width, height and 8-bit grey pixels.
using System.Drawing;
using Stubs;

namespace NITGEN.SDK.NBioBSP
{
    public class NBioAPI
    {
        private readonly object sync = new();
        private readonly HashSet<short> openDevices = new();
        private CancellationTokenSource closing = new();

        public static class Error
        {
            public const uint NONE = 0;
            public const uint DEVICE_OPEN_FAIL = 0x0101;
            public const uint NO_DEVICE = 0x0102;
            public const uint CAPTURE_TIMEOUT = 0x0201;
            public const uint CAPTURE_CANCELED = 0x0202;
            public const uint INVALID_HANDLE = 0x0301;

            public static string GetErrorDescription(uint nRet) => nRet switch
            {
                NONE => "No error",
                DEVICE_OPEN_FAIL => "Device open failed",
                NO_DEVICE => "No device found",
                CAPTURE_TIMEOUT => "Capture timed out",
                CAPTURE_CANCELED => "Capture canceled",
                INVALID_HANDLE => "Invalid handle",
                _ => "Unknown error",
            };
        }

        public static class Type
        {
            public struct DEVICE_INFO_EX
            {
                public short NameID;
                public short Instance;
            }

            [Flags]
            public enum WINDOW_STYLE : uint { POPUP = 0, INVISIBLE = 0x2 }

            public enum FIR_PURPOSE : byte { VERIFY = 1 }

            public class WINDOW_OPTION
            {
                public uint WindowStyle;
            }

            /// <summary>A handle to captured data: here, the finger image itself.</summary>
            public class HFIR
            {
                internal Bitmap? Image;
            }
        }

        public uint EnumerateDevice(out uint nNumDevice, out short[] pDeviceID, out Type.DEVICE_INFO_EX[] pDeviceInfoEx)
        {
            bool attached = ReaderDevice.IsAttached("0A86");
            pDeviceInfoEx = attached ? new[] { new Type.DEVICE_INFO_EX { NameID = 1, Instance = 0 } } : Array.Empty<Type.DEVICE_INFO_EX>();
            pDeviceID = pDeviceInfoEx.Select(t => (short)(t.NameID + (t.Instance << 8))).ToArray();
            nNumDevice = (uint)pDeviceInfoEx.Length;
            return attached ? Error.NONE : Error.NO_DEVICE;
        }

        public uint OpenDevice(short nDeviceID)
        {
            if (!ReaderDevice.IsAttached("0A86"))
            {
                return Error.DEVICE_OPEN_FAIL;
            }
            lock (sync)
            {
                openDevices.Add(nDeviceID);
            }
            return Error.NONE;
        }

        /// <summary>Closes one device, or every device for 255; a capture under way stops.</summary>
        public uint CloseDevice(short nDeviceID)
        {
            lock (sync)
            {
                if (nDeviceID == 255) openDevices.Clear(); else openDevices.Remove(nDeviceID);
                if (openDevices.Count == 0)
                {
                    closing.Cancel();
                    closing = new CancellationTokenSource();
                }
            }
            return Error.NONE;
        }

        public uint Capture(Type.FIR_PURPOSE nPurpose, out Type.HFIR hCapturedFIR, int nTimeout, Type.HFIR hAuditData, Type.WINDOW_OPTION pWindowOption)
        {
            hCapturedFIR = new Type.HFIR();
            CancellationToken cancel;
            lock (sync)
            {
                if (openDevices.Count == 0)
                {
                    return Error.INVALID_HANDLE;
                }
                cancel = closing.Token;
            }

            var image = ReaderDevice.TakeImage(nTimeout, cancel);
            if (image == null)
            {
                return cancel.IsCancellationRequested ? Error.CAPTURE_CANCELED : Error.CAPTURE_TIMEOUT;
            }
            hCapturedFIR.Image = image;
            if (hAuditData != null)
            {
                hAuditData.Image = image;
            }
            return Error.NONE;
        }

        public class Export
        {
            public Export(NBioAPI nbioAPI) { }

            public class IMAGE_DATA
            {
                public byte[] Data = Array.Empty<byte>();
            }

            public class AUDIT_DATA
            {
                public IMAGE_DATA[] Image = Array.Empty<IMAGE_DATA>();
            }

            public class EXPORT_AUDIT_DATA
            {
                public uint ImageWidth;
                public uint ImageHeight;
                public AUDIT_DATA[] AuditData = Array.Empty<AUDIT_DATA>();
            }

            public uint NBioBSPToImage(Type.HFIR hAuditData, out EXPORT_AUDIT_DATA exportAuditData)
            {
                exportAuditData = new EXPORT_AUDIT_DATA();
                var image = hAuditData?.Image;
                if (image == null)
                {
                    return Error.INVALID_HANDLE;
                }

                var pixels = new byte[image.Width * image.Height];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        var c = image.GetPixel(x, y);
                        pixels[y * image.Width + x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                    }
                }
                exportAuditData.ImageWidth = (uint)image.Width;
                exportAuditData.ImageHeight = (uint)image.Height;
                exportAuditData.AuditData = new[] { new AUDIT_DATA { Image = new[] { new IMAGE_DATA { Data = pixels } } } };
                return Error.NONE;
            }
        }
    }
}
