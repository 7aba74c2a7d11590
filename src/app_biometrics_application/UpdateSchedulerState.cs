/*
 * Holds shared flags for an update scheduler; DoneProcessing clears the processing flag, pending
 * version and callback, but leaves running unchanged.
 */
using app_biometrics_application.UserInterface;

namespace app_biometrics_application
{
    public class UpdateSchedulerState
    {
        public bool running = true;
        public bool processing = false;
        public string? version = null;
        public UpdaterInterface.UpdateCallback? callback = null;

        public void DoneProcessing()
        {
            processing = false;
            version = null;
            callback = null;
        }
    }
}
