// Stand-in for the CAD host program: a main window holding a sample drawing and its scheduler, and a menu of the
// add-in's commands. It loads the add-in as Setup registers it (HKCU SOFTWARE\Pelmezo\<version>\Pelmezo.CAD\Plugins\*:
// FilePath, StartupClass), or from a folder on its command line: Pelmezo.CAD.exe [FOLDER [STARTUPCLASS]].
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Pelmezo.Common.Utilities;
using Pelmezo.Graphics.Figures;
using Pelmezo.Graphics.Geometry;
using Pelmezo.Graphics.Primaries;
using Pelmezo.InteractiveScheduler;
using Pelmezo.InteractiveScheduler.ActivityTypes;
using Pelmezo.InteractiveScheduler.Objects;

static class Host
{
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.Run(new MainWindow(args));
    }
}

sealed class MainWindow : Form
{
    readonly PelmezoApplication _drawing = SampleDrawing();
    readonly MenuStrip _menu = new();
    readonly List<object> _addins = new();

    public MainWindow(string[] args)
    {
        Text = "Pelmezo CAD - " + _drawing.Filename;
        ClientSize = new System.Drawing.Size(900, 640);
        _drawing.Dock = DockStyle.Fill;
        _drawing.BackColor = System.Drawing.Color.Black;
        var scheduler = new MainControl { App = _drawing, AppScheduler = SampleScheduler(), Dock = DockStyle.Bottom, Height = 24 };
        Controls.Add(_drawing);
        Controls.Add(scheduler);
        Controls.Add(_menu);
        MainMenuStrip = _menu;
        Load += (_, _) =>
        {
            foreach (var (folder, startupClass) in Plugins(args))
                Start(folder, startupClass);
        };
        FormClosed += (_, _) => _addins.ForEach(a => Call(a, "Unload"));
    }

    /// <summary>The folder on the command line, else every plugin registered for this host's version.</summary>
    static IEnumerable<(string folder, string startupClass)> Plugins(string[] args)
    {
        if (args.Length > 0)
        {
            yield return (args[0], args.Length > 1 ? args[1] : "PipAddin");
            yield break;
        }
        var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        using var plugins = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Pelmezo\{version.FileMajorPart}.{version.FileMinorPart}\Pelmezo.CAD\Plugins");
        foreach (var name in plugins?.GetSubKeyNames() ?? [])
        {
            using var plugin = plugins!.OpenSubKey(name);
            if (plugin?.GetValue("FilePath") is string folder && plugin.GetValue("StartupClass") is string startupClass)
                yield return (folder, startupClass);
        }
    }

    /// <summary>Creates the startup class with the drawing, loads it and lists its commands in the menu.</summary>
    void Start(string folder, string startupClass)
    {
        try
        {
            var type = Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom).SelectMany(Types)
                .First(t => t.Name == startupClass || t.FullName == startupClass);
            var addin = Activator.CreateInstance(type, _drawing)!;
            type.GetMethod("Load", [typeof(IWin32Window)])!.Invoke(addin, [this]);
            _addins.Add(addin);
            var lists = new object?[] { null, null };
            type.GetMethod("GetCommands")!.Invoke(addin, lists);
            var (ids, names) = ((string[])lists[0]!, (string[])lists[1]!);
            var menu = new ToolStripMenuItem(type.Name);
            for (int i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                menu.DropDownItems.Add(names[i], null, (_, _) => Call(addin, "ExecuteByID", id));
            }
            _menu.Items.Add(menu);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Could not load {startupClass} from {folder}: {e.GetBaseException().Message}");
        }
    }

    static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
    }

    static void Call(object addin, string method, params object[] args)
    {
        try { addin.GetType().GetMethod(method)!.Invoke(addin, args); }
        catch (Exception e) { Console.Error.WriteLine($"{method}: {e.GetBaseException().Message}"); }
    }

    /// <summary>An open pit and two stope levels, with material and density on the stopes.</summary>
    static PelmezoApplication SampleDrawing()
    {
        var app = new PelmezoApplication { Filename = "north-pit.pdw", FileDirectory = "/mine/plans", ActiveLayerName = "Pit" };
        static Box B(double x, double y, double z, double dx, double dy, double dz) => new(new Point(x, y, z), new Point(x + dx, y + dy, z + dz));
        app.Layers.Add("Pit").Entities.Add(new Figure("polyline", B(0, 0, 100, 400, 300, 0)) { Label = "Pit crest" });
        app.Layers.Add("Pit\\Benches");
        app.Layers.Add("Pit\\Benches\\B120").Entities.Add(new Figure("polyline", B(40, 30, 120, 320, 240, 0)) { Label = "Toe 120" });
        app.Layers.Add("Pit\\Benches\\B130").Entities.Add(new Figure("polyline", B(60, 50, 130, 280, 200, 0)) { Label = "Toe 130" });
        app.Layers.Add("Pit\\Ramps").Entities.Add(new Figure("line", B(20, 20, 100, 150, 10, 30)) { Label = "Main ramp" });
        app.Layers.Add("Pit\\Ramps\\Old");
        app.Layers.Add("Drillholes").Entities.Add(new Figure("ugdrillhole", B(500, 50, 0, 5, 5, 60)) { Label = "DH-01" });
        foreach (var (level, z) in new[] { ("Stopes\\Level 1", -50.0), ("Stopes\\Level 2", -90.0) })
        {
            var layer = app.Layers.Add(level);
            layer.Attributes.Add(new AttributeDefinition { Name = "Material", Tag = "MAT", Description = "Material type", Default = "waste" });
            layer.Attributes.Add(new AttributeDefinition { Name = "Density", Tag = "SG", Description = "Density (t/m3)", Default = 2.7 });
            for (int i = 0; i < 3; i++)
                layer.Entities.Add(new Polyface(B(520 + i * 60, 120 + z, z, 40, 30, 25))
                    { Label = $"Stope {level[^1]}-{i + 1}", Attributes = { ["Material"] = i == 2 ? "waste" : "ore", ["Density"] = 2.6 + i / 10.0 } });
        }
        app.Layers.Add("Stopes\\Level 3").IsLoaded = false;
        return app;
    }

    /// <summary>Settings whose fields and rate units are all defined, so every validation passes as shipped.</summary>
    static AppScheduler SampleScheduler()
    {
        var scheduler = new AppScheduler { Project = new Project { FileName = "north-pit.sched" } };
        var settings = scheduler.Settings;
        settings.Fields.AddRange(["Material", "Density"]);
        settings.RateUnits.AddRange(["ore", "waste"]);
        settings.InterrogationFields.Add(new InterrogationField { FieldName = "Material" });
        settings.Interrogation_DefaultDensityField = "Density";
        settings.DerivedTasks.Add(new DerivedTask { Name = "Haul", Rate = "t$/ore_EX", ResourceRate = "h$/ore_EX", Fields = { new DerivedField { FieldNamePropertyName = "Density" } } });
        scheduler.Scheduler.Tunnels.Add(new ActivityType { Description = "Decline", DefaultRate = "m$/waste_EX" });
        scheduler.Scheduler.Solids.Add(new ActivityType { Description = "Stope", DefaultRate = "t$/ore_EX" });
        return scheduler;
    }
}
