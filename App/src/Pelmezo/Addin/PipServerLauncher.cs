/*
 * Finds an installed server by walking up from this assembly's folder to a JSON manifest, checks
 * whether anything answers on the manifest's TCP port, and starts a hidden process for it when
 * nothing does, reporting every outcome as a text line. Describe only reports and never launches,
 * while StartForChat and EnsureRunning can spawn. The static fields written after a launch let
 * later calls, made under LaunchLock, see that a spawn is still in flight for up to 90 seconds and
 * return its process id instead of launching again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using App.Licensing;
using Localization;

namespace Pelmezo.Addin
{
    internal static class PipServerLauncher
    {
        /// <summary>
        /// Holds the values read from the first manifest found; Port is 5180 unless the manifest
        /// gives a whole number that fits an Int32.
        /// </summary>
        private sealed record Install(string ServerDir, string Node, int Port, string ServerVersion);

        /// <summary>
        /// Walks up from the plugin's own folder looking for the server's manifest.
        /// </summary>
        private static Install Find()
        {
            // Any failure, such as an unreadable file or malformed JSON, ends the search and
            // yields null, which callers treat as not installed.
            try
            {
                var dir = new DirectoryInfo(
                    Path.GetDirectoryName(typeof(PipServerLauncher).Assembly.Location) ?? StringTable.GetText71());
                // Checks at most five folders, the assembly's own and four ancestors, and stops
                // early at a drive root where Parent is null.
                for (var climb = 0; dir != null && climb < 5; climb++, dir = dir.Parent)
                {
                    var manifest = Path.Combine(dir.FullName, StringTable.GetText287());
                    if (!File.Exists(manifest)) continue;
                    // The nearest folder holding a manifest wins, so manifests higher up are never
                    // read.
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                    var root = doc.RootElement;

                    // For example, a numeric 6000 gives 6000, while the string "6000" or
                    // 3000000000, which fails TryGetInt32, both give 5180.
                    var port = root.TryGetProperty(StringTable.GetText288(), out var portEl)
                        && portEl.ValueKind == JsonValueKind.Number
                        && portEl.TryGetInt32(out var number) ? number : 5180;
                    return new Install(
                        ResolvePath(ReadString(StringTable.GetText289())),
                        ResolvePath(ReadString(StringTable.GetText290())),
                        port,
                        ReadString(StringTable.GetText291()));

                    // Missing or non-string properties, and null strings, all come back as the
                    // table's fallback text.
                    string ReadString(string name)
                        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                            ? v.GetString() ?? StringTable.GetText71()
                            : StringTable.GetText71();

                    // A relative value is resolved against the manifest's folder, not the
                    // process's current directory, and an absolute value is kept as it is by
                    // Path.Combine.
                    string ResolvePath(string path)
                        => !string.IsNullOrEmpty(path)
                            ? Path.GetFullPath(Path.Combine(dir.FullName, path))
                            : StringTable.GetText71();
                }
            }
            catch { }
            return null;
        }

        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                // True only if the connect finishes within 400 ms and the socket reports
                // connected; a refused connection throws and becomes false.
                return client.ConnectAsync(StringTable.GetText99(), port).Wait(400) && client.Connected;
            }
            catch { return false; }
        }

        /// <summary>
        /// Whether a server is installed beside this Pelmezo and whether anything listens on its port.
        /// </summary>
        public static string Describe()
        {
            var install = Find();
            if (install == null) return StringTable.GetText292();
            // The port is still reported when nothing listens, so the message shows which port was
            // probed.
            if (!Listening(install.Port)) return StringTable.GetText293() + install.Port + StringTable.GetText44();
            return StringTable.GetText294() + install.Port;
        }

        /// <summary>
        /// Serialises the in-flight check with the launch and the writes to the three launch
        /// fields, so two near-simultaneous calls cannot both spawn.
        /// </summary>
        private static readonly object LaunchLock = new();

        /// <summary>
        /// Starts the server for the chat window, or returns null when none is installed.
        /// </summary>
        public static string StartForChat()
            => Find() == null ? null : EnsureRunning();

        /// <summary>
        /// Launch can throw, for a missing script or a failed Process.Start, and those exceptions
        /// leave this method.
        /// </summary>
        public static string EnsureRunning()
        {
            var install = Find();
            if (install == null) return StringTable.GetText295();

            // Something already answering the port is assumed to be a server; its version is
            // still asked, so a changed folder can be told apart from a match.
            if (Listening(install.Port))
                return StringTable.GetText296() + install.Port + RunningVersion(install);

            // One spawn at a time: a double click must not launch two servers.
            lock (LaunchLock)
            {
                // Already in flight: do not spawn a second.
                int? starting = Starting();
                // A freshly spawned server may not yet accept connections, so the port probe above
                // misses it; this check covers that window.
                if (starting is { } pidNow)
                    return StringTable.GetText297() + pidNow + StringTable.GetText298() + install.Port + StringTable.GetText299();

                // The returned delegate, pid and start time are stored together so that Starting
                // can judge the next call.
                var (running, pid, log) = Launch(install);
                _launchedRuns = running;
                _launchedPid = pid;
                _launchedAt = DateTime.UtcNow;
                var how = ProcessLauncher.InPackage ? StringTable.GetText300() : StringTable.GetText71();
                return StringTable.GetText301() + how + StringTable.GetText302() + pid + StringTable.GetText39() + install.ServerDir + StringTable.GetText303() + install.Port + StringTable.GetText304() + log;
            }
        }

        /// <summary>
        /// Asks the running server for its version and compares it with the installed one.
        /// </summary>
        private static string RunningVersion(Install install)
        {
            try
            {
                // The request blocks the calling thread for at most 1.5 seconds; a timeout, a
                // refused connection or non-JSON body goes to the catch.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };
                var url = StringTable.GetText305() + install.Port + StringTable.GetText306();
                using var doc = JsonDocument.Parse(http.GetStringAsync(url).GetAwaiter().GetResult());
                var version = doc.RootElement.TryGetProperty(StringTable.GetText307(), out var v) ? v.GetString() : null;
                if (version == null) return StringTable.GetText308();
                // An empty installed version skips the comparison, so any reported version counts
                // as a match.
                if (install.ServerVersion.Length != 0 && version != install.ServerVersion)
                    return StringTable.GetText309() + version + StringTable.GetText310() + install.ServerVersion + StringTable.GetText311();
                return StringTable.GetText309() + version + StringTable.GetText44();
            }
            catch { return StringTable.GetText312(); }
        }

        /// <summary>
        /// Written only in EnsureRunning under LaunchLock and read by Starting; all stay default
        /// until the first launch.
        /// </summary>
        private static Func<bool> _launchedRuns;
        private static int _launchedPid;
        private static DateTime _launchedAt;

        /// <summary>
        /// The process id of a server launched within the last 90 seconds that is still running.
        /// </summary>
        private static int? Starting()
        {
            try
            {
                // With a launch at time T, a call at T+60 s while the process is alive returns its
                // pid; at T+95 s, or once it has exited, it returns null.
                if (_launchedRuns != null && _launchedRuns() && DateTime.UtcNow - _launchedAt < TimeSpan.FromSeconds(90))
                    return _launchedPid;
            }
            catch { }
            return null;
        }

        private static (Func<bool> running, int pid, string log) Launch(Install install)
        {
            // The server script must exist in ServerDir, otherwise the launch fails with
            // FileNotFoundException before any process starts.
            var script = Path.Combine(install.ServerDir, StringTable.GetText313());
            if (File.Exists(script) == false) throw new FileNotFoundException(StringTable.GetText314(), script);
            // If the manifest's node path is not an existing file, a fixed name from the table is
            // passed instead.
            var node = File.Exists(install.Node) ? install.Node : StringTable.GetText290();

            var wsl = Path.Combine(Environment.SystemDirectory, StringTable.GetText315());
            var diagnosticsRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.GetText246());
            // In a package the log name is always timestamped and the process is started through
            // ProcessLauncher.StartProcess rather than Process.Start.
            if (ProcessLauncher.InPackage)
            {
                var serverLog = Path.Combine(diagnosticsRoot,
                    StringTable.GetText316() + install.Port + StringTable.GetText90() + DateTime.Now.ToString(StringTable.GetText317()) + StringTable.GetText318());
                var spawn = StringTable.GetText319() + diagnosticsRoot + StringTable.GetText320() + diagnosticsRoot + StringTable.GetText321()
                    + node + StringTable.GetText322() + install.Port + StringTable.GetText323() + serverLog + StringTable.GetText324();
                var via = ProcessLauncher.StartProcess(wsl, spawn, install.ServerDir, null);
                // The closure keeps the Process object so Starting can ask later whether it has
                // exited.
                return (() => !via.HasExited, via.Id, Path.GetFileName(serverLog));
            }

            var serverLogExt = Path.Combine(diagnosticsRoot, StringTable.GetText325());
            // The folder must exist before CanAppend opens the log, or the open fails and a
            // timestamped name is chosen needlessly.
            Directory.CreateDirectory(diagnosticsRoot);
            // A log the previous run's server still holds falls back to a timestamped one.
            if (!CanAppend(serverLogExt))
                serverLogExt = Path.Combine(Path.GetDirectoryName(serverLogExt),
                    StringTable.GetText316() + install.Port + StringTable.GetText90() + DateTime.Now.ToString(StringTable.GetText317()) + StringTable.GetText318());

            // Hidden, with the server's output kept in the log file.
            var psi = new ProcessStartInfo(wsl,
                StringTable.GetText326() + node + StringTable.GetText322() + install.Port + StringTable.GetText323() + serverLogExt + StringTable.GetText324())
            { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = install.ServerDir };
            // Process.Start can return null with UseShellExecute, and that case is turned into an
            // exception here.
            var p = Process.Start(psi) ?? throw new InvalidOperationException(StringTable.GetText327());
            return (() => !p.HasExited, p.Id, Path.GetFileName(serverLogExt));
        }

        /// <summary>
        /// Opens the file for append while allowing other readers; a lock held by another process
        /// or denied access gives false, and other exceptions propagate.
        /// </summary>
        private static bool CanAppend(string file)
        {
            try
            {
                using (new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read))
                    return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
