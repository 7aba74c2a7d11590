/*
 * Checks that a line logged through Program.DoLog, and the line written when an HTTP request is
 * handled, both reach the log endpoint configured in URLCollection.LOG_WELVAZA. The test saves a
 * user GUID, points the endpoint at the harness vendor server and starts the logger by reflection.
 * It then logs, sends a request and closes the logger before reading log.jsonl back.
 */
using System.Text;
using System.Text.Json;
using app_biometrics_processor.Connection;
using Xunit;
using static app_biometrics_bridge.Tests.Harness;

namespace app_biometrics_bridge.Tests
{
    public class LoggingTests
    {
        public LoggingTests() => Init();

        [Fact]
        public void Log_lines_reach_the_log_endpoint_with_credentials_and_application_headers()
        {
            var guid = Guid.NewGuid();
            new Program.UserSettings { Guid = guid }.Save();
            URLCollection.LOG_WELVAZA.URL = VendorUrl("log");
            URLCollection.LOG_WELVAZA.USER = "log.user";
            URLCollection.LOG_WELVAZA.KEY = "log.key";

            CallProgram("initializeLogger");
            try
            {
                Program.DoLog(app_biometrics_processor.Log.LogTypes.INFORMATION, "Initialized Application {@App}", Program.appInfo);
                Http.GetAsync("Information").Result.Dispose();
            }
            finally
            {
                // This sits in finally so the sink is flushed and closed even if logging or the
                // request throws; without it, batches still buffered would be missing from
                // log.jsonl.
                Serilog.Log.CloseAndFlush();
            }

            var batches = File.ReadAllLines(Path.Combine(VendorData, "log.jsonl")).Select(t => JsonDocument.Parse(t).RootElement).ToArray();
            // The bodies of all batches are joined because the two expected messages may land in
            // the same batch or in different ones.
            var body = string.Concat(batches.Select(t => t.GetProperty("body").GetString()));
            Assert.Contains("Initialized Application", body);
            Assert.Contains("Request concluded at", body);
            Assert.All(batches.Select(t => t.GetProperty("headers")), headers =>
            {
                // Basic authentication is Base64 of the ASCII text "user:key", built from the two
                // values set above.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("log.user:log.key")), headers.GetProperty("Authorization").GetString());
                Assert.Equal(Program.appInfo.AppName, headers.GetProperty("Application-Name").GetString());
                Assert.Equal("1.0.0.0", headers.GetProperty("Application-Version").GetString());
                Assert.Equal(Program.appInfo.System, headers.GetProperty("Application-Environment").GetString());
                Assert.Equal(guid.ToString(), headers.GetProperty("Client-Guid").GetString());
            });
        }
    }
}
