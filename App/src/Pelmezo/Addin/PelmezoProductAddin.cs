/*
 * Runs the host side of the drawing bridge. Load captures the loading thread's
 * SynchronizationContext, opens an ActionPipe under a pipe name and serves it on a background
 * thread. Each request that arrives there goes to OnUi, which marshals it onto the captured
 * context. Run then maps the action name to ViewExporter, LayerService, ValidationRunner with
 * SettingsRemapper, or SkillsLocator calls, reading arguments through ActionParams. An exception
 * inside Run is carried back to the pipe thread, so the caller gets a failure answer. With
 * KeepConnected, Load also clears stray processes and starts the bridge program in the background;
 * Unload disposes the pipe, which ends serving.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Licensing;
using Haulage;
using Localization;

namespace Pelmezo.Addin
{
    /// <summary>
    /// The host-facing add-in: its log, and the bridge endpoint through which the drawing tool's actions reach the
    /// open drawing. Requests run on the thread that loaded the add-in, because the tool touches the drawing.
    /// </summary>
    public class PelmezoProductAddin
    {
        /// <summary>The endpoint's pipe name, unless the PIP_DRAWING_PIPE environment variable names another.</summary>
        public const string DefaultPipeName = "pip-drawing";

        /// <summary>
        /// The pipe being served. Load sets it, Unload disposes and clears it, and
        /// IsBridgeConnected reads it.
        /// </summary>
        private ActionPipe? _pipe;
        /// <summary>
        /// Captured in Load. It stays null if Load runs on a thread without a context, and then
        /// requests run directly on the pipe thread.
        /// </summary>
        private SynchronizationContext? _ui;

        /// <summary>After a client leaves, wait for the next; also start the bridge program at load.</summary>
        public bool KeepConnected { get; set; }

        /// <summary>
        /// Read by Run on every request, so it must be assigned before the first request arrives;
        /// the null! initializer puts no value there.
        /// </summary>
        public Pelmezo.Graphics.Application Application { get; set; } = null!;

        /// <summary>
        /// Semantic version of this assembly, shared by PluginVersionLabel and ProductVersion.
        /// </summary>
        private static string Version => PipLauncher.VersionOf(typeof(PelmezoProductAddin).Assembly).Semantic;

        /// <summary>The add-in's version and the Pelmezo version it was built for.</summary>
        public static string PluginVersionLabel => $"{Version} for Pelmezo {PipLauncher.BuildPelmezoVersion}";

        public string ProductVersion => Version;

        /// <summary>
        /// False before Load and after Unload, because _pipe is null then.
        /// </summary>
        public bool IsBridgeConnected => _pipe?.IsConnected == true;

        /// <summary>
        /// The folder name comes from StringTable.GetText246(), and the path is rebuilt on every
        /// access.
        /// </summary>
        private static string LogFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetText246(), "addin.log");

        public void Log(string message)
        {
            try
            {
                // The folder is created on every call, so a write still succeeds after the folder
                // has been removed.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                // One line per message, stamped with local time to the millisecond; any failure to
                // write is dropped.
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch
            {
                // logging is best-effort
            }
        }

        public void Load(IWin32Window owner, string[] args)
        {
            // Load has to run on the thread that owns the drawing, because OnUi posts every
            // request to the context captured here.
            _ui = SynchronizationContext.Current;
            // The environment variable wins when set; otherwise the default pipe name is used.
            var name = Environment.GetEnvironmentVariable("PIP_DRAWING_PIPE") ?? DefaultPipeName;
            // KeepConnected is copied only once, here, so setting the add-in's property later does
            // not change how the pipe behaves. No log callback is passed, so ActionPipe logs
            // nothing.
            var pipe = _pipe = new ActionPipe(name, OnUi) { KeepConnected = KeepConnected };
            // Serve blocks until the pipe stops, so it gets its own thread. IsBackground keeps
            // that thread from holding the host process open.
            new Thread(() =>
            {
                // An exception that escapes Serve ends the thread; it is only logged, and the pipe
                // is not restarted.
                try { pipe.Serve(); }
                catch (Exception ex) { Log("bridge endpoint stopped: " + ex.Message); }
            }) { IsBackground = true, Name = "bridge endpoint" }.Start();
            Log("bridge endpoint on pipe " + name);
            // Without KeepConnected the pipe serves a single client and the bridge program is not
            // launched.
            if (!KeepConnected)
                return;
            // Stray processes are killed synchronously, before the new start begins.
            App.Licensing.PipLauncher.KillStrayProcesses(Log);
            // Task.Run keeps Load from waiting on the start. The continuation logs either the
            // innermost exception's message or the string StartProcessAsync returned.
            Task.Run(() => App.Licensing.PipLauncher.StartProcessAsync(Log)).ContinueWith(started =>
                Log(started.IsFaulted ? "bridge program: " + started.Exception!.GetBaseException().Message : started.Result));
        }

        /// <summary>
        /// Dispose marks the pipe stopped and disposes the waiting instance, so WaitForConnection
        /// throws and Serve exits its loop. A second Unload does nothing, because _pipe is already
        /// null.
        /// </summary>
        public void Unload()
        {
            _pipe?.Dispose();
            _pipe = null;
        }

        /// <summary>
        /// Send blocks the pipe thread until the context has run the delegate. The exception is
        /// caught inside the delegate and rethrown below, so it reaches ActionPipe.Answer on the
        /// pipe thread and becomes a success-false answer carrying its message.
        /// </summary>
        private object? OnUi(ActionRequest request)
        {
            if (_ui is null)
                return Run(request);
            object? result = null;
            Exception? error = null;
            _ui.Send(_ =>
            {
                try { result = Run(request); }
                catch (Exception ex) { error = ex; }
            }, null);
            return error is null ? result : throw error;
        }

        private object? Run(ActionRequest request)
        {
            // A missing required parameter makes ActionParams throw ArgumentException with the
            // parameter's name, which becomes the failure message.
            var p = new ActionParams(request);
            // ViewExporter and LayerService are built fresh for each request around the current
            // Application.
            var view = new ViewExporter(Application);
            var layers = new LayerService(Application);
            switch (request.Action)
            {
                case "get_application_state": return view.GetApplicationState();
                case "get_layer_summaries": return view.GetLayerSummaries();
                // When "layer" is absent, null is passed through. max_items defaults to 200 and is
                // truncated to int, so 12.9 becomes 12.
                case "get_figures": return view.GetFigures(p.Text("layer", null)!, (int)p.Number("max_items", 200));
                case "get_selection_info": return view.GetSelectionInfo();
                // The "handle" parameter is required and is read as an unsigned 64-bit number.
                case "get_polyface_info": return view.GetPolyfaceInfo(p.Need("handle").GetUInt64());
                // Here "layer" is required, unlike get_figures.
                case "get_layer_info": return view.GetLayerInfo(p.Text("layer"), (int)p.Number("max_items", 200));
                case "select_figures":
                    // Absent arrays become empty lists. clear defaults to true, zoom to false and
                    // zoom_factor to 0.1.
                    return view.SelectFigures(p.Items("handles").Select(h => h.GetUInt64()).ToList(), p.Texts("guids"), p.Flag("clear", true),
                        p.Flag("zoom", false), p.Number("zoom_factor", 0.1), p.Text("attribute", null)!, p.Texts("values"), p.Texts("layers"));
                case "zoom_to_extents":
                    // min and max are both required; each must be an array of numbers.
                    return view.ZoomToExtents(Point(p.Need("min")), Point(p.Need("max")), p.Number("margin", 0.1));
                case "save_screenshot":
                    // width and height default to 0. background goes through
                    // ColorTranslator.FromHtml, so a color name or an HTML hex value both parse.
                    // mode defaults to "auto".
                    return view.SaveScreenshot(p.Text("path", null)!, (int)p.Number("width", 0), (int)p.Number("height", 0),
                        ColorTranslator.FromHtml(p.Text("background", "Black")!), p.Text("mode", "auto")!);
                case "move_layers": return layers.MoveLayers(p.Text("parent", "")!, p.Texts("names"), p.Flag("verify", false));
                case "set_layers_visible":
                    return layers.SetLayersVisible(p.Texts("names"), p.Flag("on", true), p.Flag("load", false), p.Flag("with_children", false));
                case "delete_layers": return layers.DeleteLayers(p.Texts("names"), p.Flag("dry_run", false));
                case "run_validations":
                {
                    // settings is null when no main control or scheduler is found, and
                    // RunValidations then receives a null remapper.
                    var runner = new ValidationRunner(Application);
                    var settings = runner.FindMainControl()?.AppScheduler?.Settings;
                    // The whole parameter dictionary is turned back into one JsonElement for
                    // SettingsRemapper.Create.
                    return runner.RunValidations(settings is null ? null : SettingsRemapper.Create(settings, JsonSerializer.SerializeToElement(request.Params)));
                }
                case "remap_rates":
                {
                    // Unlike run_validations, this action requires an open scheduler and fails
                    // otherwise.
                    var scheduler = new ValidationRunner(Application).FindMainControl()?.AppScheduler
                        ?? throw new InvalidOperationException("No open Pelmezo Scheduler project.");
                    var remap = SettingsRemapper.Create(scheduler.Settings, JsonSerializer.SerializeToElement(request.Params));
                    // Tunnels are remapped before solids, and the answer is remap.Applied.
                    remap.RemapTunnels(scheduler.Scheduler.Tunnels);
                    remap.RemapSolids(scheduler.Scheduler.Solids);
                    return remap.Applied;
                }
                case "get_skill_path": return SkillsLocator.GetSkillPath(p.Text("slug"));
                case "get_skills_root": return SkillsLocator.GetSkillsRoot();
                // Unknown names throw, and the pipe answers success false with this message.
                default: throw new NotSupportedException("unknown action: " + request.Action);
            }
        }

        /// <summary>
        /// Converts each array element with GetDouble, so [1, 2, 3] becomes {1.0, 2.0, 3.0}. The
        /// length is not checked, and a non-array or a non-number element throws.
        /// </summary>
        private static double[] Point(JsonElement xyz) => xyz.EnumerateArray().Select(c => c.GetDouble()).ToArray();
    }
}
