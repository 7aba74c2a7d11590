/*
 * Names three log kinds: information, error and verbose.
 */
namespace app_biometrics_processor.Log
{
    public enum LogTypes
    {
        INFORMATION, ERROR, VERBOSE
    }
}
