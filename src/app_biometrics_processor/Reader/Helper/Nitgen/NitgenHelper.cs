/*
 * Runs one fingerprint capture on the first Nitgen device the SDK enumerates and reports the
 * outcome to a ValidationOperator. The constructor resolves the device id, then starts the capture
 * on a background task. That task opens the device, captures, converts the audit data to an 8-bit
 * grey bitmap and hands it over. Results leave only through the operator's callbacks: a status
 * change after opening, the image and then completion on success, completion with the SDK error
 * text on failure, or an error callback on an exception. The completed and status fields are what
 * the polling members read.
 */
#region Imports

using app_biometrics_application.Validator;
using app_biometrics_processor.Models;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using NITGEN.SDK.NBioBSP;
using static NITGEN.SDK.NBioBSP.NBioAPI;

#endregion

namespace app_biometrics_processor.Reader.Helper.Nitgen
{
    #region Helper

    public class NitgenHelper : ReaderHelperInterface
    {
        #region Properties and Imports

        private ValidationOperator readerOperator;

        private bool completed = false;
        /// <summary>
        /// Nothing in this class sets interacting, so checkInteracting stays false.
        /// </summary>
        private bool interacting = false;
        /// <summary>
        /// Holds the last SDK return code as an int, and stays 0 when the task ends in an
        /// exception.
        /// </summary>
        private int status;

        Int16 targetDeviceId;

        private NBioAPI.Type.DEVICE_INFO_EX[]? m_DeviceInfoEx;
        private NBioAPI nbioAPI;

        #endregion


        #region Public

        public NitgenHelper(ValidationOperator readerOperator)
        {
            this.readerOperator = readerOperator;

            this.nbioAPI = new NBioAPI();

            // nRet is used only in the error message; what rejects construction is a null or empty
            // device list.
            uint nRet = this.nbioAPI.EnumerateDevice(out uint nCount, out _, out this.m_DeviceInfoEx);
            if (m_DeviceInfoEx == null || m_DeviceInfoEx.Length == 0)
            {
                // Throwing here means no capture task starts and no operator callback fires.
                throw new Exception($"#{nRet}-No Nitgen devices available.");
            }

            // The device id puts the name id in the low byte and the instance in the high byte.
            // For example, NameID 4 with Instance 1 gives 4 + 256 = 260.
            this.targetDeviceId = (short)(m_DeviceInfoEx[0].NameID + (m_DeviceInfoEx[0].Instance << 8));
            // The device is closed here and reopened inside the capture task.
            this.nbioAPI.CloseDevice(targetDeviceId);

            // Starts capture
            this.capture();
        }

        private void capture()
        {
            // Runs off the caller's thread so the constructor returns at once. Every outcome,
            // including exceptions, is reported through readerOperator callbacks.
            Task.Run(() =>
            {
                try
                {
                    // Set window option
                    NBioAPI.Type.WINDOW_OPTION window_option = new()
                    {
                        WindowStyle = (uint)(NBioAPI.Type.WINDOW_STYLE.POPUP | NBioAPI.Type.WINDOW_STYLE.INVISIBLE) // Invisible mode
                    };

                    // Receives the audit data of the capture
                    NBioAPI.Type.HFIR auditData = new NBioAPI.Type.HFIR();

                    // Perform capture
                    NBioAPI.Type.HFIR captureResult;

                    var nRet = nbioAPI.OpenDevice(targetDeviceId);
                    if (nRet == NBioAPI.Error.NONE)
                    {
                        // Signals the operator once the device is open, before the blocking
                        // capture call.
                        readerOperator.OnHelperStatusChange(this);

                        // auditData receives the raw capture that is turned into a bitmap below;
                        // captureResult is not used further.
                        nRet = nbioAPI.Capture(NBioAPI.Type.FIR_PURPOSE.VERIFY, out captureResult, 20000, auditData, window_option);
                        if (nRet == NBioAPI.Error.NONE)
                        {
                            // Set export mode
                            NBioAPI.Export m_Export = new(nbioAPI);

                            // Convert audit data to image
                            NBioAPI.Export.EXPORT_AUDIT_DATA exportAudit;

                            nRet = m_Export.NBioBSPToImage(auditData, out exportAudit);
                            if (nRet == NBioAPI.Error.NONE)
                            {
                                // Create Bitmap object
                                var nFingerCount = 0;

                                // The loop below treats the source image as rows packed exactly
                                // width bytes apart.
                                int width = (int)exportAudit.ImageWidth;
                                int height = (int)exportAudit.ImageHeight;

                                var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

                                // Set image data of fingerprint
                                BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                                // Rows are copied one by one: each bitmap row is padded to its stride.
                                for (int row = 0; row < height; row++)
                                {
                                    // Only the first finger's first image is copied. Row r starts
                                    // at r × width in the source and at r × Stride in the bitmap.
                                    // For example, width 250 gives a stride of 252, so row 2 is
                                    // read from offset 500 and written at offset 504.
                                    Marshal.Copy(exportAudit.AuditData[nFingerCount].Image[0].Data, row * width, bitmapData.Scan0 + row * bitmapData.Stride, width);
                                }
                                bitmap.UnlockBits(bitmapData);

                                // Set the palette to grey
                                ColorPalette pal = bitmap.Palette;
                                // An 8bpp indexed bitmap has 256 palette entries, and mapping
                                // index i to (i,i,i) makes each pixel byte a grey level.
                                for (int i = 0; i < 256; i++)
                                {
                                    pal.Entries[i] = Color.FromArgb(i, i, i);
                                }
                                bitmap.Palette = pal;

                                // completed is set before the callbacks run, so an operator
                                // calling IsRunning from inside them already sees the helper as
                                // finished.
                                completed = true;
                                status = (int)nRet;
                                // The image is delivered before completion, and the success
                                // completion carries no message.
                                readerOperator.OnHelperImageCaptured(this, bitmap);
                                readerOperator.OnHelperComplete(this, true, null);
                                return;
                            }
                        }
                    }

                    // Reached when opening, capturing or exporting fails; nRet holds the code of
                    // whichever step failed.
                    completed = true;
                    status = (int)nRet;
                    readerOperator.OnHelperComplete(this, false, nRet + ": " + NBioAPI.Error.GetErrorDescription(nRet));
                }
                catch (Exception exception)
                {
                    // status keeps its previous value here; only completed marks the end.
                    completed = true;
                    readerOperator.OnHelperError(this, exception);
                }
            });
        }

        #endregion


        #region Mandatory

        public Boolean checkInteracting()
        {
            return interacting;
        }

        public Boolean checkCompleted()
        {
            return completed;
        }

        public int checkStatus()
        {
            return status;
        }

        #endregion


        #region Interface

        bool ReaderHelperInterface.Abort()
        {
            // Closes the device passed as 255 and leaves completed untouched, so IsRunning stays
            // true until the capture task finishes on its own.
            nbioAPI.CloseDevice(255);
            return true;
        }

        bool ReaderHelperInterface.IsRunning()
        {
            return !completed;
        }

        #endregion


        #region Static

        public static ReaderInformation? IsAvailable()
        {
            // Only the device count is used: Connected is true when at least one device is listed,
            // and the return code is not checked.
            new NBioAPI().EnumerateDevice(out uint nCount, out _, out _);
            return new ReaderInformation { Connected = nCount > 0, Manufacturer = "NITGEN", Model = "UNKNOW", Engine = ReaderInformation.COMPUTE_ENGINE.NITGEN };
        }

        #endregion
    }

    #endregion
}
