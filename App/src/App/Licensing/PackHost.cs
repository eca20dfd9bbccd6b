using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Pelmezo.Addin;
using Localization;

namespace App.Licensing;

/// <summary>
/// Loads a signed build of the tool for this version of Pelmezo Intelligent Scheduling
/// from the packs folder and runs it.
///
/// Its files are trusted only as far as the key that signed their manifest. In every
/// case the bundled tool remains the fallback: a build that cannot be verified or
/// loaded leaves it running, with the reason logged.
/// </summary>
internal sealed class PackHost : IDisposable
{
    private readonly Func<object> _application;
    private readonly Action<string> _log;

    // The context this was created on; timer ticks are posted back to it.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private System.Threading.Timer? _timer;
    private Type? _entry;
    private string? _loadedHash, _rejectedHash;

    /// <summary>Version and build date of the downloaded build that is running.</summary>
    private string? _packVersion, _packBuilt;

    /// <summary>What is keeping the downloaded tool off. Null while one is on, or while
    /// none was ever declined.</summary>
    private string? _problem;
    private bool _disposed;
    private readonly object _lock = new();
    private string _status = StringTable.GetText328();

    public PackHost(Func<object> application, Action<string> log) => (_application, _log) = (application, log);

    public static string PelmezoVersion => Pelmezo.Addin.PipLauncher.BuildPelmezoVersion;

    public static string Folder => Path.Combine(PacksRoot, PelmezoVersion);

    /// <summary>
    /// Where the builds are read from: a folder under the local application data,
    /// unless a test setting names another one.
    /// </summary>
    private static string PacksRoot
    {
        get
        {
            // The override folder is honoured only when the test setting holds its expected value.
            // Otherwise the profile folder is always used.
            if (Environment.GetEnvironmentVariable(StringTable.GetText101()) == StringTable.GetText102())
            {
                var over = Environment.GetEnvironmentVariable(StringTable.GetText329());
                if (!string.IsNullOrEmpty(over))
                    return over;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetText246(), StringTable.GetText330());
        }
    }

    public string Status { get { lock (_lock) return _status; } }

    public bool IsOn { get { lock (_lock) return _entry is not null; } }

    /// <summary>
    /// Which build is on screen, its version and date, and what keeps a downloaded
    /// one off, taken under the lock so that they all name the same build.
    /// </summary>
    public object GetSnapshot()
    {
        lock (_lock)
        {
            return new
            {
                build = _entry is not null ? StringTable.GetText333() : _problem is not null ? StringTable.GetText332() : StringTable.GetText331(),
                version = _entry is not null ? _packVersion : null,
                date = _entry is not null ? _packBuilt : null,
                problem = _problem,
            };
        }
    }

    /// <summary>
    /// Looks for new builds for the rest of the session.
    /// </summary>
    public void StartTimer() => _timer = new System.Threading.Timer(Tick, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));

    public void Dispose()
    {
        // The timer is stopped first, then the unload and the disposed flag are set under the
        // lock. A tick already queued finds _disposed and does nothing.
        _timer?.Dispose();
        _timer = null;
        lock (_lock)
        {
            Unload(StringTable.GetText334());
            _disposed = true;
        }
    }

    /// <summary>
    /// The whole of a check is taken in a lock, so two checks never overlap.
    /// </summary>
    private void Check()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            try
            {
                Sync();
            }
            catch (Exception e)
            {
                _status = StringTable.GetText335() + e.Message;
                _problem = e.Message;
                _log(StringTable.GetText283() + e.Message);
            }
        }
    }

    private void Sync()
    {
        var dir = Folder;
        var json = Path.Combine(dir, StringTable.GetText336());
        if (!File.Exists(json))
        {
            // Removing the manifest switches the running build off and clears any reason it was
            // declined.
            if (_entry is not null)
                Unload(StringTable.GetText337());
            _status = StringTable.GetText328();
            _problem = null;
            return;
        }

        // The signature is over these exact bytes, so nothing may be read out of the
        // file until it has all been read and the signature proves they are what the
        // owner's key signed.
        byte[] manifest;
        try { manifest = File.ReadAllBytes(json); }
        catch (IOException) { return; } // a file that is still being written

        // The hash identifies this exact manifest. One that is already running, or that was
        // declined for a lasting reason, is not checked again on every tick.
        var hash = Convert.ToHexString(SHA256.HashData(manifest));
        if (hash == _loadedHash || hash == _rejectedHash)
            return;

        var sig = json + StringTable.GetText338();
        // A signature not there yet may still be on its way, like a missing file below.
        if (!File.Exists(sig)) { Reject(StringTable.GetText339(), transient: true); return; }

        byte[] signature;
        try { signature = Convert.FromBase64String(File.ReadAllText(sig).Trim()); }
        catch { Reject(StringTable.GetText340()); return; }

        using (var key = RSA.Create())
        {
            key.ImportFromPem(StringTable.GetText341());
            // Only the verified bytes are parsed below. A manifest whose bytes do not match the
            // signature is declined before any of its fields is read.
            if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                Reject(StringTable.GetText342());
                return;
            }
        }

        using var doc = JsonDocument.Parse(manifest);
        var root = doc.RootElement;

        string Reject(string n, bool transient = false)
        {
            // A transient reason leaves the hash open, so the same manifest is tried again.
            if (!transient) _rejectedHash = hash;
            // The log gets one entry per change of reason, so a manifest that keeps failing the
            // same way on every tick is not logged again.
            if (_status != StringTable.GetText490() + n) _log(StringTable.GetText491() + n);
            _status = StringTable.GetText490() + n;
            _problem = n;
            return n;
        }

        // A missing or non-string property reads as the same fallback text. A version check
        // against it then fails rather than throwing.
        string ReadString(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? StringTable.GetText71() : StringTable.GetText71();

        if (ReadString(StringTable.GetText343()) != PelmezoVersion)
        {
            Reject($"{StringTable.GetText344()}{ReadString(StringTable.GetText343())}{StringTable.GetText345()}{PelmezoVersion}");
            return;
        }

        var wantedFile = ReadString(StringTable.GetText346());
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty(StringTable.GetText347(), out var list) || list.ValueKind != JsonValueKind.Object)
        {
            Reject(StringTable.GetText348());
            return;
        }

        foreach (var f in list.EnumerateObject())
        {
            // Only bare file names with the expected extension are accepted. A name carrying a
            // folder part would point outside the build folder.
            var name = Path.GetFileName(f.Name);
            if (name != f.Name || !name.EndsWith(StringTable.GetText255(), StringComparison.OrdinalIgnoreCase))
            {
                Reject(StringTable.GetText349() + f.Name);
                return;
            }
            var path = Path.Combine(dir, name);
            // A missing file may still be on its way; its manifest is not rejected for it.
            if (!File.Exists(path))
            {
                Reject($"{name}{StringTable.GetText350()}", transient: true);
                return;
            }

            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (IOException) { Reject($"{name}{StringTable.GetText351()}", transient: true); return; } // being replaced right now
            var h = Convert.ToHexString(SHA256.HashData(bytes));
            // A hash that does not match counts as transient, because a file still being copied
            // fails this check until the copy finishes.
            if (!string.Equals(h, f.Value.GetString(), StringComparison.OrdinalIgnoreCase))
            {
                Reject($"{name}{StringTable.GetText352()}", transient: true); // likewise mid-write
                return;
            }
            // Keyed by simple assembly name, which is what the load context is asked for. Two
            // entries differing only in extension or case end up in one slot, and the later one
            // wins.
            files[Path.GetFileNameWithoutExtension(name)] = bytes;
        }

        // The entry assembly must be one of the verified files. Nothing is loaded from disk
        // outside the manifest.
        if (!files.TryGetValue(Path.GetFileNameWithoutExtension(wantedFile), out var entryBytes))
        {
            Reject($"{StringTable.GetText353()}{wantedFile}{StringTable.GetText354()}");
            return;
        }

        // The running build is stopped before the next one is loaded.
        if (_entry is not null)
            Unload(StringTable.GetText355());

        // Everything is loaded from bytes that were already hashed, so a file swapped on disk
        // after its check is never used.
        var context = new PackLoadContext($"{StringTable.GetText356()}{ReadString(StringTable.GetText307())}", files);
        var asm = context.LoadFromStream(new MemoryStream(entryBytes));
        var entry = asm.GetType(StringTable.GetText357()) ?? asm.GetType(StringTable.GetText358());
        if (entry is null)
        {
            Reject(wantedFile + StringTable.GetText359());
            return;
        }

        // The tool can call this to learn whether its manifest is still in place. Deleting the
        // manifest is how it is switched off.
        Func<bool> stillAllowed = () => File.Exists(json); // still here as a manifest, or has it gone
        // A start that throws is caught by Check. The manifest's hash stays unrecorded in that
        // case, so it is tried again on the next tick.
        var result = Step(() => entry.GetMethod(StringTable.GetText492())!.Invoke(null, [_application(), stillAllowed]) as string);
        _entry = entry;
        _loadedHash = hash;
        _rejectedHash = null;
        _status = $"{StringTable.GetText360()}{ReadString(StringTable.GetText307())}{StringTable.GetText361()}{ReadString(StringTable.GetText362())}";
        _packVersion = ReadString(StringTable.GetText307());
        _packBuilt = ReadString(StringTable.GetText362());
        _problem = null;
        _log($"{StringTable.GetText356()}{ReadString(StringTable.GetText307())}{StringTable.GetText363()}{result}{StringTable.GetText44()}");
    }

    private void Unload(string reason)
    {
        // State is cleared before stopping the tool, so a stop that throws still leaves no build
        // marked as running.
        var e = _entry;
        _entry = null;
        _loadedHash = null;
        // Nothing loaded to stop.
        if (e is null)
            return;

        try
        {
            Step(() => e.GetMethod(StringTable.GetText493())!.Invoke(null, null));
            _log(StringTable.GetText364() + reason);
        }
        catch (Exception e2) { _log(StringTable.GetText365() + reason + StringTable.GetText266() + e2.Message); }
    }

    private static T Step<T>(Func<T> call)
    {
        try { return call(); }
        // What the tool itself threw is what reaches the caller, not the reflection wrapper.
        catch (TargetInvocationException e) when (e.InnerException is not null) { throw e.InnerException; }
    }

    private void Tick(object? state)
    {
        // Checks run on the creating context when there is one, so the tool is started and stopped
        // on that thread rather than on a pool thread.
        if (_ui is not null)
        {
            _ui.Post(TickOnUi, null);
            return;
        }
        Check();
    }

    private void TickOnUi(object? state) => Check();

    /// <summary>
    /// A tool read from a build folder, carrying its own copies of what it was
    /// built against, and resolving anything not among them to the assembly that
    /// is already loaded.
    /// </summary>
    private sealed class PackLoadContext(string name, Dictionary<string, byte[]> files) : AssemblyLoadContext(name, false)
    {
        protected override Assembly? Load(AssemblyName name)
        {
            // Returning null makes the runtime fall back to the default context. Shared assemblies
            // therefore keep one identity between host and tool.
            if (name.Name is null || !files.TryGetValue(name.Name, out var bytes))
                return null; // not ours — let the context above answer
            return LoadFromStream(new MemoryStream(bytes));
        }
    }
}
