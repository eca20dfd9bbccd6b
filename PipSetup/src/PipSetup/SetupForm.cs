/*
 * Builds a fixed-size, dark-themed setup window that checks the machine's prerequisites, shows one
 * row per check, and runs install or removal on a worker thread. The constructor lays out a
 * header, a scrolling body of intro, checks and status, a licence strip and a button row. It then
 * scales everything and hooks band size changes to FitHeight, so the window grows or shrinks to
 * its content. When the form is shown, RefreshChecksAsync probes off the UI thread, rebuilds the
 * rows through AddRow and sets _ready. The licence checkbox and removal combine _ready with
 * _accept.Checked to enable the install button. Install and removal copy the shared Setup's paths
 * into a fresh Setup and run it with Task.Run.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PipSetup;

internal sealed class SetupForm : Form
{
    static readonly Color Panel = Color.FromArgb(23, 27, 46);
    static readonly Color Panel2 = Color.FromArgb(31, 36, 64);
    static readonly Color Line = Color.FromArgb(46, 53, 85);
    static readonly Color Ink = Color.FromArgb(232, 235, 247);
    static readonly Color Muted = Color.FromArgb(154, 163, 199);
    static readonly Color Accent = Color.FromArgb(242, 138, 14);
    static readonly Color Teal = Color.FromArgb(57, 211, 195);
    static readonly Color Bad = Color.FromArgb(255, 122, 122);

    readonly Setup _setup;
    /// <summary>
    /// Opened once in the constructor and may be null. The version label, RefreshChecksAsync and
    /// InstallAsync test it before use, and Dispose releases it with the form.
    /// </summary>
    readonly System.IO.Compression.ZipArchive _payload;
    readonly float _scale;                // 1.0 at 96 DPI
    readonly float _fontScale;            // 1 unless a test scale is given

    readonly TableLayoutPanel _head;
    readonly Panel _body;
    readonly TableLayoutPanel _checks;
    readonly Label _status;
    readonly FlowLayoutPanel _licence, _buttons;
    readonly Button _install, _close, _remove;
    readonly CheckBox _accept;
    readonly Label _acceptText;
    readonly Button _recheck;
    /// <summary>
    /// Check names compared case-insensitively; each name present forces the matching check to
    /// report missing, whatever the probe found.
    /// </summary>
    readonly HashSet<string> _pretend;
    readonly bool _background;
    /// <summary>
    /// True when the last refresh found everything required; installing also needs the licence box
    /// ticked.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Client height taken right after scaling; FitHeight never shrinks the window below it.
    /// </summary>
    int _least;
    /// <summary>
    /// Re-entry guard: changing ClientSize resizes the docked bands, whose SizeChanged handlers
    /// call FitHeight again.
    /// </summary>
    bool _fitting;
    /// <summary>
    /// Installs from the last refresh whose HasPip is true; InstallAsync hands this list to
    /// Setup.Install.
    /// </summary>
    List<PelmezoInstall> _targets = [];

    public SetupForm(Setup setup, float? testScale = null, IEnumerable<string>? pretendMissing = null, bool background = false)
    {
        _setup = setup;
        _pretend = new HashSet<string>(pretendMissing ?? [], StringComparer.OrdinalIgnoreCase);
        _background = background;
        _payload = Setup.OpenPayload();
        float deviceScale = this.Dpi() / 96f;
        _scale = testScale ?? deviceScale;
        // Fonts given in points already follow the device DPI, so only the ratio to the device
        // scale is applied. At 144 DPI deviceScale is 1.5, so with no test scale _fontScale is 1;
        // with a test scale of 2 it is 2 / 1.5 ≈ 1.33.
        _fontScale = _scale / deviceScale;
        Text = Words.Title;
        Font = Pt(9.5f);
        if (Words.RightToLeft) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        BackColor = Panel;
        ForeColor = Ink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Sizes here are 96-DPI pixels; the Scale call after all controls are added converts them.
        ClientSize = new Size(620, 540);
        Padding = new Padding(18);
        // If the icon cannot be extracted, the failure is swallowed and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        // ── head ──
        _head = new TableLayoutPanel { Dock = DockStyle.Top, Height = 84, ColumnCount = 2 };
        _head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        _head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var logo = new PictureBox { Size = new Size(72, 72), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 8, 0) };
        // The image is copied into a new Bitmap because GDI+ needs the source stream open for the
        // life of an image made by Image.FromStream. Copying lets both the stream and the first
        // image be disposed here.
        using (var png = typeof(SetupForm).Assembly.GetManifestResourceStream("pip.png")) if (png != null) using (var image = Image.FromStream(png)) logo.Image = new Bitmap(image);
        var titles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        titles.Controls.Add(new Label { Text = Words.Title, AutoSize = true, Font = Pt(18, FontStyle.Bold), ForeColor = Ink, Margin = new Padding(0, 6, 0, 0) });
        // Shows "?" as the version when there is no payload to read it from.
        titles.Controls.Add(new Label { Text = Words.Version(_payload != null ? Setup.PayloadVersion(_payload) : "?"), AutoSize = true, ForeColor = Muted });
        _head.Controls.Add(logo, 0, 0);
        _head.Controls.Add(titles, 1, 0);

        // ── body ──
        _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var intro = new Label { Text = Words.Intro, ForeColor = Ink, Padding = new Padding(0, 6, 0, 7) };

        // ── checks ──
        var checksTitle = new Label { Text = Words.Checks, Dock = DockStyle.Top, Height = 28, ForeColor = Teal, Font = new Font(Font, FontStyle.Bold), Padding = new Padding(0, 8, 0, 0) };
        _checks = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Panel2,
            Padding = new Padding(10, 8, 10, 8),
        };
        _checks.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26));
        _checks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _checks.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _status = new Label { ForeColor = Muted, Padding = new Padding(2, 8, 2, 4) };

        // ── licence agreement ──
        var small = Pt(8.5f);
        _licence = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 2, 0, 2) };
        _accept = new CheckBox { AutoSize = true, Margin = new Padding(0, 3, 6, 0) };
        // The maximum width makes the acceptance text wrap onto more lines instead of widening the
        // strip.
        _acceptText = new Label { Text = Words.LicenceAccept, AutoSize = true, MaximumSize = new Size(552, 0), ForeColor = Ink, Margin = new Padding(0), Cursor = Cursors.Hand, Font = small };
        _accept.AccessibleName = Words.LicenceAccept;
        var acceptLines = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        acceptLines.Controls.Add(_accept);
        acceptLines.Controls.Add(_acceptText);
        // Install is enabled only when the last check passed and the box is ticked; either one
        // alone is not enough.
        _accept.CheckedChanged += (_, _) => SetInstallEnabled(_ready && _accept.Checked);
        // Clicking the text toggles the box, which raises CheckedChanged and so re-evaluates the
        // install button too.
        _acceptText.Click += (_, _) => _accept.Checked = !_accept.Checked;
        var licenceLink = new LinkLabel { Text = Words.LicenceLink, AutoSize = true, LinkColor = Teal, ActiveLinkColor = Accent, VisitedLinkColor = Teal, Font = small, Margin = new Padding(24, 2, 0, 0) };
        licenceLink.LinkClicked += (_, _) => OpenLicence();
        _licence.Controls.Add(acceptLines);
        _licence.Controls.Add(licenceLink);

        var statusLine = Wrapping(_status);
        // The minimum height reserves room for the status line even while its text is empty.
        statusLine.MinimumSize = new Size(0, 40);

        // Top-docked bands stack in reverse of the order they are added, so from the top these
        // show as intro, checks title, checks and status.
        _body.Controls.Add(statusLine);
        _body.Controls.Add(_checks);
        _body.Controls.Add(checksTitle);
        _body.Controls.Add(Wrapping(intro));

        // Docking runs from the last added control back, so _buttons takes the very bottom,
        // _licence sits above it, _head the top, and _body fills what is left.
        Controls.Add(_body);
        Controls.Add(_head);
        Controls.Add(_licence);
        // With right-to-left flow the first control added sits at the right edge: Close, then
        // Install, Recheck and Remove further left.
        Controls.Add(_buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink });

        _install = new Button { Text = Words.Install, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14, 4, 14, 4), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.FromArgb(26, 18, 5) };
        _install.Font = Pt(10, FontStyle.Bold, "Segoe UI");
        _close = new Button { Text = Words.Close, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), FlatStyle = FlatStyle.Flat, ForeColor = Ink };
        _remove = new Button { Text = Words.RemoveTitle, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), FlatStyle = FlatStyle.Flat, ForeColor = Muted, Visible = false, Margin = new Padding(24, 3, 3, 3) };
        _close.FlatAppearance.BorderColor = Line;
        _remove.FlatAppearance.BorderColor = Line;
        _install.FlatAppearance.BorderSize = 0;
        _close.Click += (_, _) => Close();
        _install.Click += async (_, _) => await InstallAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        _recheck = new Button { Text = Words.Recheck, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), FlatStyle = FlatStyle.Flat, ForeColor = Ink, Visible = false };
        _recheck.FlatAppearance.BorderColor = Line;
        _recheck.Click += async (_, _) => await RefreshChecksAsync();
        _buttons.Controls.Add(_close);
        _buttons.Controls.Add(_install);
        _buttons.Controls.Add(_recheck);
        _buttons.Controls.Add(_remove);

        if (_scale != 1f) Scale(new SizeF(_scale, _scale));   // after controls exist
        // Taken after scaling, so the floor is in device pixels: at a scale of 1.5 the 540-pixel
        // client height becomes 810.
        _least = ClientSize.Height;
        // Any band in the body changing height, for example when check rows are rebuilt or status
        // text wraps, refits the window.
        foreach (Control band in _body.Controls) band.SizeChanged += (_, _) => FitHeight();
        _licence.SizeChanged += (_, _) => FitHeight();
        _buttons.SizeChanged += (_, _) => FitHeight();
        if (_background)
        {
            // An opacity below 1 makes the window layered. Together with the extended styles set
            // in CreateParams, the window takes no activation and lets input pass through.
            Opacity = 0.99;
            Load += (_, _) => SendToBack();
        }
        // Checks start only once the window is visible, so it appears before the slower probes
        // run.
        Shown += async (_, _) => await RefreshChecksAsync();
    }

    // A label that wraps to the width of its band.
    static TableLayoutPanel Wrapping(Label label)
    {
        // Docked inside a single percent-width cell, the auto-sized label gets a fixed width from
        // its band. It then grows in height to wrap rather than widening.
        label.AutoSize = true;
        label.Dock = DockStyle.Fill;
        label.Margin = Padding.Empty;
        var wrap = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 1, Margin = Padding.Empty };
        wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        wrap.Controls.Add(label, 0, 0);
        return wrap;
    }

    /// <summary>
    /// Each call creates a new Font. The family defaults to Words.FontName, and the point size is
    /// multiplied by _fontScale, not by the device scale.
    /// </summary>
    Font Pt(float points, FontStyle style = FontStyle.Regular, string? family = null) => new(family ?? Words.FontName, points * _fontScale, style);

    /// <summary>
    /// Background mode shows the window without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => _background;
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (_background) cp.ExStyle |= 0x08000020;   // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT
            return cp;
        }
    }

    /// <summary>
    /// Converts 96-DPI pixels to device pixels, rounding to nearest: 7 at a scale of 1.25 is 8.75,
    /// which gives 9.
    /// </summary>
    int S(int pixels) => (int)Math.Round(pixels * _scale);

    // Fit the window to whatever the checks and the licence blocks actually need, then take the height back when
    // they need less. Resizing the form resizes the docked _body, which refits, which lands on the same height.
    void FitHeight()
    {
        // Size events raised during construction arrive before the handle exists and are ignored.
        // RefreshChecksAsync calls FitHeight once the form is shown.
        if (_fitting || !IsHandleCreated) return;
        _fitting = true;
        try
        {
            var area = Screen.FromControl(this).WorkingArea;
            // Resizing reflows wrapped labels and can change band heights, so it remeasures up to
            // three times and stops early once the height settles.
            for (int i = 0; i < 3; i++)
            {
                int needed = Padding.Vertical + _head.Height + _licence.Height + _buttons.Height;
                foreach (Control band in _body.Controls) needed += band.Height;
                // Clamped between _least and the working-area height minus the window frame.
                // Example: needed 700, _least 540, area 1040, frame 39 gives min(max(700, 540),
                // 1001) = 700.
                int target = Math.Min(Math.Max(needed, _least), area.Height - (Height - ClientSize.Height));
                if (target == ClientSize.Height) break;
                ClientSize = new Size(ClientSize.Width, target);
            }
            // If the taller window now runs past the bottom of the working area, it moves up, but
            // never above the area's top.
            if (Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        }
        finally { _fitting = false; }
    }

    // ── checks ───────────────────────────────

    async Task RefreshChecksAsync()
    {
        // Both buttons stay off while probing. Recheck comes back at the end, and Install only
        // through SetInstallEnabled. With no payload the method stops at the next line, leaving
        // both disabled.
        _install.Enabled = _recheck.Enabled = false;
        _status.Text = "";
        if (_payload == null) { _status.Text = Words.NoPayload; _status.ForeColor = Bad; return; }
        var builds = Setup.PayloadPelmezoVersions(_payload);
        // The probes run on the thread pool. Each sign-in state is false when its tool is missing,
        // and otherwise whatever the probe returns, where null means unknown.
        var (installs, webview2, claude, signed, codex, codexSigned, git) = await Task.Run(() =>
        {
            var d = _setup.FindPelmezo(builds);
            var c = Setup.FindClaude();
            var x = Setup.FindCodex();
            return (d, Setup.HasWebView2(), c, c == null ? (bool?)false : Setup.ClaudeSignedIn(c), x, x == null ? (bool?)false : Setup.CodexSignedIn(x), Setup.FindGit());
        });
        // each pretend name counts as missing, whatever is really there.
        if (_pretend.Contains("pelmezo")) installs = [];
        if (_pretend.Contains("webview2")) webview2 = false;
        if (_pretend.Contains("claude")) claude = null;
        // Sign-in is forced to false when Claude is missing, whether or not a pretend name removed
        // it.
        if (_pretend.Contains("signin") || claude == null) signed = false;
        if (_pretend.Contains("codex")) codex = null;
        if (_pretend.Contains("codexsignin") || codex == null) codexSigned = false;
        if (_pretend.Contains("git")) git = null;
        // An unknown (null) sign-in state counts as ready; only a known false blocks it.
        bool claudeReady = claude != null && signed != false;   // signed in, or not known to be signed out
        bool codexReady = codex != null && codexSigned != false;

        _checks.SuspendLayout();
        // The old rows go with their own bold fonts; the inherited font stays.
        foreach (Control old in _checks.Controls.Cast<Control>().ToList()) { if (old.Font != _checks.Font) old.Font.Dispose(); old.Dispose(); }
        // Rows and row styles are cleared and RowCount reset, so AddRow numbers the new rows from
        // 0.
        _checks.Controls.Clear();
        _checks.RowStyles.Clear();
        _checks.RowCount = 0;
        // Installs with HasPip each get a found row, exact when PipBuild equals Version and near
        // otherwise. Failing that, each install gets a too-old row naming the oldest payload
        // build; with no installs at all, one missing row is shown.
        _targets = installs.Where(d => d.HasPip).ToList();
        if (_targets.Count > 0)
            foreach (var d in _targets) AddRow(true, d.PipBuild == d.Version ? Words.PelmezoFound(d.Build, d.Folder) : Words.PelmezoNear(d.Build, d.Folder, d.PipBuild));
        else if (installs.Count > 0)
            foreach (var d in installs) AddRow(false, Words.PelmezoTooOld(d.Build, Setup.OldestBuild(builds)));
        else
            AddRow(false, Words.PelmezoMissing);
        // Each row gets an action button only when its check failed.
        AddRow(webview2, webview2 ? Words.WebView2Ok : Words.WebView2Missing,
            webview2 ? null : (Words.Get, () => Open("https://developer.microsoft.com/microsoft-edge/webview2/")));

        // When Codex is ready, a missing Claude shows as optional rather than failed, since either
        // assistant is enough.
        AddRow(claude != null,
            claude != null ? Words.ClaudeOk : codexReady ? Words.ClaudeOptional : Words.ClaudeMissing,
            claude == null ? (Words.ClaudeInstall, () => RunVisible("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -NoExit -Command \"irm https://claude.ai/install.ps1 | iex\"")) : null,
            optional: claude == null && codexReady);   // no sign-in row without Claude: its link has nothing to run
        if (claude != null)
            AddRow(signed == true, signed == true ? Words.ClaudeSignedIn : signed == false ? Words.ClaudeSignedOut : Words.ClaudeUnknown,
                signed != true ? (Words.SignIn, () => RunVisible(claude, "auth login")) : null, optional: signed != true && codexReady);
        // The Codex and Git rows are always optional and never affect readiness.
        if (codex != null)
            AddRow(codexSigned == true, codexSigned == true ? Words.CodexOk : codexSigned == false ? Words.CodexSignedOut : Words.CodexUnknown,
                codexSigned != true ? (Words.SignIn, () => RunVisible(codex, "login")) : null, optional: true);
        else
            AddRow(false, Words.CodexMissing, (Words.CodexGet, () => Open("https://developers.openai.com/codex/app/windows")), optional: true);

        AddRow(git != null, git != null ? Words.GitOk : Words.GitMissing,
            git == null ? (Words.Get, () => Open("https://git-scm.com/download/win")) : null, optional: true);

        _checks.ResumeLayout();
        // Ready needs at least one target install, WebView2, and either Claude or Codex ready; Git
        // is not required.
        bool ownerOk = _targets.Count > 0 && webview2 && (claudeReady || codexReady);
        _ready = ownerOk;                      // the licence decides whether it installs, not whether it is ready
        // The button reads Update when Setup reports an existing install, and that also decides
        // whether Remove is shown.
        _install.Text = _setup.Installed ? Words.Update : Words.Install;
        SetInstallEnabled(ownerOk && _accept.Checked);
        _remove.Visible = _setup.Installed;
        // Recheck is offered only while something required is still missing.
        _recheck.Visible = !ownerOk;       // something outside Pip still needs doing
        _recheck.Enabled = true;
        var problems = new List<string>();
        if (!ownerOk) problems.Add(Words.Required);
        // A running target application is listed as a warning only; it does not change readiness.
        if (Setup.PelmezoRunning()) problems.Add(Words.PelmezoRunning);
        _status.ForeColor = ownerOk ? Muted : Accent;
        // Problems are shown one per line, so an empty list clears the status line.
        _status.Text = string.Join("\n", problems);
        FitHeight();
    }

    /// <summary>
    /// The colours are set explicitly so the flat accent button looks dimmed when disabled.
    /// </summary>
    void SetInstallEnabled(bool on)
    {
        _install.Enabled = on;
        _install.BackColor = on ? Accent : Color.FromArgb(92, 72, 44);
        _install.ForeColor = on ? Color.FromArgb(26, 18, 5) : Color.FromArgb(150, 140, 120);
    }

    void AddRow(bool ok, string text, (string Label, Action Run)? action = null, bool optional = false)
    {
        // The post-increment returns the current count as the new row's index, then grows the
        // table by one row.
        int row = _checks.RowCount++;
        _checks.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _checks.Controls.Add(new Label
        {
            Text = ok ? "✓" : optional ? "○" : "✗",
            AutoSize = true,
            ForeColor = ok ? Teal : optional ? Muted : Bad,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, S(7), 0, 0),
        }, 0, row);
        _checks.Controls.Add(new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, ForeColor = ok ? Ink : optional ? Muted : Ink, Margin = new Padding(0, S(7), S(6), S(4)) }, 1, row);
        // Only rows given an action get a button, placed in the third, auto-sized column.
        if (action is { } a)
        {
            var btn = new Button { Text = a.Label, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Ink, Margin = new Padding(0, S(3), 0, S(3)) };
            btn.FlatAppearance.BorderColor = Line;
            btn.Click += (_, _) => a.Run();
            _checks.Controls.Add(btn, 2, row);
        }
    }

    // Runs visibly in its own window, then rechecks once it exits.
    void RunVisible(string exe, string args)
    {
        try
        {
            // With shell execute, Process.Start can return null when no new process was started;
            // nothing more is done then.
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            if (p == null) return;
            _status.ForeColor = Muted;
            _status.Text = Words.Recheck + "…";
            // The wait happens off the UI thread, and BeginInvoke brings the refresh back onto it
            // once the process exits.
            Task.Run(() => { using (p) p.WaitForExit(); }).ContinueWith(_ => BeginInvoke(new Action(async () => await RefreshChecksAsync())));
        }
        catch (Exception e) { _status.ForeColor = Bad; _status.Text = e.Message; }
    }

    static void Open(string url)
    {
        // Any failure to open the address is ignored silently.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); } catch { }
    }

    // Opens LICENSE.txt from the installed copy, or a temporary copy of the licence text.
    void OpenLicence()
    {
        try
        {
            // Prefers the licence already installed under Root.
            string path = Path.Combine(_setup.Root, "LICENSE.txt");
            if (!File.Exists(path))
            {
                path = Path.Combine(Path.GetTempPath(), "Pip-LICENSE.txt");
                // Written as UTF-8 without a byte-order mark, replacing any earlier copy at the
                // same path.
                File.WriteAllText(path, Setup.LicenceText(), new System.Text.UTF8Encoding(false));
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { _status.ForeColor = Bad; _status.Text = e.Message; }
    }

    async Task InstallAsync()
    {
        if (_payload == null) return;
        SetInstallEnabled(false);
        _close.Enabled = false;
        _status.ForeColor = Muted;
        _status.Text = Words.Installing;
        var log = new List<string>();
        // Each log line goes to the shared setup's log and is also collected in the local list.
        var setup = new Setup { Root = _setup.Root, RegistryBase = _setup.RegistryBase, DataDir = _setup.DataDir, Log = line => { _setup.Log(line); log.Add(line); } };
        try
        {
            // Installs into the targets found by the last refresh; the disabled button stops a
            // second install starting meanwhile.
            await Task.Run(() => setup.Install(_payload, _targets));
            _status.ForeColor = Teal;
            _status.Text = Words.Done;
            // After success the install button is hidden; Close comes back through the finally
            // block.
            _install.Visible = false;
        }
        catch (Exception e)
        {
            _status.ForeColor = Bad;
            _status.Text = Words.Failed(e.Message);
            // After a failure install is re-enabled directly so the user can retry.
            SetInstallEnabled(true);
        }
        finally { _close.Enabled = true; }
    }

    async Task RemoveAsync()
    {
        // Any answer other than Yes leaves everything untouched.
        if (MessageBox.Show(this, Words.RemoveConfirm, Words.RemoveTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        SetInstallEnabled(false);
        _remove.Enabled = _close.Enabled = false;
        _status.ForeColor = Muted;
        _status.Text = Words.RemoveTitle + "…";
        var setup = new Setup { Root = _setup.Root, RegistryBase = _setup.RegistryBase, DataDir = _setup.DataDir, Log = _setup.Log };
        try
        {
            await Task.Run(() => setup.Uninstall());
            _status.ForeColor = Teal;
            _status.Text = Words.Removed;
            // After removal the button falls back to Install, and whether it is enabled is worked
            // out again from _ready and the licence box.
            _remove.Visible = false;
            _install.Text = Words.Install;
            SetInstallEnabled(_ready && _accept.Checked);
        }
        catch (Exception e)
        {
            _status.ForeColor = Bad;
            _status.Text = Words.Failed(e.Message);
            _remove.Enabled = true;
            SetInstallEnabled(_ready && _accept.Checked);
        }
        finally { _close.Enabled = true; }
    }

    protected override void Dispose(bool disposing)
    {
        // The payload archive is released only on explicit disposal, not from the finalizer path.
        if (disposing) _payload?.Dispose();
        base.Dispose(disposing);
    }
}
