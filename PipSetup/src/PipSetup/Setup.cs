using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PipSetup;

/// <summary>
/// Installs Pip into one per-user folder (%LOCALAPPDATA%\Programs\Pip here). The
/// PATH is never touched, and Pelmezo is pointed at the install with a few CU
/// registry values per Pelmezo install.
/// </summary>
/// <example>
/// <code>
/// var payload = Setup.OpenPayload()!;
/// var setup = new Setup();
/// var targets = setup.FindPelmezo(Setup.PayloadPelmezoVersions(payload));
/// setup.Install(payload, targets);
/// </code>
/// </example>
internal sealed class Setup
{
    public string Root { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Pip");

    /// <summary>The earlier build's folder name.</summary>
    private const string LegacyFolderName = "Pip for Pelmezo";

    /// <summary>Where the earlier build kept its folder, whatever the installer's own folder is.</summary>
    public string LegacyRoot => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(Root))!, LegacyFolderName);

    private const string LegacyKeyName = "PipForPelmezo";

    public string RegistryBase { get; init; } = "SOFTWARE";
    public string DataDir { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelmezoPip");
    public string PackageRepository { get; init; } =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>Receives every progress line; does nothing by default.</summary>
    public Action<string> Log { get; init; } = _ => { };

    /// <summary>The plugin's key in Pelmezo's plugin registry; also the uninstall entry's display name.</summary>
    public const string PluginKeyName = "Pip";

    /// <summary>The uninstall entry's key.</summary>
    public const string UninstallKeyName = "PipAssistant";

    /// <summary>The setup program's file name inside the install.</summary>
    public const string SetupExeName = "Pip-Setup.exe";

    /// <summary>The dashboard's port, recorded in the install manifest.</summary>
    public const int ServerPort = 5180;

    /// <summary>Null when the setup program has no packed payload.</summary>
    public static ZipArchive? OpenPayload()
    {
        Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        return s is null ? null : new ZipArchive(s, ZipArchiveMode.Read);
    }

    /// <summary>The licence text embedded in the setup program.</summary>
    public static string LicenceText()
    {
        using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LICENSE.txt");
        // A missing resource gives an empty licence file rather than stopping the install.
        return s is null ? "" : new StreamReader(s).ReadToEnd();
    }

    /// <summary>Reads the Pip version recorded in the payload's manifest.</summary>
    public static string PayloadVersion(ZipArchive payload)
    {
        ZipArchiveEntry? e = payload.GetEntry("setup.json");
        // A payload without a manifest, or without the field, reports "?" rather than failing.
        if (e is null) return "?";
        using Stream entry = e.Open();
        using var doc = JsonDocument.Parse(entry);
        return doc.RootElement.TryGetProperty("version", out JsonElement v) ? v.GetString() ?? "?" : "?";
    }

    /// <summary>Reads the server version recorded in the payload's manifest.</summary>
    public static string PayloadServerVersion(ZipArchive payload)
    {
        ZipArchiveEntry? e = payload.GetEntry("setup.json");
        if (e is null) return "?";
        using Stream entry = e.Open();
        using var doc = JsonDocument.Parse(entry);
        return doc.RootElement.TryGetProperty("server", out JsonElement v) ? v.GetString() ?? "?" : "?";
    }

    /// <summary>The Pelmezo builds the payload carries an add-in for, as "20.1.0" style strings.</summary>
    public static HashSet<string> PayloadPelmezoVersions(ZipArchive payload) =>
        payload.Entries
            .Select(e => e.FullName.Split('/'))
            .Where(p => p.Length > 2 && p[0] == "addin")
            .Select(p => p[1])
            .ToHashSet();

    /// <summary>
    /// Locates Pelmezo installs: every <c>Program Files\Pelmezo\&lt;version&gt;</c> that
    /// has a Pelmezo.CAD.exe, plus what the uninstall list, the Store packages and the
    /// running processes point at. Each is paired with the build the payload carries
    /// for its major.minor version.
    /// </summary>
    public List<PelmezoInstall> FindPelmezo(HashSet<string> builds)
    {
        var exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (PelmezoFolders is not null)
        {
            // Test mode: the listed folders are the whole of the world.
            foreach (string folder in PelmezoFolders) AddExe(folder, exes);
        }
        else
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                AddPelmezoTree(Path.Combine(drive.RootDirectory.FullName, "Program Files", "Pelmezo"), exes);

            // Anything Windows still knows as Pelmezo: its install folder, that
            // folder's children, and a subfolder named after the entry.
            foreach ((string installLocation, string displayName) in PelmezoUninstallEntries())
            {
                AddExe(installLocation, exes);
                AddPelmezoTree(installLocation, exes);
                // Combining a display name with invalid path characters can throw; the catch skips
                // only that one guess.
                try { AddExe(Path.Combine(installLocation, displayName), exes); }
                catch { }
            }

            // A Store install keeps its own root folder: ask the packager's repository.
            foreach (string folder in PelmezoPackageFolders())
            {
                AddExe(folder, exes);
                AddPelmezoTree(folder, exes);
            }

            foreach (Process p in Process.GetProcessesByName("Pelmezo.CAD"))
            {
                // Reading MainModule of another user's or an elevated process throws; that process
                // is skipped.
                try { AddExe(Path.GetDirectoryName(p.MainModule?.FileName), exes); }
                catch { /* access denied or exited already */ }
                finally { p.Dispose(); }
            }
        }

        var installs = new List<PelmezoInstall>();
        foreach (string exe in exes)
        {
            FileVersionInfo info;
            try { info = FileVersionInfo.GetVersionInfo(exe); }
            catch { continue; }
            string version = $"{info.FileMajorPart}.{info.FileMinorPart}";
            // FileVersion is shown to the user; when it is missing the major.minor string stands
            // in.
            installs.Add(new PelmezoInstall(Path.GetDirectoryName(exe)!, info.FileVersion ?? version,
                version, PickBuild(version, builds)));
        }

        // Two folders with the same major.minor keep only the first one found, and Pelmezo
        // registers plugins per major.minor, so a second copy of the same version could not be
        // told apart anyway. The newest version sorts first; a version that won't parse sorts as
        // 0.0, which is last.
        return installs
            .GroupBy(d => d.Version).Select(g => g.First())
            .OrderByDescending(d => Version.TryParse(d.Version, out Version? v) ? v : new Version())
            .ToList();
    }

    /// <summary>The payload build to use for a Pelmezo's plugin API: same, else the next down, else none.</summary>
    public static string? PickBuild(string version, IEnumerable<string> builds)
    {
        // With builds {"20.0","20.1","21.0"}, "20.2" picks "20.1", "21.0" picks "21.0", and "19.5"
        // picks nothing and gives null, which makes Install throw for that target.
        if (!Version.TryParse(version, out Version? want)) return null;
        // Build names that don't parse are dropped rather than compared.
        return builds.Select(b => (b, v: Version.TryParse(b, out Version? x) ? x : null))
            .Where(b => b.v is not null && b.v <= want)
            .OrderByDescending(b => b.v).Select(b => b.b).FirstOrDefault();
    }

    /// <summary>The oldest build the payload carries.</summary>
    public static string OldestBuild(IEnumerable<string> builds) =>
        builds.OrderBy(b => Version.TryParse(b, out Version? v) ? v : new Version(int.MaxValue, 0))
            .FirstOrDefault() ?? "?";

    /// <summary>Test-only: the Pelmezo folders to look in instead of all folders plus the registry.</summary>
    public IReadOnlyList<string>? PelmezoFolders { get; init; }

    private List<string> PelmezoPackageFolders()
    {
        var folders = new List<string>();
        try
        {
            using RegistryKey? repo = Registry.CurrentUser.OpenSubKey(PackageRepository);
            foreach (string name in repo?.GetSubKeyNames() ?? [])
                using (RegistryKey? pkg = repo!.OpenSubKey(name))
                {
                    string display = pkg?.GetValue("DisplayName") as string ?? "";
                    // Either the package key name or its display name may carry "Pelmezo", so both
                    // are checked.
                    if (!name.Contains("Pelmezo", StringComparison.OrdinalIgnoreCase)
                        && !display.Contains("Pelmezo", StringComparison.OrdinalIgnoreCase)) continue;
                    if (pkg?.GetValue("PackageRootFolder") is string root && Directory.Exists(root))
                        folders.Add(root);
                }
        }
        catch { }
        return folders;
    }

    /// <summary>Install locations from the Windows uninstall list (64- and 32-bit views).</summary>
    private static List<(string installLocation, string displayName)> PelmezoUninstallEntries()
    {
        var found = new List<(string, string)>();
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey hk = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? list = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                foreach (string name in list?.GetSubKeyNames() ?? [])
                    using (RegistryKey? entry = list!.OpenSubKey(name))
                    {
                        string display = entry?.GetValue("DisplayName") as string ?? "";
                        string publisher = entry?.GetValue("Publisher") as string ?? "";
                        if (!display.StartsWith("Pelmezo", StringComparison.OrdinalIgnoreCase)
                            && !publisher.StartsWith("Pelmezo", StringComparison.OrdinalIgnoreCase)) continue;
                        if (entry?.GetValue("InstallLocation") is string location && location.Trim() != "")
                            found.Add((location, display));
                    }
            }
            catch { }
        }
        return found;
    }

    public static bool PelmezoRunning() => Process.GetProcessesByName("Pelmezo.CAD").Length > 0;

    /// <summary>The Claude Code the dashboard drives, or null when there isn't one.</summary>
    public static string? FindClaude()
    {
        string native = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "bin", "claude.exe");
        // The native install under .local\bin wins over anything on the PATH, and a .exe on the
        // PATH wins over a .cmd shim.
        return File.Exists(native) ? native : FindOnPath("claude.exe") ?? FindOnPath("claude.cmd");
    }

    /// <summary>
    /// Whether that Claude Code is signed in: <c>auth status</c> prints JSON with a
    /// <c>loggedIn</c> flag. Null when it can't be asked, so the installer says nothing.
    /// </summary>
    public static bool? ClaudeSignedIn(string claude)
    {
        try
        {
            // Trim drops the trailing newline and any leading whitespace; anything that is not a
            // JSON object, a timeout, or a missing program all land in the catch and give null.
            string json = Run(claude, "auth status", 20000).Trim();
            using JsonDocument doc = JsonDocument.Parse(json);
            // The flag must be the JSON literal true; a string "true" or a missing flag reads as
            // signed out.
            return doc.RootElement.TryGetProperty("loggedIn", out JsonElement v)
                && v.ValueKind == JsonValueKind.True;
        }
        catch { return null; }
    }

    /// <summary>
    /// The Codex the dashboard wraps, or null when there isn't one: CODEX_CLI_PATH,
    /// else codex.exe on the PATH, else the binary inside the node_modules beside a
    /// codex.cmd shim, else the one the Microsoft Store installs carry.
    /// </summary>
    public static string? FindCodex()
    {
        string? env = Environment.GetEnvironmentVariable("CODEX_CLI_PATH");
        // An environment override wins only when it names a file that exists.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;

        string? direct = FindOnPath("codex.exe");
        if (direct is not null) return direct;

        string? forCmd = FindOnPath("codex.cmd");
        if (forCmd is not null)
            try
            {
                // The npm shim sits beside node_modules, which holds the real binary.
                string? bundled = Directory.EnumerateFiles(Path.Combine(Path.GetDirectoryName(forCmd)!,
                    "node_modules", "@openai"), "codex.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (bundled is not null) return bundled;
            }
            catch { }

        return Store();

        // The Microsoft Store carries its own copy; the newest package version wins.
        static string? Store()
        {
            try
            {
                using RegistryKey? repo = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
                if (repo is null) return null;
                return repo.GetSubKeyNames().Where(n => n.StartsWith("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase))
                    .Select(n =>
                    {
                        using RegistryKey? key = repo.OpenSubKey(n);
                        string? root = key?.GetValue("PackageRootFolder") as string;
                        string[] parts = n.Split('_');
                        // The version is taken from the second '_'-separated part of the package
                        // name; a name without one sorts as 0.0.
                        return (exe: root is null ? null : Path.Combine(root, "app", "resources", "codex.exe"),
                                ver: parts.Length > 1 && Version.TryParse(parts[1], out Version? v) ? v : new Version(0, 0));
                    })
                    .Where(x => x.exe is not null && File.Exists(x.exe))
                    .OrderByDescending(x => x.ver).Select(x => x.exe).FirstOrDefault();
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Whether that Codex is signed in, read from the text <c>login status</c> prints.
    /// </summary>
    public static bool? CodexSignedIn(string codex)
    {
        try
        {
            var psi = new ProcessStartInfo(codex, "login status")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using Process p = Process.Start(psi)!;
            // Both streams are read at once so neither pipe can fill up and stall the child before
            // WaitForExit returns.
            Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
            // The whole tree is killed because a shim may have started the real binary as a child;
            // a timeout gives null, not false.
            if (!p.WaitForExit(20000)) { try { p.Kill(true); } catch { } return null; }
            // "Not logged in" contains "logged in": only that spelling means no login.
            string said = output.Result + "\n" + error.Result;
            // A non-zero exit counts as signed out even when the text says otherwise.
            if (p.ExitCode != 0 || said.Contains("not logged in", StringComparison.OrdinalIgnoreCase)) return false;
            // Output that mentions neither phrase gives null, so the installer says nothing rather
            // than guess.
            return said.Contains("logged in", StringComparison.OrdinalIgnoreCase) ? true : null;
        }
        catch { return null; }
    }

    public static string? FindGit()
    {
        // The PATH first, then the installer's default folders.
        return FindOnPath("git.exe")
            ?? new[]
               {
                   @"C:\Program Files\Git\cmd\git.exe",
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       "Programs", "Git", "cmd", "git.exe"),
               }.FirstOrDefault(File.Exists);
    }

    public static bool HasWebView2()
    {
        (RegistryKey hive, string path)[] places =
        [
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
        ];
        foreach ((RegistryKey hive, string path) in places)
        {
            using RegistryKey? k = hive.OpenSubKey(path);
            if (k?.GetValue("pv") is string pv and not "" and not "0.0.0.0")
                return true;
        }
        return false;
    }

    public bool Installed => File.Exists(Path.Combine(Root, "pip-install.json"));

    /// <summary>
    /// Installs or updates. <paramref name="targets"/> is what FindPelmezo returned and
    /// whose checkboxes the user kept ticked.
    /// </summary>
    public void Install(ZipArchive payload, IReadOnlyList<PelmezoInstall> targets)
    {
        string version = PayloadVersion(payload);
        Log($"Installing Pip {version} in {Root}");

        // The ordering matters: the server and bridges must stop before their files are deleted or
        // overwritten, and the earlier install must be moved in before the server folder is
        // cleared, so its .companion and config land here and are kept by the loop below.
        Directory.CreateDirectory(Root);
        StopServer();
        StopBridges(Root);
        MoveLegacyInstall();

        string server = Path.Combine(Root, "server");
        Directory.CreateDirectory(server);
        // Everything is replaced but user data (.companion, config).
        foreach (string entry in Directory.GetFileSystemEntries(server))
        {
            string name = Path.GetFileName(entry);
            // These two names are the user data kept across updates; any other user file in the
            // server folder is deleted.
            if (name == ".companion" || name == "pip.config.json") continue;
            if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
            else File.Delete(entry);
        }
        Extract(payload, "server/", server);
        // The shipped config is written only on a first install; an existing one, including one
        // moved in from the earlier install, is never overwritten.
        if (!File.Exists(Path.Combine(server, "pip.config.json")))
            Extract(payload, "pip.config.json", Path.Combine(server, "pip.config.json"));
        // Action docs are extracted after the server folder is cleaned, so they are refreshed on
        // every install even though .companion itself is kept.
        Extract(payload, "action-docs/", Path.Combine(server, ".companion", "action-docs"));
        Log("  Pip server ready");

        string node = Path.Combine(Root, "node");
        Extract(payload, "node/", node);
        Log("  Node.js ready");

        // One fresh timestamped folder per Pelmezo version; older ones are tidied away.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        foreach (PelmezoInstall d in targets)
        {
            // Every target must have a payload build; FindPelmezo's null build stops the install
            // here, after the server and Node are already in place.
            string build = d.PipBuild ?? throw new InvalidOperationException("no Pip build for Pelmezo " + d.Version);
            // A new timestamped folder means a running Pelmezo keeps loading its old DLLs
            // undisturbed, while the registration already points at the new folder for the next
            // start.
            string dir = Path.Combine(Root, "addin", d.Version, stamp);
            Extract(payload, "addin/" + build + "/", dir);
            RegisterPlugin(d.Version, dir);
            // Cleaning happens after registration, so the registry never points at a folder that
            // has already been removed.
            CleanOldAddins(Path.Combine(Root, "addin", d.Version), keep: dir);
            Log(build == d.Version
                ? $"  Pelmezo {d.Build}: Pip loads at Pelmezo's next start"
                : $"  Pelmezo {d.Build}: Pip (its build for Pelmezo {build}) loads at Pelmezo's next start");
        }

        // pip-install.json is written near the end and is what Installed checks, so a run that
        // fails before this point does not count as installed.
        File.WriteAllText(Path.Combine(Root, "pip-install.json"), JsonSerializer.Serialize(
            new
            {
                pip = version, server = PayloadServerVersion(payload),
                serverDir = "server", node = @"node\node.exe",
                port = ServerPort, installedAt = DateTime.Now.ToString("s"),
            },
            new JsonSerializerOptions { WriteIndented = true }));

        // The licence goes beside the install.
        File.WriteAllText(Path.Combine(Root, "LICENSE.txt"), LicenceText(), new UTF8Encoding(false));

        // The setup program is the entry assembly, not the process: under Mono the process is the runtime.
        string? self = Assembly.GetEntryAssembly()?.Location;
        string setupExe = Path.Combine(Root, SetupExeName);
        // When setup runs from inside the install folder it can't copy itself over itself, so the
        // copy is skipped.
        if (self is not null && !string.Equals(Path.GetFullPath(self), setupExe, StringComparison.OrdinalIgnoreCase))
            File.Copy(self, setupExe, overwrite: true);

        RegisterUninstall(version, setupExe);
        Log("Installed.");
    }

    private void RegisterPlugin(string pelmezoVersion, string folder)
    {
        // One string value per field of Pelmezo's plugin registration.
        string key = $@"{RegistryBase}\Pelmezo\{pelmezoVersion}\Pelmezo.CAD\Plugins\{PluginKeyName}";
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(key, writable: true);
        foreach ((string name, string value) in new (string, string)[]
        {
            ("SpecifyFilePath", "True"),
            ("FilePath", folder),
            ("Description", "Pip - mine design assistant"),
            ("StartupClass", "PipAddin"),
            ("LoadOnStartup", "True"),
            ("LoadIfPreviouslyOpen", "False"),
            ("PromptBeforeLoadingIfPreviouslyOpen", "False"),
            ("RememberPosition", "False"),
            ("ShowAutoCloseButton", "True"),
            ("ShowCloseButton", "True"),
            ("AllowFloating", "True"),
            ("AllowDockLeft", "True"),
            ("AllowDockRight", "True"),
            ("AllowDockTop", "True"),
            ("AllowDockBottom", "True"),
            ("AllowDockFill", "True"),
        })
            k.SetValue(name, value, RegistryValueKind.String);
    }

    private void RegisterUninstall(string version, string setupExe)
    {
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(
            $@"{RegistryBase}\Microsoft\Windows\CurrentVersion\Uninstall\{UninstallKeyName}", writable: true)!;
        k.SetValue("DisplayName", PluginKeyName);
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", PluginKeyName);
        k.SetValue("InstallLocation", Root);
        k.SetValue("DisplayIcon", setupExe);
        k.SetValue("UninstallString", $"\"{setupExe}\" /uninstall");
        k.SetValue("QuietUninstallString", $"\"{setupExe}\" /uninstall /quiet");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            long bytes = new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            // The value is in KB and capped at int.MaxValue so the DWORD cast can't overflow; for
            // example 5 GB gives 5,242,880.
            k.SetValue("EstimatedSize", (int)Math.Min(bytes / 1024, int.MaxValue), RegistryValueKind.DWord);
        }
        catch { /* size is cosmetic */ }
    }

    /// <summary>
    /// Removes the older add-in folders of one Pelmezo version, all but <paramref name="keep"/>.
    /// Folders a running Pelmezo still uses, or that can't be deleted now, are kept
    /// and left for a later update.
    /// </summary>
    private void CleanOldAddins(string versionDir, string keep)
    {
        foreach (string dir in Directory.GetDirectories(versionDir)
                     .Where(d => !string.Equals(d, keep, StringComparison.OrdinalIgnoreCase)))
        {
            if (InUse(dir)) Log($"  kept {Path.GetFileName(dir)}: in use by a running Pelmezo, removed by a later update");
            else if (!TryDelete(dir)) Log($"  kept {Path.GetFileName(dir)}: could not be removed now, removed by a later update");
        }
    }

    /// <summary>True when a running Pelmezo could still be using the folder's files.</summary>
    private static bool InUse(string folder)
    {
        try
        {
            foreach (string f in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                         .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                                  || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                // A read-only file can't be opened for writing, so it would look in use forever;
                // it is skipped and the other binaries decide.
                if ((File.GetAttributes(f) & FileAttributes.ReadOnly) != 0) continue;
                // An exclusive read-write open fails while a loaded DLL or running exe holds the
                // file, which is how use by Pelmezo shows up.
                try { using var _ = new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { return true; }
            }
            return false;
        }
        catch { return true; }
    }

    public void Uninstall()
    {
        Log($"Removing Pip from {Root}");
        StopServer();
        StopBridges(Root);

        // Unregister the plugin from every Pelmezo whose registration points into this install.
        foreach (string pelmezo in RemovePluginKeys(PluginKeyName, Root))
            Log($"  Pelmezo {pelmezo}: Pip no longer loads");

        Registry.CurrentUser.DeleteSubKeyTree(
            $@"{RegistryBase}\Microsoft\Windows\CurrentVersion\Uninstall\{UninstallKeyName}", throwOnMissingSubKey: false);

        // The earlier build's install goes too.
        RemoveLegacy();

        TryDelete(Path.Combine(DataDir, "pro"));

        // Plugin keys, the uninstall entry and legacy files are removed before this check, so even
        // a half-removed install gets its registrations cleared.
        if (!Installed && !Directory.Exists(Path.Combine(Root, "addin")))
        {
            Log("Nothing installed here.");
            return;
        }

        // Files a running Pelmezo still has open (the add-in DLLs) can't be deleted now;
        // a cmd that outlives this program removes the rest.
        var left = new List<string>();
        foreach (string entry in Directory.GetFileSystemEntries(Root))
            if (!TryDelete(entry)) left.Add(entry);
        // The root folder goes only when every entry under it is gone; otherwise the background
        // cmd deletes the rest.
        if (left.Count == 0) TryDelete(Root);

        if (left.Count > 0 || Directory.Exists(Root))
        {
            // The cmd waits a few seconds so this program can exit, then removes the folder.
            string script = "/d /c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"%PIP_SETUP_ROOT%\"";
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), script)
            {
                CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
                Environment = { ["PIP_SETUP_ROOT"] = Root },
            });
            Log(PelmezoRunning()
                ? "  Some files are still in use by Pelmezo: they go after Pelmezo closes and the next setup run."
                : "  Finishing the removal in the background.");
        }
        Log("Removed.");
    }

    /// <summary>
    /// One Pip in one folder: moves a previous "Pip for Pelmezo" copy over so its
    /// sessions and config travel, then removes it like any earlier install.
    /// </summary>
    public void MoveLegacyInstall()
    {
        string legacy = LegacyRoot;
        // When the install folder is itself named "Pip for Pelmezo", the legacy folder is the
        // current one and must not be moved or deleted.
        if (string.Equals(Path.GetFullPath(legacy).TrimEnd('\\'), Path.GetFullPath(Root).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)) return;
        // An uninstall entry alone is enough to trigger the move, so registrations and the entry
        // are removed even when the folder is already gone.
        if (!Directory.Exists(legacy) && !LegacyRegistered()) return;

        Log($"  moving the earlier install ({legacy}) over");
        StopServer(legacy);
        StopBridges(legacy);

        string src = Path.Combine(legacy, "server");
        string dst = Path.Combine(Root, "server");
        Directory.CreateDirectory(dst);

        foreach (string name in new[] { ".companion", "pip.config.json" })
        {
            string from = Path.Combine(src, name), to = Path.Combine(dst, name);
            // Data already in the new install wins; the legacy copy is never merged into it.
            if (File.Exists(to) || Directory.Exists(to)) continue;
            if (!File.Exists(from) && !Directory.Exists(from)) continue;
            try
            {
                if (Directory.Exists(from)) Directory.Move(from, to);
                else File.Move(from, to);
            }
            catch (IOException) when (Directory.Exists(from))
            {
                CopyTree(from, to);
            }
            catch (IOException)
            {
                File.Copy(from, to);
            }
            Log($"    kept {name}");
        }
        RemoveLegacy();
    }

    private bool LegacyRegistered()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
            $@"{RegistryBase}\Microsoft\Windows\CurrentVersion\Uninstall\{LegacyKeyName}");
        return key is not null;
    }

    /// <summary>
    /// Removes the earlier build's plugin registrations that point into its folder,
    /// its uninstall entry and its files.
    /// </summary>
    private void RemoveLegacy()
    {
        string legacy = LegacyRoot;
        foreach (string pelmezo in RemovePluginKeys(LegacyKeyName, legacy))
            Log($"    Pelmezo {pelmezo}: the earlier registration removed");

        Registry.CurrentUser.DeleteSubKeyTree(
            $@"{RegistryBase}\Microsoft\Windows\CurrentVersion\Uninstall\{LegacyKeyName}", throwOnMissingSubKey: false);

        if (!Directory.Exists(legacy)) return;
        foreach (string entry in Directory.GetFileSystemEntries(legacy))
            TryDelete(entry);
        if (!TryDelete(legacy))
            Log("    some old files are in use by Pelmezo: they go at the next setup run after Pelmezo closes");
    }

    private List<string> RemovePluginKeys(string keyName, string folder)
    {
        var removed = new List<string>();
        using RegistryKey? pelmezo = Registry.CurrentUser.OpenSubKey($@"{RegistryBase}\Pelmezo", writable: false);
        foreach (string version in pelmezo?.GetSubKeyNames() ?? [])
        {
            string key = $@"{RegistryBase}\Pelmezo\{version}\Pelmezo.CAD\Plugins\{keyName}";
            string? path;
            using (RegistryKey? k = Registry.CurrentUser.OpenSubKey(key))
                path = k?.GetValue("FilePath") as string;
            // Only registrations whose FilePath is inside the given folder are removed, so a Pip
            // registered from another location is left alone.
            if (path is null || !IsInside(path, folder)) continue;
            Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
            removed.Add(version);
        }
        return removed;
    }

    private static bool IsInside(string path, string folder)
    {
        // Both sides get exactly one trailing separator, so "C:\Pip" matches "C:\Pip\addin" and
        // "C:\Pip" itself but never "C:\Pip2".
        char d = Path.DirectorySeparatorChar;
        string f = Path.GetFullPath(folder).TrimEnd(d) + d;
        return (Path.GetFullPath(path).TrimEnd(d) + d).StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    public void StopServer() => StopServer(Root);

    /// <summary>
    /// Stops the bridge processes running from this install's add-in folders;
    /// any other bridge is left running.
    /// </summary>
    private void StopBridges(string root)
    {
        string addins = Path.Combine(root, "addin");
        foreach (Process p in Process.GetProcessesByName("Pip.Bridge.Standalone")
                     .Concat(Process.GetProcessesByName("Pelmezo.Bridge.Standalone")))
        {
            try
            {
                string? path = p.MainModule?.FileName;
                if (path is not null && IsInside(path, addins))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                    // The add-in path is addin\<version>\<stamp>\...\exe, so two levels up gives
                    // the name logged with the pid.
                    Log($"  stopped the bridge (pid {p.Id}, {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))!)})");
                }
            }
            catch { /* access denied or exited already */ }
            finally { p.Dispose(); }
        }
    }

    private void StopServer(string root)
    {
        string nodePath = Path.Combine(root, "node", "node.exe");
        foreach (Process p in Process.GetProcessesByName("node"))
        {
            try
            {
                // Only the node.exe from this install's folder is stopped; other Node processes
                // are matched by full path and left running.
                if (string.Equals(p.MainModule?.FileName, nodePath, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                    Log($"  stopped the Pip server (pid {p.Id})");
                }
            }
            catch { /* access denied or exited already */ }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Copies payload entries under a prefix to a folder, replacing what's there.
    /// A prefix ending in '/' is a directory; a single entry name extracts to
    /// the destination exactly as given.
    /// </summary>
    private static void Extract(ZipArchive payload, string prefix, string dest)
    {
        bool dir = prefix.EndsWith('/');
        // The trailing separator keeps a sibling such as "server2" from passing the StartsWith
        // test meant for "server".
        string destRoot = (Path.GetFullPath(dir ? dest : Path.GetDirectoryName(dest)!)
                           + Path.DirectorySeparatorChar);
        int n = 0;
        foreach (ZipArchiveEntry e in payload.Entries)
        {
            // A prefix ending in '/' matches every entry below it; any other prefix matches
            // exactly one entry by full name, so "server/" never picks up "server.txt" but
            // "pip.config.json" must be spelled in full.
            if (dir ? !e.FullName.StartsWith(prefix, StringComparison.Ordinal) : e.FullName != prefix) continue;
            string rel = dir ? e.FullName[prefix.Length..] : Path.GetFileName(dest);
            // Directory entries end in '/' and the prefix entry itself leaves an empty rest;
            // neither is a file to write.
            if (rel.Length == 0 || rel.EndsWith('/')) continue;
            // GetFullPath resolves any ".." segments in an entry name, so the StartsWith test
            // below sees where the file would really land; an entry such as "server/../../x" fails
            // it and stops the whole install.
            string target = Path.GetFullPath(Path.Combine(destRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("bad path in the setup payload: " + e.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            e.ExtractToFile(target, overwrite: true);
            n++;
        }
        // An empty match means the payload lacks a part the install depends on, so the install
        // stops here rather than registering a plugin folder with nothing in it.
        if (n == 0) throw new InvalidDataException("the setup payload has no " + prefix);
    }

    private static bool TryDelete(string path)
    {
        // At most two tries: the first UnauthorizedAccessException clears read-only attributes and
        // the loop runs once more; any other failure, or a second one, gives false.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                else if (File.Exists(path)) File.Delete(path);
                // A path that no longer exists also counts as deleted.
                return true;
            }
            catch (UnauthorizedAccessException) when (attempt == 0)
            {
                try
                {
                    foreach (string f in Directory.Exists(path)
                                 ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                                 : [path])
                        File.SetAttributes(f, FileAttributes.Normal);
                }
                catch { return false; }
            }
            catch { return false; }
        }
        return false;
    }

    private static string? FindOnPath(string exe)
    {
        // Entries are trimmed and bad ones such as invalid characters are skipped, so one broken
        // PATH entry doesn't stop the search.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string p = Path.Combine(dir.Trim(), exe);
                if (File.Exists(p)) return p;
            }
            catch { }
        }
        return null;
    }

    /// <summary>stdout of a process that prints and quits; throws when it doesn't quit in time.</summary>
    private static string Run(string exe, string args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using Process p = Process.Start(psi)!;
        // Only stdout is read here; stderr is redirected but never drained, so a child that writes
        // a lot to stderr can block until the timeout.
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException(exe);
        }
        return output.Result;
    }

    private static void AddExe(string? dir, HashSet<string> exes)
    {
        if (string.IsNullOrWhiteSpace(dir)) return;
        try
        {
            // Trim and quote removal are applied here too, since uninstall entries and process
            // paths reach this method directly.
            string exe = Path.GetFullPath(Path.Combine(dir.Trim().Trim('"'), "Pelmezo.CAD.exe"));
            if (File.Exists(exe)) exes.Add(exe);
        }
        catch { }
    }

    private static void AddPelmezoTree(string? pelmezoFolder, HashSet<string> exes)
    {
        try
        {
            // Surrounding quotes are trimmed before the check, as InstallLocation values are sometimes quoted.
            if (string.IsNullOrWhiteSpace(pelmezoFolder) || !Directory.Exists(pelmezoFolder = pelmezoFolder.Trim().Trim('"'))) return;
            foreach (string sub in Directory.GetDirectories(pelmezoFolder))
                AddExe(sub, exes);
        }
        catch { }
    }
}
