using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Pip.View;

namespace Pip.Util;

/// <summary>
/// Manages WebView2 CoreWebView2Environment instances.
///
/// Two environment types are maintained per-process:
///   Shared environments (pip-webview2-visual / pip-webview2-windowed):
///     Reused across windows — the common case.
///   Owned environments (shared folder name followed by the process id):
///     Created on demand with a per-process user data folder.
///
/// The startup sweep removes per-PID directories left behind by processes
/// that are no longer running.
/// </summary>
internal static class WebViewHelper
{
    public const string PageHost    = "pip.pelmezo";
    public const string ServerHost  = "pip-server.pelmezo";

    // ── Shared environments ─────────────────────────────────────────────
    static Task<CoreWebView2Environment>? _visual;
    static Task<CoreWebView2Environment>? _windowed;

    // ── Owned environments (created on-demand) ──────────────────────────
    static Task<CoreWebView2Environment>? _visualOwn;
    static Task<CoreWebView2Environment>? _windowedOwn;

    static bool _loaderSet;

    // ── Environment factory ───────────────────────────────────────────

    /// <summary>
    /// Returns the shared (or lazily created) CoreWebView2Environment for the given mode.
    /// </summary>
    public static Task<CoreWebView2Environment> GetEnvironment(string baseFolder, bool visual)
    {
        // The loader path and the sweep run once per process, on the first call only, and before
        // any environment is created.
        if (!_loaderSet)
        {
            _loaderSet = true;

            // Every architecture other than Arm64 falls back to the x64 native loader folder.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
            try { CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(baseFolder, "runtimes", arch, "native")); }
            catch (Exception ex) { Logger.AppendLog("WebView2 loader path not set: " + ex.Message); }

            CleanDeadOwnedFolders();
        }

        // The task is cached, so concurrent or repeated callers share one creation and a failed
        // creation stays failed for later callers too.
        return visual
            ? (_visual   ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Logger.Folder, "pip-webview2-visual"),   null))
            : (_windowed ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Logger.Folder, "pip-webview2-windowed"), CreateOptions()));
    }

    /// <summary>
    /// Creates (or returns) a <b>process-specific</b> CoreWebView2Environment.
    /// Each process gets its own per-PID user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> GetOwnEnvironment(bool visual)
    {
        // Example: windowed mode in process 4120 gives "pip-webview2-windowed-4120", the suffix
        // that the startup sweep parses.
        var name = $"{(visual ? "pip-webview2-visual" : "pip-webview2-windowed")}-{Environment.ProcessId}";
        Logger.AppendLog("WebView2 per-process environment: " + name);

        return visual
            ? (_visualOwn   ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Logger.Folder, name), null))
            : (_windowedOwn ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Logger.Folder, name), CreateOptions()));
    }

    // Chromium flags passed to windowed environments.
    static CoreWebView2EnvironmentOptions CreateOptions()
    {
        // Only windowed environments get these options; visual environments are created with null
        // options.
        CoreWebView2EnvironmentOptions options = new(null, null, null, false, null);
        options.AdditionalBrowserArguments = "--disable-features=CompositorProcessAutoRestart " +
                                              "--disable-gpu-sandbox";
        return options;
    }

    /// <summary>
    /// Returns <c>true</c> when an exception from WebView2 is a COM exception
    /// with HRESULT 0x8007139F (the resource is not in the correct state).
    /// </summary>
    public static bool IsGeneralFailure(Exception e) =>
        e is COMException && e.HResult == unchecked((int)0x8007139F);

    // ── Startup sweep ───────────────────────────────────────────────────

    /// <summary>
    /// Removes stale per-PID user-data folders left behind by dead processes.
    /// </summary>
    static void CleanDeadOwnedFolders()
    {
        try
        {
            foreach (var d in Directory.GetDirectories(Logger.Folder, "pip-webview2-*"))
            {
                // The text after the last hyphen must parse as a pid, so shared folders such as
                // "pip-webview2-visual" are skipped because "visual" is not a number.
                if (!int.TryParse(d[(d.LastIndexOf('-') + 1) ..], out var pid))
                    continue;
                // The folder owned by this process is never deleted, even before its environment
                // exists.
                if (pid == Environment.ProcessId)
                    continue;
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, so
                    // reaching the next line means the owner may still be alive.
                    using var owner = Process.GetProcessById(pid);
                    continue; // process exists — leave it alone
                }
                catch (ArgumentException) { /* process dead, sweep below */ }

                // A folder still locked by a browser process fails to delete; the error is
                // swallowed and the folder is retried on a later startup.
                try { Directory.Delete(d, true); } catch {}
            }
        }
        catch {}
    }

    // ── WebView2 host setup ─────────────────────────────────────────────

    /// <summary>
    /// Configures a CoreWebView2 instance after it is ready: disables default context
    /// menus, maps virtual hosts, registers the resource-request filter, and attaches
    /// the process-failed handler that logs for diagnostics.
    /// </summary>
    public static void ConfigureWebView(CoreWebView2 web, string baseFolder, PipServer server)
    {
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled            = false;
        web.Settings.IsZoomControlEnabled          = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;

        web.SetVirtualHostNameToFolderMapping(PageHost,  Path.Combine(baseFolder, "Web"),
            CoreWebView2HostResourceAccessKind.Allow);
        web.AddWebResourceRequestedFilter("http://" + ServerHost + "/*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += async (o, e) =>
        {
            // The deferral keeps the request open across the await; finally completes it on both
            // success and error paths.
            var deferral = e.GetDeferral();
            try
            {
                var uri = new Uri(e.Request.Uri);
                var (body, contentType, status) = await server.GetRawAsync(uri.PathAndQuery);
                // Non-200 statuses get an empty reason phrase; no-store stops the browser from
                // caching server replies.
                e.Response = web.Environment.CreateWebResourceResponse(
                    new MemoryStream(body), status,
                    status == 200 ? "OK" : "",
                    "Content-Type: " + contentType + "\r\nCache-Control: no-store");
            }
            catch (Exception ex)
            {
                Logger.AppendLog("Server error for " + e.Request.Uri + ": " + ex.Message);
                // Any failure, including a malformed URI or a server exception, becomes a 502 with
                // an empty body.
                e.Response = web.Environment.CreateWebResourceResponse(null, 502, "Bad Gateway", "");
            }
            finally { deferral.Complete(); }
        };

        web.ProcessFailed += (o, p) => Logger.AppendLog($"WebView2 browser process failure: {p.ProcessFailedKind}");
    }
}
