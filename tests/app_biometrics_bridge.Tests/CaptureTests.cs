/*
 * Drives the running server end to end over HTTP: most tests start Register or Validate sessions,
 * put finger images in place with Harness.Finger, and poll Check/{session} through WaitStatus
 * until the expected status appears. xUnit makes a fresh instance for each test, so the
 * constructor and Dispose wrap every test and restore the image folder, the single listed reader,
 * FINGER_BIO_API and the compatibility cache. Tests run one at a time. The queue, abort and force
 * tests rely on a second Validate answering QUEUED while the first is still capturing. A few tests
 * call HttpConnection, the reader helpers or ReaderHandler directly instead of going through HTTP.
 */
using System.Net;
using System.Text.Json;
using app_biometrics_application.Connection;
using app_biometrics_application.Reader.ReaderData;
using app_biometrics_application.Validator;
using app_biometrics_processor.Connection;
using app_biometrics_processor.Handlers;
using app_biometrics_processor.Reader.Helper;
using app_biometrics_processor.Reader.Helper.Futronic;
using app_biometrics_processor.Reader.Helper.Nitgen;
using Xunit;
using static app_biometrics_bridge.Tests.Harness;

namespace app_biometrics_bridge.Tests
{
    public class CaptureTests : IDisposable
    {
        /// <summary>
        /// Status codes as the server reports them in the body's status field; the tests only
        /// compare them for equality.
        /// </summary>
        const int QUEUED = 1003, REGISTERED = 4101, VALIDATED = 5101, NO_MATCH = -5001, API_ERROR = -6001, ABORTED = -3001, QUEUE_FULL = -1003, COMPUTE_ENGINE_NOT_FOUND = -1001;

        public CaptureTests()
        {
            // Init does nothing itself, but calling it forces Harness's static constructor, which
            // starts both servers, to run before this test uses them.
            Init();
            // Removes images left by an earlier test, so file counts and captures start from an
            // empty folder.
            ClearFingers();
            // Every test begins with exactly one reader listed; tests that need another kind, or
            // none, call Readers again.
            Readers(FutronicReader);
            URLCollection.FINGER_BIO_API = VendorUrl("development/finger");
        }

        public void Dispose()
        {
            // Undoes what single tests change: the error test points FINGER_BIO_API elsewhere, and
            // the engines test writes a cached list that ResetCompatibilityData deletes before
            // reloading.
            ClearFingers();
            URLCollection.FINGER_BIO_API = VendorUrl("development/finger");
            ResetCompatibilityData();
        }

        /// <summary>
        /// Register and Validate answer 200 even when the capture cannot go ahead, for example with
        /// QUEUE_FULL or COMPUTE_ENGINE_NOT_FOUND in the body, so callers check the JSON status
        /// rather than the HTTP code.
        /// </summary>
        private static JsonElement Start(string operation, object request)
        {
            var (status, json) = Send(HttpMethod.Post, operation, request);
            Assert.Equal(HttpStatusCode.OK, status);
            return json;
        }

        private static string Session(JsonElement response) => response.GetProperty("session").GetString()!;

        private static void Register(string token)
        {
            var session = Session(Start("Register", new { token }));
            Finger();
            // The second image is placed only after Check counts the first capture, so the two
            // fingers are offered one after the other and not together.
            Assert.True(WaitFor(() => Send(HttpMethod.Get, "Check/" + session).Json.GetProperty("templateCaptured").GetInt32() == 1));
            Finger();
            Assert.Equal(2, WaitStatus(session, REGISTERED).GetProperty("templateCaptured").GetInt32());
        }

        [Fact]
        public void Register_takes_two_captures_on_a_Futronic_reader()
        {
            // A new token per run keeps this registration apart from those of other tests.
            Register("register-" + Guid.NewGuid());
        }

        [Fact]
        public void Validate_on_a_Nitgen_reader_matches_only_the_registered_finger()
        {
            var token = "validate-" + Guid.NewGuid();
            Register(token);
            // The token is registered on FutronicReader, then only NitgenReader is listed, so
            // validation runs on a different reader kind than registration did.
            Readers(NitgenReader);

            var matching = Start("Validate", new { token, uid = new[] { "u1" } });
            // Validate answers before any finger is placed, with completed still false.
            Assert.False(matching.GetProperty("completed").GetBoolean());
            Finger();
            // Finger() without other repeats the registered image, so it matches; result is a JSON
            // string checked for its match flag.
            Assert.Contains("\"match\":true", WaitStatus(Session(matching), VALIDATED).GetProperty("result").GetString());

            var other = Session(Start("Validate", new { token, uid = new[] { "u1" } }));
            // The other image gives NO_MATCH, and the answer's resultStatus is kept on the
            // session.
            Finger(other: true);
            Assert.Equal(202, WaitStatus(other, NO_MATCH).GetProperty("resultStatus").GetInt32());
        }

        [Fact]
        public void Check_shows_the_running_capture_then_its_result()
        {
            // The token check is never registered here, so the finger below ends in NO_MATCH.
            var session = Session(Start("Validate", new { token = "check", uid = new[] { "u1" } }));

            var running = Send(HttpMethod.Get, "Check/" + session).Json;
            Assert.False(running.GetProperty("completed").GetBoolean());
            // Before any finger the status lies somewhere from 1001 to 3001 inclusive; the exact
            // step is not pinned down.
            Assert.InRange(running.GetProperty("status").GetInt32(), 1001, 3001);

            Finger();
            Assert.True(WaitStatus(session, NO_MATCH).GetProperty("completed").GetBoolean());
            // An unknown session answers 204 with an empty body, not an error.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "Check/unknown").Status);
        }

        [Fact]
        public void Abort_stops_the_capture_and_a_later_finger_changes_nothing()
        {
            var session = Session(Start("Validate", new { token = "abort", uid = new[] { "u1" } }));

            var (status, aborted) = Send(HttpMethod.Delete, "Abort/" + session);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(ABORTED, aborted.GetProperty("status").GetInt32());
            // The image placed after the abort is still the only file half a second later, which
            // shows that no capture took it up.
            Finger();
            Thread.Sleep(500);
            Assert.Single(Directory.GetFiles(ImageDir));
            // The session stays known and keeps ABORTED instead of moving on to a result.
            Assert.Equal(ABORTED, Send(HttpMethod.Get, "Check/" + session).Json.GetProperty("status").GetInt32());
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "Abort/unknown").Status);
        }

        [Fact]
        public void An_error_answer_of_the_API_is_API_ERROR()
        {
            // A path the vendor server does not serve makes the API answer 404, which ends up in
            // resultStatus next to API_ERROR.
            URLCollection.FINGER_BIO_API = VendorUrl("development/missing");
            var session = Session(Start("Validate", new { token = "error", uid = new[] { "u1" } }));
            Finger();
            Assert.Equal(404, WaitStatus(session, API_ERROR).GetProperty("resultStatus").GetInt32());

            URLCollection.FINGER_BIO_API = "http://localhost:1/development/finger"; // nothing listens there
            var unreachable = Session(Start("Validate", new { token = "error", uid = new[] { "u1" } }));
            Finger();
            // With no HTTP answer at all there is no status code, so resultStatus is JSON null
            // while status is still API_ERROR.
            Assert.Equal(JsonValueKind.Null, WaitStatus(unreachable, API_ERROR).GetProperty("resultStatus").ValueKind);
        }

        [Fact]
        public void HttpConnection_sends_a_PATCH_request()
        {
            // The parser callback runs on another thread, so the test blocks on the event for up
            // to ten seconds before reading status.
            HttpStatusCode? status = null;
            using var answered = new ManualResetEventSlim();
            HttpConnection.Send(VendorUrl("log"), new() { method = HttpConnection.Methods.PATCH, responseParser = (request, code, response) => { status = code; answered.Set(); } });

            Assert.True(answered.Wait(10000));
            Assert.Equal(HttpStatusCode.NotFound, status); // VendorServer takes only POST there
        }

        /// <summary>Lifts a finger for the running request, then checks that the next one starts at once and ends.</summary>
        private static void FinishThenStartTheNext(string running, object request)
        {
            Finger();
            WaitStatus(running, NO_MATCH);
            var next = Start("Validate", request);
            // A status other than QUEUED shows that nothing is left ahead of the new request once
            // the running one has ended.
            Assert.NotEqual(QUEUED, next.GetProperty("status").GetInt32());
            Finger();
            WaitStatus(Session(next), NO_MATCH);
        }

        [Fact]
        public void An_aborted_queued_request_is_never_started_and_the_queue_moves_on()
        {
            var request = new { token = "queued-abort", uid = new[] { "u1" } };
            var first = Session(Start("Validate", request));
            var queued = Session(Start("Validate", request));
            // Aborting the second request while it waits must free its place, which
            // FinishThenStartTheNext checks by expecting the next request to start without
            // queuing.
            Assert.Equal(ABORTED, Send(HttpMethod.Delete, "Abort/" + queued).Json.GetProperty("status").GetInt32());

            FinishThenStartTheNext(first, request);
        }

        [Fact]
        public void When_the_first_engine_fails_the_next_captures_and_the_queue_moves_on()
        {
            // The cached list ranks VID_1111 with Engine 2 and VID_1491 with Engine 1, and
            // Init(true) loads it; Dispose deletes it again.
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(Path.Combine(CacheDir, "9.0.xml"), CompatibilityList("9.0",
                "<Manufacturer VID=\"VID_1111\" Name=\"Nitgen OEM\" Engine=\"2\" /><Manufacturer VID=\"VID_1491\" Name=\"Futronic\" Engine=\"1\" />",
                "<ReaderDevice VID=\"VID_1111\" PID=\"PID_0001\" Compatibility=\"1.0.0.0\" />"));
            CompatibilityData.Init(true);
            Readers(("1111", "0001"), FutronicReader); // the Nitgen engine comes first and finds no Nitgen device
            var request = new { token = "engines", uid = new[] { "u1" } };

            var first = Session(Start("Validate", request));
            // The first session still reaches NO_MATCH, so the capture moved on to the engine that
            // found its device, and the queue is free afterwards.
            FinishThenStartTheNext(first, request);
        }

        [Fact]
        public void A_helper_stops_running_when_its_capture_ends_fails_or_is_aborted()
        {
            // The operator is built directly and never goes through the server; each helper below
            // starts on construction and is ended by a finger, by an empty device list or by
            // Abort.
            var unstarted = new ValidationOperator(ValidationOperator.REQUEST_OPERATION.VALIDATE, "t", new[] { "u1" }, "helpers");
            Readers(NitgenReader);
            ReaderHelperInterface captured = new NitgenHelper(unstarted);
            Finger();
            Assert.True(WaitFor(() => !captured.IsRunning()));

            Readers();
            ReaderHelperInterface failed = new FutronicHelper(unstarted);
            // With no reader listed, the FutronicHelper fails and stops without any finger.
            Assert.True(WaitFor(() => !failed.IsRunning()));

            Readers(FutronicReader);
            ReaderHelperInterface aborted = new FutronicHelper(unstarted);
            aborted.Abort();
            // Checked once without polling, so Abort must stop the helper before it returns.
            Assert.False(aborted.IsRunning());
        }

        [Fact]
        public void Requests_queue_behind_the_running_one_up_to_ten_and_force_takes_over()
        {
            var request = new { token = "queue", uid = new[] { "u1" } };
            var first = Session(Start("Validate", request));
            var second = Start("Validate", request);
            // While first is capturing, the next request is held with status QUEUED.
            Assert.Equal(QUEUED, second.GetProperty("status").GetInt32());

            Finger();
            WaitStatus(first, NO_MATCH);
            // Once first ends, second leaves the queue on its own, with no further call.
            Assert.True(WaitFor(() => Send(HttpMethod.Get, "Check/" + Session(second)).Json.GetProperty("status").GetInt32() != QUEUED));

            // With second running, nine more fill the queue to ten requests held in all, so the
            // next Validate gets QUEUE_FULL.
            var queued = Enumerable.Range(0, 9).Select(_ => Session(Start("Validate", request))).ToArray();
            Assert.Equal(QUEUE_FULL, Start("Validate", request).GetProperty("status").GetInt32());

            // force = true starts right away despite the full queue and aborts second and all nine
            // waiting requests.
            var forced = Start("Validate", new { token = "queue", uid = new[] { "u1" }, force = true });
            Assert.NotEqual(QUEUED, forced.GetProperty("status").GetInt32());
            Assert.All(queued.Append(Session(second)), t => Assert.Equal(ABORTED, Send(HttpMethod.Get, "Check/" + t).Json.GetProperty("status").GetInt32()));
            Finger();
            WaitStatus(Session(forced), NO_MATCH);
        }

        [Fact]
        public void Requests_without_token_or_uid_are_refused_and_no_reader_is_reported()
        {
            // A missing uid, a uid list holding only an empty string, and a missing token are each
            // refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "Validate", new { token = "t" }).Status);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "Validate", new { token = "t", uid = new[] { "" } }).Status);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "Register", new { uid = new[] { "u1" } }).Status);

            // With no reader listed, the request is still accepted with 200 and the body's status
            // reports COMPUTE_ENGINE_NOT_FOUND.
            Readers();
            Assert.Equal(COMPUTE_ENGINE_NOT_FOUND, Start("Register", new { token = "t" }).GetProperty("status").GetInt32());
        }

        [Fact]
        public void History_keeps_the_newest_100_by_ProcessedAt()
        {
            // 101 sessions, one more than the history keeps; the index and a GUID make every name
            // unique.
            var sessions = Enumerable.Range(0, 101).Select(i => "history-" + i + "-" + Guid.NewGuid()).ToArray();
            foreach (var session in sessions)
            {
                var finished = new ValidationOperator(ValidationOperator.REQUEST_OPERATION.VALIDATE, "t", new[] { "u1" }, session);
                // Finishing each operator and passing it to ReaderHandler.OperatorFinished records
                // it with no capture at all; they finish in array order, so sessions[0] is the
                // oldest.
                finished.onFinish();
                ReaderHandler.OperatorFinished(finished);
            }

            // Only the oldest is dropped: Check no longer knows it, while all 100 later ones are
            // still found.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "Check/" + sessions[0]).Status);
            Assert.All(sessions.Skip(1), t => Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "Check/" + t).Status));
        }
    }
}
