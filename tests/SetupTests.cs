/*
 * Tests the installer in two ways: as a separate process run with /quiet, and in this process
 * through its assembly entry point with the window driven on a UI thread. Options points the root,
 * registry base, data folder, host folder and log into a per-test temporary folder and a per-test
 * registry root under HKCU, and Dispose deletes that registry root. Windowed tests reach the
 * form's controls through private field names with Private.Get, run code on the form's thread with
 * Do, and poll with Wait for up to 60 seconds. Prerequisites fakes the runtime registration and a
 * signed-in CLI on PATH so the prerequisite checks can pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PipSetup;
using Xunit;

/// <summary>The installer: Pip-Setup.exe quiet under Mono, and windowed through its Program.</summary>
public sealed class SetupTests : IDisposable
{
    static readonly string Exe = Path.Combine(Paths.Bin, "Pip-Setup.exe");
    readonly string _dir = Paths.Temp();
    /// <summary>
    /// The GUID keeps each test's registry writes apart, and Dispose removes the whole tree.
    /// </summary>
    readonly string _regroot = "PipTests" + Guid.NewGuid().ToString("N");

    public SetupTests()
    {
        // Copies the host program and graphics library so the installer finds a host in this
        // test's own folder. The failing-install test overwrites this copy, not the original.
        Directory.CreateDirectory(Pelmezo);
        foreach (var file in new[] { "Pelmezo.CAD.exe", "Pelmezo.Graphics.Common.dll" })
            File.Copy(Path.Combine(Paths.Bin, file), Path.Combine(Pelmezo, file));
    }

    string Root => Path.Combine(_dir, "Pip");
    string Pelmezo => Path.Combine(_dir, "Pelmezo");
    string Log => Path.Combine(_dir, "setup.log");
    /// <summary>
    /// Every location the installer touches is redirected into _dir or under _regroot.
    /// </summary>
    string[] Options => ["/root", Root, "/regroot", _regroot, "/data", Path.Combine(_dir, "data"), "/pelmezo", Pelmezo, "/log", Log];
    string PluginKey => $@"{_regroot}\Pelmezo\2024.1\Pelmezo.CAD\Plugins\Pip";
    string UninstallKey => $@"{_regroot}\Microsoft\Windows\CurrentVersion\Uninstall\PipAssistant";

    static string? Value(string key, string name)
    {
        // OpenSubKey returns null for a missing key and GetValue returns null for a missing name,
        // so Value returns null in either case.
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name)?.ToString();
    }

    /// <summary>
    /// throwOnMissingSubKey is false because some tests never write to the registry.
    /// </summary>
    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(_regroot, throwOnMissingSubKey: false);

    [Fact]
    public void Quiet_install_puts_everything_in_place_and_registers_the_plugin()
    {
        Assert.Equal(0, Programs.Run(Exe, ["/quiet", .. Options]).Code);

        // Exactly one build folder must exist under addin/2024.1, and that folder is the path
        // registered as FilePath.
        var addin = Assert.Single(Directory.GetDirectories(Path.Combine(Root, "addin", "2024.1")));
        Assert.Equal(addin, Value(PluginKey, "FilePath"));
        Assert.Equal("PipAddin", Value(PluginKey, "StartupClass"));
        Assert.Equal($"\"{Path.Combine(Root, "Pip-Setup.exe")}\" /uninstall", Value(UninstallKey, "UninstallString"));
        foreach (var file in new[] { "Pip.Addin.dll", "PIP..dll", "Haulage.exe" })
            Assert.True(File.Exists(Path.Combine(addin, file)), file);
        foreach (var file in new[] { "server/README.txt", "server/pip.config.json", "server/.companion/action-docs/drawing-tool.md", "node/README.txt" })
            Assert.True(File.Exists(Path.Combine(Root, file)), file);
        Assert.Contains("\"port\": 5180", File.ReadAllText(Path.Combine(Root, "pip-install.json")));
        // The installer copies itself into the root byte for byte. That copy is what
        // UninstallString runs.
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(Path.Combine(Root, "Pip-Setup.exe")));
    }

    [Fact]
    public void The_host_loads_the_addin_from_where_the_installer_registered_it()
    {
        // The per-test registry name also serves as the pipe name, so this host's endpoint is
        // unique.
        var home = new Dictionary<string, string> { ["HOME"] = Path.Combine(_dir, "home"), ["PIP_DRAWING_PIPE"] = _regroot };
        // /regroot SOFTWARE writes the registration under HKCU\SOFTWARE, where the launched host
        // finds it.
        Assert.Equal(0, Programs.Run(Exe, ["/quiet", "/root", Root, "/regroot", "SOFTWARE", "/pelmezo", Pelmezo], home).Code);
        using var host = Programs.Start(Path.Combine(Pelmezo, "Pelmezo.CAD.exe"), [], home);
        try
        {
            using var client = new PipeClient(_regroot);
            // The screenshot path comes from the add-in itself, so a path under the installed
            // add-in folder shows the host loaded it from there.
            var shot = client.Data("save_screenshot").GetProperty("path").GetString();
            Assert.StartsWith(Path.Combine(Root, "addin", "2024.1"), shot);
        }
        finally { host.Kill(); }
    }

    [Fact]
    public void Quiet_install_fails_for_a_Pelmezo_the_payload_has_no_build_for()
    {
        // Replacing the host program with text means its version cannot match any build in the
        // payload.
        File.WriteAllText(Path.Combine(Pelmezo, "Pelmezo.CAD.exe"), "not a 2024.1 program");
        Assert.Equal(1, Programs.Run(Exe, ["/quiet", .. Options]).Code);
        Assert.Contains("FAILED: System.InvalidOperationException: no supported Pelmezo on this PC", File.ReadAllText(Log));
        // The failed install leaves no root folder behind.
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void Quiet_uninstall_removes_the_files_and_both_registrations()
    {
        // The install's exit code is not checked here, because it only sets up the uninstall.
        Programs.Run(Exe, ["/quiet", .. Options]);
        Assert.Equal(0, Programs.Run(Exe, ["/quiet", "/uninstall", .. Options]).Code);
        Assert.False(Directory.Exists(Root));
        Assert.Null(Value(PluginKey, "FilePath"));
        Assert.Null(Value(UninstallKey, "DisplayName"));
        Assert.Contains("Pelmezo 2024.1: Pip no longer loads", File.ReadAllText(Log));
    }

    [Fact]
    public void Windowed_the_licence_gates_install_then_update_and_remove_follow_the_checks()
    {
        // The checks must pass, or the install button would stay disabled for reasons other than
        // the licence.
        using var ready = new Prerequisites();
        RunWindowed(Options, form =>
        {
            Assert.Contains($"Pelmezo 2024.1.0.0 found in {Pelmezo}", CheckTexts(form));
            Assert.False(Get<Button>(form, "_install").Enabled);
            Assert.False(Get<Button>(form, "_remove").Visible);
            // Checking the box runs on the form's thread through Do, and the next line shows it
            // enables install.
            form.Do(() => Get<CheckBox>(form, "_accept").Checked = true);
            Assert.True(Get<Button>(form, "_install").Enabled);
            Click(form, "_install");
            // Click only queues the button press, so the test polls until the status label says
            // the work is done.
            Wait(() => Get<Label>(form, "_status").Text == Words.Done);
        });
        Assert.NotNull(Value(PluginKey, "FilePath"));

        // The second run finds the existing install, so the button reads Update and remove is
        // shown.
        RunWindowed(Options, form =>
        {
            Assert.Equal(Words.Update, Get<Button>(form, "_install").Text);
            Assert.True(Get<Button>(form, "_remove").Visible);
            Click(form, "_remove");
            // Answer clicks Yes on the open confirmation dialog and returns its text.
            Assert.Contains(Words.RemoveConfirm, UiThread.Answer("Yes"));
            Wait(() => Get<Label>(form, "_status").Text == Words.Removed);
        });
        Assert.Null(Value(PluginKey, "FilePath"));
        Assert.False(File.Exists(Path.Combine(Root, "pip-install.json")));
    }

    [Fact]
    public void Uninstall_without_quiet_asks_first_and_says_when_it_is_done()
    {
        Programs.Run(Exe, ["/quiet", .. Options]);
        // Runs Main on the UI thread and does not wait, because the confirmation dialog blocks it
        // until it is answered.
        var main = UiThread.Run(() => Main(["/uninstall", .. Options]));
        Assert.Contains(Words.RemoveConfirm, UiThread.Answer("No"));
        // Answering No ends with exit code 1 and the root folder left in place.
        Assert.Equal((1, true), (main.Result, Directory.Exists(Root)));

        main = UiThread.Run(() => Main(["/uninstall", .. Options]));
        UiThread.Answer("Yes");
        // After Yes, a completion message appears and must be closed with OK before Main returns
        // 0.
        Assert.Contains(Words.Removed, UiThread.Answer("OK"));
        Assert.Equal((0, false), (main.Result, Directory.Exists(Root)));
        Assert.Null(Value(PluginKey, "FilePath"));
    }

    [Fact]
    public void Pretend_scale_behind_and_lang_change_the_window_as_asked()
    {
        using var ready = new Prerequisites();
        // /pretend makes the checks report the host and the CLI as missing. /scale 1.5 widens the
        // window to 930, /behind sets opacity to 0.99, and /lang switches the UI culture.
        RunWindowed(["/pretend", "pelmezo, claude", "/scale", "1.5", "/behind", "/lang", "de-DE", .. Options], form =>
        {
            var texts = CheckTexts(form);
            Assert.Contains(Words.PelmezoMissing, texts);
            Assert.Contains(Words.ClaudeMissing, texts);
            Assert.Equal(930, form.ClientSize.Width);
            Assert.Equal(0.99, form.Opacity, 2);
            Assert.Equal("de-DE", form.Do(() => CultureInfo.CurrentUICulture.Name));
        });
        // An unknown culture leaves the German culture set by the previous run, because that
        // culture was set as the default for new threads.
        RunWindowed(["/lang", "xx-NOT-A-CULTURE", .. Options], form =>
            Assert.Equal("de-DE", form.Do(() => CultureInfo.CurrentUICulture.Name)));
        // Clears the default and resets the shared UI thread's culture, so later tests do not
        // inherit German.
        CultureInfo.DefaultThreadCurrentUICulture = null;
        UiThread.Run(() => CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture).Wait();
    }

    [Fact]
    public void PickBuild_takes_the_same_build_else_the_next_one_down()
    {
        string[] builds = ["20.0", "20.1", "21.0", "x"];
        // An exact match wins.
        Assert.Equal("20.1", Setup.PickBuild("20.1", builds));
        // 20.9 has no exact build, so the next one down, 20.1, is taken.
        Assert.Equal("20.1", Setup.PickBuild("20.9", builds));
        // 22.0 is above every build, so the highest one, 21.0, is taken.
        Assert.Equal("21.0", Setup.PickBuild("22.0", builds));
        // The list entry "x" is never chosen, and a target below every build, or one that is not a
        // version, gives null.
        Assert.Null(Setup.PickBuild("19.5", builds));
        Assert.Null(Setup.PickBuild("latest", builds));
    }

    [Fact]
    public void Install_refuses_a_payload_entry_that_climbs_out_of_its_folder()
    {
        // The archive is built in memory with one entry that climbs two folders up.
        using var payload = new ZipArchive(new MemoryStream(), ZipArchiveMode.Update);
        payload.CreateEntry("server/../../escaped.txt");
        var setup = new Setup { Root = Root, RegistryBase = _regroot };
        var error = Assert.Throws<InvalidDataException>(() => setup.Install(payload, []));
        Assert.Equal("bad path in the setup payload: server/../../escaped.txt", error.Message);
        // The refused entry must not have been written outside the root.
        Assert.False(File.Exists(Path.Combine(_dir, "escaped.txt")));
    }

    [Fact]
    public void An_update_keeps_the_users_conversations_and_config_and_replaces_the_rest()
    {
        // Uses the real payload carried by the installer assembly.
        using var payload = Setup.OpenPayload()!;
        var setup = new Setup { Root = Root, RegistryBase = _regroot, PelmezoFolders = [Pelmezo] };
        // Only host folders whose version the payload has a build for become install targets.
        var targets = setup.FindPelmezo(Setup.PayloadPelmezoVersions(payload));
        setup.Install(payload, targets);
        var server = Path.Combine(Root, "server");
        // A user config, a conversation file and a stale file are added between the two installs.
        File.WriteAllText(Path.Combine(server, "pip.config.json"), "{\"mine\":1}");
        File.WriteAllText(Path.Combine(server, ".companion", "chat.json"), "[]");
        File.WriteAllText(Path.Combine(server, "stale.js"), "");

        // A second install over the first must keep the user's config and conversations, restore
        // the shipped docs, drop the stale file and leave one add-in build folder.
        setup.Install(payload, targets);
        Assert.Equal("{\"mine\":1}", File.ReadAllText(Path.Combine(server, "pip.config.json")));
        Assert.True(File.Exists(Path.Combine(server, ".companion", "chat.json")));
        Assert.True(File.Exists(Path.Combine(server, ".companion", "action-docs", "drawing-tool.md")));
        Assert.False(File.Exists(Path.Combine(server, "stale.js")));
        Assert.Single(Directory.GetDirectories(Path.Combine(Root, "addin", "2024.1")));
    }

    [Fact]
    public void Words_fall_back_to_English_where_no_other_language_ships()
    {
        // Choose is private and is called by reflection. Cultures with no shipped words, and the
        // empty culture, all fall back to "en".
        foreach (var culture in new[] { "fr-FR", "zh-TW", "pt", "" })
            Assert.Equal("en", Private.Call(typeof(Words), "Choose", null, culture));
        Assert.Equal("Setup failed: disk full", Words.Failed("disk full"));
        Assert.Equal("Pelmezo 2024.1 found in /opt/p", Words.PelmezoFound("2024.1", "/opt/p"));
    }

    /// <summary>
    /// Calls the installer's entry point by reflection and returns its exit code, so windowed runs
    /// happen in this process.
    /// </summary>
    static int Main(string[] args) => (int)typeof(Setup).Assembly.EntryPoint!.Invoke(null, [args])!;


    /// <summary>Runs the windowed installer, hands its window to the test once the checks are shown, then closes it.</summary>
    static void RunWindowed(string[] args, Action<SetupForm> test)
    {
        // Main runs on the shared UI thread. The test thread keeps running and looks for the form
        // once it opens.
        var main = UiThread.Run(() => Main(args));
        SetupForm? form = null;
        Wait(() => (form = UiThread.OpenForms().OfType<SetupForm>().FirstOrDefault()) != null);
        // The checks are finished once the checks table has rows and the recheck button is enabled
        // again.
        Wait(() => form!.Do(() => Get<TableLayoutPanel>(form!, "_checks").RowCount > 0 && Get<Button>(form!, "_recheck").Enabled));
        try { test(form!); }
        finally
        {
            // Close is queued on the form's thread. The test then waits for Main to return after
            // the window has closed.
            form!.BeginInvoke(new Action(form.Close));
            main.Wait();
        }
    }

    static T Get<T>(SetupForm form, string field) => (T)Private.Get(form, field)!;

    static string[] CheckTexts(SetupForm form) =>
        form.Do(() => Get<TableLayoutPanel>(form, "_checks").Controls.OfType<Label>().Select(l => l.Text).ToArray());

    /// <summary>
    /// BeginInvoke returns at once, so a click that opens a modal dialog does not block the test
    /// thread, which then answers the dialog.
    /// </summary>
    static void Click(SetupForm form, string button) => form.BeginInvoke(() => Get<Button>(form, button).PerformClick());

    static void Wait(Func<bool> done)
    {
        // Polls every 100 ms and fails after 60000 ms, that is about 600 polls.
        for (var waited = 0; !done(); waited += 100)
        {
            Assert.True(waited < 60000, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>What the checks look for: the WebView2 runtime's registration and a signed-in Claude Code on the PATH.</summary>
    sealed class Prerequisites : IDisposable
    {
        /// <summary>
        /// This key under HKCU is where the checks look for the installed runtime's version.
        /// </summary>
        const string WebView2 = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        readonly string _path = Environment.GetEnvironmentVariable("PATH")!;

        public Prerequisites()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(WebView2)) key.SetValue("pv", "131.0.2903.70");
            var bin = Paths.Temp();
            // A shell script named claude.exe prints a signed-in status. It is made executable and
            // put first on PATH so the check finds it before any real CLI.
            File.WriteAllText(Path.Combine(bin, "claude.exe"), "#!/bin/sh\necho '{\"loggedIn\": true}'\n");
            Programs.Chmod(Path.Combine(bin, "claude.exe"));
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _path);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(WebView2, throwOnMissingSubKey: false);
            // Restores the PATH saved at construction, because this process's later tests share
            // the same environment.
            Environment.SetEnvironmentVariable("PATH", _path);
        }
    }
}
