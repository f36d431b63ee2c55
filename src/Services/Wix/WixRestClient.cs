/*
 * Sends HTTP requests to a remote REST API on behalf of a configured site and returns each outcome
 * as a WixResponse rather than throwing on HTTP failures. GetJsonAsync and PostJsonAsync wrap
 * SendAsync, which builds the URL and then loops over attempts. Each attempt takes a per-site slot
 * from AcquireAsync, sends with its own timeout, parses the body through ParseResponse and decides
 * whether to retry. Per-site HostState objects live in a static dictionary, so every client
 * instance shares the same latency average, penalty window and in-flight count. The slot is
 * returned when the HostLease is disposed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix
{
    /// <summary>
    /// SendAsync drops query pairs with null values, trims leading slashes from Path and attaches
    /// Body only when Method is not GET.
    /// </summary>
    public class WixRequest
    {
        public HttpMethod Method { get; set; } = HttpMethod.Get;

        public string Path { get; set; }

        public IList<KeyValuePair<string, string>> Query { get; set; }

        public string Body { get; set; }
    }

    /// <summary>
    /// Describes the last attempt SendAsync made, with its timing, raw bodies, parsed JSON and
    /// error text.
    /// </summary>
    public class WixResponse
    {
        public bool IsSuccess { get; set; }

        public int StatusCode { get; set; }

        public string Method { get; set; }

        public string Url { get; set; }

        public string RequestBody { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Stays default (ValueKind Undefined) when the body does not start with '[' or '{' or
        /// fails to parse, and SendAsync then refuses to mark the response successful.
        /// </summary>
        public JsonElement Json { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Covers sending plus reading the body, or the time until a timeout or network error was
        /// caught.
        /// </summary>
        public int DurationMs { get; set; }

        public bool IsHtml { get; set; }

        public bool IsTimeout { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Builds a readable dump in this order: request line, request body cut at 5000 characters,
        /// a blank line, a status line, response body, then any error. The whole text is trimmed
        /// and cut to the configured maximum.
        /// </summary>
        public string FormatDetails()
        {
            var debugText = new StringBuilder();
            debugText.AppendLine($"{l.a("", 59363)}{Method}{l.a("", 58079)}{Url}");

            if (!string.IsNullOrEmpty(RequestBody))
                debugText.AppendLine(WixRestClient.Truncate(RequestBody, 5000));

            debugText.AppendLine();
            // StatusCode is 0 when no HTTP response arrived (timeout, network error or missing
            // credentials), so the alternative status text is used.
            debugText.AppendLine(StatusCode > 0
                ? $"{l.a("", 57514)}{StatusCode}{l.a("", 61512)}{DurationMs}{l.a("", 62844)}"
                : l.a("", 59672));

            if (!string.IsNullOrEmpty(Body))
                debugText.AppendLine(Body);

            if (!string.IsNullOrEmpty(Error))
            {
                debugText.AppendLine();
                debugText.AppendLine($"{l.a("", 58157)}{Error}");
            }

            return WixRestClient.Truncate(debugText.ToString().TrimEnd(), WixMigrationDefaults.MaxLoggedBodyLength);
        }
    }

    public class WixRestClient
    {
        /// <summary>
        /// Runtime state for one site. Every mutation of its properties locks on the instance
        /// itself.
        /// </summary>
        protected class HostState
        {
            public double EwmaMs { get; set; }

            public DateTime PenaltyUntilUtc { get; set; }

            public int InFlight { get; set; }

            /// <summary>
            /// Starts at zero with no practical maximum, so Release never overflows. Waiters also
            /// time out after 250 ms, so a surplus or missed release costs at most one extra loop
            /// in AcquireAsync.
            /// </summary>
            public SemaphoreSlim Signal { get; } = new SemaphoreSlim(0, int.MaxValue);

            /// <summary>
            /// The first sample seeds the average, and later samples weigh 20%. Example: average
            /// 1000 ms and sample 3000 ms give 1000·0.8 + 3000·0.2 = 1400 ms.
            /// </summary>
            public void Observe(long milliseconds)
            {
                lock (this)
                    EwmaMs = EwmaMs <= 0 ? milliseconds : EwmaMs * 0.8 + milliseconds * 0.2;
            }

            /// <summary>
            /// While this window is open, AcquireAsync allows only one request in flight for the
            /// site and adds 500 ms of pacing.
            /// </summary>
            public void Penalize()
            {
                lock (this)
                    PenaltyUntilUtc = DateTime.UtcNow.Add(WixMigrationDefaults.ThrottlePenalty);
            }
        }

        /// <summary>
        /// Returned by AcquireAsync. Disposing it gives back exactly one in-flight slot and wakes
        /// one waiter.
        /// </summary>
        protected sealed class HostLease : IDisposable
        {
            private HostState _state;

            public HostLease(HostState state)
            {
                _state = state;
            }

            public void Dispose()
            {
                // The swap makes repeated Dispose calls no-ops, so a slot is never returned twice.
                var state = Interlocked.Exchange(ref _state, null);

                if (state == null)
                    return;

                lock (state)
                    state.InFlight = Math.Max(0, state.InFlight - 1);

                // Released outside the lock. The woken waiter rechecks the limit itself under the
                // lock.
                state.Signal.Release();
            }
        }

        /// <summary>
        /// Static and case-insensitive, so all instances share throttling per normalized site ID.
        /// Entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HostState> _hosts = new(StringComparer.OrdinalIgnoreCase);

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly HttpClient _httpClient;

        public WixRestClient(ZENDATRALogger zendatraLogger, HttpClient httpClient)
        {
            // Disabled because SendAsync enforces its own per-attempt timeout through a linked
            // token. Note that the constructor changes the default headers of the HttpClient it is
            // given.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(WixMigrationDefaults.UserAgent);
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(l.a("", 60727)));

            _zendatraLogger = zendatraLogger;
            _httpClient = httpClient;
        }

        /// <summary>
        /// A null site ID maps to the empty-string key.
        /// </summary>
        protected static HostState GetHost(string siteId) =>
            _hosts.GetOrAdd(siteId ?? string.Empty, _ => new HostState());

        /// <summary>
        /// Replaces every ordinal occurrence of the trimmed key. A key of 12 characters or fewer
        /// becomes just the marker. A longer key keeps its first 6 and last 4 characters around the
        /// marker; a 20-character key shows 10 of them. Empty text or a blank key returns the text
        /// unchanged.
        /// </summary>
        public static string MaskSecrets(string text, string apiKey)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(apiKey))
                return text;

            var value = apiKey.Trim();
            var fingerprint = value.Length <= 12
                ? l.a("", 60914)
                : value[..6] + l.a("", 60914) + value[^4..];

            return text.Replace(value, fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns 64 uppercase hex characters of the SHA-256 of the UTF-8 bytes. Null hashes the
        /// same as an empty string.
        /// </summary>
        public static string GetHash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));

        /// <summary>
        /// Keeps the first maxLength characters and appends a newline and a note carrying the
        /// original length, so the result can exceed maxLength. Example: 12000 characters with a
        /// limit of 5000 give 5000 characters plus a note containing 12000.
        /// </summary>
        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;

            return $"{text[..maxLength]}{Environment.NewLine}{l.a("", 63430)}{text.Length}{l.a("", 62147)}";
        }

        /// <summary>
        /// A positive Retry-After delta, or the time left until a future Retry-After date, is used
        /// capped at 2 minutes. Otherwise the delay is 2^attempt seconds with attempt clamped to
        /// 1..5, giving 2, 4, 8, 16, then 32 s for every later attempt. A null response skips
        /// straight to the exponential case.
        /// </summary>
        protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
        {
            var retryAfter = response?.Headers.RetryAfter;

            if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
                return delta > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : delta;

            if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            {
                var remaining = date - DateTimeOffset.UtcNow;
                return remaining > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : remaining;
            }

            return TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempt, 1, 5)));
        }

        /// <summary>
        /// Keys and values are percent-escaped, and null values become empty. An empty sequence
        /// yields an empty string, which SendAsync checks to decide whether to add a separator.
        /// </summary>
        protected static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> query) =>
            string.Join(l.a("", 57862), query.Select(pair => Uri.EscapeDataString(pair.Key) + l.a("", 63638) + Uri.EscapeDataString(pair.Value ?? string.Empty)));

        protected static void ParseResponse(WixResponse result, HttpResponseMessage response)
        {
            // Strips a BOM and leading whitespace so JSON detection looks at the first real
            // character.
            var body = result.Body?.TrimStart(new[] { '\uFEFF', ' ', '\r', '\n', '\t' }) ?? string.Empty;

            if (body.Length > 0 && (body[0] == '[' || body[0] == '{'))
            {
                try
                {
                    using var document = JsonDocument.Parse(body);
                    // Cloned because the JsonElement must outlive the disposed JsonDocument.
                    result.Json = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // A body that looks like JSON but fails to parse counts as HTML if it contains
                    // '<' anywhere.
                    result.IsHtml = body.Contains('<');
                }
            }
            else if (body.Length > 0)
            {
                result.IsHtml = body.TrimStart().StartsWith('<');
            }

            // Error fields are filled only for non-success responses whose JSON root is an object.
            if (response.IsSuccessStatusCode || result.Json.ValueKind != JsonValueKind.Object)
                return;

            var error = result.Json;
            // Message and code each take the first of two alternative properties that is present.
            result.ErrorMessage = WixJson.Str(error, l.a("", 61948)) ?? WixJson.Str(error, l.a("", 62798));
            result.ErrorCode = WixJson.Str(error, l.a("", 62531)) ?? WixJson.Str(error, l.a("", 60711));

            // Each detail entry is formatted as one field, a separator, then the first present of
            // two alternative fields.
            var details = WixJson.Arr(error, l.a("", 60520)).Select(item =>
                WixJson.Str(item, l.a("", 59367)) + l.a("", 57773) + (WixJson.Str(item, l.a("", 59253)) ?? WixJson.Str(item, l.a("", 62368)))).ToList();

            if (details.Any())
                result.ErrorMessage = $"{result.ErrorMessage}{l.a("", 60436)}{string.Join(l.a("", 62019), details)}{l.a("", 63739)}".Trim();
        }

        /// <summary>
        /// Waits for a free slot on the site, then applies pacing. A setting of 0 or less makes the
        /// slow threshold 2500 ms.
        /// </summary>
        protected static async Task<IDisposable> AcquireAsync(HostState state, WixMigrationSettings settings, CancellationToken cancellationToken)
        {
            var slowThreshold = settings.SlowResponseMs > 0 ? settings.SlowResponseMs : 2500;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                lock (state)
                {
                    // Example: ReadParallelism 20 is clamped to 8. An average of 3000 ms above the
                    // 2500 ms threshold, or an open penalty window, forces a limit of 1.
                    var limit = state.EwmaMs > slowThreshold || state.PenaltyUntilUtc > DateTime.UtcNow
                        ? 1
                        : Math.Clamp(settings.ReadParallelism, 1, 8);

                    if (state.InFlight < limit)
                    {
                        state.InFlight++;
                        break;
                    }
                }

                // The 250 ms timeout rechecks the loop even without a release, so an expiring
                // penalty or a falling average is noticed. Cancelling throws out of the method
                // before any slot is taken.
                await state.Signal.WaitAsync(TimeSpan.FromMilliseconds(250), cancellationToken);
            }

            // Created right after the slot is claimed, so a cancelled pacing delay still returns
            // the slot through the catch.
            var releaser = new HostLease(state);

            try
            {
                // The delay is taken while holding the slot, which spaces consecutive requests to
                // the site. Example: RequestDelayMs 200 on a slow site gives 700 ms.
                var delay = Math.Clamp(settings.RequestDelayMs, 0, 10000);

                if (state.EwmaMs > slowThreshold || state.PenaltyUntilUtc > DateTime.UtcNow)
                    delay += 500;

                if (delay > 0)
                    await Task.Delay(delay, cancellationToken);
            }
            catch
            {
                releaser.Dispose();
                throw;
            }

            return releaser;
        }

        /// <summary>
        /// HTTP errors, timeouts and network failures come back in the result. Cancellation by the
        /// caller surfaces as OperationCanceledException.
        /// </summary>
        public virtual async Task<WixResponse> SendAsync(WixMigrationSettings settings, WixRequest request, CancellationToken cancellationToken)
        {
            var apiKey = settings.ApiKey?.Trim();
            var siteId = MigrationSettingsService.NormalizeSiteId(settings.SiteId);

            // No request is made. Site ID is checked first, and the result has StatusCode 0 and
            // IsSuccess false.
            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(siteId))
            {
                return new WixResponse
                {
                    Error = string.IsNullOrEmpty(siteId)
                        ? l.a("", 61134)
                        : l.a("", 57592)
                };
            }

            var state = GetHost(siteId);
            var failedAttempts = 0;

            var query = request.Query?.Where(pair => pair.Value != null).ToList() ?? new List<KeyValuePair<string, string>>();
            var queryString = BuildQueryString(query);

            var path = (request.Path ?? string.Empty).TrimStart('/');
            // One of two separators is chosen depending on whether the path already carries a
            // query.
            var url = WixMigrationDefaults.ApiBaseUrl + path +
                (string.IsNullOrEmpty(queryString) ? string.Empty : (path.Contains('?') ? l.a("", 62621) : l.a("", 57786)) + queryString);

            // Each pass is one attempt. A fresh result keeps fields from a failed attempt out of
            // the next one.
            while (true)
            {

                var result = new WixResponse
                {
                    Method = request.Method.Method,
                    Url = url,
                    RequestBody = request.Body
                };

                HttpResponseMessage response = null;
                var canRetry = false;
                var delay = TimeSpan.Zero;
                var stopwatch = new Stopwatch();

                // The slot covers sending, reading and parsing only. It is released before logging
                // and before the retry delay, so backoff does not block other requests to the
                // site.
                using (await AcquireAsync(state, settings, cancellationToken))
                using (var httpRequest = new HttpRequestMessage(request.Method, url))
                {
                    httpRequest.Headers.TryAddWithoutValidation(l.a("", 57606), apiKey);
                    httpRequest.Headers.TryAddWithoutValidation(l.a("", 63732), siteId);

                    if (request.Method != HttpMethod.Get)
                        httpRequest.Content = new StringContent(request.Body ?? l.a("", 61868), Encoding.UTF8, l.a("", 63642));

                    // The linked token fires on caller cancellation or on the per-attempt timeout,
                    // and the exception filter below tells the two apart.
                    using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        requestTimeout.CancelAfter(TimeSpan.FromSeconds(WixMigrationDefaults.RequestTimeoutSeconds));
                        stopwatch.Start();

                        try
                        {
                            response = await _httpClient.SendAsync(httpRequest, requestTimeout.Token);
                            result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                            stopwatch.Stop();
                            result.StatusCode = (int)response.StatusCode;

                            ParseResponse(result, response);

                            // Only completed responses, successful or not, feed the average, and
                            // only after the full body was read.
                            state.Observe(stopwatch.ElapsedMilliseconds);

                            if (response.IsSuccessStatusCode && result.Json.ValueKind != JsonValueKind.Undefined)
                            {
                                result.IsSuccess = true;
                            }
                            else if (response.IsSuccessStatusCode)
                            {
                                result.Error = l.a("", 62682);
                            }
                            else
                            {
                                result.Error = $"{l.a("", 63545)}{result.StatusCode}" +
                                    (string.IsNullOrEmpty(result.ErrorMessage) ? string.Empty : l.a("", 60085) + result.ErrorMessage) +
                                    (string.IsNullOrEmpty(result.ErrorCode) ? string.Empty : l.a("", 59614) + result.ErrorCode + l.a("", 62876));

                                // 429 and 503 penalize the whole site. Other 5xx codes are retried
                                // without a penalty.
                                if ((result.StatusCode == 429) || (result.StatusCode == 503))
                                    state.Penalize();

                                if (result.StatusCode == 429 || result.StatusCode >= 500)
                                {
                                    failedAttempts++;
                                    // The count includes every failed attempt. With a maximum of
                                    // N, the Nth failure is returned.
                                    canRetry = failedAttempts < WixMigrationDefaults.MaxAttemptsPerRequest;
                                    // A 429 without Retry-After waits 10 s per failure, capped at
                                    // 60 s: the first waits 10 s, the second 20 s, and the seventh
                                    // 60 s.
                                    delay = result.StatusCode == 429 && response.Headers.RetryAfter == null
                                        ? TimeSpan.FromSeconds(Math.Min(60, 10 * failedAttempts))
                                        : GetRetryDelay(response, failedAttempts);
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Only the per-attempt timeout reaches here. Feeding its long duration
                            // into the average pushes the site toward single-request mode.
                            stopwatch.Stop();
                            state.Observe(stopwatch.ElapsedMilliseconds);
                            result.IsTimeout = true;
                            result.Error = $"{l.a("", 62006)}{WixMigrationDefaults.RequestTimeoutSeconds}{l.a("", 60637)}";

                            failedAttempts++;
                            canRetry = failedAttempts < WixMigrationDefaults.MaxAttemptsPerRequest;
                            delay = GetRetryDelay(null, failedAttempts);
                        }
                        catch (HttpRequestException httpEx)
                        {
                            // Network failures are retried with backoff but neither update the
                            // average nor penalize the site.
                            stopwatch.Stop();
                            result.Error = l.a("", 60242) + httpEx.Message;

                            failedAttempts++;
                            canRetry = failedAttempts < WixMigrationDefaults.MaxAttemptsPerRequest;
                            delay = GetRetryDelay(null, failedAttempts);
                        }
                    }
                }

                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

                // Runs for every attempt, including retried ones. The key is masked in both
                // bodies, which are cut at 5000 and 20000 characters.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"{l.a("", 58507)}{result.Method}{l.a("", 63606)}{result.Url}{l.a("", 63461)}{result.StatusCode}{l.a("", 58177)}{result.DurationMs}{l.a("", 58425)}" +
                        (string.IsNullOrEmpty(request.Body) ? string.Empty : $"{Environment.NewLine}{l.a("", 58115)}{Truncate(MaskSecrets(request.Body, apiKey), 5000)}") +
                        $"{Environment.NewLine}{l.a("", 60692)}{Truncate(MaskSecrets(result.Body, apiKey), 20000)}" +
                        (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}{l.a("", 58192)}{result.Error}"));

                if (!canRetry)
                {
                    // Json was cloned, so it remains valid after the response is disposed.
                    response?.Dispose();
                    return result;
                }

                await Task.Delay(delay, cancellationToken);
                response?.Dispose();
                response = null;
            }
        }

        /// <summary>
        /// The key is masked before logging, and nothing is logged unless debug output is enabled.
        /// </summary>
        public virtual async Task LogDebugAsync(WixMigrationSettings settings, string message)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(MaskSecrets(message, settings.ApiKey));
        }

        /// <summary>
        /// Throws WixApiException carrying the path, the error text (or a fallback) and the full
        /// response whenever SendAsync does not report success, including after retries run out.
        /// </summary>
        public virtual async Task<JsonElement> GetJsonAsync(
            WixMigrationSettings settings,
            string path,
            IEnumerable<KeyValuePair<string, string>> query,
            CancellationToken cancellationToken)
        {
            var response = await SendAsync(settings, new WixRequest
            {
                Method = HttpMethod.Get,
                Path = path,
                Query = query?.ToList()
            }, cancellationToken);

            if (!response.IsSuccess)
                throw new WixApiException(path + l.a("", 62736) + (response.Error ?? l.a("", 60954)), response);

            return response.Json;
        }

        /// <summary>
        /// A null body is sent as a fixed literal. Failures throw WixApiException like
        /// GetJsonAsync.
        /// </summary>
        public virtual async Task<JsonElement> PostJsonAsync(
            WixMigrationSettings settings,
            string path,
            JsonNode body,
            CancellationToken cancellationToken)
        {
            var response = await SendAsync(settings, new WixRequest
            {
                Method = HttpMethod.Post,
                Path = path,
                Body = body?.ToJsonString() ?? l.a("", 59904)
            }, cancellationToken);

            if (!response.IsSuccess)
                throw new WixApiException(path + l.a("", 57579) + (response.Error ?? l.a("", 62076)), response);

            return response.Json;
        }

        /// <summary>
        /// Reads the shared average without locking and truncates it to int. It is 0 before any
        /// observation, and calling it creates the site entry if absent.
        /// </summary>
        public static int GetAverageResponseMs(WixMigrationSettings settings) =>
            (int)GetHost(MigrationSettingsService.NormalizeSiteId(settings.SiteId)).EwmaMs;
    }
}
