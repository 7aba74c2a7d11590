/*
 * Contract for a reader helper that can be aborted and queried for activity.
 */
namespace app_biometrics_processor.Reader.Helper
{
    public interface ReaderHelperInterface
    {
        bool Abort();
        bool IsRunning();
    }
}
