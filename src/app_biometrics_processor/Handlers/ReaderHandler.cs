/*
 * Serves HTTP handlers that start, poll and abort reader operations, each run by a
 * ValidationOperator keyed by its session. Started operators sit in Pipeline; when one finishes or
 * fails, its callback logs and calls OperatorFinished, which moves its final response into
 * RequestHistory and trims that history. Status and abort lookups check Pipeline first and fall
 * back to RequestHistory, so a session stays answerable after it ends.
 */
using app_biometrics_processor.Reader;
using app_biometrics_application.Validator;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using app_biometrics_processor.Log;

namespace app_biometrics_processor.Handlers
{
    public static class ReaderHandler
    {
        /// <summary>
        /// Operators started and not yet finished or removed, shared by all requests, hence the
        /// concurrent dictionary.
        /// </summary>
        private static ConcurrentDictionary<String, ValidationOperator> Pipeline = new ConcurrentDictionary<String, ValidationOperator>();
        /// <summary>
        /// Final response snapshots of finished sessions, kept near 100 entries by
        /// ProcessHistorySize.
        /// </summary>
        private static ConcurrentDictionary<String, ReaderHandlerResponse> RequestHistory = new ConcurrentDictionary<String, ReaderHandlerResponse>();

        /// <summary>
        /// Register and Validate differ only in the operation passed on; a missing body gives 400
        /// before ProcessRequest runs its own checks.
        /// </summary>
        internal static IResult Register(HttpContext context, [FromBody] ReaderHandlerRequest? request)
        {
            if (request == null)
            {
                return Results.BadRequest();
            }

            return ProcessRequest(context, request, ValidationOperator.REQUEST_OPERATION.REGISTER);
        }

        internal static IResult Validate(HttpContext context, [FromBody] ReaderHandlerRequest? request)
        {
            if (request == null)
            {
                return Results.BadRequest();
            }

            return ProcessRequest(context, request, ValidationOperator.REQUEST_OPERATION.VALIDATE);
        }

        /// <summary>
        /// A session still in Pipeline reports its operator's live response, a finished one its
        /// stored record, and an unknown one 204 No Content.
        /// </summary>
        internal static IResult CheckStatus(string? session)
        {
            if (session == null || session.Length == 0)
            {
                return Results.BadRequest();
            }

            ValidationOperator? validationOperator;
            if (Pipeline.TryGetValue(session, out validationOperator) && validationOperator != null)
            {
                return Results.Ok(validationOperator.ReaderHandlerResponse());
            }

            ReaderHandlerResponse? requestHistoryRecord = null;
            if (RequestHistory.TryGetValue(session, out requestHistoryRecord) && requestHistoryRecord != null)
            {
                return Results.Ok(requestHistoryRecord);
            }

            return Results.NoContent();
        }

        internal static IResult Abort(string? session)
        {
            if (session == null || session.Length == 0)
            {
                return Results.BadRequest();
            }

            Server.GetLogger()(LogTypes.INFORMATION, "Validate requested @{request}", new { request = session });

            ValidationOperator? validationOperator;
            ReaderHandlerResponse? requestHistoryRecord = null;
            if (Pipeline.TryGetValue(session, out validationOperator) && validationOperator != null)
            {
                // The response is captured right after the stop request and before the wait below,
                // so it may show the state before the operator stopped.
                validationOperator.Abort(false);
                requestHistoryRecord = validationOperator.ReaderHandlerResponse();
                DateTime abortRequestedAt = DateTime.Now;
                // Polls every 100 ms; past 5000 ms the caller gets 504 and the operator stays in
                // Pipeline, so later CheckStatus or Abort calls still find it.
                while (validationOperator.IsRunning())
                {
                    Thread.Sleep(100);
                    if ((DateTime.Now - abortRequestedAt).TotalMilliseconds > 5000)
                    {
                        return Results.Problem(new ProblemDetails { Status = 504, Detail = "Previously operation still running." });
                    }
                }
                // The finish callback may already have removed the session through
                // OperatorFinished; TryRemove then finds nothing.
                Pipeline.TryRemove(session, out validationOperator);
            }
            else
            {
                RequestHistory.TryGetValue(session, out requestHistoryRecord);
            }

            if (requestHistoryRecord != null)
            {
                return Results.Ok(requestHistoryRecord);
            }
            return Results.NoContent();
        }

        private static IResult ProcessRequest(HttpContext context, ReaderHandlerRequest? request, ValidationOperator.REQUEST_OPERATION operation)
        {
            // Since && binds tighter than ||, the Uid checks apply only to VALIDATE, which needs
            // at least one non-empty entry: Uid ["", null] gives 400, while REGISTER needs only a
            // Token.
            if (request == null || String.IsNullOrEmpty(request.Token) || operation == ValidationOperator.REQUEST_OPERATION.VALIDATE && (request.Uid == null || request.Uid.Length == 0 || !request.Uid.Where(t => { return !String.IsNullOrEmpty(t); }).Any()))
            {
                return Results.BadRequest();
            }

            // Each operator in Pipeline gets Abort(true), then the dictionary is emptied before
            // the new operator is built.
            if (request.Force)
            {
                foreach (KeyValuePair<String, ValidationOperator?> entry in Pipeline)
                {
                    entry.Value?.Abort(true);
                }
                Pipeline.Clear();
            }

            ValidationOperator validationOperator = new ValidationOperator(
                operation, 
                request.Token,
                request.Uid,
                context.Response.Headers["ReportCode"]);
            // start takes a finish callback, an error callback and the Force flag; its result,
            // compared with STARTED, decides whether the operator joins Pipeline.
            if (validationOperator.start(
                (validationOperator) =>
                {
                    // Logging reads the request context, which may be gone by the time the
                    // operator finishes; swallowing that failure lets OperatorFinished still run.
                    try
                    {
                        Server.GetLogger()(LogTypes.INFORMATION, "Request finished: {request}", new
                        {
                            request = context.Request.Path.ToString(),
                            responseStatus = context.Response.StatusCode,
                            reportGenerated = context.Response.Headers["ReportCode"],
                            state = validationOperator.GetStatus(),
                            stateName = validationOperator.GetStatusName(),
                            result = validationOperator.GetResult(),
                            resultStatus = validationOperator.GetResultStatus(),
                            StartedAt = validationOperator.StartedAt(),
                            ConcludedAt = validationOperator.ConcludedAt(),
                            Token = validationOperator.GetToken(),
                            UID = validationOperator.GetUID()
                        });
                    }
                    catch { }

                    OperatorFinished(validationOperator);
                },
                (validationOperator, exception) =>
                {
                    // As above: the request may have ended, and its context with it.
                    try
                    {
                        Server.GetLogger()(LogTypes.ERROR, "Request error: {Exception}", new {
                            request = context.Request.Path.ToString(),
                            responseStatus = context.Response.StatusCode,
                            reportGenerated = context.Response.Headers["ReportCode"],
                            Exception = exception.Message
                        });
                    }
                    catch { }

                    OperatorFinished(validationOperator);
                },
                request.Force)
                >= ValidationOperator.STARTED)
            {
                // TryAdd fails when the session key already exists; the new operator is then
                // aborted and the caller gets 500.
                if (Pipeline.TryAdd(validationOperator.GetSession(), validationOperator))
                {
                    return Results.Ok(validationOperator.ReaderHandlerResponse());
                }
                else
                {
                    validationOperator.Abort(false);
                    return Results.Problem(new ProblemDetails { Status = 500, Detail = "Error managing Pipeline" });
                }
            }
            else
            {
                // A start result below STARTED keeps the operator out of Pipeline, yet the caller
                // still gets its response with 200.
                return Results.Ok(validationOperator.ReaderHandlerResponse());
            }
        }

        /// <summary>
        /// Called from the operator's callbacks: stores the final response under the session, drops
        /// the session from Pipeline, then trims history.
        /// </summary>
        public static void OperatorFinished(ValidationOperator validationOperator)
        {
            ReaderHandlerResponse requestHistoryRecord = validationOperator.ReaderHandlerResponse();
            ReaderHandlerResponse? requestHistory;
            if (RequestHistory.TryGetValue(validationOperator.GetSession(), out requestHistory))
            {
                // TryUpdate replaces the record only if it still equals the one just read;
                // otherwise the stored record stays.
                RequestHistory.TryUpdate(validationOperator.GetSession(), requestHistoryRecord, requestHistory);
            }
            else
            {
                RequestHistory.TryAdd(validationOperator.GetSession(), requestHistoryRecord);
            }

            Pipeline.TryRemove(validationOperator.GetSession(), out _);

            ProcessHistorySize();
        }

        /// <summary>
        /// Once the count exceeds 100, removes one entry, the one with the earliest ProcessedAt, so
        /// 101 records become 100; records whose ProcessedAt is null sort first and go first.
        /// ToArray sorts a snapshot.
        /// </summary>
        public static void ProcessHistorySize()
        {
            if (RequestHistory.Count > 100)
            {
                string? oldestKey = RequestHistory.ToArray().OrderBy(t => { return t.Value?.ProcessedAt; }).Select(t => { return t.Key; }).FirstOrDefault();
                if (oldestKey != null)
                {
                    ReaderHandlerResponse? oldRecord;
                    RequestHistory.TryRemove(oldestKey, out oldRecord);
                }
            }
        }

        /// <summary>
        /// State snapshot returned by every endpoint and stored in RequestHistory; ProcessedAt
        /// orders history trimming.
        /// </summary>
        public class ReaderHandlerResponse
        {
            public string? Session { get; set; }
            public string? StatusName { get; set; }
            public string? Result { get; set; }
            public int? ResultStatus { get; set; }
            public READER_STATE Status { get; set; }
            public bool Completed { get; set; }
            public DateTime RequestedAt { get; set; }
            public DateTime? ProcessedAt { get; set; }
            public int TemplateSize { get; set; }
            public int? TemplateCaptured { get; set; }
        }

        /// <summary>
        /// Token is always required, Uid only for validation, and Force aborts running operators
        /// first.
        /// </summary>
        public class ReaderHandlerRequest
        {
            public bool Force { get; set; }
            public string? Token { get; set; }
            public string[]? Uid { get; set; }
        }
    }
}
