/*
 * Default foreground and background colors as six-hex-digit strings without '#'.
 */
namespace app_biometrics_processor.Reader
{
    public static class DefaultReaderParameters
    {
        public const string FOREGROUND_COLOR = "FFFFFF";
        public const string BACKGROUND_COLOR = "000000";
    }
}
