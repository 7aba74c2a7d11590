/*
 * Declares two plain data holders for logging: one carries an application name, the other a
 * request's path, status, report code and exception text.
 */
#region Imports

using Serilog;

#endregion

namespace app_biometrics_processor.Log
{
    #region Classes

    internal class LogData
    {
        public string? application { get; set; }
    }

    public class ExceptionData
    {
        public string? Path { get; set; }
        public int Status { get; set; }
        public string? ReportCode { get; set; }
        public string? Exception { get; set; }
    }

    #endregion
}
