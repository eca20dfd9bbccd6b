using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Forms;

// The tests share the registry, the user's folders and the windows of one display.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Paths
{
    public static readonly string Bin = Path.GetDirectoryName(typeof(Paths).Assembly.Location)!;

    public static readonly string Root = Up(Bin);

    /// <summary>A project's build output, in the configuration the tests were built in.</summary>
    public static string Built(string project) => Path.Combine(Root, project, Path.GetRelativePath(Path.Combine(Root, "tests"), Bin));

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pip-tests", Guid.NewGuid().ToString("N"))).FullName;

    static string Up(string dir) => File.Exists(Path.Combine(dir, "Pip.slnx")) ? dir : Up(Path.GetDirectoryName(dir)!);
}

static class Programs
{
    /// <summary>Runs a .NET program under Mono to its end; its exit code and what it printed.</summary>
    public static (int Code, string Output) Run(string exe, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        using var p = Start(exe, args, env);
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe); }
        return (p.ExitCode, output.Result + errors.Result);
    }

    public static void Chmod(string file) => Process.Start("chmod", "+x \"" + file + "\"")!.WaitForExit();

    public static Process Start(string exe, IEnumerable<string> args, IDictionary<string, string>? env = null, string folder = "")
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder,
        };
        foreach (var pair in env ?? new Dictionary<string, string>()) info.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(info)!;
    }
}

/// <summary>A client of an ActionRequest/ActionResponse pipe.</summary>
sealed class PipeClient : IDisposable
{
    readonly NamedPipeClientStream _pipe;
    readonly StreamReader _reader;
    readonly StreamWriter _writer;

    public PipeClient(string name, int timeoutMs = 30000)
    {
        _pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        _pipe.Connect(timeoutMs);
        _reader = new StreamReader(_pipe);
        _writer = new StreamWriter(_pipe) { AutoFlush = true };
    }

    /// <summary>The whole ActionResponse to one request.</summary>
    public JsonElement Send(string action, object? parameters = null)
    {
        _writer.WriteLine(JsonSerializer.Serialize(new { id = Guid.NewGuid().ToString(), action, @params = parameters }));
        return JsonDocument.Parse(_reader.ReadLine()!).RootElement;
    }

    /// <summary>The data of a successful answer; a failed one fails the test with its error.</summary>
    public JsonElement Data(string action, object? parameters = null)
    {
        var answer = Send(action, parameters);
        Xunit.Assert.True(answer.GetProperty("success").GetBoolean(), answer.GetProperty("error").ToString());
        return answer.GetProperty("data");
    }

    public string Error(string action, object? parameters = null)
    {
        var answer = Send(action, parameters);
        Xunit.Assert.False(answer.GetProperty("success").GetBoolean());
        return answer.GetProperty("error").GetString()!;
    }

    public void Dispose() => _pipe.Dispose();
}

/// <summary>A window with a message loop on the UI thread, as a host program has.</summary>
sealed class UiThread : IDisposable
{
    static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// The one thread that runs WinForms in the test run, one piece of work after another: Mono binds WinForms'
    /// synchronization context to the first thread that uses it. It starts with that context rather than the
    /// test framework's, which would otherwise flow into it.
    /// </summary>
    static UiThread()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Mono's WinForms posts through one control, made on the thread that first asks for its context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.Set();
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>Makes the UI thread before any test can touch WinForms from another thread.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Prepare() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(UiThread).TypeHandle);

    /// <summary>Runs the work, which may run a message loop of its own, on the UI thread once the work before it ends.</summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        Work.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    public readonly Form Main;
    readonly Task<bool> _loop;

    public UiThread()
    {
        using var ready = new ManualResetEventSlim();
        Form? main = null;
        _loop = Run(() =>
        {
            main = new Form { Text = "host", ShowInTaskbar = false };
            main.Load += (_, _) => ready.Set();
            System.Windows.Forms.Application.Run(main);
            return true;
        });
        ready.Wait();
        Main = main!;
    }

    public T Do<T>(Func<T> work) => Main.Do(work);

    public void Do(Action work) => Main.Do(() => { work(); return true; });

    /// <summary>Runs the work while answering the message box it shows; the box's text.</summary>
    public string Answering(Action work, string button)
    {
        var done = Main.BeginInvoke(work);
        var text = Answer(button);
        Main.EndInvoke(done);
        return text;
    }

    /// <summary>Clicks a button of the next message box on any UI thread; the box's caption and text.</summary>
    public static string Answer(string button)
    {
        for (var waited = 0; waited < 30000; waited += 100)
        {
            var box = OpenForms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && !f.IsDisposed);
            if (box != null)
            {
                var text = box.Do(() =>
                {
                    box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    return box.Text + "\n" + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box);
                });
                // The box is gone before the next one is looked for, so it is never answered twice.
                while (OpenForms().Contains(box) && !box.IsDisposed) Thread.Sleep(20);
                return text;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("no message box");
    }

    public static List<Form> OpenForms()
    {
        try { return System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList(); }
        catch (InvalidOperationException) { return new List<Form>(); }
    }

    public void Dispose()
    {
        Main.BeginInvoke(new Action(Main.Close));
        _loop.Wait(10000);
    }
}

static class Private
{
    /// <summary>Runs the work on the control's UI thread.</summary>
    public static T Do<T>(this Control control, Func<T> work)
    {
        try { return (T)control.Invoke(work); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public static object? Get(object target, string name)
    {
        for (var type = target.GetType(); ; type = type.BaseType!)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) is { } field)
                return field.GetValue(target);
    }

    public static object? Call(Type type, string name, object? target, params object?[] args)
    {
        try { return type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }
}
