/*
 * Locates the scheduler's main control among the open Windows Forms, then runs six settings
 * validations against its settings and records a pass flag and error for each one. An optional
 * SettingsRemapper is applied first and disposed afterwards, which reverts its interrogation and
 * derived-task edits. The result is an anonymous object holding the project file name, the remap
 * log, an overall ok flag and the per-check results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Pelmezo.Graphics;
using Pelmezo.InteractiveScheduler;
using Pelmezo.InteractiveScheduler.ActivityTypes;
using Pelmezo.InteractiveScheduler.Objects;

namespace App.Licensing;

/// <summary>Runs the settings validations against the open scheduler project.</summary>
internal sealed class ValidationRunner
{
    private readonly Application _app;
    public ValidationRunner(Application app) => _app = app;

    public object RunValidations(SettingsRemapper? remap = null)
    {
        // Each missing piece throws InvalidOperationException before anything is remapped or
        // validated.
        var main = FindMainControl() ?? throw new InvalidOperationException("No open Pelmezo Scheduler project.");
        var appSched = main.AppScheduler ?? throw new InvalidOperationException("Active app scheduler is unavailable.");
        var settings = appSched.Settings ?? throw new InvalidOperationException("Settings are unavailable.");
        var results = new List<object>();
        var sch = appSched.Scheduler;

        // The remap runs before any check so every validation sees the swapped units and names; it
        // is skipped when both maps are empty. A remap that throws partway is undone all the same.
        try
        {
            if (remap is not null && !remap.IsEmpty) remap.RemapInterrogationAndTasks();
            RunCheck(results, settings, "validate_data", () => settings.Validate_Data(_app));
            RunCheck(results, settings, "validate_attributes", () => settings.Validate_Attributes(_app, appSched, false, false));
            RunCheck(results, settings, "validate_field_builder", () => settings.Validate_FieldBuilder(_app, sch));
            RunCheck(results, settings, "validate_interrogation_fields", () => settings.Validate_InterrogationFields(_app, sch, false, false));
            RunCheck(results, settings, "validate_derived_tasks", () => settings.Validate_DerivedTasks(_app, sch, false));
            RunCheck(results, settings, "validate_all", () => settings.Validate_All(_app, appSched, true, false, false, false));
        }
        finally { remap?.Dispose(); }

        string? project = null;
        // The file name is read defensively, and any exception leaves project null.
        try { project = appSched.Project?.FileName; } catch { }

        // Because each result is an anonymous object, its ok property is read by reflection. The
        // overall ok is true only when every check passed.
        return new
        {
            project,
            remap = remap?.Applied,
            ok = results.All(r => (bool)r.GetType().GetProperty("ok")!.GetValue(r)!),
            results
        };
    }

    private static void RunCheck(List<object> results, Pelmezo.InteractiveScheduler.Settings settings, string name, Func<bool> check)
    {
        try
        {
            var ok = check();
            // On a false result the error text comes from settings.LastError. On success the error
            // is null.
            results.Add(new { name, ok, error = ok ? null : settings.LastError });
        }
        catch (Exception ex)
        {
            // A check that throws counts as a failure and does not stop the later checks.
            results.Add(new { name, ok = false, error = ex.Message });
        }
    }

    internal MainControl? FindMainControl()
    {
        // The set is shared across all forms, so no control is visited twice.
        var seen = new HashSet<System.Windows.Forms.Control>();
        foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
        {
            var mc = Find(form, 0, seen);
            if (mc != null) return mc;
        }
        return null;
    }

    private MainControl? Find(System.Windows.Forms.Control c, int depth, HashSet<System.Windows.Forms.Control> seen)
    {
        // Depth 0 is the form itself, and controls more than 12 levels below it are not searched.
        if (!seen.Add(c) || depth > 12) return null;
        // A MainControl with no App, or one bound to this runner's Application, is accepted. The
        // first match found depth-first wins.
        if (c is MainControl main && (main.App == null || main.App == _app)) return main;
        foreach (System.Windows.Forms.Control child in c.Controls)
        {
            var f = Find(child, depth + 1, seen);
            if (f != null) return f;
        }
        return null;
    }
}
