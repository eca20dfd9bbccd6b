/*
 * A small borderless, non-activating mascot window hosts a WebView2 page through a composition
 * controller, so only the page's elliptical body catches the mouse and clicks pass through
 * everywhere else. Construction sizes the form from the DPI scale, restores the saved position and
 * builds the context menu. Handle creation then starts the asynchronous WebView setup. The page
 * must send its ready message before PostToPage delivers anything. Mouse handlers tell a click
 * from a drag and stream cursor velocity to the page while dragging. The final position is clamped
 * on screen and written to a file beside the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Pip.View;
using static Messages;

namespace Pip.Util {
    // Borderless window: a WebView2 composition controller draws the page; WM_NCHITTEST answers HTCLIENT on the
    // elliptical body and HTTRANSPARENT beyond it. Drag moves by raw cursor deltas; right click opens the context menu.
    sealed class PipWindow : Form {
        static readonly Size PageSize = new(200, 250);                     // the body ellipse in the page spans
        static readonly PointF BodyCentre = new(108, 164);                 // x 52..164, y 96..232 (CSS page px)
        static readonly SizeF BodyRadius = new(56, 68);
        const int WS_EX_TOOLWINDOW = 0x80,                                  // hide from Alt+Tab
                  WS_EX_NOREDIRECTIONBITMAP = 0x00200000,                   // composition surface, no redirection pixels
                  WS_EX_NOACTIVATE = 0x08000000, WM_NCHITTEST = 0x84, WM_MOUSEACTIVATE = 0x21;
        const int HTCLIENT = 1, HTTRANSPARENT = -1, MA_NOACTIVATE = 3;
        readonly string _folder;
        readonly IWin32Window _owner;                                      // used to find the main window's monitor
        readonly ContextMenuStrip _menu = new();
        readonly PipServer _server;
        /// <summary>
        /// For example, 144 DPI gives 1.5, so the 200×250 page becomes a 300×375 client area.
        /// </summary>
        readonly float _scale;                                             // device pixels per CSS pixel (DPI)
        readonly Stopwatch _clock = Stopwatch.StartNew();
        CompositionSurface? _composition;
        CoreWebView2CompositionController? _controller;
        bool _pageReady, _down, _dragging;
        Point _downAt, _formAtDown, _last = new();                         // cursor/form at press time; previous cursor for speed
        long _lastMs;                                                      // and its timestamp

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        public event EventHandler? Clicked;
        public event EventHandler? HideRequested;                          // the context menu's Hide; closing is the parent's job

        public PipWindow(string folder, IWin32Window owner, PipServer server) {
            _folder = folder; _owner = owner; _server = server;
            _scale = this.Dpi() / 96f;
            Text = V();
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new((int)(PageSize.Width * _scale), (int)(PageSize.Height * _scale));
            // This runs after ClientSize is set because ClampToScreen and PlacedCorner both use
            // Width and Height.
            Location = LoadLocation();

            Cursor = Cursors.Hand;
            var text = Localizer.LoadStrings(folder);
            // ApplyMenuLabels matches labels to items by index, so the order of these additions
            // must stay in step with its key array, separator included.
            _menu.Items.Add(text[By()], null, (_, _) => RunMenuAction(By(), () => Clicked?.Invoke(this, EventArgs.Empty)));
            _menu.Items.Add(text[BZ()], null, (_, _) => RunMenuAction(BZ(), () => { Location = PlacedCorner(); SaveLocation(); }));
            _menu.Items.Add(text[Bz()], null, (_, _) => RunMenuAction(Bz(), () => _controller?.CoreWebView2?.OpenDevToolsWindow()));
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(text[bA()], null, (_, _) => RunMenuAction(bA(), () => HideRequested?.Invoke(this, EventArgs.Empty)));
        }

        /// <summary>
        /// Logs the key, then runs the action. Any exception is logged and not rethrown, so a
        /// failing action never escapes the menu click handler.
        /// </summary>
        static void RunMenuAction(string key, Action run) {
            Logger.AppendLog(ba() + key);
            try { run(); }
            catch (Exception ex) { Logger.AppendLog($"{bB()}{key}{bb()}{ex}"); }
        }

        /// Reapplied after a locale swap; same order, skipping empty or missing entries.
        public void ApplyMenuLabels(IReadOnlyDictionary<string, string> labels) {
            var keys = new[] { By(), BZ(), Bz(), al(), bA() };
            // The loop stops at the shorter of the key array and the item list.
            for (int i = 0; i < keys.Length && i < _menu.Items.Count; i++)
                if (keys[i].Length > 0 && labels.TryGetValue(keys[i], out var label) && !string.IsNullOrWhiteSpace(label))
                    _menu.Items[i].Text = label;
        }

        protected override bool ShowWithoutActivation => true;             // click never takes focus
        protected override CreateParams CreateParams {
            get { var p = base.CreateParams; p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOREDIRECTIONBITMAP | WS_EX_NOACTIVATE; return p; }
        }
        protected override void OnPaintBackground(PaintEventArgs e) { } // no GDI surface under the composition visual

        /// <summary>
        /// This handler is async void, so every exception from the setup is caught here. An error
        /// box is shown only if the form still exists.
        /// </summary>
        protected override async void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                await InitializeWebViewAsync();
            } catch (Exception ex) {
                Logger.AppendLog(ce() + ex);
                if (!IsDisposed && !Disposing)
                    MessageBox.Show(WindowLocator.ResolveOwnerWindow(_owner), $"{cF()}{ex.Message}{cf()}{Path.Combine(Logger.Folder, bt())}", V(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        async Task InitializeWebViewAsync() {
            _composition = CompositionSurface.Create(Handle);                   // Handle must exist before DirectComposition can be bound to it
            var env = await WebViewHelper.GetEnvironment(_folder, true);
            // The form can be disposed during any await, so each await is followed by a check that
            // abandons the setup.
            if (IsDisposed) return;
            // On a general failure, the setup retries once with the helper's own environment. Any
            // other exception propagates to OnHandleCreated.
            try { _controller = await env.CreateCoreWebView2CompositionControllerAsync(Handle); }
            catch (Exception ex) when (WebViewHelper.IsGeneralFailure(ex)) {
                env = await WebViewHelper.GetOwnEnvironment(true);
                if (IsDisposed) return;
                _controller = await env.CreateCoreWebView2CompositionControllerAsync(Handle);
            }
            if (IsDisposed) { try { _controller?.Close(); } catch { } _controller = null; return; }   // closed while the environment was being created
            _controller!.DefaultBackgroundColor = Color.Transparent;    // page background (outside the ellipse) is the hole
            // The controller covers the whole client area. OnResize keeps the two the same size.
            _controller.Bounds = new(Point.Empty, ClientSize);
            _controller.RootVisualTarget = _composition.RootVisual;
            _controller.IsVisible = true;
            // Committing applies the visual changes made above to the composition tree.
            _composition.Commit();
            var core = _controller.CoreWebView2;
            WebViewHelper.ConfigureWebView(core, _folder, _server);
            // The handler is attached before navigating, so the page's ready message cannot arrive
            // unheard.
            core.WebMessageReceived += OnWebMessage;
            core.Navigate(cG());
            Logger.AppendLog($"{cg()}{ClientSize.Width}{cH()}{ClientSize.Height}{ch()}{_scale.ToString(cI())}{ci()}{env.BrowserVersionString}");
        }

        /// <summary>
        /// The message is parsed as JSON and its type property is read. One type sets _pageReady,
        /// which unlocks PostToPage. Another logs a string property. A message without a type
        /// matches neither case. Parse errors are logged and swallowed.
        /// </summary>
        void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
            try {
                using var m = JsonDocument.Parse(e.WebMessageAsJson);
                string? type = m.RootElement.TryGetProperty(x(), out var t) ? t.GetString() : null;
                if (type == Y()) { _pageReady = true; Logger.AppendLog(bC()); }
                else if (type == aC()) Logger.AppendLog(bc() + m.RootElement.GetProperty(aL()).GetString());
            } catch (Exception ex) { Logger.AppendLog(bD() + ex.Message); }
        }

        /// Pushes a value into the page; dropped before the page has said ready.
        public void PostToPage(object m) {
            // Messages sent before ready are not queued, so early hover or drag messages are lost.
            if (!_pageReady || _controller is null) return;
            try { _controller.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(m)); }
            catch (Exception ex) { Logger.AppendLog(bd() + ex.Message); }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (_controller is { } c) c.Bounds = new(Point.Empty, ClientSize);
        }

        /// Same ellipse as the body shape in the page, mapped to the form's device pixels.
        bool IsOverBody(Point p) {
            // The point is normalised against the ellipse. At scale 1.5, device point (162, 246)
            // maps to page (108, 164), giving nx = ny = 0, which is inside. Page (164, 164) gives
            // nx = 1, which is on the edge and still counts.
            float nx = (p.X / _scale - BodyCentre.X) / BodyRadius.Width, ny = (p.Y / _scale - BodyCentre.Y) / BodyRadius.Height;
            return nx * nx + ny * ny <= 1;
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_NCHITTEST) {
                // LParam goes through long so the cast also works for a 64-bit IntPtr.
                int v = (int)(long)m.LParam;                                // packed screen x | y << 16, signed
                // Casting each word to short keeps negative coordinates on monitors left of or
                // above the primary. A low word of 0xFFF6 gives x = -10.
                var p = new Point((short)(v & 0xFFFF), (short)(v >> 16 & 0xFFFF));
                // While a press is held, the whole window answers client, so a drag that slides
                // off the ellipse keeps receiving mouse messages.
                m.Result = (IntPtr)(_down || IsOverBody(PointToClient(p)) ? HTCLIENT : HTTRANSPARENT);
                return;
            }
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); PostToPage(new KeyValueMessage<string, bool>(bE(), true)); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); PostToPage(new KeyValueMessage<string, bool>(bE(), false)); }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Each left press resets drag state. The drag only starts once OnMouseMove passes the
            // threshold.
            _down = true; _dragging = false;
            _downAt = _last = Cursor.Position;
            _formAtDown = Location;
            _lastMs = _clock.ElapsedMilliseconds;
            Capture = true;                                                 // keeps move/up even across WM_NCHITTEST changes
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!_down) return;
            var cur = Cursor.Position;
            if (!_dragging) {
                // This is a Manhattan distance. Moving 3 right and 2 down (5) still counts as a
                // click. Moving 4 and 2 (6) starts a drag.
                if (Math.Abs(cur.X - _downAt.X) + Math.Abs(cur.Y - _downAt.Y) < 6) return; // click, not drag
                _dragging = true; Cursor = Cursors.SizeAll; PostToPage(new MascotMessage<string>(be()));
            }
            var now = _clock.ElapsedMilliseconds;
            // The interval is floored at 1 ms so two moves in the same millisecond cannot divide
            // by zero.
            double dt = Math.Max(1, now - _lastMs) / 1000.0;
            // Velocity is in page pixels per second. A 30 device-pixel move in 20 ms at scale 1.5
            // gives 20 / 0.02 = 1000.
            PostToPage(new VelocityMessage<string, double, double>(bF(), (cur.X - _last.X) / _scale / dt, (cur.Y - _last.Y) / _scale / dt));
            _last = cur; _lastMs = now;
            // The position comes from the press-time form and cursor, not from summed deltas, so
            // no rounding drift builds up.
            Location = new(_formAtDown.X + cur.X - _downAt.X, _formAtDown.Y + cur.Y - _downAt.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // A right release opens the menu whether or not a left press is active.
            if (e.Button == MouseButtons.Right) {
                _menu.Show(this, e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left || !_down) return;
            _down = false; Capture = false; Cursor = Cursors.Hand;
            // The position is clamped and saved only when a drag ends. A plain click leaves the
            // position unchanged.
            if (_dragging) { _dragging = false; Location = ClampToScreen(Location); SaveLocation(); PostToPage(new MascotMessage<string>(bf())); return; }
            Logger.AppendLog(bG());
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// Capture taken away mid-press (a menu, another window) ends the press, as no left release will come.
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) _down = false; }

        /// <summary>
        /// The position file lives in the log folder. SaveLocation creates that folder if it is
        /// missing.
        /// </summary>
        static string LocationFile => Path.Combine(Logger.Folder, bg());
        Point LoadLocation() {
            try {
                // Any failure falls back to PlacedCorner: a missing file, fewer than two parts, or
                // an unparsable number.
                var parts = File.ReadAllText(LocationFile).Split(W());
                return ClampToScreen(new(int.Parse(parts[0]), int.Parse(parts[1])));
            } catch { return PlacedCorner(); }
        }

        Point PlacedCorner() {                     // bottom right of the owner window, or of the primary working area
            // If there is no owner window or GetWindowRect fails, the primary working area is used
            // instead.
            Rectangle r = WindowLocator.ResolveOwnerWindow(_owner) is { } h && GetWindowRect(h.Handle, out var wr)
                ? Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom)
                : Screen.PrimaryScreen!.WorkingArea;
            // The margins scale with DPI. At 1.5 the window sits 90 px from the right edge and 105
            // px from the bottom, then gets clamped.
            return ClampToScreen(new(r.Right - Width - (int)(60 * _scale), r.Bottom - Height - (int)(70 * _scale)));
        }

        /// Keeps at least three quarters of the window inside the working area of the screen under its centre.
        Point ClampToScreen(Point p) {
            // The screen is chosen by the window's centre, so a window spanning two monitors is
            // clamped to the one holding most of it.
            var r = Screen.FromPoint(new(p.X + Width / 2, p.Y + Height / 2)).WorkingArea;
            // With width 300 on a working area spanning x 0..1920, X is clamped to -75..1695.
            return new(Math.Clamp(p.X, r.Left - Width / 4, r.Right - Width * 3 / 4),
                       Math.Clamp(p.Y, r.Top - Height / 4, r.Bottom - Height * 3 / 4));
        }

        void SaveLocation() {
            // Save failures are silently ignored, and the next start falls back to the corner.
            try { Directory.CreateDirectory(Logger.Folder); File.WriteAllText(LocationFile, $"{Location.X}{W()}{Location.Y}"); } catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // The controller is closed before the composition surface its root visual targets is
            // disposed.
            try { _controller?.Close(); } catch { }
            _controller = null;
            _composition?.Dispose(); _composition = null;
            _menu.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The fields follow the Win32 RECT order (left, top, right, bottom) in the default
        /// sequential layout, so GetWindowRect can fill the struct directly.
        /// </summary>
        struct NativeRect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
