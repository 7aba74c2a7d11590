/*
 * Gathers fixed endpoint strings for the biometric API, the versioning checks and logging, plus
 * the log user and key. The fields are public, static and not readonly, so any code may reassign
 * them.
 */
namespace app_biometrics_processor.Connection
{
    public static class URLCollection
    {
        public static string FINGER_BIO_API = "https://biometry.vendor.example:443/development/finger";

        public static string COMPATIBILITY_DATA_URL = "https://vendor.example/control/versioning?application=biometric-middleware-data";
        public static string APP_UPDATER_URL = "https://vendor.example/control/versioning?application=biometric-middleware";

        public static class LOG_WELVAZA
        {
            public static string URL = "https://log.vendor.example:8080";
            public static string USER = "log.user";
            public static string KEY = "<LOG_KEY>";
        }
    }
}
