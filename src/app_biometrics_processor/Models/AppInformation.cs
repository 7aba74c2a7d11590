/*
 * Defines the payload of the information endpoint: application details plus an array of reader
 * descriptions. Each reader description records its SDK engine and compatibility level, and can
 * reduce them to a READER_COMPATIBILITY verdict.
 */
#region Imports

using app_biometrics_application.Reader;
using static app_biometrics_processor.Models.ReaderInformation;

#endregion

namespace app_biometrics_processor.Models
{
    public class AppInformation
    {
        public string? Version { get; set; }
        public string? AppName { get; set; }
        public string? System { get; set; }
    }

    /// <summary>
    /// Both members are null when Server has no app-information delegate or reader manager
    /// registered, since its accessors use null-conditional calls.
    /// </summary>
    public class EnvironmentDetails
    {
        public AppInformation? AppInformation { get; set; }
        public ReaderInformation[]? ReaderInformation { get; set; }
    }

    public class ReaderInformation
    {
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";
        public bool Connected { get; set; }
        public bool Identified { get; set; }
        public COMPUTE_ENGINE Engine { get; set; }
        public ENGINE_COMPATIBILITY Compatibility { get; set; }

        public string ProductId { get; set; } = "";
        public string VendorId { get; set; } = "";

        public enum COMPUTE_ENGINE
        {
            UNKNOWN,
            FUTRONICS,
            NITGEN
        };

        public enum ENGINE_COMPATIBILITY
        {
            /// <summary>
            /// LEGACY_DEVICE is pinned to -1, so the members after it count up from zero, with
            /// UNCERTAIN as 0.
            /// </summary>
            LEGACY_DEVICE = -1,
            UNCERTAIN,
            MANUFACTURER,
            OUTDATED,
            DEVICE
        };
        
        /// <summary>
        /// Checks run in order and the first match wins, so a legacy device or an unknown engine
        /// gives NOT_COMPATIBLE even when Compatibility is DEVICE. For example, engine NITGEN with
        /// UNCERTAIN and Identified true gives NOT_TESTED, and the same reader with Identified
        /// false falls through to UNKNOW.
        /// </summary>
        public READER_COMPATIBILITY checkCompatibility()
        {
            if(Compatibility == ENGINE_COMPATIBILITY.LEGACY_DEVICE || Engine == COMPUTE_ENGINE.UNKNOWN)
            {
                return READER_COMPATIBILITY.NOT_COMPATIBLE;
            }
            else if(Compatibility == ENGINE_COMPATIBILITY.DEVICE)
            {
                return READER_COMPATIBILITY.COMPATIBLE;
            }
            else if (Compatibility == ENGINE_COMPATIBILITY.OUTDATED)
            {
                return READER_COMPATIBILITY.OUTDATED;
            }
            else if (Identified || Compatibility == ENGINE_COMPATIBILITY.MANUFACTURER)
            {
                return READER_COMPATIBILITY.NOT_TESTED;
            }
            else
            {
                return READER_COMPATIBILITY.UNKNOW;
            }
        }
    }
}
