/*
 * Finds a helper executable on disk, starts it, and polls until a local service answers, reporting
 * the exit code or a timeout otherwise. When ProcessLauncher.InPackage is true, the start goes
 * through a system script that also writes a supervisor log; otherwise the executable is started
 * directly with no window. KillStrayProcesses uses the same search to locate the current release
 * folder, then ends copies of the executable that run from sibling folders. FindExecutable is
 * shared by ExePath, StartProcessAsync and KillStrayProcesses, and _started holds only a directly
 * started process, which StartedByAddin reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Localization;

namespace App.Licensing
{
    internal static partial class PipLauncher
    {
        /// <summary>
        /// Limits the upward search in FindExecutable to the bin folder plus six ancestors (levels
        /// 0 to 6).
        /// </summary>
        private const int MaxLevelsUp = 7;
        /// <summary>
        /// Set only when the executable is started directly and cleared in the package branch, so
        /// StartedByAddin is false for a package launch.
        /// </summary>
        private static Process _started;

        /// <summary>
        /// Runs the whole filesystem search again on every read and yields null when nothing is
        /// found.
        /// </summary>
        public static string ExePath
            => FindExecutable();

        public static bool StartedByAddin
        {
            get
            {
                // Reads the field once, so the null check and HasExited act on the same instance
                // even if a later start replaces it.
                var proc = _started;

                return proc != null && !proc.HasExited;
            }
        }

        public static async Task<string> StartProcessAsync(
            Action<string> log,
            int waitMs = 6000)
        {
            // If the service already answers, nothing is launched and only a status message is
            // returned.
            if (IsServiceListening(StringTable.GetText99(), 0, 400))
            {
                return StringTable.GetText440();
            }

            var exePath = FindExecutable()
                ?? throw new FileNotFoundException(
                    StringTable.GetText441());
            // GetDirectoryName returns null for a root path; the current directory is then used as
            // the working directory.
            var addinDirectory = Path.GetDirectoryName(exePath)
                ?? Environment.CurrentDirectory;
            string supervisorLog = null;
            int pid;
            Func<int?> exitCode;

            if (ProcessLauncher.InPackage)
            {
                var diagnosticsRoot = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    StringTable.GetText246());
                // The timestamp in the file name gives each launch its own supervisor log, which
                // ReadLogExcerpt reads if the process exits early.
                supervisorLog = Path.Combine(
                    diagnosticsRoot,
                    StringTable.GetText442()
                    + DateTime.Now.ToString(StringTable.GetText317())
                    + StringTable.GetText318());
                var script = Path.Combine(
                    Environment.SystemDirectory,
                    StringTable.GetText315());

                log(
                    StringTable.GetText443()
                    + exePath
                    + StringTable.GetText444()
                    + Path.GetFileName(supervisorLog));

                // Passes the diagnostics folder, the executable path and the supervisor log path
                // into the script's argument string.
                var outside = ProcessLauncher.StartProcess(
                    script,
                    StringTable.GetText319() + diagnosticsRoot
                    + StringTable.GetText320() + diagnosticsRoot
                    + StringTable.GetText321() + exePath
                    + StringTable.GetText445() + supervisorLog
                    + StringTable.GetText446(),
                    addinDirectory,
                    ProcessLauncher.GetFilteredEnvironment());
                pid = outside.Id;
                exitCode = () => outside.ExitCode;
                // The launched process here is the script, not the executable, so it is not
                // recorded as started by the add-in.
                _started = null;
            }
            else
            {
                var startInfo = new ProcessStartInfo(exePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = addinDirectory
                };

                log(StringTable.GetText447() + exePath);
                var started =
                    Process.Start(startInfo)
                    ?? throw new InvalidOperationException(
                        StringTable.GetText448() + exePath);
                // Recorded so StartedByAddin can later tell whether this process is still running.
                _started = started;
                pid = started.Id;
                // Yields null while the process runs, which keeps the poll loop going, and the
                // exit code once it has exited, which ends the loop with an error.
                exitCode = () => !started.HasExited
                    ? (int?)null
                    : started.ExitCode;
            }

            var deadline =
                DateTime.UtcNow.AddMilliseconds(waitMs);

            // Each pass probes the service, then checks for an early exit, then sleeps 250 ms;
            // with the default 6000 ms and instant probes that is at most 24 passes.
            while (DateTime.UtcNow < deadline)
            {
                if (IsServiceListening(StringTable.GetText99(), 0, 400))
                {
                    return StringTable.GetText449()
                        + pid
                        + StringTable.GetText39()
                        + exePath;
                }

                var code = exitCode();

                if (code.HasValue)
                {
                    var value = code.Value;

                    // Includes the exit code twice, once as a plain number and once through a
                    // format string, plus a log excerpt when a supervisor log exists.
                    throw new InvalidOperationException(
                        StringTable.GetText450()
                        + value
                        + StringTable.GetText451()
                        + value.ToString(StringTable.GetText452())
                        + StringTable.GetText453()
                        + (supervisorLog != null
                            ? StringTable.GetText455()
                            + ReadLogExcerpt(supervisorLog)
                            : StringTable.GetText454()));
                }

                await Task.Delay(250);
            }

            // The started process is not stopped here; it keeps running after the timeout.
            throw new TimeoutException(
                StringTable.GetText449()
                + pid
                + StringTable.GetText456()
                + waitMs
                + StringTable.GetText457());
        }

        /// <summary>
        /// GetProcessesByName matches on the name without an extension, so the extension is
        /// stripped first.
        /// </summary>
        private static IEnumerable<Process> FindProcessesByFileName(
            string exeName)
            => Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(exeName));

        /// <summary>
        /// Returns four relative paths for one executable name, which FindExecutable joins onto
        /// each directory it searches; the first two differ in one segment, and the fourth is the
        /// first without its leading segment.
        /// </summary>
        private static IEnumerable<string> BuildCandidatePaths(string exeName)
        {
            return new[]
            {
                Path.Combine(
                    StringTable.GetText431(),
                    StringTable.GetText432(),
                    StringTable.GetText433(),
                    StringTable.GetText434(),
                    StringTable.GetText435(),
                    StringTable.GetText436(),
                    exeName),
                Path.Combine(
                    StringTable.GetText431(),
                    StringTable.GetText432(),
                    StringTable.GetText433(),
                    StringTable.GetText434(),
                    StringTable.GetText437(),
                    StringTable.GetText436(),
                    exeName),
                Path.Combine(
                    StringTable.GetText438(),
                    StringTable.GetText439(),
                    exeName),
                Path.Combine(
                    StringTable.GetText432(),
                    StringTable.GetText433(),
                    StringTable.GetText434(),
                    StringTable.GetText435(),
                    StringTable.GetText436(),
                    exeName)
            };
        }

        /// <summary>
        /// Acts only when the found executable sits in a folder layout whose third ancestor has an
        /// expected name; failures on single processes are skipped silently and any other failure
        /// is logged.
        /// </summary>
        public static void KillStrayProcesses(Action<string> log)
        {
            try
            {
                var current = FindExecutable();

                if (current == null)
                {
                    return;
                }

                // For an executable at P/R/X/exe, releaseDir is R and pipDir is P, and the check
                // below requires P's parent to carry the expected name.
                var releaseDir = Path.GetDirectoryName(
                    Path.GetDirectoryName(current));
                var pipDir =
                    Path.GetDirectoryName(
                        releaseDir);
                if (releaseDir == null
                    || pipDir == null
                    || !string.Equals(
                        Path.GetFileName(
                            Path.GetDirectoryName(
                                pipDir)),
                        StringTable.GetText37(),
                        StringComparison
                            .OrdinalIgnoreCase))
                {
                    return;
                }

                foreach (var process in ExeNames.SelectMany(
                    name => FindProcessesByFileName(name)))
                {
                    try
                    {
                        // MainModule can throw for processes the caller cannot inspect; the empty
                        // catch skips those.
                        var procPath =
                            process.MainModule?.FileName;

                        // Only processes inside pipDir but outside the current releaseDir are
                        // killed, so the running release is kept.
                        if (procPath == null
                            || !IsUnderDirectory(
                                procPath,
                                pipDir)
                            || IsUnderDirectory(
                                procPath,
                                releaseDir))
                        {
                            continue;
                        }

                        process.Kill();
                        // Waits at most five seconds for the exit before logging, and continues
                        // even if the process is still alive.
                        process.WaitForExit(5000);
                        log(
                            StringTable.GetText38()
                            + process.Id
                            + StringTable.GetText39()
                            + procPath);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Every process object from the enumeration is disposed, including skipped
                        // ones.
                        process.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                log(StringTable.GetText40()
                    + exception.Message);
            }
        }

        private static bool IsUnderDirectory(
            string first,
            string second)
        {
            // Both paths are made absolute, stripped of a trailing backslash and given the same
            // suffix, then compared as a case-insensitive prefix; a path equal to the directory
            // counts as under it.
            var normalizedFirst = Path.GetFullPath(first)
                .TrimEnd('\\') + StringTable.GetText41();
            var normalizedSecond = Path.GetFullPath(second)
                .TrimEnd('\\') + StringTable.GetText41();

            return normalizedFirst.StartsWith(
                normalizedSecond,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLogExcerpt(string path)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the log be read while another process still
                // has it open.
                using (
                    var stream = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite
                            | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    var value =
                        reader.ReadToEnd().Trim();

                    if (value.Length == 0)
                    {
                        return StringTable.GetText43()
                            + Path.GetFileName(path)
                            + StringTable.GetText44();
                    }

                    // Long logs are cut to 600 characters plus a marker; a 1000-character log
                    // yields its first 600 characters and the marker.
                    return value.Length <= 600
                        ? value
                        : value.Substring(0, 600) + StringTable.GetText42();
                }
            }
            catch (Exception exception)
            {
                // Read errors come back as message text, so building the exception message in
                // StartProcessAsync is not interrupted.
                return StringTable.GetText45()
                       + exception.Message + StringTable.GetText44();
            }
        }

        /// <summary>
        /// Search order is an environment variable override, then a subfolder of the assembly's
        /// folder, then each ancestor directory and its direct children; the first existing file
        /// wins and any exception yields null.
        /// </summary>
        private static string FindExecutable()
        {
            try
            {
                var pathValue =
                    Environment.GetEnvironmentVariable(
                        StringTable.GetText46());

                if (!string.IsNullOrWhiteSpace(pathValue)
                    && File.Exists(pathValue))
                {
                    // The override is returned as a full path only if the file exists; otherwise
                    // the search continues.
                    return Path.GetFullPath(pathValue);
                }

                // Falls back to AppContext.BaseDirectory when GetDirectoryName returns null.
                var bin = Path.GetDirectoryName(
                        typeof(PipLauncher).Assembly.Location)
                    ?? AppContext.BaseDirectory;

                foreach (var exeName in ExeNames)
                {
                    var relativeCandidate = Path.Combine(
                        bin,
                        StringTable.GetText47(),
                        exeName);

                    if (File.Exists(relativeCandidate))
                    {
                        return relativeCandidate;
                    }
                }

                // Two names times four paths gives eight candidates, all of the first name's
                // before any of the second's.
                var directCandidates = ExeNames
                    .SelectMany(name => BuildCandidatePaths(name))
                    .ToArray();
                var directory = new DirectoryInfo(bin);

                for (var levels = 0
                    ; directory != null && levels < MaxLevelsUp
                    ; levels++, directory = directory.Parent)
                {
                    foreach (var candidate in directCandidates)
                    {
                        var path = Path.Combine(
                            directory.FullName,
                            candidate);

                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }

                    // An unreadable directory only skips its child search; the climb continues
                    // with the parent.
                    try
                    {
                        foreach (var child
                            in directory.EnumerateDirectories())
                        {
                            foreach (var candidate in directCandidates)
                            {
                                var path = Path.Combine(
                                    child.FullName,
                                    candidate);

                                if (File.Exists(path))
                                {
                                    return path;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The order of the names sets search priority in FindExecutable and the order processes
        /// are visited in KillStrayProcesses.
        /// </summary>
        private static readonly string[] ExeNames =
        {
            StringTable.GetText48(),
            StringTable.GetText49()
        };
    }
}
