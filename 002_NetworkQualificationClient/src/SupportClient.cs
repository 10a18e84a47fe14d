/*
 * Talks to a support server's session API over one long-lived HttpClient. A session must first be
 * started or resumed: that stores it and sets its token as a default header on every later
 * request. Each later call takes the stored session id into its route and checks the status
 * through a shared helper. That helper turns failures into exceptions carrying the server's error
 * text, and then the JSON reply is deserialized. Uploads stream a zip file through a custom
 * content type that reports fractional progress.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public sealed class SupportClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private StartSupportSessionResponse? _session;

    public SupportClient(string serverUrl)
    {
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public async Task<StartSupportSessionResponse> StartSessionAsync(
        StartSupportSessionRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/support/sessions",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // A JSON body of null deserializes to null, which is turned into an exception so no
        // session is stored.
        var session = await response.Content.ReadFromJsonAsync<StartSupportSessionResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty support session.");
        _session = session;
        // Remove comes first because Add would append a second value when a token from an earlier
        // session is already present; removing an absent header does nothing.
        _httpClient.DefaultRequestHeaders.Remove("X-Support-Session");
        _httpClient.DefaultRequestHeaders.Add("X-Support-Session", session.SessionToken);
        return session;
    }

    /// <summary>
    /// No request is made here, so a stale session only shows up when a later call fails;
    /// ValidateSessionAsync can check it with a GET.
    /// </summary>
    public void ResumeSession(StartSupportSessionResponse session)
    {
        _session = session;
        _httpClient.DefaultRequestHeaders.Remove("X-Support-Session");
        _httpClient.DefaultRequestHeaders.Add("X-Support-Session", session.SessionToken);
    }

    public async Task ValidateSessionAsync(CancellationToken cancellationToken)
    {
        var session = EnsureSession();
        using var response = await _httpClient.GetAsync($"api/v1/support/sessions/{session.SessionId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<SupportCheckDefinition>> GetCheckDefinitionsAsync(
        CancellationToken cancellationToken)
    {
        var session = EnsureSession();
        using var response = await _httpClient.GetAsync(
            $"api/v1/support/sessions/{session.SessionId}/checks",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the other calls, a null body yields an empty list rather than an exception.
        return await response.Content.ReadFromJsonAsync<SupportCheckDefinition[]>(cancellationToken)
            ?? Array.Empty<SupportCheckDefinition>();
    }

    public async Task<SupportCheckRunReceipt> SubmitCheckRunAsync(
        SupportCheckSubmission submission,
        CancellationToken cancellationToken)
    {
        var session = EnsureSession();
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/v1/support/sessions/{session.SessionId}/check-runs",
            submission,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SupportCheckRunReceipt>(cancellationToken)
            ?? throw new InvalidOperationException("The server did not record the process and service checks.");
    }

    public async Task<ScreenAgentInstallManifest> GetScreenAgentManifestAsync(
        CancellationToken cancellationToken,
        string profileName = "Nations")
    {
        var session = EnsureSession();
        using var response = await _httpClient.GetAsync(
            $"api/v1/support/sessions/{session.SessionId}/screenagent/manifest?profileName={Uri.EscapeDataString(profileName)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ScreenAgentInstallManifest>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty ScreenAgent manifest.");
    }

    public async Task<ScreenAgentInstallProfile> GetScreenAgentProfileAsync(
        CancellationToken cancellationToken,
        string profileName = "Nations")
    {
        var session = EnsureSession();
        using var response = await _httpClient.GetAsync(
            $"api/v1/support/sessions/{session.SessionId}/screenagent/profile?profileName={Uri.EscapeDataString(profileName)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ScreenAgentInstallProfile>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty ScreenAgent profile.");
    }

    public async Task<SupportCleanupConsentReceipt> RecordCleanupConsentAsync(
        SupportCleanupConsentRequest request,
        CancellationToken cancellationToken)
    {
        var session = EnsureSession();
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/v1/support/sessions/{session.SessionId}/cleanup-consents",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SupportCleanupConsentReceipt>(cancellationToken)
            ?? throw new InvalidOperationException("The server did not record the cleanup acknowledgment.");
    }

    public async Task<SupportUploadReceipt> UploadAsync(
        string archivePath,
        string kind,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var session = EnsureSession();
        // FileShare.Read lets other readers open the archive during the upload, and the
        // asynchronous option matches the ReadAsync calls in the content class.
        await using var stream = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The content takes the stream and disposes it when the content itself is disposed.
        using var content = new ProgressStreamContent(stream, progress, cancellationToken);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using var response = await _httpClient.PostAsync(
            $"api/v1/support/sessions/{session.SessionId}/uploads?kind={Uri.EscapeDataString(kind)}",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SupportUploadReceipt>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty upload receipt.");
    }

    /// <summary>
    /// Throws unless StartSessionAsync or ResumeSession has run first; every session-scoped call
    /// goes through here before building its route.
    /// </summary>
    private StartSupportSessionResponse EnsureSession()
    {
        return _session
            ?? throw new InvalidOperationException("A support session has not been started.");
    }

    /// <summary>
    /// Returns quietly on any 2xx status; otherwise it always throws, so callers read the body only
    /// after a success.
    /// </summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A failed call may carry a JSON body with an "error" field; an empty or non-JSON body
        // falls back to the status-code message below.
        ApiError? error = null;
        // Only JSON parse errors are swallowed; a body without an "error" field or a literal null
        // leaves the message null and falls back to the status code, e.g. "The server returned
        // NotFound."
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken); }
        catch (System.Text.Json.JsonException) { }
        throw new InvalidOperationException(error?.Error ?? $"The server returned {response.StatusCode}.");
    }

    public void Dispose() => _httpClient.Dispose();

    private sealed record ApiError(string Error);

    /// <summary>
    /// Copies the source stream in 64 KiB chunks while reporting progress, with cancellation
    /// applied to each read and write.
    /// </summary>
    private sealed class ProgressStreamContent(
        Stream source,
        IProgress<double>? progress,
        CancellationToken cancellationToken) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            var buffer = new byte[65536];
            long sent = 0;
            while (true)
            {
                var count = await source.ReadAsync(buffer, cancellationToken);
                // A zero-byte read marks the end of the source stream.
                if (count == 0)
                {
                    break;
                }
                await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                sent += count;
                // Reports sent divided by Length as a fraction from 0 to 1; a 10 MiB file reports
                // 0.00625 after its first 64 KiB chunk. A zero Length reports 1 instead of
                // dividing by zero.
                progress?.Report(source.Length == 0 ? 1 : (double)sent / source.Length);
            }
        }

        /// <summary>
        /// Returning the known length lets the request carry a Content-Length header instead of
        /// chunked transfer encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                source.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
