// Stand-in for the Futronic SDK (Futronic.SDKHelper): an enrollment on the reader of
// Stubs.ReaderDevice (Futronic, VID 1491). Enrollment() runs on its own thread: it waits for a
// finger image, raises OnPutOn, UpdateScreenImage, OnTakeOff and OnEnrollmentComplete; Dispose()
// stops a pending enrollment, which then completes unsuccessfully.
using System.Drawing;
using Stubs;

namespace Futronic.SDKHelper
{
    public delegate void OnEnrollmentCompleteHandler(bool bSuccess, int nRetCode);
    public delegate void OnPutOnHandler(FTR_PROGRESS Progress);
    public delegate void OnTakeOffHandler(FTR_PROGRESS Progress);
    public delegate void UpdateScreenImageHandler(Bitmap hBitmap);

    public enum VersionCompatible { ftr_version_compatible }

    public class FTR_PROGRESS
    {
        public int dwSize;
        public int dwCount;
        public bool bIsRepeated;
        public int dwTotal;
    }

    public class FutronicSdkBase : IDisposable
    {
        public const int RETCODE_OK = 0;
        public const int RETCODE_CANCELED = 8;
        public const int RETCODE_DEVICE_NOT_CONNECTED = 9;

        protected readonly CancellationTokenSource cancel = new();

        public bool FakeDetection { get; set; }
        public bool FFDControl { get; set; }
        public int FARN { get; set; }
        public bool MIOTControlOff { get; set; }
        public VersionCompatible Version { get; set; }

        public static string SdkRetCode2Message(int nRetCode) => nRetCode switch
        {
            RETCODE_OK => "The operation is completed successfully.",
            RETCODE_CANCELED => "The operation was canceled.",
            RETCODE_DEVICE_NOT_CONNECTED => "The device is not connected.",
            _ => "Unknown error.",
        };

        public void Dispose()
        {
            cancel.Cancel();
        }
    }

    public class FutronicEnrollment : FutronicSdkBase
    {
        public int MaxModels { get; set; } = 1;

        public event OnEnrollmentCompleteHandler? OnEnrollmentComplete;
        public event OnPutOnHandler? OnPutOn;
        public event OnTakeOffHandler? OnTakeOff;
        public event UpdateScreenImageHandler? UpdateScreenImage;

        public void Enrollment()
        {
            new Thread(() =>
            {
                if (!ReaderDevice.IsAttached("1491"))
                {
                    OnEnrollmentComplete?.Invoke(false, RETCODE_DEVICE_NOT_CONNECTED);
                    return;
                }

                for (int count = 1; count <= MaxModels; count++)
                {
                    var image = ReaderDevice.TakeImage(-1, cancel.Token);
                    if (image == null)
                    {
                        OnEnrollmentComplete?.Invoke(false, RETCODE_CANCELED);
                        return;
                    }

                    var progress = new FTR_PROGRESS { dwSize = 16, dwCount = count, dwTotal = MaxModels };
                    OnPutOn?.Invoke(progress);
                    UpdateScreenImage?.Invoke(image);
                    OnTakeOff?.Invoke(progress);
                }
                OnEnrollmentComplete?.Invoke(true, RETCODE_OK);
            }) { IsBackground = true }.Start();
        }
    }
}
