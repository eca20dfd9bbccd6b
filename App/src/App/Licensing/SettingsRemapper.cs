/*
 * Holds two case-insensitive maps, one for rate units and one for field names, filled by Create
 * from a JSON parameters object, and uses them to rewrite scheduler settings in place. RemapRate
 * swaps only the unit token of a rate string, while RemapField swaps a whole name. The Remap
 * methods walk tunnel types, solid types, interrogation fields and derived tasks, and log what
 * they change to Applied. Only RemapInterrogationAndTasks queues undo actions, so Dispose reverts
 * those edits and leaves tunnel and solid rates as rewritten. The maps are read at call time, so
 * they must be filled before any Remap call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelmezo.InteractiveScheduler;
using Pelmezo.InteractiveScheduler.ActivityTypes;
using Pelmezo.InteractiveScheduler.Objects;

namespace App.Licensing;

/// <summary>
/// Rewrites rate units and field names in the in-memory settings. Changes made by
/// RemapInterrogationAndTasks are undone on Dispose.
/// </summary>
internal sealed class SettingsRemapper : IDisposable
{
    /// <summary>
    /// Keys match case-insensitively, so "ORE" and "ore" are one key. Values are the replacement
    /// unit tokens.
    /// </summary>
    public Dictionary<string, string> RateUnits { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);

    private readonly Settings _settings;
    /// <summary>
    /// Holds undo actions in the order the edits were made. Dispose replays them backwards.
    /// </summary>
    private readonly List<Action> _restore = new();
    /// <summary>
    /// Holds readable log lines of the edits. The density field and resource rate edits are
    /// reverted on Dispose but are not logged here.
    /// </summary>
    public List<string> Applied { get; } = new();

    public SettingsRemapper(Settings settings) => _settings = settings;

    /// <summary>
    /// True when neither map has entries, which lets callers skip remapping.
    /// </summary>
    public bool IsEmpty => RateUnits.Count == 0 && Fields.Count == 0;

    /// <summary>Replace a whole-unit token in a UOM rate. Unknown units pass through.</summary>
    public string RemapRate(string? rate)
    {
        // Null comes back as an empty string. Blank input, or an empty unit map, returns the input
        // unchanged.
        if (string.IsNullOrWhiteSpace(rate) || RateUnits.Count == 0) return rate ?? "";
        var m = RateRx.Match(rate);
        // Strings without a "$/" somewhere before an "_EX" don't match and pass through, so
        // "t/ore_EX2" stays as it is.
        if (!m.Success) return rate;
        // Only the middle token is looked up, trimmed and case-insensitively; prefix up to "$/"
        // and everything from "_EX" on are kept. For "t$/ore_EX2" with ore mapped to rock, the
        // result is "t$/rock_EX2".
        var unit = m.Groups[2].Value.Trim();
        return RateUnits.TryGetValue(unit, out var to) ? $"{m.Groups[1].Value}{to}{m.Groups[3].Value}{m.Groups[4].Value}" : rate;
    }

    public string RemapField(string? name)
    {
        if (string.IsNullOrEmpty(name)) return name ?? "";
        // The lookup is on the whole name, case-insensitive but not trimmed, so " ore" does not
        // match a key "ore".
        return Fields.TryGetValue(name, out var to) ? to : name;
    }

    /// <summary>
    /// The lazy groups split at the first "$/" and at the first "_EX" after it. For
    /// "a$/b$/c_EX_EX1" the unit is "b$/c" and group 4 is "_EX1".
    /// </summary>
    private static readonly Regex RateRx = new(@"^(.*?\$/)(.+?)(_EX)(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Tunnel rates are edited in place and no undo action is queued, so Dispose leaves them
    /// changed.
    /// </summary>
    public void RemapTunnels(Tunnels tunnels)
    {
        foreach (var t in tunnels)
        {
            var from = t.DefaultRate;
            var to = RemapRate(from);
            if (to != from)
            {
                Applied.Add($"tunnel type '{t.Description}' rate {from} -> {to}");
                t.DefaultRate = to;
            }
        }
    }

    /// <summary>
    /// Works like RemapTunnels but for solid types, and these edits are also not reverted by
    /// Dispose.
    /// </summary>
    public void RemapSolids(Solids solids)
    {
        foreach (var t in solids)
        {
            var from = t.DefaultRate;
            var to = RemapRate(from);
            if (to != from)
            {
                Applied.Add($"solid type '{t.Description}' rate {from} -> {to}");
                t.DefaultRate = to;
            }
        }
    }

    /// <summary>
    /// Interrogation names and the density field are handled only when Fields has entries.
    /// Derived-task rates need RateUnits, and derived-task fields need Fields. Every change queues
    /// an undo.
    /// </summary>
    public void RemapInterrogationAndTasks()
    {
        // InterrogationFields (FieldName)
        if (Fields.Count > 0 && _settings.InterrogationFields is not null)
        {
            foreach (var f in _settings.InterrogationFields)
            {
                var from = f.FieldName;
                var to = RemapField(from);
                if (to != from)
                {
                    f.FieldName = to;
                    Applied.Add($"interrogation field {from} -> {to}");
                    // The lambda captures this iteration's f and from, so each undo restores its
                    // own field.
                    _restore.Add(() => f.FieldName = from);
                }
            }
            var ffrom = _settings.Interrogation_DefaultDensityField;
            var fto = RemapField(ffrom);
            if (fto != ffrom) { _settings.Interrogation_DefaultDensityField = fto; _restore.Add(() => _settings.Interrogation_DefaultDensityField = ffrom); }
        }

        // DerivedTask (Rate / ResourceRate / Fields[].<FieldNamePropertyName>)
        if (_settings.DerivedTasks is not null)
        {
            foreach (var d in _settings.DerivedTasks)
            {
                if (RateUnits.Count > 0)
                {
                    var rFrom = d.Rate;
                    var rTo = RemapRate(rFrom);
                    if (rTo != rFrom)
                    {
                        d.Rate = rTo;
                        Applied.Add($"derived task '{d.Name}' rate {rFrom} -> {rTo}");
                        _restore.Add(() => d.Rate = rFrom);
                    }
                    var rrFrom = d.ResourceRate;
                    var rrTo = RemapRate(rrFrom);
                    if (rrTo != rrFrom) { d.ResourceRate = rrTo; _restore.Add(() => d.ResourceRate = rrFrom); }
                }
                if (Fields.Count > 0 && d.Fields is not null)
                {
                    foreach (var fld in d.Fields)
                    {
                        // The property is found by name on the runtime type, so field objects
                        // without a public writable FieldNamePropertyName are skipped.
                        var pi = fld.GetType().GetProperty("FieldNamePropertyName", BindingFlags.Instance | BindingFlags.Public);
                        if (pi is null || !pi.CanWrite) continue;
                        var from = pi.GetValue(fld) as string;
                        var to = RemapField(from);
                        if (to != from)
                        {
                            pi.SetValue(fld, to);
                            Applied.Add($"derived task '{d.Name}' field {from} -> {to}");
                            // The undo reuses the same PropertyInfo and object to write the old
                            // value back.
                            _restore.Add(() => pi.SetValue(fld, from));
                        }
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        // Undos run in reverse order, so if one property was changed twice, the last undo to run
        // restores the earliest value.
        for (int i = _restore.Count - 1; i >= 0; i--)
        {
            // A failing undo is swallowed so that the remaining ones still run.
            try { _restore[i](); } catch { }
        }
        // Clearing the list makes a second Dispose do nothing.
        _restore.Clear();
    }

    public static SettingsRemapper Create(Settings settings, JsonElement parameters)
    {
        var r = new SettingsRemapper(settings);
        // A parameters value that is not a JSON object gives an empty remapper, whose IsEmpty is
        // true.
        if (parameters.ValueKind != JsonValueKind.Object) return r;
        Pull("rate_units", r.RateUnits);
        Pull("fields", r.Fields);
        return r;

        void Pull(string propName, Dictionary<string, string> dest)
        {
            // Only non-empty string values are kept. Keys that differ only in case overwrite each
            // other, so {"Ore":"a","ore":"b"} maps ore to b.
            if (!parameters.TryGetProperty(propName, out var el) || el.ValueKind != JsonValueKind.Object) return;
            foreach (var p in el.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.Value.GetString()))
                    dest[p.Name] = p.Value.GetString()!;
        }
    }
}
