/*
 * Runs one fingerprint register or verify request from start to finish. It takes the compute
 * engines the server reports and waits its turn in a static queue shared by all operators. It then
 * drives a reader helper through the capture and posts the captured images with the token to the
 * biometric API. Only the operator at the head of the queue executes, and DequeueOperator hands
 * the turn to the next one. Helpers report back through the OnHelper methods, which act only while
 * the operator runs and the helper is its current one. A running request that ends calls onFinish,
 * which stamps the end time and calls the finish callback.
 */
using app_biometrics_application.Connection;
using app_biometrics_processor;
using app_biometrics_processor.Connection;
using app_biometrics_processor.Models;
using app_biometrics_processor.Reader;
using app_biometrics_processor.Reader.Helper;
using app_biometrics_processor.Reader.Helper.Futronic;
using app_biometrics_processor.Reader.Helper.Nitgen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace app_biometrics_application.Validator
{
    public class ValidationOperator
    {
        /// <summary>
        /// Shared by every operator: only the head may use a reader, and start refuses new work
        /// once 10 entries are waiting, unless the queue is cleared.
        /// </summary>
        private static ConcurrentQueue<ValidationOperator> concurrentQueue = new();

        /// <summary>
        /// The lowest state of a running capture: start results below it mean none is running.
        /// </summary>
        public const READER_STATE STARTED = READER_STATE.INITIALIZING;

        /// <summary>
        /// OnHelperError raises this before any check, so it also fires for a stale helper or a
        /// finished operator.
        /// </summary>
        public delegate void OperatorError(ValidationOperator validationOperator, Exception exception);
        public delegate void OperatorFinished(ValidationOperator validationOperator);

        /// <summary>
        /// Set in start only after its checks pass and cleared only by onFinish; every helper
        /// callback and the HTTP response handler ignore events while it is false.
        /// </summary>
        private bool isRunning = false;

        private readonly REQUEST_OPERATION operation;

        /// <summary>
        /// start proceeds only while this is IDDLE and nothing sets it back, so each instance runs
        /// once; ValidationError codes are cast into it.
        /// </summary>
        private READER_STATE status = READER_STATE.IDDLE;

        /// <summary>
        /// Engines are tried in order; ProcessRequest(true) advances the index when creating a
        /// helper throws.
        /// </summary>
        private ReaderInformation.COMPUTE_ENGINE[] compute_engines = Array.Empty<ReaderInformation.COMPUTE_ENGINE>();
        private int compute_engines_index = 0;

        private ReaderHelperInterface? readerHelper = null;

        /// <summary>
        /// Latest image from the current helper, moved into capturedTemplate only when that helper
        /// completes successfully.
        /// </summary>
        private Bitmap? currentTemplate = null;
        /// <summary>
        /// Empty until start sizes it: two slots for REGISTER, one for VALIDATE.
        /// </summary>
        private Bitmap[] capturedTemplate = Array.Empty<Bitmap>();
        /// <summary>
        /// ExecuteRequest sets this to null once a helper is created, so after a good start
        /// GetException returns null.
        /// </summary>
        private List<Exception>? exception = new List<Exception>();

        private DateTime startedAt = DateTime.Now;
        private OperatorFinished? onOperatorFinish = null;
        private OperatorError? onOperatorError = null;
        private DateTime? concludedAt = null;

        private string? result = null;
        private int? resultStatus = null;

        private readonly string session;
        private readonly string token;
        private readonly string[] uid;

        /// <summary>
        /// Only stores the request data; nothing runs until start.
        /// </summary>
        public ValidationOperator(REQUEST_OPERATION operation, string token, string[] uid, string session)
        {
            this.operation = operation;
            this.token = token;
            this.uid = uid;
            this.session = session;
        }

        /// <summary>
        /// Callbacks are replaced before any check, so a repeated call still swaps them but just
        /// returns the current status. The negative returns are the ValidationError codes cast to
        /// READER_STATE.
        /// </summary>
        public READER_STATE start(OperatorFinished onOperatorFinish, OperatorError onOperatorError, bool clearQueue = false)
        {
            this.startedAt = DateTime.UtcNow;
            this.onOperatorFinish = onOperatorFinish;
            this.onOperatorError = onOperatorError;

            if (status != READER_STATE.IDDLE)
            {
                return status;
            }

            // -2002: TOKEN NOT PROVIDED
            if (this.token == null)
            {
                status = (READER_STATE) (ValidationError.MISSING_TOKEN);
                return (READER_STATE)(ValidationError.MISSING_TOKEN);
            }

            // Snapshot taken before clearing, so exactly the operators queued at this moment are
            // aborted.
            var queueList = concurrentQueue.ToArray();
            if (clearQueue)
            {
                while (concurrentQueue.TryDequeue(out _)) { }
                foreach (var item in queueList)
                {
                    // disableCascade is true because the queue is already empty, so an aborted
                    // operator does not try to remove itself or start the next one.
                    item.Abort(false);
                }
            }
            else
            {
                // -1003: QUEUE FULL
                if (queueList.Length >= 10)
                {
                    status = (READER_STATE) (ValidationError.QUEUE_FULL);
                    return (READER_STATE)(ValidationError.QUEUE_FULL);
                }
            }

            var readerInformations = Server.GetReaderInformation();
            // UNKNOWN entries are dropped and duplicates removed in first-seen order; for example,
            // [NITGEN, UNKNOWN, NITGEN, FUTRONICS] gives [NITGEN, FUTRONICS]. Null server data
            // gives an empty array.
            this.compute_engines = readerInformations?.Where(t => t.Engine != ReaderInformation.COMPUTE_ENGINE.UNKNOWN).Select(t => t.Engine).Distinct().ToArray()
                ?? Array.Empty<ReaderInformation.COMPUTE_ENGINE>();

            // -1001: COMPUTE ENGINE NOT FOUND
            if (this.compute_engines == null || this.compute_engines.Length == 0)
            {
                status = (READER_STATE) (ValidationError.COMPUTE_ENGINE_NOT_FOUND);
                return (READER_STATE)(ValidationError.COMPUTE_ENGINE_NOT_FOUND);
            }

            // Must be set before ProcessRequest, which otherwise treats the operator as done and
            // finishes it.
            isRunning = true;

            switch (operation)
            {
                case REQUEST_OPERATION.REGISTER:
                    capturedTemplate = this.InitializeTemplates(2);
                    break;
                case REQUEST_OPERATION.VALIDATE:
                    capturedTemplate = this.InitializeTemplates(1);
                    break;
                default: break;
            }

            // Status is INITIALIZING if this operator reached the head and got a helper, QUEUED if
            // others are ahead, or MISSING_SDK if every engine failed.
            ProcessRequest();
            return status;
        }

        private Bitmap[] InitializeTemplates(int count)
        {
            return new Bitmap[count];
        }

        /// <summary>
        /// Fills the first empty slot; once all are full, the last slot is overwritten. For
        /// REGISTER, the first capture goes to slot 0 and the second to slot 1.
        /// </summary>
        private void AddTemplate(Bitmap bitmap)
        {
            if (capturedTemplate == null) { return; }

            int index = Array.IndexOf(capturedTemplate, null);
            if (index >= 0)
            {
                this.capturedTemplate[index] = bitmap;
                return;
            }

            this.capturedTemplate[this.capturedTemplate.Length - 1] = bitmap;
        }

        /// <summary>
        /// True only when every slot holds an image, which triggers the API post.
        /// </summary>
        public bool TemplateCaptured()
        {
            if (capturedTemplate == null) { return false; }
            return !capturedTemplate.Where(x => x == null).Any();
        }

        public int? TemplateCount()
        {
            if (capturedTemplate == null) { return null; }
            return capturedTemplate.Where(x => x != null).Count();
        }

        public int TemplateTotal()
        {
            return capturedTemplate.Length;
        }

        /// <summary>
        /// Posts the form built by BuildContent. The response is handled asynchronously and mapped
        /// to a final status before finishing.
        /// </summary>
        private void ValidateRequest()
        {
            status = operation == REQUEST_OPERATION.VALIDATE ? READER_STATE.VALIDATING : READER_STATE.REGISTERING;

            // -5001 : RESPONSE_NOT_SUCCESSFUL
            // 5101 : VALIDATED

            // -4001 : RESPONSE_NOT_SUCCESSFUL
            // 4101 : REGISTERED

            HttpConnection.Send(URLCollection.FINGER_BIO_API, new()
            {
                method = HttpConnection.Methods.POST,
                type = HttpConnection.Types.FORM,
                responseParser = async (connection, code, response) =>
                {
                    // An operator aborted while the request was in flight drops the response.
                    if (isRunning)
                    {
                        // A missing status code becomes -1. That falls below the 2xx window and is
                        // reported as API_ERROR. For example, 404 gives 204, which is outside
                        // 0..99.
                        if ((int)(code ?? (HttpStatusCode)(-1)) - 200 is < 0 or >= 100)
                        {
                            status = READER_STATE.API_ERROR;
                        }
                        else
                        {
                            // Any 2xx counts as a reply. For VALIDATE, only 200 means a match, so
                            // 202 gives NO_MATCH. For REGISTER, only 201 means success.
                            if (operation == REQUEST_OPERATION.VALIDATE)
                            {
                                status = code == HttpStatusCode.OK ? READER_STATE.VALIDATED : READER_STATE.NO_MATCH;
                            }
                            else
                            {
                                status = code == HttpStatusCode.Created ? READER_STATE.REGISTERED : READER_STATE.NOT_REGISTERED;
                            }
                        }

                        try
                        {
                            // A failed body read is swallowed and leaves result as it was.
                            result = await response.Content.ReadAsStringAsync(); 
                        }
                        catch
                        {
                        }
                        resultStatus = code == null ? null : (int)code;

                        this.onFinish();
                    }
                },
                contentSetter = BuildContent
            });
        }

        /// <summary>
        /// Processa uma nova requisição caso um compute_engine esteja disponível
        /// </summary>
        private bool ProcessRequest(bool next = false)
        {
            // next moves on to the following engine after a failed helper creation, without
            // enqueuing again.
            if (next)
            {
                this.compute_engines_index++;
            }

            if (isRunning && this.compute_engines_index >= 0 && this.compute_engines.Length > this.compute_engines_index)
            {
                // Each call appends this operator again, but for the next engine, when it is still
                // at the head. After a first register capture it goes to the back of the queue, so
                // the second capture waits behind the others.
                if (!next)
                {
                    concurrentQueue.Enqueue(this);
                }
                if (concurrentQueue.TryPeek(out var op) && op == this)
                {
                    this.ExecuteRequest();
                }
                else
                {
                    this.status = READER_STATE.QUEUED;
                }
            }
            else
            {
                // Engines are exhausted or the operator stopped. MISSING_SDK is set only if it was
                // still running, and it leaves the queue only if it is the head.
                if (isRunning)
                {
                    status = READER_STATE.MISSING_SDK;
                }

                DequeueOperator(true);

                onFinish();
                return false;
            }
            return true;
        }

        /// <summary>
        /// With onlySelf, the head is removed only if it is this operator. Without it, the head is
        /// removed whoever it is, which the helper callbacks use because only the head has a
        /// helper. The new head then runs; if it was aborted, it removes itself in turn, so aborted
        /// entries are skipped in a chain.
        /// </summary>
        private void DequeueOperator(bool onlySelf = false)
        {
            if (concurrentQueue.TryPeek(out var op))
            {
                if (onlySelf && op != this)
                {
                    return;
                }
            }

            if (concurrentQueue.TryDequeue(out op))
            {
                op.Dequeued();

                if (concurrentQueue.TryPeek(out op))
                {
                    op?.ExecuteRequest();
                }
            }
        }

        /// <summary>
        /// Called on each operator removed by DequeueOperator; the body is empty.
        /// </summary>
        private void Dequeued()
        {
        }

        /// <summary>
        /// Runs only for the head of the queue, creating a helper for the engine at the current
        /// index.
        /// </summary>
        private void ExecuteRequest()
        {
            // An operator aborted while it waited is still queued: it leaves instead of starting.
            if (!isRunning)
            {
                DequeueOperator(true);
                return;
            }

            status = READER_STATE.INITIALIZING;

            // Exclui o helper anterior, caso ainda exista
            if (readerHelper != null)
            {
                readerHelper.Abort();
                readerHelper = null;
            }

            try
            {
                // Inicializa o helper de acordo com a compute_engine atual
                readerHelper = this.GetReaderHelper(compute_engines[compute_engines_index]);
                // Success clears earlier engine errors.
                exception = null;
            }
            catch (Exception ex)
            {
                exception ??= new List<Exception>();
                exception.Add(ex);
                // Each failure moves to the next engine, which retries here directly because this
                // operator is still the head; past the last engine, it finishes with MISSING_SDK.
                this.ProcessRequest(true); // Próxima compute_engine
            }
        }

        /// <summary>
        /// Any other engine value yields null rather than throwing, so no next engine is tried.
        /// </summary>
        private ReaderHelperInterface? GetReaderHelper(ReaderInformation.COMPUTE_ENGINE compute_engine)
        {
            return compute_engine switch
            {
                ReaderInformation.COMPUTE_ENGINE.FUTRONICS => new FutronicHelper(this),
                ReaderInformation.COMPUTE_ENGINE.NITGEN => new NitgenHelper(this),
                _ => null
            };
        }
        public string? GetResult()
        {
            return result;
        }
        public int? GetResultStatus()
        {
            return resultStatus;
        }
        public string GetToken()
        {
            return this.token;
        }
        public string GetSession()
        {
            return this.session;
        }
        public string[] GetUID()
        {
            return this.uid;
        }
        public List<Exception>? GetException()
        {
            return exception;
        }
        public DateTime StartedAt()
        {
            return this.startedAt;
        }
        public DateTime? ConcludedAt()
        {
            return concludedAt;
        }
        public READER_STATE GetStatus()
        {
            return this.status;
        }
        /// <summary>
        /// Enum.GetName returns null when status holds a value with no name in READER_STATE.
        /// </summary>
        public string GetStatusName()
        {
            return Enum.GetName(typeof(READER_STATE), status);
        }
        public REQUEST_OPERATION GetOperation()
        {
            return operation;
        }
        public bool IsRunning()
        {
            return isRunning;
        }
        /// <summary>
        /// Only a running operator is marked ABORTED and finished; disableCascade skips leaving the
        /// queue. The helper is stopped either way, and the result is always true.
        /// </summary>
        public bool Abort(bool disableCascade = false)
        {
            if (isRunning)
            {
                this.status = READER_STATE.ABORTED;
                this.onFinish();
                if (!disableCascade)
                {
                    DequeueOperator(true);
                }
            }
            if (readerHelper != null)
            {
                readerHelper.Abort();
                readerHelper = null;
            }
            return true;
        }
        /// <summary>
        /// A later image from the same helper replaces the earlier one, so the last capture before
        /// completion is kept.
        /// </summary>
        public void OnHelperImageCaptured(ReaderHelperInterface readerHelper, Bitmap template)
        {
            if (isRunning && this.readerHelper == readerHelper)
            {
                this.currentTemplate = template;
            }
        }
        /// <summary>
        /// Leaves the queue, so the next operator can use a reader, before disposing the helper.
        /// With an image, a full set triggers the post; otherwise ProcessRequest enqueues again at
        /// the back for the next capture with the same engine. A failure or a missing image ends
        /// with INVALID_TEMPLATE and the helper's message as result.
        /// </summary>
        internal void OnHelperComplete(ReaderHelperInterface readerHelper, bool success, string? message = null)
        {
            if (isRunning && this.readerHelper == readerHelper)
            {
                DequeueOperator(false);

                readerHelper.Abort();
                this.readerHelper = null;

                if (success && currentTemplate != null)
                {
                    this.AddTemplate(currentTemplate);
                    currentTemplate = null;

                    if (this.TemplateCaptured())
                    {
                        this.ValidateRequest();
                    }
                    else
                    {
                        this.ProcessRequest();
                    }
                }
                else
                {
                    currentTemplate = null;

                    status = READER_STATE.INVALID_TEMPLATE;
                    result = message;
                    onFinish();
                }
            }
        }
        /// <summary>
        /// Frees the queue head and the helper, and ends with UNEXPECTED_RESULT.
        /// </summary>
        internal void OnHelperError(ReaderHelperInterface readerHelper, Exception exception)
        {
            onOperatorError.Invoke(this, exception);

            if (isRunning && this.readerHelper == readerHelper)
            {
                DequeueOperator(false);

                readerHelper.Abort();
                this.readerHelper = null;
                currentTemplate = null;

                status = READER_STATE.UNEXPECTED_RESULT;

                onFinish();
            }
        }
        /// <summary>
        /// Any status change reported by the current helper is treated as capture in progress.
        /// </summary>
        internal void OnHelperStatusChange(ReaderHelperInterface readerHelper)
        {
            if (isRunning && this.readerHelper == readerHelper)
            {
                status = READER_STATE.CAPTURING;
            }
        }
        /// <summary>
        /// concludedAt keeps the first end time, but the callback fires on every call.
        /// </summary>
        public void onFinish()
        {
            if (concludedAt == null)
            {
                concludedAt = DateTime.UtcNow;
            }

            this.isRunning = false;
            if (this.onOperatorFinish != null)
            {
                this.onOperatorFinish.Invoke(this);
            }
        }
        
        /// <summary>
        /// Completed is !IsRunning, so it is also true for an operator that was never started or
        /// was refused by start.
        /// </summary>
        internal app_biometrics_processor.Handlers.ReaderHandler.ReaderHandlerResponse ReaderHandlerResponse()
        {
            return new app_biometrics_processor.Handlers.ReaderHandler.ReaderHandlerResponse()
            {
                Session = GetSession(),
                StatusName = GetStatusName(),
                Status = GetStatus(),
                Completed = !IsRunning(),
                TemplateSize = TemplateTotal(),
                TemplateCaptured = TemplateCount(),
                Result = GetResult(),
                ResultStatus = GetResultStatus(),
                RequestedAt = StartedAt(),
                ProcessedAt = ConcludedAt()
            };
        }

        /// <summary>
        /// Builds a multipart form with the token, the operation as verify or register, each uid
        /// for VALIDATE, and every captured slot as a PNG image part. File names are Unix
        /// millisecond timestamps.
        /// </summary>
        private HttpContent? BuildContent()
        {
            var content = new MultipartFormDataContent
            {
                { new StringContent(token), "\"token\"" },
                { new StringContent(operation == REQUEST_OPERATION.VALIDATE ? "verify" : "register"), "\"operation\"" }
            };
            // The generated Content-Type is re-added with every double quote removed, so the
            // boundary parameter is sent unquoted.
            var mediaType = content.Headers.GetValues("Content-Type").ToArray()[0];
            content.Headers.Remove("Content-Type");
            content.Headers.TryAddWithoutValidation("Content-Type", mediaType.Replace("\"", ""));

            if (operation == REQUEST_OPERATION.VALIDATE)
            {
                foreach (var item in uid)
                {
                    content.Add(new StringContent(item), "\"uid\"");
                }
            }

            foreach (var item in this.capturedTemplate)
            {
                MemoryStream ms = new();
                item.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                var byteArrayContent = new ByteArrayContent(ms.ToArray());

                byteArrayContent.Headers.ContentDisposition = new("form-data") { Name = "\"image\"", FileName = $"\"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png\"" };
                byteArrayContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(@"image/png");

                content.Add(byteArrayContent);
            }

            if (operation == REQUEST_OPERATION.REGISTER)
            {
                MemoryStream ms = new();
                // For REGISTER, the last slot, the second capture, is sent again as the reference
                // image.
                this.capturedTemplate?.Last()?.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                var byteArrayContent = new ByteArrayContent(ms.ToArray());

                byteArrayContent.Headers.ContentDisposition = new("form-data") { Name = "\"image-reference\"", FileName = $"\"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png\"" };
                byteArrayContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(@"image/png");

                content.Add(byteArrayContent);
            }

            return content;
        }

        /// <summary>
        /// Negative codes that start casts into READER_STATE; the comments above each check repeat
        /// the numbers.
        /// </summary>
        private enum ValidationError
        {
            COMPUTE_ENGINE_NOT_FOUND = -1001,
            QUEUE_FULL = -1003,
            MISSING_TOKEN = -2002,
        }

        public enum REQUEST_OPERATION
        {
            REGISTER = 1,
            VALIDATE = 2,
        }
    }
}
