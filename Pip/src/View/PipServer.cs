using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pip.Util;

namespace Pip.View;

/// <summary>
/// Talks to the Pip server over its HTTP API. This class is presentation
/// over that API.
/// </summary>
internal sealed class PipServer
{
    /// <summary>
    /// ONE HttpClient for the whole process, for its whole life, never
    /// Dispose()d. There is no timeout: transfers come in every size, so
    /// cancellation is PER REQUEST - every call that can be aborted takes its
    /// own CancellationToken.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The single background start. Concurrent callers that find no server
    /// share the one start that is still in flight instead of each starting
    /// their own. Under <see cref="StartLock"/>.
    /// </summary>
    static Task<string>? _start;

    /// <summary>
    /// The verdict of the last FAILED start, and when it was reached.
    /// Remembering it for <see cref="RetryAfter"/> keeps ONE failure to ONE
    /// wait while still allowing a retry shortly after. Under <see cref="StartLock"/>.
    /// </summary>
    static string? _failure;
    static DateTime _failedAt;

    static readonly object StartLock = new();
    static readonly TimeSpan StartWait = TimeSpan.FromSeconds(30);
    static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);

    public Uri Base { get; }

    PipServer(Uri baseUri) => Base = baseUri;

    /// <summary>
    /// "http://127.0.0.1:3920/" by default. The server writes its origin into
    /// a file in the app folder when it starts on another port - that is how
    /// the app finds that server.
    /// </summary>
    public static PipServer FromSettings()
    {
        // Any failure reading or parsing the file, including a missing file, falls back to the
        // default below.
        try
        {
            var path = Path.Combine(Logger.Folder, Config.FileName);
            var text = File.ReadAllText(path).Trim();
            if (Uri.TryCreate(text.EndsWith('/') ? text : text + "/", UriKind.Absolute, out var fromFile))
                return new(fromFile);
        }
        catch { /* unreadable = the default */ }
        return new(new("http://127.0.0.1:3920/"));
    }

    /// <summary>
    /// Send a message; <paramref name="onEvent"/> gets (event, data) for each
    /// server event as it happens - SSE, the same stream the app renders.
    /// </summary>
    public async Task AskAsync(string conversationId, string text, string[] files, bool voice,
        Action<string, string> onEvent, CancellationToken cancel)
    {
        // Disposing the request also disposes its content.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(Base, $"api/conversations/{conversationId}/message"))
        {
            Content = Json(new { conversationId, text, files, voice, source = "ai", client = "desktop" })
        };

        // ResponseHeadersRead: do NOT buffer the SSE body - read it as it
        // streams, which is the whole point of SSE.
        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing so that the server's own "error" text can become
            // the message. The status code is the fallback.
            var body = await response.Content.ReadAsStringAsync(cancel);
            throw new PipException(ErrorOf(body) ?? $"The server answered {(int)response.StatusCode}.", null);
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var eventName = "message";
        var data = new StringBuilder();

        while (await reader.ReadLineAsync(cancel) is { } line)
        {
            // A blank line ends an SSE event. The event name falls back to "message" for the next
            // event, as the SSE default requires.
            if (line.Length == 0)
            {
                // Blank line = end of one event: dispatch it.
                if (data.Length > 0) onEvent(eventName, data.ToString());
                eventName = "message";
                data.Clear();
                continue;
            }

            // Other SSE fields, such as id:, retry: and ":" comment lines, are ignored. The data
            // lines of one event are joined with newlines, each less the one space after its colon.
            if (line.StartsWith("event:", StringComparison.Ordinal))
                eventName = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
                (data.Length > 0 ? data.Append('\n') : data).Append(line.StartsWith("data: ", StringComparison.Ordinal) ? line[6..] : line[5..]);
        }

        // If the stream closes without a final blank line, the pending event is still delivered.
        if (data.Length > 0) onEvent(eventName, data.ToString());
    }

    /// <summary>GET any path, return its body as text.</summary>
    public async Task<string> GetJsonAsync(string path, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Base, path));
        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        // The body is read before the status check for the same reason: a failed answer still
        // carries its error text.
        var text = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode)
            throw new PipException(ErrorOf(text) ?? $"The server answered {(int)response.StatusCode}.", null);

        return text;
    }

    /// <summary>
    /// POST any JSON body and return the answer's text, whatever its status.
    /// <paramref name="cancel"/> lets a caller abort the request.
    /// </summary>
    public async Task<string> PostJsonAsync(string path, object body, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Base, path));
        request.Content = Json(body);

        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        // The status is not checked here, so callers must tell success from failure by the
        // returned text.
        var text = await response.Content.ReadAsStringAsync(cancel);
        return text;
    }

    /// <summary>
    /// Any method with a JSON body (none is sent on GET); returns the
    /// answer's text, whatever its status.
    /// </summary>
    public async Task<string> SendJsonAsync(HttpMethod method, string path, string? jsonBody,
        CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(method, new Uri(Base, path));
        // A GET never carries a body, even when jsonBody is given.
        if (jsonBody is not null && method != HttpMethod.Get)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        var text = await response.Content.ReadAsStringAsync(cancel);
        return text;
    }

    /// <summary>
    /// POST a file into the server's attachment store; returns its server path
    /// (JSON), which a chat message can then list in its files.
    /// </summary>
    public async Task<string> UploadAsync(byte[] bytes, string fileName, string contentType,
        CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Base, "api/upload"));
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType =
            new(contentType.Contains("/", StringComparison.Ordinal)
                ? contentType
                : "application/json");
        // The header value is escaped so that non-ASCII or reserved characters in the file name
        // survive the trip in a header.
        request.Headers.Add("X-Filename", Uri.EscapeDataString(fileName));

        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        var text = await response.Content.ReadAsStringAsync(cancel);
        return text;
    }

    /// <summary>
    /// DELETE <paramref name="path"/>; a non-success answer throws with the
    /// server's reason, a success is ignored.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(Base, path));
        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancel);
            throw new PipException(ErrorOf(text) ?? $"The server answered {(int)response.StatusCode}.", null);
        }
    }

    /// <summary>
    /// GET a path and return its BODY as raw bytes, plus its content type and
    /// status - a non-2xx status is a normal outcome here, not an exception.
    /// <c>GetJsonAsync</c> can do neither: it reads the body as <c>string</c>
    /// and throws on ANY non-success status.
    /// </summary>
    public async Task<(byte[] Bytes, string ContentType, int Status)> GetRawAsync(
        string pathAndQuery, CancellationToken cancel = default)
    {
        // A leading '/' would resolve from the host root and drop any path in Base, so it is
        // stripped first.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Base, pathAndQuery.TrimStart('/')));
        using var response = await SendAsync(request, cancel, HttpCompletionOption.ResponseContentRead);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancel);
        // When the answer carries no Content-Type, the result reports application/json.
        return (bytes,
            response.Content.Headers.ContentType?.ToString() ?? "application/json",
            (int)response.StatusCode);
    }

    /// <summary>A single place every failure mode turns into something readable.</summary>
    async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancel,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            // Only HttpRequestException is reworded. A cancelled token still surfaces as
            // OperationCanceledException, so callers can tell an abort from an outage.
            return await Http.SendAsync(request, option, cancel);
        }
        catch (HttpRequestException ex)
        {
            // Nothing answered: the one shared start brings the server up, then a fresh copy of the request
            // is sent once.
            if (await StartAndWaitAsync() is { } whyNot)
                throw new PipException(whyNot, ex);
            try
            {
                return await Http.SendAsync(Copy(request), option, cancel);
            }
            catch (HttpRequestException again)
            {
                throw Unreachable(again);
            }
        }
    }

    PipException Unreachable(HttpRequestException ex)
        => new($"Could not reach the server at {Base} ({ex.Message}). "
             + "It starts with the machine and saves its work between runs - open 127.0.0.1 in a browser, or restart it.", ex);

    /// <summary>
    /// A fresh copy: an <see cref="HttpRequestMessage"/> can be sent once,
    /// so retrying means building it again.
    /// </summary>
    static HttpRequestMessage Copy(HttpRequestMessage request)
    {
        // The copy shares the same Content object with the original rather than holding its own.
        var copy = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Content = request.Content,
            Version = request.Version,
        };
        foreach (var header in request.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return copy;
    }

    /// <summary>
    /// Register ONE shared start of the server process and return ITS Task -
    /// or reuse the one still in flight, or the failure verdict that is not
    /// yet old enough to retry. Returns null on success or a message on failure.
    /// </summary>
    Task<string> StartAndWaitAsync()
    {
        lock (StartLock)
        {
            // Only a start that is still running is shared. A finished task falls through, so a
            // start that succeeded long ago is never handed back as the answer to a new outage.
            if (_start is { IsCompleted: false } already)
                return already;                   // already in flight - do NOT spawn another one

            // A failure stays fresh for RetryAfter. If a start fails at 10:00:00, a call at
            // 10:00:40 gets the same message at once, and a call at 10:01:01 tries a fresh start.
            if (_failure is not null && DateTime.UtcNow - _failedAt < RetryAfter)
                return Task.FromResult(_failure); // verdict still fresh - do not re-burn 30s

            // The assignment happens under the lock, so two callers that both find no running
            // start cannot each launch one.
            return _start = StartAndWaitCoreAsync();
        }
    }

    async Task<string> StartAndWaitCoreAsync()
    {
        string? whyNot;
        try
        {
            // Blocking OS process-spawn - never on a UI/caller thread.
            whyNot = await Task.Run(static () => PipView.StartServer?.Invoke());
        }
        catch (Exception ex) { return Failed("Could not start the server: " + ex.Message); }

        Logger.AppendLog($"{Base} was not answering: {whyNot ?? "nothing could start it"}");
        if (whyNot is null)
            return Failed($"Could not reach the server at {Base} - nothing can start the server.");

        // Wait up to StartWait for the server to answer.
        var deadline = DateTime.UtcNow + StartWait;
        // Each round costs up to 800 ms for the connect plus a 500 ms pause. Within the 30 s that
        // gives about 23 checks against a silent port, or about 60 when connections are refused at
        // once.
        while (DateTime.UtcNow < deadline)
        {
            if (await ListeningAsync())
            {
                Logger.AppendLog("the server turned out to be there after all - its URL file was still being written");
                // The failure fields are shared with StartAndWaitAsync and Failed, so they are
                // cleared under the same lock.
                lock (StartLock) { _failure = null; }   // memoise only the verdict
                return null!;
            }
            await Task.Delay(500);
        }

        return Failed(
            $"Waited {StartWait.TotalSeconds:0}s and nothing answered. "
          + $"Look in {Logger.Folder} for an *_error.log, or run the binary from a "
          + "command-line at the app folder to see the message it writes.");
    }

    /// <summary>
    /// Record a FAILED start and hand the reason back - the ONE epilogue
    /// every failure exit uses.
    /// </summary>
    static string Failed(string why)
    {
        Logger.AppendLog(why);
        // Failed runs on whichever thread finished the start, while other callers read these
        // fields under StartLock.
        lock (StartLock)
        {
            _failure = why;
            _failedAt = DateTime.UtcNow;
        }
        return why;
    }

    /// <summary>Cheap TCP check: is anything accepting connections at the server's address?</summary>
    async Task<bool> ListeningAsync()
    {
        try
        {
            using var client = new TcpClient();
            // The 800 ms cap keeps one hung connect from running far past the deadline of the wait
            // loop.
            using var attempt = new CancellationTokenSource(800);
            await client.ConnectAsync(Base.Host, Base.Port, attempt.Token);
            return true;
        }
        catch { return false; }   // refused or timed out = nothing there yet
    }

    static StringContent Json(object body) => new(JsonSerializer.Serialize(body),
        Encoding.UTF8, "application/json");

    /// <summary>
    /// The result is null when the body is not JSON, when the root is not an object, or when
    /// "error" is missing or is not a string. Each of these either returns null directly or throws
    /// and is caught.
    /// </summary>
    static string? ErrorOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error)
                ? error.GetString() : null;
        }
        catch { return null; }
    }
}
