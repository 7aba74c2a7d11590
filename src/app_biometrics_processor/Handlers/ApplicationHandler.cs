/*
 * Answers the information endpoint with one OK result that pairs the application details with the
 * reader list, both read through Server's static accessors.
 */
#region Imports

using app_biometrics_processor.Models;
using Microsoft.AspNetCore.Http;

#endregion

namespace app_biometrics_processor.Handlers
{
    public static class ApplicationHandler
    {
        #region Endpoint methods

        internal static IResult Check()
        {
            return Results.Ok(new EnvironmentDetails()
            {
                AppInformation = Server.GetAppInformation(),
                ReaderInformation = Server.GetReaderInformation()
            });
        }

        #endregion
    }
}
