using Pelmezo.Graphics;
using Pelmezo.Graphics.Primaries;
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace App.Licensing;

// Layer tree management: reordering, visibility and deletion through the application's layer collection.
internal sealed class LayerService {
  private readonly Application _app;
  public LayerService(Application app) { _app = app; }

  // The layers that are not deleted, in tree order.
  List<Pelmezo.Graphics.Primaries.Layer> Layers() =>
    _app.Layers.Cast<object>().OfType<Pelmezo.Graphics.Primaries.Layer>().Where(l => !l.Deleted).ToList();

  /// <summary>
  /// Only direct children match: a layer's parent is its name up to the last backslash, compared
  /// case-insensitively, so "A\B\C" is listed under "A\B" and not under "A".
  /// </summary>
  List<string> Names(string parent) => Layers().Select(static l => l.Name).Where(n => ParentOf(n).Equals(parent, StringComparison.OrdinalIgnoreCase)).ToList();

  static string ParentOf(string name) { var i = name.LastIndexOf('\\'); return i < 0 ? "" : name[..i]; }
  /// <summary>
  /// Strips the parent and its separator, e.g. "A\B" under "A" gives "B"; for the root parent
  /// nothing is stripped.
  /// </summary>
  static string Local(string name, string parent) => name[(parent.Length == 0 ? 0 : parent.Length + 1)..];

  void Refresh() {
    // A failure in the refresh notification is ignored so that the regen below still runs.
    try { _app.OnLayersRefresh(); } catch { }
    _app.Regen(true);
  }

  // A name without a group separator is placed in the given group; a name that already carries one is taken as it stands.
  static string In(string group, string name) => name.Contains('\\') || group == "" ? name : group + "\\" + name;

  // MOVE. The named layers take the places of the listed layers under the parent, in the order given.
  // Each step is Layers.ChangeOrderUp on the layer that is next, so layers are reordered, never renamed.
  public object MoveLayers(string parent, IReadOnlyList<string> names, bool verify) {
    parent = Pelmezo.Graphics.Collections.Layers.FixLayerNameSpaces(parent.TrimEnd('\\'));
    var before = Names(parent);
    var list   = names.Select(n => Pelmezo.Graphics.Collections.Layers.FixLayerNameSpaces(In(parent, n)))
                      .Select(n => before.FirstOrDefault(b => b.Equals(n, StringComparison.OrdinalIgnoreCase)) ?? n).ToList();
    var pfx    = new List<string>();
    // Any name not found directly under the parent is reported, and a non-empty report blocks
    // every move.
    foreach (var n in list) if (!before.Contains(n, StringComparer.OrdinalIgnoreCase)) pfx.Add(n + StringTable.GetText224() + parent + StringTable.GetText225());
    // A duplicate would claim two places in the order and leave one place unfilled, so duplicates
    // are refused outright.
    if (list.Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count) pfx.Add(StringTable.GetText226());

    var target = new List<string>();
    if (pfx.Count == 0) {
      var given = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
      int j = 0;
      // Listed layers fill the places the listed layers held, in the order given; unlisted layers
      // keep their places. E.g. before [a,b,c,d] with names [d,b] gives [a,d,c,b].
      foreach (var n in before) target.Add(given.Contains(n) ? list[j++] : n);
    }

    int steps = 0;

    if (!verify && pfx.Count == 0) {
      var layers = _app.Layers;
      // Positions are fixed from the top down, so once position i holds its target, the later
      // steps only move layers that sit below it.
      for (int i = 0; i < target.Count && pfx.Count == 0; i++)
        for (int guard = 0; ; guard++) {
          // The index is read again after every hop because ChangeOrderUp moves the layer in the
          // whole collection, and a hop can pass layers that are not under this parent.
          var index = Names(parent).FindIndex(n => n.Equals(target[i], StringComparison.OrdinalIgnoreCase));
          if (index <= i) break;
          var at = layers.FindIndex(target[i]);
          // FindIndex and ChangeOrderUp take the full layer name.
          var hopped = layers.ChangeOrderUp(target[i]);
          steps++;
          // Stops when the host refuses the hop, the layer's index is unchanged, or more than
          // 10000 hops have been made on one layer, so an immovable layer cannot loop forever.
          if (!hopped || layers.FindIndex(target[i]) == at || guard > 10000)
            { pfx.Add(target[i] + " does not reorder above its target (" + index + " vs " + i + ").\n"); break; }
        }
      // The cast may not hold for this application object; if setting the dirty flag fails, the
      // move still stands.
      try { ((Pelmezo.Common.Utilities.PelmezoApplication)_app).IsDirty = true; } catch { }
      Refresh();
    }

    // In verify mode nothing is moved and after is null; steps counts every hop attempted.
    return new { verify, parent, before = before.Select(n => Local(n, parent)).ToList(), target = target.Select(n => Local(n, parent)).ToList(),
                 after = verify ? null : Names(parent).Select(n => Local(n, parent)).ToList(), steps, pfx };
  }

  // SHOW. One visibility setting for every named layer, optionally with the layers below it,
  // loading a layer first where it is not loaded or has no figures.
  public object SetLayersVisible(IReadOnlyList<string> names, bool on, bool load, bool withChildren) {
    var layers = Layers();
    // ToDictionary throws if two live layers have names that differ only in case.
    var byName = layers.ToDictionary(static l => l.Name, StringComparer.OrdinalIgnoreCase);
    var toggle = new List<Pelmezo.Graphics.Primaries.Layer>();
    var pfx    = new List<string>();
    foreach (var n in names) {
      var key = Pelmezo.Graphics.Collections.Layers.FixLayerNameSpaces(n);
      if (byName.TryGetValue(key, out var hit)) {
        toggle.Add(hit);
        if (withChildren)
          toggle.AddRange(layers.Where(l => l.Name.StartsWith(hit.Name + "\\", StringComparison.OrdinalIgnoreCase)));
      }
      else pfx.Add(n + StringTable.GetText229());
    }
    var outcome = new List<object>();
    // Distinct drops a layer listed both by name and as a child of another listed layer, so it is
    // toggled once.
    foreach (var l in toggle.Distinct()) {
      var figures = FigureCount(l);
      var was = l.Visible;
      var wasLoaded = Loaded(l);
      var loaded = false;
      string? why = null;
      // Loading is done only when turning on; a layer that is loaded but has zero figures, or that
      // could not be counted (-1 is not 0), is reloaded only in the first case.
      if (on && load && (!wasLoaded || figures == 0))
        try { _app.LoadLayer(l.Name, true); loaded = true; }
        catch (Exception e) { why = e.Message; }
      try { l.Visible = on; _app.OnLayerVisibleChanged(l.Name, on, false); }
      catch (Exception e) { pfx.Add(l.Name + StringTable.GetText153() + e.Message); }
      outcome.Add(new { layer = l.Name, from = was, to = l.Visible, wasLoaded, loaded, isLoaded = Loaded(l),
                        entitiesBefore = figures, entitiesAfter = FigureCount(l), loadError = why });
    }
    if (outcome.Count > 0) Refresh();
    return new { on, load, withChildren, toggled = outcome, pfx };
  }

  // The number of figures on the layer that are not deleted, or -1 when they can not be counted.
  static int FigureCount(Pelmezo.Graphics.Primaries.Layer l) {
    try {
      var count = 0;
      // Null and deleted figures are skipped; any failure while going through the entities makes
      // the count -1.
      foreach (Figure f in l.Entities) if (f != null && !f.Deleted) count++;
      return count;
    } catch { return -1; }
  }
  /// <summary>
  /// When the host's check throws, the layer's own IsLoaded flag is used instead.
  /// </summary>
  bool Loaded(Pelmezo.Graphics.Primaries.Layer l) { try { return _app.IsLayerLoaded(l); } catch { return l.IsLoaded; } }

  // DELETE. A layer is deleted only when it is loaded, holds no figures, has no sublayers that are not
  // also listed, and the application's own Layers.CanDelete allows it. Deepest names go first.
  public object DeleteLayers(IReadOnlyList<string> names, bool dryRun) {
    var tree = Layers();
    var byName = tree.ToDictionary(static l => l.Name, StringComparer.OrdinalIgnoreCase);
    // Names are normalised with the host's space fixing before lookup, and the set removes
    // duplicates.
    var listed = new HashSet<string>(names.Select(Pelmezo.Graphics.Collections.Layers.FixLayerNameSpaces), StringComparer.OrdinalIgnoreCase);
    var fail   = new List<string>();
    var gone   = new List<string>();
    foreach (var n in listed) {
      if (!byName.TryGetValue(n, out var l)) { fail.Add(n + StringTable.GetText229()); continue; }
      var name = l.Name;
      // An unloaded layer may hold figures that cannot be counted, so it is refused.
      if (!l.IsLoaded) { fail.Add(name + StringTable.GetText230()); continue; }
      var figures = 0;
      foreach (Figure f in l.Entities) if (f != null && !f.Deleted) figures++;
      if (figures > 0) { fail.Add(name + StringTable.GetText231() + figures + StringTable.GetText232()); continue; }
      // Every sublayer at any depth that is not listed blocks the delete; listed sublayers are
      // deleted with it.
      var subgroups = tree.Where(o => o.Name.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase) && !listed.Contains(o.Name)).Select(static o => o.Name).ToList();
      if (subgroups.Count > 0) { fail.Add(name + StringTable.GetText233() + string.Join(", ", subgroups)); continue; }
      var why = ""; var held = false;
      // held reports the host's reason that the layer is in use, and it replaces the free-text
      // reason.
      if (!_app.Layers.CanDelete(name, ref why, ref held, false)) { fail.Add(name + StringTable.GetText153() + (held ? StringTable.GetText235() : why)); continue; }
      gone.Add(name);
    }
    var done    = new List<string>();
    if (!dryRun) {
      // Longer names go first so sublayers are deleted before their parents, which would otherwise
      // still have children at that moment.
      foreach (var n in gone.OrderByDescending(static n => n.Length)) {
        try { if (_app.Layers.Delete(n)) done.Add(n); else fail.Add(n + StringTable.GetText236()); }
        catch (Exception e) { fail.Add(n + StringTable.GetText153() + e.Message); }
      }
      try { ((Pelmezo.Common.Utilities.PelmezoApplication)_app).IsDirty = true; } catch { }
      Refresh();
    }
    // The failure list comes back under the same pfx key that the other operations use.
    return new { dryRun, asked = names.Count, deletable = gone, deleted = done, pfx = fail };
  }
}
