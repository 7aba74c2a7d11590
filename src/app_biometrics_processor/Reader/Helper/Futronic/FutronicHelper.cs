#region Imports

using app_biometrics_application.Validator;
using app_biometrics_processor.Models;

using System.Security.Cryptography;
using System.Diagnostics;
using app_biometrics_application.Reader;

using Futronic.SDKHelper;

#endregion

namespace app_biometrics_processor.Reader.Helper.Futronic
{
    #region Helper

    /// <summary>
    /// Runs one Futronic enrollment per instance, started from the constructor. Results reach the
    /// ValidationOperator only through its callbacks, so callers poll the check methods or wait for
    /// those callbacks.
    /// </summary>
    public class FutronicHelper : ReaderHelperInterface
    {
        #region Properties and Imports

        /// <summary>
        /// Shared by all instances. Creating a helper disposes the previous helper's enrollment, so
        /// the newest helper takes over the device.
        /// </summary>
        private static FutronicEnrollment? sdkOperator;
        // This helper's own enrollment: by the time it completes, sdkOperator may hold the next helper's.
        private FutronicEnrollment? enrollment;

        private ValidationOperator readerOperator;

        private bool completed = false;
        private bool interacting = false;
        private int status;
        private FTR_PROGRESS? progress = null;

        #endregion

        #region Futronic

        public FutronicHelper(ValidationOperator readerOperator)
        {
            this.readerOperator = readerOperator;

            if(sdkOperator != null)
            {
                // Dispose errors are ignored so that a failed cleanup of the old enrollment does
                // not stop the new one from starting.
                try
                {
                    sdkOperator.Dispose();
                }
                catch { }
            }

            // THIS IS NOT SUPOSED TO WORK FOR VERIFICATION AND IDENTIFICATION
            // IN CASE THIS IS RUN ON SOME WORK FOR IDENTIFICATION AND VERIFICATION,
            // SEE FUTRONIC SDK 

            sdkOperator = new FutronicEnrollment()
            {
                FakeDetection = false, // Defines whether the Fake Detection behavior is enabled true or not false.
                FFDControl = true, // Defines whether the Fake Finger Detection behavior is activated true to implement the FFD security control or not false.
                FARN = 166, // Defines a required FAR, expressed as 1 in FARN:1
                MIOTControlOff = false, // Defines whether the Matching On TheDevice behavior is activated true to implement the MIOT or not false.
                MaxModels = 1, // Defines maximum number of fingerprint templates to be enrolled.
                Version = VersionCompatible.ftr_version_compatible, // Defines whether compatibility with other vendorsdevice is required true or not false.
            };

            enrollment = sdkOperator;
            // All handlers are attached before Enrollment() starts, so early events already reach
            // this instance.
            sdkOperator.OnEnrollmentComplete += new OnEnrollmentCompleteHandler(OnEnrollmentComplete); // Defines the enrollment completion event
            sdkOperator.OnPutOn += new OnPutOnHandler(OnPutOn); // Defines the put-on event that occurs when a finger is placed on the fingerprint device.
            sdkOperator.OnTakeOff += new OnTakeOffHandler(OnTakeOff); // Defines the take-off event that occurs when a finger is removed from the fingerprint device.
            sdkOperator.UpdateScreenImage += new UpdateScreenImageHandler(UpdateScreenImage); // Defines the event for updating the fingerprint image.

            sdkOperator.Enrollment();
        }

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

        public FTR_PROGRESS? checkProgress()
        {
            return progress;
        }

        #endregion


        #region Private

        /// <summary>
        /// completed is set before the operator is notified, so IsRunning already reports false
        /// inside OnHelperComplete. The message joins the return code and the SDK text as
        /// "&lt;code&gt;: &lt;text&gt;".
        /// </summary>
        private void OnEnrollmentComplete(bool bSuccess, int nRetCode)
        {
            completed = true;

            string message = FutronicSdkBase.SdkRetCode2Message(nRetCode);
            status = nRetCode;
            readerOperator.OnHelperComplete(this, bSuccess, nRetCode + ": " + message);

            try
            {
                // Errors are swallowed because the result has already been reported.
                enrollment?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// OnPutOn and OnTakeOff toggle interacting, which lets a poller see whether a finger is on
        /// the device.
        /// </summary>
        private void OnPutOn(FTR_PROGRESS progress)
        {
            interacting = true;
            this.progress = progress;

            Trace.WriteLine(progress.dwSize + " x " + progress.dwTotal + " x " + progress.dwCount + " x " + progress.bIsRepeated);
            readerOperator.OnHelperStatusChange(this);
        }

        private void OnTakeOff(FTR_PROGRESS progress)
        {
            interacting = false;
            this.progress = progress;

            Trace.WriteLine(progress.dwSize + " x " + progress.dwTotal + " x " + progress.dwCount + " x " + progress.bIsRepeated);
            readerOperator.OnHelperStatusChange(this);
        }

        private void UpdateScreenImage(System.Drawing.Bitmap bitmap)
        {
            readerOperator.OnHelperImageCaptured(this, bitmap);
        }

        #endregion


        #region Interface

        /// <summary>
        /// Marks the helper completed at once and disposes in the background, so the caller never
        /// waits on the SDK. IsRunning turns false immediately, and the method always returns true.
        /// </summary>
        bool ReaderHelperInterface.Abort()
        {
            completed = true;
            Task.Run(() =>
            {
                try
                {
                    enrollment?.Dispose();
                }
                catch(Exception ex) { }
            });

            return true;
        }

        bool ReaderHelperInterface.IsRunning()
        {
            return !completed;
        }

        #endregion


        #region Static

        /// <summary>
        /// Never returns null. If creating and disposing an enrollment succeeds, the reader is
        /// reported as connected with model "UNKNOW".
        /// </summary>
        public static ReaderInformation? IsAvailable()
        {
            var sdkOperator = new FutronicEnrollment()
            {
                FakeDetection = false, // Defines whether the Fake Detection behavior is enabled true or not false.
                FFDControl = true, // Defines whether the Fake Finger Detection behavior is activated true to implement the FFD security control or not false.
                FARN = 166, // Defines a required FAR, expressed as 1 in FARN:1
                MIOTControlOff = false, // Defines whether the Matching On TheDevice behavior is activated true to implement the MIOT or not false.
                MaxModels = 1, // Defines maximum number of fingerprint templates to be enrolled.
                Version = VersionCompatible.ftr_version_compatible, // Defines whether compatibility with other vendorsdevice is required true or not false.
            };

            sdkOperator.Dispose();

            return new ReaderInformation { Connected = true, Manufacturer = "FUTRONIC", Model = "UNKNOW", Engine = ReaderInformation.COMPUTE_ENGINE.FUTRONICS };
        }

        #endregion
    }

    #endregion
}
