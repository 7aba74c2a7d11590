/*
 * Sends requests to the server that Init leaves listening on ServerPort. The tests check the root
 * reply and its ReportCode header, a second bind to that port, the Information report of app
 * version and rated readers, and the saving of a multipart upload by Pretend. Readers set up with
 * the Readers helper stand in for attached hardware.
 */
using System.Net;
using System.Net.Http.Headers;
using app_biometrics_application.Reader;
using app_biometrics_processor;
using Xunit;
using static app_biometrics_bridge.Tests.Harness;

namespace app_biometrics_bridge.Tests
{
    public class ServerTests
    {
        public ServerTests() => Init();

        [Fact]
        public void Root_answers_Ok_with_a_report_code()
        {
            using var response = Http.GetAsync("").Result;
            Assert.Equal("Ok", response.Content.ReadAsStringAsync().Result);
            // ReportCode must hold exactly one value, and that value must parse as a GUID.
            Assert.True(Guid.TryParse(response.Headers.GetValues("ReportCode").Single(), out _));
        }

        [Fact]
        public void Start_fails_on_a_port_already_in_use()
        {
            // Init already has a server on ServerPort, so a second Start there must throw;
            // ThrowsAny accepts any exception type.
            Assert.ThrowsAny<Exception>(() => new Server(Program.GetAppInformation, Program.DoLog, new ReaderManager()).Start(ServerPort));
        }

        [Fact]
        public void Information_rates_the_readers_by_the_bundled_list()
        {
            // Only two readers are expected. The 1234 reader is left out, while the 0A86 reader
            // with the unlisted product 0099 is still reported, unidentified, under its
            // manufacturer with its productId.
            Readers(FutronicReader, ("0A86", "0099"), ("1234", "0001"));

            var (status, json) = Send(HttpMethod.Get, "Information");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("1.0.0.0", json.GetProperty("appInformation").GetProperty("version").GetString());
            var readers = json.GetProperty("readerInformation").EnumerateArray().ToArray();
            Assert.Equal(2, readers.Length);
            Assert.Equal(("Futronic", "FS80H", true, 3), (readers[0].GetProperty("manufacturer").GetString(), readers[0].GetProperty("model").GetString(), readers[0].GetProperty("identified").GetBoolean(), readers[0].GetProperty("compatibility").GetInt32()));
            Assert.Equal(("Nitgen", "Unknown device", false, "PID_0099"), (readers[1].GetProperty("manufacturer").GetString(), readers[1].GetProperty("model").GetString(), readers[1].GetProperty("identified").GetBoolean(), readers[1].GetProperty("productId").GetString()));
        }

        [Fact]
        public void Pretend_saves_the_uploaded_file()
        {
            // The name gets a new GUID each run, so the saved file cannot clash with one left by
            // an earlier run.
            var name = $"pretend-{Guid.NewGuid():N}.txt";
            Directory.CreateDirectory(Path.Combine("C:", "test")); // C:\test\ as MONO_IOMAP maps it, made as the start command makes it
            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(new byte[] { 1, 2, 3 });
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The upload is sent as the form part named "file", with the generated name as its
            // file name; the server must store it under C:\test\ with the same bytes.
            form.Add(file, "file", name);

            using var response = Http.PostAsync("Pretend", form).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var saved = Path.Combine("C:\\test\\", name);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saved));
            File.Delete(saved);
        }
    }
}
