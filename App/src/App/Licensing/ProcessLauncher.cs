/*
 * Starts a child process through the Win32 CreateProcess call with an extended startup-info
 * attribute list carrying the desktop app policy value, and reports whether the current process
 * has a package identity. StartProcess sizes and fills the attribute list, writes the policy
 * value, can build a sorted Unicode environment block, launches with no window, closes the thread
 * handle and returns the process id with an owned process handle. GetFilteredEnvironment yields a
 * dictionary that fits StartProcess's environment argument, minus variables with the host's
 * prefixes. StartedProcess reads the exit code through the kept handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Localization;
using Microsoft.Win32.SafeHandles;

namespace App.Licensing;

// Process launch through CreateProcess with an extended startup-info attribute list.
internal static class ProcessLauncher {
  /// <summary>
  /// GetCurrentPackageFullName returns this code when the caller has no package identity; any other
  /// result is taken to mean the process runs in a package.
  /// </summary>
  private const int NoPackage = 15700;                  // APPMODEL_ERROR_NO_PACKAGE

  /// <summary>
  /// Evaluated once, at type initialization; if the call itself throws, the process is treated as
  /// not packaged.
  /// </summary>
  public static bool InPackage { get; } = IsInPackage();

  private static bool IsInPackage() {
    try {
      int n = 0;
      // A zero length with no buffer only queries, so no package name is read.
      return GetCurrentPackageFullName(ref n, null) != NoPackage;
    } catch { return false; }
  }

  // The current environment without the host application's own variables.
  public static Dictionary<string, string> GetFilteredEnvironment() {
    var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables()) {
      var name = (string)e.Key;
      // Keys compare case-insensitively, so a later variable overwrites an earlier one that
      // differs only in case; a null value becomes an empty string.
      if (!IsSystemVariable(name)) env[name] = (string)e.Value! ?? "";
    }
    return env;
  }
  public static bool IsSystemVariable(string name) =>
    name.StartsWith("PELMEZO", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("GPD.", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("DEVISE", StringComparison.OrdinalIgnoreCase);

  public static StartedProcess StartProcess(string exe, string arguments, string workingDirectory,
                        IDictionary<string, string>? environment = null) {
    nint size = 0;
    // This first call with a null list only reports the needed byte count in size, so its false
    // return is expected and not checked.
    InitializeProcThreadAttributeList(0, 1, 0, ref size);
    var list = Marshal.AllocHGlobal(size);
    // Holds the four-byte policy value that the attribute list points to, so it is freed only in
    // the outer finally, after CreateProcess has used it.
    var handles = Marshal.AllocHGlobal(sizeof(int));
    nint env = 0;
    try {
      if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) throw new System.ComponentModel.Win32Exception();
      try {
        Marshal.WriteInt32(handles, BreakawayEnableProcessTree);
        if (!UpdateProcThreadAttribute(list, 0, DesktopAppPolicy, handles, sizeof(int), 0, 0))
          throw new System.ComponentModel.Win32Exception();

        var info = new StartupInfoEx { attributes = list };
        // The size must be that of the extended structure, because ExtendedStartupInfo tells
        // CreateProcess to read the attribute pointer after the base fields.
        info.info.Size = Marshal.SizeOf<StartupInfoEx>();
        // The executable path is quoted so a path with spaces parses as one token; arguments are
        // appended unchanged.
        var command = new StringBuilder("\"" + exe + "\" " + arguments);
        uint flags = ExtendedStartupInfo | NoWindow;
        if (environment != null) {
          var block = new StringBuilder();
          // Each entry is name=value followed by a NUL, sorted by name ignoring case, so {B=2,
          // a=1} becomes "a=1\0B=2\0" before the closing NUL.
          foreach (var name in environment.Keys.OrderBy(static k => k, StringComparer.OrdinalIgnoreCase)) block.Append(name).Append('=').Append(environment[name]).Append('\0');
          block.Append('\0');
          env = Marshal.StringToHGlobalUni(block.ToString());
          // Needed because StringToHGlobalUni writes the block as UTF-16.
          flags |= UnicodeEnvironment;
        }
        if (!CreateProcess(null, command, 0, 0, false, flags, env, workingDirectory, ref info, out var p))
          throw new System.ComponentModel.Win32Exception();
        // Only the process handle is kept, so the thread handle is closed here and the process
        // handle passes to SafeProcessHandle.
        CloseHandle(p.thread);
        return new StartedProcess(p.pid, new SafeProcessHandle(p.process, true));
      } finally {
        // The list is deleted before the outer finally frees its memory.
        DeleteProcThreadAttributeList(list);
      }
    } finally {
      Marshal.FreeHGlobal(list);
      Marshal.FreeHGlobal(handles);
      if (env != 0) Marshal.FreeHGlobal(env);
    }
  }

  // PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY
  private static readonly nint DesktopAppPolicy = (nint)0x20012;

  internal sealed class StartedProcess {
    private readonly SafeProcessHandle _handle;
    public StartedProcess(int id, SafeProcessHandle h) { Id = id; _handle = h; }
    public int Id { get; }
    /// <summary>
    /// Null while the process still runs or when the query fails; an exit code equal to StillActive
    /// is also read as running.
    /// </summary>
    public int? ExitCode => GetExitCodeProcess(_handle, out var e) && e != StillActive ? (int)e : null;
    public bool HasExited => ExitCode != null;
  }

  private const uint ExtendedStartupInfo = 0x00080000;
  private const uint NoWindow = 0x08000000;
  private const uint UnicodeEnvironment = 0x00000400;
  private const uint StillActive = 259;
  private const int BreakawayEnableProcessTree = 1;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetCurrentPackageFullName(ref int length, StringBuilder? buffer);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute,
                                                       nint value, nint size, nint previous, nint returnSize);

  [DllImport("kernel32.dll")]
  private static extern void DeleteProcThreadAttributeList(nint list);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CreateProcess(string? app, StringBuilder commandLine, nint processSecurity,
                                           nint threadSecurity, bool inheritHandles, uint flags,
                                           nint environment, string currentDirectory,
                                           ref StartupInfoEx start, out ProcessInformation process);

  [DllImport("kernel32.dll")]
  private static extern bool CloseHandle(nint handle);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

  /// <summary>
  /// Field order and types follow the Win32 STARTUPINFOW layout so the marshaler produces the
  /// native structure; reordering them breaks CreateProcess.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct StartupInfo {
    public int Size;
    public string? reserved, desktop, title;
    public int x, y, xSize, ySize, xChars, yChars, fill, flags;
    public short show, reserved2;
    public nint reserved3, stdIn, stdOut, stdErr;
  }

  private struct ProcessInformation { public nint process, thread; public int pid, tid; }
  private struct StartupInfoEx { public StartupInfo info; public nint attributes; }
}
