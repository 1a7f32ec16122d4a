/*
 * Sends every agent call to the console through one pooled HttpClient, resolving relative paths
 * against the base address read from settings and tagging each request with the agent's identity
 * once one is set. The typed calls all go through one SendAsync, which maps the status to an
 * ApiOutcome, gathers Retry-After, X-Request-Id and a shortened error text, and parses the body
 * only on success. Package downloads stream to disk instead, hashing as they write and deleting
 * the file on any failure. Reload and SetIdentity swap volatile fields that running calls read
 * once into locals.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Net;

/// <summary>
/// The agent's one connection to the console. Every call answers an <see cref="ApiResult{T}"/>:
/// HTTP and network failures become outcomes, only cancelling the caller's token throws.
/// Paths are relative to the ServerUrl in settings.json, which <see cref="Reload"/> re-reads.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Longer error texts are cut to this many characters plus "...", so a 1,000-character error
    /// page becomes 303 characters.
    /// </summary>
    const int ErrorChars = 300;
    const int CopyChunk = 81_920;
    /// <summary>
    /// Bounds a whole download, body included, since the client's own timeout stops counting once
    /// the headers arrive.
    /// </summary>
    static readonly TimeSpan DownloadCap = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Pooled connections are replaced after ten minutes, so a client that lives as long as the
    /// agent still picks up a changed address for the server's name.
    /// </summary>
    readonly HttpClient _http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) })
    {
        Timeout = TimeSpan.FromSeconds(60)
    };
    readonly ILogger<ApiClient> _log;
    /// <summary>
    /// Volatile so a Reload on one thread is seen by calls on others; a null base makes every call
    /// answer NotConfigured.
    /// </summary>
    volatile Uri? _base;
    volatile Identity? _identity;

    public ApiClient(ILogger<ApiClient> log)
    {
        _log = log;
        // Read once here so BaseUrl and the calls work before any explicit Reload.
        Reload();
    }

    /// <summary>The server address, ending with '/'; null when none is configured.</summary>
    public string? BaseUrl => _base?.AbsoluteUri;

    public void Reload()
    {
        string? url = null;
        try
        {
            // A missing file leaves url null, which clears the base without a warning.
            if (File.Exists(AgentPaths.SettingsFile))
                url = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(AgentPaths.SettingsFile), AgentProtocol.Json)?.ServerUrl?.Trim();
        }
        catch (Exception e) { _log.LogWarning(e, "Could not read {File}.", AgentPaths.SettingsFile); }

        Uri? next = null;
        // The trailing '/' keeps the base's own path when the relative call paths are added.
        if (!string.IsNullOrEmpty(url)
            && (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out next) || next.Scheme is not ("http" or "https")))
        {
            _log.LogWarning("ServerUrl '{Url}' in {File} is not an http(s) address; ignored.", url, AgentPaths.SettingsFile);
            // TryCreate may have set a parsed ftp: or file: address, so it is cleared explicitly.
            next = null;
        }
        // An invalid address replaces any earlier good one rather than keeping it.
        _base = next;
    }

    /// <summary>Later calls carry X-Agent-Id and the key as a bearer token.</summary>
    public void SetIdentity(Identity identity) => _identity = identity;

    public Task<ApiResult<EnrollReply>> EnrollAsync(EnrollRequest req, CancellationToken ct) =>
        SendAsync<EnrollReply>(HttpMethod.Post, "v1/agent/enroll", Json(req), ct);

    /// <summary>
    /// Carries no body; the identity headers are all the request sends.
    /// </summary>
    public Task<ApiResult<EnrollReply>> RotateKeyAsync(CancellationToken ct) =>
        SendAsync<EnrollReply>(HttpMethod.Post, "v1/agent/rotate-key", null, ct);

    public Task<ApiResult<HeartbeatResponse>> HeartbeatAsync(HeartbeatRequest req, CancellationToken ct) =>
        SendAsync<HeartbeatResponse>(HttpMethod.Post, "v1/agent/heartbeat", Json(req), ct);

    /// <summary>The configuration JSON as the console sent it.</summary>
    public Task<ApiResult<string>> GetConfigJsonAsync(CancellationToken ct) =>
        SendAsync(HttpMethod.Get, "v1/agent/config", null, text => text, ct);

    /// <summary>Posts already-serialized JSON; the value is the answer's text.</summary>
    public Task<ApiResult<string>> PostRawAsync(string path, byte[] body, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, path, Raw(body), text => text, ct);

    public Task<ApiResult<List<AgentJob>>> GetJobsAsync(CancellationToken ct) =>
        SendAsync<List<AgentJob>>(HttpMethod.Get, "v1/agent/jobs", null, ct);

    /// <summary>
    /// The answer's text is handed back as it came, not parsed.
    /// </summary>
    public Task<ApiResult<string>> PostJobResultAsync(AgentJobResult result, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "v1/agent/jobs/result", Json(result), text => text, ct);

    /// <summary>A 204 answer (no ack) gives NoContent.</summary>
    public Task<ApiResult<LiveAck>> PostLiveAsync(byte[] body, CancellationToken ct) =>
        SendAsync<LiveAck>(HttpMethod.Post, "v1/agent/live", Raw(body), ct);

    public Task<ApiResult<string>> PostIncidentsAsync(IncidentBatch batch, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "v1/agent/incidents", Json(batch), text => text, ct);

    /// <summary>NoContent with no value when the console has nothing newer to offer.</summary>
    public Task<ApiResult<UpdateManifest>> GetUpdateAsync(string currentVersion, CancellationToken ct) =>
        SendAsync<UpdateManifest>(HttpMethod.Get,
            "v1/agent/update?version=" + Uri.EscapeDataString(currentVersion) + "&flavor=modern", null, ct);

    /// <summary>
    /// Streams <paramref name="packagePath"/> to <paramref name="destination"/>. (Ok, null) only when
    /// exactly <paramref name="expectedBytes"/> arrived and their lower-case SHA-256 hex equals
    /// <paramref name="sha256"/>; on any other end the file is deleted and Detail says why.
    /// </summary>
    public async Task<(ApiOutcome Outcome, string? Detail)> DownloadAsync(
        string packagePath, string destination, long expectedBytes, string? sha256, CancellationToken ct)
    {
        // Taken once, so a Reload during the download cannot change the host halfway.
        if (_base is not { } root) return (ApiOutcome.NotConfigured, "no server URL configured");
        try
        {
            // The client timeout ends at the headers; the cap bounds a stalled body.
            using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cap.CancelAfter(DownloadCap);
            using var req = Request(HttpMethod.Get, new Uri(root, packagePath), null);
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first. A failing status returns before the destination file exists, so nothing needs
            // deleting.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cap.Token);
            if (!resp.IsSuccessStatusCode)
                return (Map((int)resp.StatusCode), $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}".TrimEnd());

            long written = 0;
            string actual;
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                await using var src = await resp.Content.ReadAsStreamAsync(cap.Token);
                // FileMode.Create truncates any earlier file of that name; buffer size 0 turns off
                // FileStream's own buffering, since the loop already writes in chunks.
                await using var dst = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 0, useAsync: true);
                var buf = new byte[CopyChunk];
                int n;
                // Stops reading as soon as the body runs past the expected size.
                while (written <= expectedBytes && (n = await src.ReadAsync(buf, cap.Token)) > 0)
                {
                    // With 100 bytes expected, a 100-byte body ends on the next read returning 0,
                    // while a 150-byte body stops once written reaches 150, before any further
                    // read.
                    written += n;
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n), cap.Token);
                }
                // The hash covers exactly the bytes written to disk.
                actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            }

            // The size is checked before the hash, so an oversize body reports the size and not a
            // mismatch.
            if (written != expectedBytes)
                return Discard(destination, written > expectedBytes
                    ? $"more than the expected {expectedBytes} bytes"
                    : $"got {written} bytes, expected {expectedBytes}");
            // A null expected hash never equals the computed one, so such a download is always
            // discarded.
            if (!string.Equals(actual, sha256?.ToLowerInvariant(), StringComparison.Ordinal))
                return Discard(destination, $"SHA-256 mismatch (got {actual})");
            return (ApiOutcome.Ok, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Discard(destination, null); throw; }
        catch (Exception e) { return Discard(destination, e is OperationCanceledException ? "timed out" : e.Message); }
    }

    /// <summary>
    /// A failed delete is ignored; the outcome is Failed either way.
    /// </summary>
    static (ApiOutcome, string?) Discard(string file, string? why)
    {
        try { File.Delete(file); } catch { }
        return (ApiOutcome.Failed, why);
    }

    Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? body, CancellationToken ct) =>
        SendAsync(method, path, body, text => JsonSerializer.Deserialize<T>(text, AgentProtocol.Json), ct);

    async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? body, Func<string, T?> read, CancellationToken ct)
    {
        // No request takes ownership of the body here, so it is disposed directly.
        if (_base is not { } root)
        {
            body?.Dispose();
            return new(ApiOutcome.NotConfigured, default, null, 0, "no server URL configured");
        }
        // Stays 0 when no response arrived, which tells a network failure from an HTTP error.
        int status = 0;
        string? requestId = null;
        try
        {
            using var req = Request(method, new Uri(root, path), body);
            using var resp = await _http.SendAsync(req, ct);
            status = (int)resp.StatusCode;
            requestId = resp.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null;
            var text = await resp.Content.ReadAsStringAsync(ct);
            var outcome = Map(status);
            // A Retry-After given as a date becomes the time left until it, which is negative once
            // the date has passed.
            var retryAfter = resp.Headers.RetryAfter switch
            {
                { Delta: { } delta } => delta,
                { Date: { } date } => date - DateTimeOffset.UtcNow,
                _ => (TimeSpan?)null
            };
            // The detail prefers the server's trimmed body and falls back to the reason phrase
            // when the body is empty.
            if (!resp.IsSuccessStatusCode)
                return new(outcome, default, retryAfter, status, Short(text) ?? resp.ReasonPhrase, requestId);
            // An empty body (204 included) gives no value.
            var value = string.IsNullOrWhiteSpace(text) ? default : read(text);
            // The outcome here is Ok or NoContent, as mapped from the 2xx status.
            return new(outcome, value, retryAfter, status, null, requestId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // A 2xx whose body does not parse keeps its status, so it is told apart from no answer.
            var why = e is JsonException ? "unreadable answer: " + e.Message
                : e is OperationCanceledException ? "timed out" : e.Message;
            // Timeouts from the client's 60-second limit land here as "timed out", since only the
            // caller's own token is rethrown.
            return new(ApiOutcome.Failed, default, null, status, Short(why), requestId);
        }
    }

    HttpRequestMessage Request(HttpMethod method, Uri uri, HttpContent? body)
    {
        var req = new HttpRequestMessage(method, uri) { Content = body };
        // Before SetIdentity no agent headers are sent; an empty key sends the id alone.
        if (_identity is { } id)
        {
            req.Headers.TryAddWithoutValidation("X-Agent-Id", id.AgentId.ToString());
            if (!string.IsNullOrEmpty(id.Key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", id.Key);
        }
        return req;
    }

    /// <summary>
    /// 204 is tested before the 2xx range, so it gives NoContent rather than Ok.
    /// </summary>
    static ApiOutcome Map(int status) => status switch
    {
        204 => ApiOutcome.NoContent,
        >= 200 and < 300 => ApiOutcome.Ok,
        400 or 413 or 422 => ApiOutcome.BadRequest,
        401 or 403 => ApiOutcome.Unauthorized,
        404 => ApiOutcome.NotFound,
        410 => ApiOutcome.Gone,
        429 or 503 => ApiOutcome.Throttled,
        _ => ApiOutcome.Failed
    };

    /// <summary>
    /// Serialized with the shared protocol options, then sent like any raw JSON body.
    /// </summary>
    static HttpContent Json<T>(T value) => Raw(JsonSerializer.SerializeToUtf8Bytes(value, AgentProtocol.Json));

    static HttpContent Raw(byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    /// <summary>
    /// Whitespace-only text counts as none, so the caller's fallback applies.
    /// </summary>
    static string? Short(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return text.Length <= ErrorChars ? text : text[..ErrorChars] + "...";
    }

    sealed record Settings(string? ServerUrl);
}
