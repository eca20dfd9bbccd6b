/*
 * Shows and hides a window whose type is loaded by reflection from a sibling assembly named after
 * this one, and keeps in a per-user file whether the window should open on load. Show loads the
 * type once, hands it an About callback that returns JSON and the StartServer delegate, then calls
 * its static Show; while a window is held, Show only reveals it. Toggle combines IsShown, Close
 * and Show and records the choice. Call unwraps reflection exceptions so callers see the window's
 * own errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelmezo.Graphics;
using Localization;

namespace Pelmezo.Addin;

// Opens and closes the companion Pip window, which is loaded by reflection from its own assembly.
internal static class PipLauncher {
  /// <summary>
  /// The object returned by the view's Show; null means no window is open.
  /// </summary>
  private static IDisposable? _pip = null;
  /// <summary>
  /// Cached so the window assembly is loaded only once per process.
  /// </summary>
  private static Type? _view = null;

  public static Func<object?>? About;
  public static Func<string?>? StartServer;

  // major.minor of the running Pelmezo.Graphics assembly's file version.
  public static string PelmezoVersion {
    get {
      try {
        var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Application).Assembly.Location);
        return v.FileMajorPart + "." + v.FileMinorPart;
      } catch { return "?"; }
    }
  }

  // major.minor of the Pelmezo.Graphics.Common version this assembly was built against.
  public static string BuildPelmezoVersion {
    get {
      var built = Array.Find(typeof(PipLauncher).Assembly.GetReferencedAssemblies(), static a => a.Name == "Pelmezo.Graphics.Common")?.Version;
      // A referenced version with major 2000 or above gives e.g. "2024.1"; a lower or missing one
      // falls back to the running version.
      return built is { Major: >= 2000 } ? built.Major + "." + built.Minor : PelmezoVersion;
    }
  }

  // The informational version split at '+' into its version and build parts.
  public static (string Semantic, string Build) VersionOf(System.Reflection.Assembly assembly) {
    var v = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
    int plus = v.IndexOf('+', StringComparison.Ordinal);
    // "1.2.3+abc" gives ("1.2.3", "abc"); without '+' the build part is null, and a missing
    // attribute yields "0.0.0".
    return plus >= 0 ? (v[..plus], v[(plus + 1)..]) : (v, null)!;
  }

  private static object? DefaultAbout() {
    var (packageVersion, packageBuild) = VersionOf(typeof(PipLauncher).Assembly);
    return new { product = StringTable.GetText244(), component = StringTable.GetText245(), packageVersion, packageBuild, pelmezoVersion = PelmezoVersion, buildPelmezoVersion = BuildPelmezoVersion };
  }

  private static string AboutJson() {
    // Any failure, including one from a supplied About delegate, becomes {"error": message}, so
    // the window always receives a JSON string.
    try { return System.Text.Json.JsonSerializer.Serialize((About ?? DefaultAbout).Invoke()); }
    catch (Exception e) { return System.Text.Json.JsonSerializer.Serialize(new { error = e.Message }); }
  }

  // Whether the window is shown when the add-in loads; kept in a per-user file.
  private static string PreferenceFile {
    get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iPIP", "window-open");
  }

  public static bool ShowOnLoad {
    // A missing or unreadable file means true; only content that is exactly "0" after trimming
    // turns it off.
    get { try { return File.ReadAllText(PreferenceFile).Trim() != "0"; } catch { return true; } }
    set { try { Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!); File.WriteAllText(PreferenceFile, value ? "1" : "0"); } catch { } }
  }

  public static bool IsShown => _pip != null && Call("IsVisible", _pip) is true;

  public static string Show(System.Windows.Forms.IWin32Window? owner) {
    if (_pip != null) {
      Call("Reveal", _pip);
      return StringTable.GetText252();
    }
    var here = typeof(PipLauncher).Assembly;
    var dir = Path.GetDirectoryName(here.Location)!;
    var assembly = here.GetName().Name ?? StringTable.GetText253();
    // When the assembly name does not start with that text, the suffix is empty and the file
    // looked for is "PIP..dll".
    var suffix = assembly.StartsWith(StringTable.GetText253(), StringComparison.Ordinal) ? assembly[StringTable.GetText253().Length..] : "";
    var pipDll = Path.Combine(dir, "PIP." + suffix + ".dll");
    if (!File.Exists(pipDll)) throw new FileNotFoundException("The WPF window " + Path.GetFileName(pipDll) + " is missing", pipDll);
    _view ??= System.Reflection.Assembly.LoadFrom(pipDll).GetType("Pip.View.PipView", true)!;
    _view.GetProperty("About")?.SetValue(null, (Func<string>)AboutJson);
    _view.GetProperty("StartServer")?.SetValue(null, StartServer);
    // The view's static Show receives the owner and this assembly's directory and must return an
    // IDisposable.
    _pip = (IDisposable)Call("Show", owner!, dir)!;
    return StringTable.GetText252();
  }

  /// <summary>
  /// The field is cleared before disposing, so IsShown reports false even when Dispose throws.
  /// </summary>
  public static void Close() { var p = _pip; _pip = null; try { p?.Dispose(); } catch { } }

  public static string Toggle(System.Windows.Forms.IWin32Window? owner) {
    if (IsShown) { Close(); ShowOnLoad = false; return "hidden"; }
    ShowOnLoad = true;
    return Show(owner);
  }

  private static object? Call(string method, params object[] args) {
    try { return _view!.GetMethod(method)!.Invoke(null, args); }
    catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
  }
}
