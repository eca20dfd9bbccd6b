/*
 * Tests here drive the add-in as its host does, each on its own pipe name taken from an
 * environment variable, with the add-in created, loaded and unloaded on a dedicated UI thread.
 * Each test reads only the part of the add-in's log written since its instance was created.
 * Dispose unloads the add-in and closes the launcher on that thread, then puts back the saved
 * window preference and clears the pipe variable, so no test leaves state for the next.
 * AddinRuleTests run the pack check's private Check by hand, with Packs pointing the pack folder
 * at a fresh temporary root for the test's length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using App.Licensing;
using Pelmezo.Addin;
using Pelmezo.Common.Utilities;
using Pip;
using Xunit;

/// <summary>The add-in as the CAD host drives it: created with the drawing, loaded, its commands run, unloaded.</summary>
public sealed class AddinTests : IDisposable
{
    static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string Preference = Path.Combine(LocalData, "iPIP", "window-open");
    static readonly string AddinLog = Path.Combine(LocalData, "GetText246", "addin.log");
    readonly UiThread _ui = new();
    /// <summary>
    /// The log's length when the test starts marks where its own lines begin, so lines left by
    /// earlier tests in the same log can't satisfy an assertion; a missing log counts as starting
    /// at 0.
    /// </summary>
    readonly long _logFrom = File.Exists(AddinLog) ? new FileInfo(AddinLog).Length : 0;
    /// <summary>
    /// The preference file's text before the test, or null when there was none; Dispose uses it to
    /// write the file back or delete it, since ShowOnLoad writes that file.
    /// </summary>
    readonly string? _preference = File.Exists(Preference) ? File.ReadAllText(Preference) : null;
    /// <summary>
    /// Set by Load and cleared by a test that unloads the add-in itself, so Dispose never unloads
    /// twice.
    /// </summary>
    PipAddin? _addin;

    public AddinTests()
    {
        // A fresh pipe name per test keeps the add-in's bridge endpoint apart from any other
        // test's; tests read the same variable back to connect a client or to find the endpoint's
        // log line.
        Environment.SetEnvironmentVariable("PIP_DRAWING_PIPE", "addin-" + Guid.NewGuid().ToString("N"));
        // ShowOnLoad reads and writes the preference file, as
        // Load_shows_the_view_unless_the_saved_choice_hid_it shows, so this saves a hidden choice
        // and Load opens no view; Dispose restores the file.
        Pelmezo.Addin.PipLauncher.ShowOnLoad = false;
    }

    public void Dispose()
    {
        // Unload and Close run on the UI thread that created the add-in and its windows, and must
        // come before that thread is disposed.
        if (_addin != null) _ui.Do(_addin.Unload);
        _ui.Do(Pelmezo.Addin.PipLauncher.Close);
        _ui.Dispose();
        if (_preference is null) File.Delete(Preference); else File.WriteAllText(Preference, _preference);
        Environment.SetEnvironmentVariable("PIP_DRAWING_PIPE", null);
    }

    /// <summary>Creates the add-in with a drawing and loads it into the host window, as the host does from its Load event.</summary>
    PipAddin Load() => _addin = _ui.Do(() =>
    {
        // The WinForms synchronization context is installed on the UI thread before the add-in
        // exists, as a WinForms host thread would have it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var addin = new PipAddin(new PelmezoApplication());
        addin.Load(_ui.Main);
        return addin;
    });

    string Logged()
    {
        // Opened with FileShare.ReadWrite because the add-in can still hold the log open for
        // writing; starting at _logFrom returns only this test's lines.
        using var log = new FileStream(AddinLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Position = _logFrom;
        return new StreamReader(log).ReadToEnd();
    }

    [Fact]
    public void Load_starts_the_server_the_wrapped_addin_and_the_pack_check_and_answers_About()
    {
        Load();
        var log = Logged();
        Assert.Contains("GetText2671.0.0 for Pelmezo 2024.1GetText268", log);
        Assert.DoesNotContain("GetText269", log);
        Assert.Contains("GetText295", log);
        Assert.Contains("bridge endpoint on pipe " + Environment.GetEnvironmentVariable("PIP_DRAWING_PIPE"), log);
        // About is a hook the add-in sets while loading; serializing what it returns lets the test
        // read the fields by name whatever type it is.
        var about = JsonSerializer.SerializeToElement(Pelmezo.Addin.PipLauncher.About!());
        Assert.Equal(("2024.1", "2024.1"), (about.GetProperty("running").GetString(), about.GetProperty("builtFor").GetString()));
        Assert.Equal("GetText331", about.GetProperty("server").GetProperty("build").GetString());
        Assert.NotNull(Pelmezo.Addin.PipLauncher.StartServer);
        // The bridge program is found only through a hidden setting, so its start fails, unless one already answers.
        for (var waited = 0; !Logged().Contains("bridge program: GetText441") && !Logged().Contains("GetText440"); waited += 100)
        {
            // The wait polls every 100 ms and gives up after about 10 s, with the log read so far
            // as the failure message.
            Assert.True(waited < 10000, Logged());
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void The_commands_are_listed_and_status_shows_the_bridge_connection_packs_and_server()
    {
        var addin = Load();
        string[] ids = [], names = [];
        // GetCommands fills both arrays through ref, ids and display names in the same order.
        addin.GetCommands(ref ids, ref names);
        Assert.Equal(["GetText276", "GetText277"], ids);
        Assert.Equal(["GetText278", "GetText279"], names);
        // The status command shows a message box; Answering runs the command and presses OK,
        // returning the box's text for the checks below.
        var box = _ui.Answering(() => addin.ExecuteByID("GetText277"), "OK");
        Assert.StartsWith("GetText263\n", box);
        Assert.Contains("GetText280GetText281GetText116GetText283GetText328GetText116GetText285GetText292", box);
        // Connecting a client and sending one request changes what status reports about the bridge
        // connection, so the second status differs from the first.
        using var client = new PipeClient(Environment.GetEnvironmentVariable("PIP_DRAWING_PIPE")!);
        client.Data("get_application_state");
        Assert.Contains("GetText280GetText282", _ui.Answering(() => addin.ExecuteByID("GetText277"), "OK"));
    }

    [Fact]
    public void The_chat_command_shows_the_view_from_beside_the_addin()
    {
        var addin = Load();
        // The constructor turned ShowOnLoad off, so the view stays hidden until the chat command
        // opens it.
        Assert.False(Pelmezo.Addin.PipLauncher.IsShown);
        var box = _ui.Answering(() => addin.ExecuteByID("GetText276"), "OK");
        Assert.Contains("dcomp.dll", box);
        Assert.True(Pelmezo.Addin.PipLauncher.IsShown);
        Assert.Contains("GetText252", Logged());
    }

    [Fact]
    public void Load_shows_the_view_unless_the_saved_choice_hid_it()
    {
        // With no saved preference ShowOnLoad is true, and Load opens the view and raises a box
        // that Answering dismisses.
        File.Delete(Preference);
        Assert.True(Pelmezo.Addin.PipLauncher.ShowOnLoad);
        _addin = _ui.Do(() => new PipAddin(new PelmezoApplication()));
        _ui.Answering(() => _addin.Load(_ui.Main), "OK");
        Assert.True(Pelmezo.Addin.PipLauncher.IsShown);
        // Writing "0" makes ShowOnLoad false and setting it true writes "1", so the property goes
        // to the file on each read and write.
        File.WriteAllText(Preference, "0");
        Assert.False(Pelmezo.Addin.PipLauncher.ShowOnLoad);
        Pelmezo.Addin.PipLauncher.ShowOnLoad = true;
        Assert.Equal("1", File.ReadAllText(Preference));
    }

    [Fact]
    public void Unload_stops_the_pack_check_and_the_endpoint_and_clears_the_hooks()
    {
        var addin = Load();
        // Private.Get reads a private field by name; the pack host is held here so its timer can
        // still be checked after Unload drops the add-in's reference.
        var packs = Private.Get(addin, "_packHost")!;
        _ui.Do(addin.Unload);
        // Cleared so Dispose does not unload a second time.
        _addin = null;
        Assert.Null(Private.Get(addin, "_packHost"));
        Assert.Null(Private.Get(packs, "_timer"));
        Assert.Null(Pelmezo.Addin.PipLauncher.About);
        Assert.Null(Pelmezo.Addin.PipLauncher.StartServer);
        // With the endpoint stopped, a client allowed 500 ms finds no pipe server and times out.
        Assert.Throws<TimeoutException>(() => new PipeClient(Environment.GetEnvironmentVariable("PIP_DRAWING_PIPE")!, 500));
    }

    [Fact]
    public void A_pack_manifest_without_a_valid_signature_is_declined_within_the_first_check()
    {
        // Packs is made before Load so the first pack check already sees the temporary folder and
        // its "{}" manifest.
        using var packs = new Packs();
        File.WriteAllText(packs.Manifest, "{}");
        var addin = Load();
        for (var waited = 0; !Logged().Contains("GetText491GetText339"); waited += 100)
        {
            Assert.True(waited < 10000, Logged());
            Thread.Sleep(100);
        }
        var box = _ui.Answering(() => addin.ExecuteByID("GetText277"), "OK");
        Assert.Contains("GetText283GetText490GetText339", box);
    }

    [Fact]
    public void The_server_launcher_reads_the_manifest_beside_the_addin()
    {
        Assert.Equal("GetText292", PipServerLauncher.Describe());
        Assert.Equal("GetText295", PipServerLauncher.EnsureRunning());
        // Port 0 lets the system pick a free loopback port, so the manifest names a port that
        // something really listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var manifest = Path.Combine(Paths.Bin, "GetText287");
        try
        {
            File.WriteAllText(manifest, JsonSerializer.Serialize(new Dictionary<string, object> { ["GetText288"] = port, ["GetText289"] = "server" }));
            // The server's host name is a hidden string, so nothing is found answering on the port, and a start
            // is tried from the manifest's server folder.
            Assert.Equal("GetText293" + port + "GetText44", PipServerLauncher.Describe());
            // The start fails with FileNotFoundException naming the server program inside the
            // manifest's server folder under Paths.Bin.
            var start = Assert.Throws<FileNotFoundException>(() => PipServerLauncher.EnsureRunning());
            Assert.Equal(Path.Combine(Paths.Bin, "server", "GetText313"), start.FileName);
        }
        finally
        {
            listener.Stop();
            // Deleted in finally so later tests find no manifest beside the add-in.
            File.Delete(manifest);
        }
    }
}

/// <summary>The rules the add-in rests on: the pack check's declines, the version split and the saved window choice.</summary>
public class AddinRuleTests
{
    [Fact]
    public void The_pack_check_waits_for_the_signature_and_declines_what_the_owners_key_did_not_sign_without_trying_it_again()
    {
        using var packs = new Packs();
        var logged = new List<string>();
        // Log lines are collected in a list so the test can count how often a decline is logged.
        var host = new PackHost(() => new object(), logged.Add);
        // Check is private and normally runs on the host's timer; calling it directly runs exactly
        // one check, synchronously.
        void Check() => Private.Call(typeof(PackHost), "Check", host);

        Check();
        Assert.Equal("GetText328", host.Status);

        File.WriteAllText(packs.Manifest, "{\"GetText343\":\"2024.1\"}");
        Check();
        Assert.Equal("GetText490GetText339", host.Status);
        // A second check of the same unsigned manifest logs nothing new: a declined manifest is
        // not tried again while it is unchanged.
        Check();
        Assert.Single(logged);
        File.WriteAllText(packs.Manifest + "GetText338", Convert.ToBase64String(new byte[256]));
        // Once a signature file exists the check goes on to import the owner's key, and here that
        // import's refusal text becomes the status while IsOn stays false.
        Check();
        Assert.StartsWith("GetText335No supported key formats were found.", host.Status);
        Assert.False(host.IsOn);

        // Changing the manifest's content makes it a new manifest to check; with an undecodable
        // signature the decline is recorded, and a later readable signature leaves that status as
        // it is.
        File.WriteAllText(packs.Manifest, "{\"GetText343\":\"2024.1\",\"changed\":1}");
        File.WriteAllText(packs.Manifest + "GetText338", "not base64!");
        Check();
        Assert.Equal("GetText490GetText340", host.Status);
        File.WriteAllText(packs.Manifest + "GetText338", Convert.ToBase64String(new byte[256]));
        Check();
        Assert.Equal("GetText490GetText340", host.Status);

        // Deleting the manifest brings the status back to the one shown before any manifest
        // existed.
        File.Delete(packs.Manifest);
        Check();
        Assert.Equal("GetText328", host.Status);
    }

    [Fact]
    public void VersionOf_splits_the_informational_version_at_the_plus()
    {
        // The informational version splits at the plus into version and suffix; with no plus the
        // suffix is null.
        Assert.Equal(("2.5.0", "abc123"), Pelmezo.Addin.PipLauncher.VersionOf(Versioned("2.5.0+abc123")));
        Assert.Equal(("2.5.0", (string?)null), Pelmezo.Addin.PipLauncher.VersionOf(Versioned("2.5.0")));
    }

    static Assembly Versioned(string version)
    {
        // A run-only dynamic assembly with a unique name carries nothing but the informational
        // version attribute, so VersionOf can be fed any version text.
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("v" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        return assembly;
    }
}

/// <summary>A packs folder of its own, named by the test setting PackHost honours.</summary>
sealed class Packs : IDisposable
{
    /// <summary>
    /// Each Packs gets a temporary root of its own, so tests don't share pack folders.
    /// </summary>
    readonly string _root = Paths.Temp();

    public Packs()
    {
        Environment.SetEnvironmentVariable("GetText101", "GetText102");
        Environment.SetEnvironmentVariable("GetText329", _root);
        // Created only after both variables are set, so Folder already points inside the new root;
        // Dispose clears the variables but leaves the folder.
        Directory.CreateDirectory(PackHost.Folder);
    }

    public string Manifest => Path.Combine(PackHost.Folder, "GetText336");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GetText101", null);
        Environment.SetEnvironmentVariable("GetText329", null);
    }
}
