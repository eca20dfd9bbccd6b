/*
 * Reads command-line switches, builds a Setup from them with a default Setup's values as
 * fallbacks, then takes one of three paths. With /quiet it installs or removes without UI and
 * returns 0 or 1 as the exit code. Otherwise removal asks for confirmation through message boxes,
 * and installation opens the setup window.
 */
using System.Globalization;
using System.IO.Compression;

namespace PipSetup;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Gives the token after a case-insensitive match of name, or null when the switch is
        // absent or is the last token; "/lang de" gives "de".
        string? Arg(string name) {
            int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        bool Flag(string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

        string? logFile = null;
        // Reads logFile at call time, so nothing is written until /log is assigned below, and file
        // errors are swallowed.
        void Log(string line) {
            if (logFile == null)
                return;
            try {
                File.AppendAllText(
                    logFile,
                    $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch {
                // logging is best-effort
            }
        }

        if (Arg("/lang") is string lang) {
            try {
                CultureInfo c = new(lang);
                // Sets both the default for new threads and the current thread so Words text
                // follows the chosen language.
                CultureInfo.DefaultThreadCurrentUICulture = c;
                CultureInfo.CurrentUICulture = c;
            }
            catch (CultureNotFoundException) {
                // ignore; fall back to system language
            }
        }
        // Parsed in invariant format and kept only within 0.5 to 4; "1,5" or "5" both give null.
        float? scale = float.TryParse(
            Arg("/scale"),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out float s) && s is >= 0.5f and <= 4 ? s : null;
        // An absent switch gives an empty array; blank entries are dropped.
        string[] pretendVersions = (Arg("/pretend") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        logFile = Arg("/log");
        var defaults = new Setup();
        Setup setup = new() {
            Root = Arg("/root") ?? defaults.Root,
            RegistryBase = Arg("/regroot") ?? defaults.RegistryBase,
            DataDir = Arg("/data") ?? defaults.DataDir,
            PelmezoFolders = Arg("/pelmezo")?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            PackageRepository = Arg("/packages") ?? defaults.PackageRepository,
            Log = Log
        };
        bool uninstall = Flag("/uninstall");

        if (Flag("/quiet")) {
            try {
                if (uninstall) {
                    setup.Uninstall();
                    return 0;
                }
                using ZipArchive payload = Setup.OpenPayload() ?? throw new InvalidDataException("no payload");
                var found = setup.FindPelmezo(Setup.PayloadPelmezoVersions(payload));
                // Only installations with a PipBuild are installed to.
                var targets = found.Where(d => d.HasPip).ToList();
                if (targets.Count == 0)
                    throw new InvalidOperationException("no supported Pelmezo on this PC");
                setup.Install(payload, targets);
                return 0;
            }
            catch (Exception ex) {
                // Any quiet-mode failure becomes exit code 1, with details only in the log.
                Log("FAILED: " + ex);
                return 1;
            }
        }

        ApplicationConfiguration.Initialize();

        if (uninstall) {
            // Declining returns 1 without removing anything.
            if (MessageBox.Show(Words.RemoveConfirm, Words.RemoveTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return 1;
            try {
                setup.Uninstall();
            }
            catch (Exception ex) {
                MessageBox.Show(Words.Failed(ex.Message), Words.RemoveTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            MessageBox.Show(Words.Removed, Words.RemoveTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // Closing the window always yields exit code 0.
        Application.Run(new SetupForm(setup, scale, pretendVersions, Flag("/behind")));
        return 0;
    }
}
