/*
 * Declares one method returning the reader devices currently found.
 */
using app_biometrics_processor.Models;

namespace app_biometrics_processor.Reader
{
    public interface ReaderManagerInterface
    {
        ReaderInformation[] GetDevices();
    }
}
