/*
 * Declares five reader compatibility states, from UNKNOW, the first and default value, to
 * NOT_COMPATIBLE.
 */
using app_biometrics_application.Reader.ReaderData;
using app_biometrics_processor.Models;
using static app_biometrics_application.Reader.ReaderData.CompatibilityData;

namespace app_biometrics_application.Reader
{
    public enum READER_COMPATIBILITY
    {
        UNKNOW, COMPATIBLE, OUTDATED, NOT_TESTED, NOT_COMPATIBLE
    }

}
