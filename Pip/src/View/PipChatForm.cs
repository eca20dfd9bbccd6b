using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Pip.Util;

namespace Pip.View;

/// <summary>
/// The chat window beside the mascot: the server's own app in a windowed WebView2, reaching the server through the
/// proxy host. The page asks for each server call with a web message and gets the answer posted back under the
/// request's id. A user's close only hides the window; CloseForGood closes it.
/// </summary>
internal sealed class PipChatForm : Form
{
    readonly string _folder;
    readonly IWin32Window _owner;
    readonly PipServer _server;
    CoreWebView2Controller? _controller;
    bool _closing;

    /// <summary>The mascot's look while an answer streams: the event's name and the mood it carries, if any.</summary>
    public event Action<string, string?>? PipLook;

    public event EventHandler? AnsweredWhileHidden;

    /// <summary>The page's words, in the culture it shows; the mascot's menu takes its labels from them.</summary>
    public event Action<IReadOnlyDictionary<string, string>>? MenuWords;

    public PipChatForm(string folder, IWin32Window owner, PipServer server)
    {
        _folder = folder;
        _owner = owner;
        _server = server;
        Text = Messages.V();
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        Size = new Size(420, 600);
    }

    /// <summary>Places the window beside the mascot and shows it, owned by the owner window.</summary>
    public void ShowBeside(Rectangle mascotBounds)
    {
        Follow(mascotBounds);
        if (!Visible) Show(WindowLocator.ResolveOwnerWindow(_owner));
        Activate();
    }

    /// <summary>Keeps the window on the mascot's screen, left of the mascot or right of it where the left has no room.</summary>
    public void Follow(Rectangle mascotBounds)
    {
        var area = Screen.FromRectangle(mascotBounds).WorkingArea;
        int x = mascotBounds.Left - Width >= area.Left ? mascotBounds.Left - Width : mascotBounds.Right;
        Location = new(Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - Width)),
                       Math.Clamp(mascotBounds.Bottom - Height, area.Top, Math.Max(area.Top, area.Bottom - Height)));
    }

    public void CloseForGood()
    {
        _closing = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_closing && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override async void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try { await InitializeWebViewAsync(); }
        catch (Exception ex) { Logger.AppendLog(Messages.ce() + ex); }
    }

    async Task InitializeWebViewAsync()
    {
        var env = await WebViewHelper.GetEnvironment(_folder, false);
        if (IsDisposed) return;
        try { _controller = await env.CreateCoreWebView2ControllerAsync(Handle); }
        catch (Exception ex) when (WebViewHelper.IsGeneralFailure(ex))
        {
            env = await WebViewHelper.GetOwnEnvironment(false);
            if (IsDisposed) return;
            _controller = await env.CreateCoreWebView2ControllerAsync(Handle);
        }
        if (IsDisposed) { _controller.Close(); _controller = null; return; }
        _controller.Bounds = ClientRectangle;
        var core = _controller.CoreWebView2;
        WebViewHelper.ConfigureWebView(core, _folder, _server);
        core.WebMessageReceived += OnWebMessage;
        core.Navigate("http://" + WebViewHelper.ServerHost + "/");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_controller is { } c) c.Bounds = ClientRectangle;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        try { _controller?.Close(); } catch { }
        _controller = null;
        base.OnFormClosed(e);
    }

    async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            id = m.TryGetProperty("id", out var i) ? i.ToString() : null;
            Post(new { id, ok = true, answer = await AnswerAsync(id, m) });
        }
        catch (Exception ex)
        {
            Logger.AppendLog(Messages.bD() + ex.Message);
            Post(new { id, ok = false, error = ex.Message });
        }
    }

    /// <summary>Runs the PipServer call the page asks for, by the same name.</summary>
    async Task<object?> AnswerAsync(string? id, JsonElement m)
    {
        string Text(string name) => m.GetProperty(name).GetString()!;
        switch (Text(Messages.x()))
        {
            case "ask":
                await _server.AskAsync(Text("conversationId"), Text("text"),
                    m.TryGetProperty("files", out var files) ? files.EnumerateArray().Select(f => f.GetString()!).ToArray() : [],
                    m.TryGetProperty("voice", out var voice) && voice.GetBoolean(),
                    (name, data) => { Post(new { id, @event = name, data }); PipLook?.Invoke(name, MoodOf(data)); }, default);
                if (!Visible) AnsweredWhileHidden?.Invoke(this, EventArgs.Empty);
                return null;
            case "get": return await _server.GetJsonAsync(Text("path"));
            case "post": return await _server.PostJsonAsync(Text("path"), m.GetProperty("body"));
            case "send":
                return await _server.SendJsonAsync(new HttpMethod(Text("method")), Text("path"),
                    m.TryGetProperty("body", out var body) ? body.GetRawText() : null);
            case "upload": return await _server.UploadAsync(Convert.FromBase64String(Text("data")), Text("name"), Text("contentType"));
            case "delete": await _server.DeleteAsync(Text("path")); return null;
            case "words":
                var strings = m.GetProperty("strings");
                MenuWords?.Invoke(strings.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()));
                Localizer.SaveCulture(Text("culture"), strings.Clone());
                return null;
            default: throw new NotSupportedException("unknown request: " + Text(Messages.x()));
        }
    }

    static string? MoodOf(string data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            return doc.RootElement.TryGetProperty("mood", out var mood) ? mood.GetString() : null;
        }
        catch { return null; }
    }

    void Post(object message)
    {
        try { _controller?.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }
        catch (Exception ex) { Logger.AppendLog(Messages.bd() + ex.Message); }
    }
}
