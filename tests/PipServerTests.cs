/*
 * Tests PipServer's HTTP calls against an HttpListener on a free loopback port. The constructor
 * writes that address into the URL file that PipServer.FromSettings uses to find the server. It
 * also clears PipServer's static start state by reflection, so no start or failure left by another
 * test carries over. Dispose deletes the file, clears PipView.StartServer and clears the start
 * state again. Requests cannot connect until Listen is called, either directly or from a
 * StartServer callback, and the start tests rely on this. Every request is recorded as one line in
 * _seen and answered by whatever _answer currently holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Pip.Util;
using Pip.View;
using Xunit;

/// <summary>PipServer against a server on this machine, found through the URL file the server writes.</summary>
public sealed class PipServerTests : IDisposable
{
    static readonly string UrlFile = Path.Combine(Logger.Folder, Config.FileName);
    readonly HttpListener _listener = new();
    readonly int _port;
    readonly ConcurrentQueue<string> _seen = new();
    /// <summary>
    /// By default the request body is echoed back as JSON with status 200, so each posting call
    /// returns exactly what it sent.
    /// </summary>
    Func<HttpListenerRequest, string, (int Status, string Type, string Body)> _answer = (r, body) => (200, "application/json", body);

    public PipServerTests()
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        Directory.CreateDirectory(Logger.Folder);
        // The URL is written without a trailing slash, but the failure message in the start test
        // shows it with one.
        File.WriteAllText(UrlFile, $"http://127.0.0.1:{_port}");
        Forget();
    }

    public void Dispose()
    {
        // Some tests never call Listen, so the listener is stopped only if it was started.
        if (_listener.IsListening) _listener.Stop();
        File.Delete(UrlFile);
        PipView.StartServer = null;
        Forget();
    }

    /// <summary>Clears the remembered start, which every PipServer of the process shares.</summary>
    static void Forget()
    {
        // These names must match PipServer's private static fields. Setting them to null makes the
        // next request act as though no start was ever attempted.
        foreach (var name in new[] { "_start", "_failure" })
            typeof(PipServer).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
    }

    void Listen()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var request = context.Request;
                // The whole body is read before answering, so it can be logged and passed to
                // _answer.
                var body = new StreamReader(request.InputStream).ReadToEnd();
                // The line is method, path and query, content type, X-Filename header, then body.
                // TrimEnd shortens a GET with none of these to, for example, "GET /api/plans".
                _seen.Enqueue($"{request.HttpMethod} {request.Url.PathAndQuery} {request.ContentType} {request.Headers["X-Filename"]} {body}".TrimEnd());
                var (status, type, text) = _answer(request, body);
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    [Fact]
    public async Task Ask_hands_on_each_server_event_as_it_comes()
    {
        // The stream holds a comment line, a named event, an unnamed event split over two data
        // lines with an id, and a done event with no trailing blank line.
        _answer = (_, _) => (200, "text/event-stream",
            ": keep-alive\nevent: status\ndata: {\"mood\":\"happy\"}\n\ndata: part one\ndata:  part two\nid: 7\n\nevent: done\ndata: {}");
        Listen();
        var events = new System.Collections.Generic.List<string>();
        await PipServer.FromSettings().AskAsync("c1", "hello", ["/files/a.png"], false, (name, data) => events.Add(name + "=" + data), default);
        // The unnamed event is reported as "message", and its data lines are joined with a
        // newline. Only one space after "data:" is removed, so " part two" keeps its own leading
        // space.
        Assert.Equal(["status={\"mood\":\"happy\"}", "message=part one\n part two", "done={}"], events);
        // The two spaces come from the empty X-Filename field between the content type and the
        // body.
        Assert.StartsWith("POST /api/conversations/c1/message application/json; charset=utf-8  {\"conversationId\":\"c1\",\"text\":\"hello\",\"files\":[\"/files/a.png\"],\"voice\":false", _seen.Single());
    }

    [Fact]
    public async Task Each_call_sends_its_method_path_and_body()
    {
        Listen();
        var server = PipServer.FromSettings();
        // A GET sends no body, so the default echo answers with an empty string.
        Assert.Equal("", await server.GetJsonAsync("api/plans"));
        Assert.Equal("{\"a\":1}", await server.PostJsonAsync("api/plans", new { a = 1 }));
        Assert.Equal("{\"b\":2}", await server.SendJsonAsync(HttpMethod.Put, "api/plans/1", "{\"b\":2}"));
        // The body given to a GET is not sent, as the recorded line shows.
        await server.SendJsonAsync(HttpMethod.Get, "api/plans/1", "{\"ignored\":true}");
        await server.UploadAsync([1, 2, 3], "plan é.png", "image/png");
        // The "notes" content type is sent as application/json.
        await server.UploadAsync([1], "notes", "notes");
        await server.DeleteAsync("api/plans/1");
        // GetRawAsync returns the status, type and bytes of a 404 instead of throwing.
        _answer = (_, _) => (404, "text/plain", "gone");
        var (bytes, type, status) = await server.GetRawAsync("/assets/logo.svg");
        Assert.Equal(("gone", "text/plain", 404), (Encoding.UTF8.GetString(bytes), type, status));
        Assert.Equal([
            "GET /api/plans",
            "POST /api/plans application/json; charset=utf-8  {\"a\":1}",
            "PUT /api/plans/1 application/json; charset=utf-8  {\"b\":2}",
            "GET /api/plans/1",
            "POST /api/upload image/png plan%20%C3%A9.png \u0001\u0002\u0003",
            "POST /api/upload application/json notes \u0001",
            "DELETE /api/plans/1",
            "GET /assets/logo.svg"], _seen);
    }

    [Fact]
    public async Task A_failed_answer_carries_the_servers_error_text()
    {
        Listen();
        var server = PipServer.FromSettings();
        // A JSON error field becomes the exception message.
        _answer = (_, _) => (500, "application/json", "{\"error\":\"disk full\"}");
        Assert.Equal("disk full", (await Assert.ThrowsAsync<PipException>(() => server.GetJsonAsync("api/plans"))).Message);
        // With no JSON error text, the message only gives the status code.
        _answer = (_, _) => (409, "text/html", "<p>no</p>");
        Assert.Equal("The server answered 409.", (await Assert.ThrowsAsync<PipException>(() => server.DeleteAsync("api/plans/1"))).Message);
    }

    [Fact]
    public async Task An_unreachable_server_is_started_once_for_all_callers_and_each_request_retried()
    {
        var starts = 0;
        // The first call finds nothing listening and starts the server. Both concurrent calls must
        // share that one start and then be retried.
        PipView.StartServer = () => { starts++; Listen(); return "started"; };
        var server = PipServer.FromSettings();
        var calls = await Task.WhenAll(server.PostJsonAsync("api/a", new { n = 1 }), server.PostJsonAsync("api/b", new { n = 2 }));
        Assert.Equal(["{\"n\":1}", "{\"n\":2}"], calls);
        Assert.Equal(1, starts);
    }

    [Fact]
    public async Task A_start_that_fails_throws_its_reason_and_is_remembered_for_a_minute()
    {
        var starts = 0;
        // A null return from StartServer means the start failed.
        PipView.StartServer = () => { starts++; return null; };
        var server = PipServer.FromSettings();
        var first = await Assert.ThrowsAsync<PipException>(() => server.GetJsonAsync("api/plans"));
        Assert.Equal($"Could not reach the server at http://127.0.0.1:{_port}/ - nothing can start the server.", first.Message);
        var again = await Assert.ThrowsAsync<PipException>(() => server.GetJsonAsync("api/plans"));
        // The second failure reuses the remembered result without calling StartServer again.
        Assert.Equal((first.Message, 1), (again.Message, starts));

        // Moving the failure time two minutes back lets the remembered failure expire, so the next
        // call tries to start the server again.
        typeof(PipServer).GetField("_failedAt", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, DateTime.UtcNow.AddMinutes(-2));
        await Assert.ThrowsAsync<PipException>(() => server.GetJsonAsync("api/plans"));
        Assert.Equal(2, starts);
    }
}
