using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Pelmezo.Common.Utilities;
using Pelmezo.Graphics;
using Pelmezo.Graphics.Collections;
using Pelmezo.Graphics.Figures;
using Pelmezo.Graphics.Geometry;
using Pelmezo.Graphics.Objects;
using Pelmezo.Graphics.Primaries;
using System.Drawing;
using System.Drawing.Imaging;
using Localization;
using Color = Pelmezo.Graphics.Objects.Color;
using Point = Pelmezo.Graphics.Geometry.Point;

namespace App.Licensing;

/// <summary>
/// Read and view operations on the drawing of one <see cref="Pelmezo.Graphics.Application"/>: drawing facts,
/// layers, figures, attributes and selection, plus selecting, zooming and saving screenshots.
/// </summary>
internal class ViewExporter
{
    private readonly Pelmezo.Graphics.Application _app;

    // Last explicitly-requested zoom, re-applied when a minimised window is shown again for a capture.
    private static (double[] min, double[] max, double margin)? _lastZoom;
    private const int SW_SHOWNOACTIVATE = 4;
    private const int SW_SHOWMINNOACTIVE = 7;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(System.Drawing.Point point);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    public ViewExporter(Pelmezo.Graphics.Application app) { _app = app; }

    // --- read actions -----------------------------------------------------------

    /// <summary>Basic facts about the drawing bound to the dialog.</summary>
    public object GetApplicationState() => new
    {
        drawing = _app.Filename,
        path = _app.FileDirectory,
        isDirty = _app.IsDirty,
        isReadOnly = _app.IsReadOnly,
        activeLayer = _app.ActiveLayerName,
        activeLayout = _app.ActiveLayoutName,
        layerCount = _app.Layers.Count,
    };

    /// <summary>All layers with their entity counts and load state.</summary>
    public object GetLayerSummaries()
    {
        var rows = new List<object>();
        foreach (Pelmezo.Graphics.Primaries.Layer lyr in _app.Layers)
        {
            if (lyr == null || lyr.Deleted) continue;
            int count;
            // -1 marks a layer whose entities could not be read, which is kept apart from a real
            // 0.
            try { count = lyr.Entities?.Count ?? 0; } catch { count = -1; }
            bool loaded;
            // If the application query fails, this falls back to the layer's own flag, so isLoaded
            // and loaded can differ.
            try { loaded = _app.IsLayerLoaded(lyr); } catch { loaded = lyr.IsLoaded; }
            rows.Add(new
            {
                name = lyr.Name,
                visible = lyr.Visible,
                locked = lyr.Locked,
                loaded = lyr.IsLoaded,
                isLoaded = loaded,
                entityCount = count,
                description = lyr.Description,
            });
        }
        return rows;
    }

    /// <summary>
    /// Entities (figures) of one layer, or all loaded layers when <paramref name="layerName"/> is null.
    /// Deleted figures are skipped; <paramref name="maxItems"/> caps the span.
    /// </summary>
    public object GetFigures(string layerName, int maxItems)
    {
        var figures = new List<Pelmezo.Graphics.Primaries.Figure>();
        if (!string.IsNullOrEmpty(layerName))
        {
            // A named layer is read even when it is not loaded. Only the all-layers path skips
            // unloaded layers.
            var lyr = _app.Layers.FindName(layerName) ?? throw new System.ArgumentException("Layer not found: " + layerName);
            Collect(lyr.Entities, figures, maxItems);
        }
        else
        {
            foreach (Pelmezo.Graphics.Primaries.Layer lyr in _app.Layers)
            {
                // maxItems is checked both here and inside Collect, so the total across layers
                // never exceeds it. A maxItems of zero or less returns nothing.
                if (figures.Count >= maxItems) break;
                if (lyr == null || lyr.Deleted || !lyr.IsLoaded) continue;
                try { Collect(lyr.Entities, figures, maxItems); } catch { /* layer may not be loaded */ }
            }
        }
        return figures.Select(f => (object)new
        {
            handle = f.HandleID,
            guid = f.GUID,
            type = PrimaryKind(f),
            layer = LayerOf(f),
            label = f.Label,
            visible = f.Visible,
        }).ToList();
    }

    private static void Collect(IEnumerable entities, List<Pelmezo.Graphics.Primaries.Figure> into, int maxItems)
    {
        if (entities == null) return;
        foreach (var item in entities)
        {
            if (into.Count >= maxItems) return;
            if (item is Pelmezo.Graphics.Primaries.Figure f && !f.Deleted)
                into.Add(f);
        }
    }

    /// <summary>Name of the figure's layer, or null when it can't be read.</summary>
    private static string LayerOf(Pelmezo.Graphics.Primaries.Figure f)
    {
        try { return f.Layer?.Name; }
        catch { return null; }
    }

    /// <summary>Display name of the figure's primitive kind, falling back to its type name.</summary>
    private static string PrimaryKind(Pelmezo.Graphics.Primaries.Figure f)
    {
        if (f.IsPolyline) return StringTable.GetText51();
        if (f.IsPolyface) return StringTable.GetText52();
        if (f.IsCircle) return StringTable.GetText53();
        if (f.IsLine) return StringTable.GetText54();
        if (f.IsArc) return StringTable.GetText55();
        if (f.IsPoint) return StringTable.GetText56();
        if (f.IsPoints) return StringTable.GetText57();
        if (f.IsText) return StringTable.GetText58();
        if (f.IsMText) return StringTable.GetText59();
        if (f.IsInsert) return StringTable.GetText60();
        if (f.IsImage) return StringTable.GetText61();
        if (f.IsUGDrillHole) return StringTable.GetText62();
        if (f.IsBlastHole) return StringTable.GetText63();
        return f.GetType().Name;
    }

    /// <summary>Current on-screen selection (main selection).</summary>
    public object GetSelectionInfo()
    {
        if (!_app.SelectionExists)
            return new { count = 0, items = new List<object>() };
        var sel = _app.Selections.SelectedEntities();
        var items = new List<object>();
        foreach (Pelmezo.Graphics.Primaries.Figure f in sel)
        {
            if (f == null || f.Deleted) continue;
            object bb = null;
            try
            {
                var box = f.BoundingBox;
                bb = new { min = PointJ(box.Min), max = PointJ(box.Max), center = PointJ(box.Midpoint), dx = box.DX, dy = box.DY, dz = box.DZ };
            }
            catch { }
            items.Add(new { handle = f.HandleID, guid = f.GUID, type = PrimaryKind(f), layer = LayerOf(f), boundingBox = bb });
        }
        return new { count = items.Count, items };
    }

    private static object PointJ(Point p) => new { x = p.x, y = p.y, z = p.z };

    /// <summary>Finds the live figure with a scene-service HandleID, searching loaded layers.</summary>
    private Pelmezo.Graphics.Primaries.Figure Find(ulong handle)
    {
        // This is a linear scan of every loaded layer. A figure on an unloaded layer is reported
        // as not found.
        foreach (Pelmezo.Graphics.Primaries.Layer lyr in _app.Layers)
        {
            if (lyr == null || lyr.Deleted || !lyr.IsLoaded) continue;
            System.Collections.IEnumerable ents;
            try { ents = lyr.Entities; } catch { continue; }
            if (ents == null) continue;
            foreach (var item in ents)
            {
                if (item is Pelmezo.Graphics.Primaries.Figure f && f.HandleID == handle)
                    return f;
            }
        }
        throw new System.ArgumentException("No figure with HandleID " + handle);
    }

    private Pelmezo.Graphics.Figures.Polyface Polyface(ulong handle)
    {
        var f = Find(handle);
        if (!f.IsPolyface)
            throw new System.ArgumentException("Figure " + handle + " is a " + PrimaryKind(f) + ", not a Polyface.");
        return f.asPolyface;
    }

    /// <summary>Volume-style facts about a polyface (volume / CoG / vertex count are 3D).</summary>
    public object GetPolyfaceInfo(ulong handle)
    {
        var poly = Polyface(handle);
        var cog = poly.CenterOfGravity;
        var box = poly.BoundingBox;
        return new
        {
            handle,
            centerOfGravity = PointJ(cog),
            boundingBox = new { min = PointJ(box.Min), max = PointJ(box.Max), center = PointJ(box.Midpoint), dx = box.DX, dy = box.DY, dz = box.DZ },
            volume = poly.Volume,
            vertexCount = poly.VertexCount,
        };
    }

    /// <summary>
    /// Unique attribute names present on a layer, plus object-level rows (handle + all attribute
    /// values keyed by name). Scans up to <paramref name="maxItems"/> primaries.
    /// </summary>
    public object GetLayerInfo(string layerName, int maxItems)
    {
        var lyr = _app.Layers.FindName(layerName) ?? throw new System.ArgumentException("Layer not found: " + layerName);
        var uniqueAttrs = new List<string>();
        var uniqueAttrsDetail = new List<object>();
        try
        {
            var attrsCol = lyr.Attributes;
            if (attrsCol != null)
            {
                foreach (var attr in attrsCol)
                {
                    if (attr == null) continue;
                    var t = attr.GetType();
                    // Attribute definitions are read by reflection, so types without a Name
                    // property fall back to ToString. Duplicate names are kept once, in first-seen
                    // order.
                    var iname = t.GetProperty("Name")?.GetValue(attr)?.ToString() ?? attr.ToString();
                    if (!string.IsNullOrEmpty(iname) && !uniqueAttrs.Contains(iname))
                    {
                        uniqueAttrs.Add(iname);
                        uniqueAttrsDetail.Add(new
                        {
                            name = iname,
                            tag = AttrProp(attr, "Tag")?.ToString() ?? AttrProp(attr, "Name")?.ToString(),
                            desc = AttrProp(attr, "Description")?.ToString() ?? "",
                            @default = PlainValue(AttrProp(attr, "Default")),
                        });
                    }
                }
            }
        }
        catch { }

        var objects = new List<object>();
        IEnumerable ents = null;
        try { ents = lyr.Entities; } catch { }
        if (ents != null)
        {
            foreach (var item in ents)
            {
                // maxItems limits the rows returned, not the entities scanned. Deleted or
                // non-figure entries do not count.
                if (objects.Count >= maxItems) break;
                if (item is not Pelmezo.Graphics.Primaries.Figure f || f.Deleted) continue;
                var vals = new Dictionary<string, object>();
                foreach (var iname in uniqueAttrs)
                {
                    try
                    {
                        var v = f.AttributeValueGet(iname);
                        // Null values are left out, so a missing key means the attribute is unset
                        // or unreadable.
                        if (v != null) vals[iname] = PlainValue(v);
                    }
                    catch { }
                }
                objects.Add(new { handle = f.HandleID, values = vals });
            }
        }
        return new { layer = lyr.Name, uniqueAttrs, uniqueAttrsDetail, matched = objects.Count, objects };
    }

    /// <summary>Selects every pushed handle (and optionally by guid / attribute-value), optionally clearing first, optionally zooming.</summary>
    public object SelectFigures(IReadOnlyList<ulong> handles, IReadOnlyList<string> guids, bool clear, bool zoom, double zoomFactor,
                                string attribute = null, IReadOnlyCollection<string> values = null, IReadOnlyCollection<string> layers = null)
    {
        var foundH = new HashSet<ulong>();
        var foundG = new HashSet<System.Guid>();
        var foundV = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var handleSet = new HashSet<ulong>(handles);
        var guidSet = new HashSet<System.Guid>();
        foreach (var g in guids)
            if (System.Guid.TryParse(g, out var parsed)) guidSet.Add(parsed);

        var selectTokens = values == null
            ? new HashSet<string>()
            : new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);
        // Attribute matching needs both a name and at least one value. Matching is on the value's
        // ToString text, case-insensitive.
        bool useAttrSelect = !string.IsNullOrEmpty(attribute) && selectTokens.Count > 0;
        var attrLayers = layers == null || layers.Count == 0
            ? null
            : new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase);

        var targets = new List<Pelmezo.Graphics.Primaries.Figure>();
        foreach (Pelmezo.Graphics.Primaries.Layer lyr in _app.Layers)
        {
            if (lyr == null || lyr.Deleted || !lyr.IsLoaded) continue;
            bool scanLayer = useAttrSelect && (attrLayers == null || attrLayers.Contains(lyr.Name));
            // Layers are skipped entirely when no handle or guid is requested and attribute
            // matching does not apply to them.
            if (handleSet.Count == 0 && guidSet.Count == 0 && !scanLayer) continue;
            System.Collections.IEnumerable ents;
            try { ents = lyr.Entities; } catch { continue; }
            if (ents == null) continue;
            foreach (var item in ents)
            {
                if (item is not Pelmezo.Graphics.Primaries.Figure f || f.Deleted) continue;
                bool match = false;
                if (handleSet.Contains(f.HandleID)) { match = true; foundH.Add(f.HandleID); }
                if (guidSet.Count > 0)
                {
                    var fg = System.Guid.Empty;
                    try { fg = f.GuidObj; } catch { }
                    if (guidSet.Contains(fg)) { match = true; foundG.Add(fg); }
                }
                if (scanLayer)
                {
                    string asText = null;
                    try { asText = f.AttributeValueGet(attribute)?.ToString(); } catch { }
                    if (asText != null && selectTokens.Contains(asText)) { match = true; foundV.Add(asText); }
                }
                // A figure is added once even when it matches by handle, guid and value together.
                if (match) targets.Add(f);
            }
        }

        var sel = _app.Selections.MainSelection;
        // Clearing happens after the search, so an invalid request leaves the previous selection
        // in place until this point.
        if (clear) _app.MainSelectionRemoveAll(true, false);
        foreach (var t in targets) sel.AddItem(t);
        _app.MainSelectionUpdate(true, true);

        double[] mn = null, mx = null;
        foreach (var t in targets)
        {
            try
            {
                var box = t.BoundingBox;
                // Builds the union box of the targets. A figure whose box throws is left out, and
                // if every box fails there is no zoom.
                mn = mn == null ? new[] { box.Min.x, box.Min.y, box.Min.z }
                                : new[] { Math.Min(mn[0], box.Min.x), Math.Min(mn[1], box.Min.y), Math.Min(mn[2], box.Min.z) };
                mx = mx == null ? new[] { box.Max.x, box.Max.y, box.Max.z }
                                : new[] { Math.Max(mx[0], box.Max.x), Math.Max(mx[1], box.Max.y), Math.Max(mx[2], box.Max.z) };
            }
            catch { }
        }
        // This path records _lastZoom. Without a zoom, only a redraw is done.
        if (zoom && mn != null && mx != null) ZoomToExtents(mn, mx, zoomFactor);
        else _app.Redraw(true, false);

        // Duplicate handles in the input are each reported as missing. Tokens are compared
        // ignoring case.
        var missing = handles.Where(h => !foundH.Contains(h)).Select(h => h.ToString())
                      .Concat(guidSet.Where(g => !foundG.Contains(g)).Select(g => g.ToString()))
                      .Concat(useAttrSelect ? selectTokens.Where(t => !foundV.Contains(t)) : Enumerable.Empty<string>())
                      .ToList();

        return new
        {
            matched = targets.Count,
            handles = targets.Select(t => t.HandleID).ToList(),
            layers = targets.Select(LayerOf).Where(n => n != null).Distinct().ToList(),
            missing,
            boundingBox = mn == null ? null : new { min = mn, max = mx },
        };
    }

    /// <summary>Zooms the viewport to a world box with a relative margin.</summary>
    public object ZoomToExtents(double[] min, double[] max, double margin)
    {
        var box = new Box(new Point(min[0], min[1], min[2]), new Point(max[0], max[1], max[2]));
        _app.ZoomToBox(box, margin, true);
        _app.Redraw(true, false);
        // The zoom is remembered for re-applying after a minimised window is restored.
        _lastZoom = (min, max, margin);
        return new { min, max, margin };
    }

    private static bool IsOurProcessWindow(Rectangle screenRect)
    {
        uint expected = (uint)Environment.ProcessId;
        // Samples a 5×5 grid at the sixths of the rectangle, for example x = Left + Width·1/6 …
        // Width·5/6, so the edges are never probed. A single point owned by another process counts
        // as occluded.
        for (int row = 1; row <= 5; row++)
        {
            for (int col = 1; col <= 5; col++)
            {
                var p = new System.Drawing.Point(screenRect.Left + screenRect.Width * col / 6, screenRect.Top + screenRect.Height * row / 6);
                // A failed lookup leaves the owner at 0, which never equals a real process id, so
                // it also counts as occluded.
                GetWindowThreadProcessId(WindowFromPoint(p), out uint owner);
                if (owner != expected)
                    return false;
            }
        }
        return true;
    }

    /// <summary>The figures recoloured by <see cref="ApplyTint"/>, with their previous pen colours, for restore.</summary>
    private sealed record Tint(List<(Pelmezo.Graphics.Primaries.Figure figure, Color previous)> Figures, bool WasDirty);

    /// <summary>
    /// Sets the pen colour of every element currently on the main selection to the given colour;
    /// restored afterwards via <see cref="RestoreTint"/>.
    /// </summary>
    private Tint ApplyTint(byte r, byte g, byte b)
    {
        var figures = new List<(Pelmezo.Graphics.Primaries.Figure figure, Color previous)>();
        // Recolouring marks the drawing as modified. The flag is captured here so that a
        // screenshot does not leave the drawing looking edited.
        bool wasDirty = _app.IsDirty;
        if (_app.SelectionExists)
        {
            foreach (Pelmezo.Graphics.Primaries.Figure fig in _app.Selections.MainSelection)
            {
                if (fig == null || fig.Deleted) continue;
                // The previous colour is recorded before it is overwritten, so RestoreTint can put
                // back exactly the figures whose colour was changed. A figure that throws is left
                // out of the list.
                try { figures.Add((fig, new Color(fig.PenColor))); fig.PenColor.SetRGB(r, g, b); }
                catch { }
            }
        }
        if (figures.Count > 0) _app.Redraw(true, false);
        return new Tint(figures, wasDirty);
    }

    /// <summary>Restores the per-figure pen colours recorded by <see cref="ApplyTint"/> and the original dirty flag.</summary>
    private void RestoreTint(Tint highlighted)
    {
        // Nothing was tinted, so there is no colour to restore and no redraw is needed. The dirty
        // flag is left as is.
        if (highlighted.Figures.Count == 0) return;
        foreach (var (fig, previous) in highlighted.Figures)
        {
            try { fig.PenColor.CopyFrom(previous); } catch { }
        }
        try { _app.IsDirty = highlighted.WasDirty; } catch { }
        _app.Redraw(true, false);
    }

    /// <summary>Renders the current viewport to a bitmap, honouring an explicit size where the SDK allows it.</summary>
    private Bitmap CaptureView(System.Drawing.Color bg, int w, int h, ref string note)
    {
        Bitmap capture = null;
        try
        {
            // Some SDK paths may not honour an explicit size. A failure is recorded in note and
            // the default-size render is tried next.
            capture = _app.ViewToBitmap(bg, w, h);
        }
        catch (Exception ex)
        {
            note = (note == null ? "" : note + "; ") + ex.Message;
        }
        if (capture == null)
            capture = _app.ViewToBitmap(bg);
        // Both renders came back null, so there is nothing to save.
        return capture ?? throw new InvalidOperationException(StringTable.GetText74());
    }

    /// <summary>
    /// Compare two captures (A = without the highlight tint, B = with tint on every selected element)
    /// and produce a single image where the highlight pops: pixels that differ between A and B are drawn
    /// white along the edges of each changed region and blended toward gold inside it, while the unchanged
    /// area is darkened. When nothing differs, A is returned unchanged.
    /// </summary>
    private static Bitmap FlattenHighlight(Bitmap withoutTint, Bitmap withTint, out int differing)
    {
        // Both captures are cropped to their common top-left area so that the same index addresses
        // the same pixel in each. The result takes this size and not the requested one.
        int w = Math.Min(withoutTint.Width, withTint.Width), h = Math.Min(withoutTint.Height, withTint.Height);
        var bytesA = ReadBgra(withoutTint, w, h);
        var bytesB = ReadBgra(withTint, w, h);

        var diff = new bool[w * h];
        differing = 0;
        // Sum of absolute B, G and R differences. 60 lets small anti-aliasing or shading noise
        // pass while a full recolour to magenta stands out. The alpha byte is not compared.
        const int threshold = 60;
        for (int i = 0; i < diff.Length; i++)
        {
            int o = i * 4, dr = Math.Abs(bytesA[o] - bytesB[o]) + Math.Abs(bytesA[o + 1] - bytesB[o + 1]) + Math.Abs(bytesA[o + 2] - bytesB[o + 2]);
            if (dr > threshold) { diff[i] = true; differing++; }
        }

        var result = new byte[bytesA.Length];
        const double glowAlpha = 0.25;      // share of the original colour kept inside a highlight
        const double clearKeep = 0.40;      // brightness kept outside a highlight when any highlight exists
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x, o = i * 4;
                byte b = bytesA[o], gr = bytesA[o + 1], rd = bytesA[o + 2];
                // Outline wins over fill. All three branches need differing > 0, so when nothing
                // changed the pixel keeps its A colour and only the alpha is forced to 255.
                if (differing > 0 && diff[i] && NearDiff(diff, w, h, x, y))
                {
                    // outline: white at the edge of each changed region
                    b = 255; gr = 255; rd = 255;
                }
                else if (differing > 0 && diff[i])
                {
                    // inside a changed region: blend toward gold so the figure reads on any background
                    b = (byte)(b * glowAlpha); gr = (byte)(gr * glowAlpha + 215.0 * (1 - glowAlpha)); rd = (byte)(rd * glowAlpha + 255.0 * (1 - glowAlpha));
                }
                else if (differing > 0)
                {
                    // clear: keep the unchanged area but substantially darken it so the tinted figures stand out
                    b = (byte)(b * clearKeep); gr = (byte)(gr * clearKeep); rd = (byte)(rd * clearKeep);
                }
                // Alpha is always 255, so transparency in the source captures is not carried over.
                result[o] = b; result[o + 1] = gr; result[o + 2] = rd; result[o + 3] = 255;
            }
        }

        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // The copy goes row by row because the stride may include padding. result is tightly
        // packed at w·4 bytes per row.
        for (int row = 0; row < h; row++)
            Marshal.Copy(result, row * w * 4, data.Scan0 + row * data.Stride, w * 4);
        bmp.UnlockBits(data);
        return bmp;
    }

    private static bool NearDiff(bool[] diff, int w, int h, int x, int y)
    {
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
            {
                int nx = x + dx, ny = y + dy;
                // Returns true as soon as any pixel within 2 in both axes lies off the image or is
                // unchanged. This gives an outline up to 2 pixels wide, and changed pixels at the
                // image border always become outline.
                if (nx < 0 || ny < 0 || nx >= w || ny >= h || !diff[ny * w + nx]) return true;
            }
        return false;
    }

    /// <summary>Copies a <see cref="Bitmap"/> into its pixels normalized to 32bpp BGRA (cloned into a fresh 32bpp buffer first).</summary>
    private static byte[] ReadBgra(Bitmap bmp, int w, int h)
    {
        // Cloning to 32bpp ARGB first means the byte layout is B, G, R, A whatever the source
        // format. The row loop drops the stride padding, so index i·4 addresses pixel i.
        using var clone = bmp.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format32bppArgb);
        var data = clone.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bytes = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Marshal.Copy(data.Scan0 + row * data.Stride, bytes, row * w * 4, w * 4);
        clone.UnlockBits(data);
        return bytes;
    }

    // Where auto-named screenshots land when the caller supplies no path: a screenshot/ subdirectory
    // next to this assembly, falling back to the temp directory.
    internal static string DefaultScreenshotDir =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ViewExporter).Assembly.Location)
            ?? System.IO.Path.GetTempPath(), "screenshot");

    private static bool IsBlank(Bitmap bmp)
    {
        // A viewport capture is "blank" when every sampled pixel matches the first (background) one.
        int probe = bmp.GetPixel(0, 0).ToArgb();
        for (int row = 0; row < bmp.Height; row += Math.Max(1, bmp.Height / 12))
            for (int col = 0; col < bmp.Width; col += Math.Max(1, bmp.Width / 12))
                if (bmp.GetPixel(col, row).ToArgb() != probe)
                    return false;
        return true;
    }

    /// <summary>
    /// Saves a PNG of the viewport. The visible window is grabbed straight off the screen unless the mode asks for
    /// the off-screen render, the window had to be shown from a minimised state, or another window covers it. The
    /// off-screen render is combined with a second render in which the selection is tinted, so the selection stands out.
    /// </summary>
    public object SaveScreenshot(string path, int width, int height, System.Drawing.Color bg, string mode = "auto")
    {
        Bitmap bmp = null;
        string cap = StringTable.GetText76();
        string note = null;
        var form = _app.FindForm();

        bool offScreen = string.Equals(mode, StringTable.GetText76(), StringComparison.OrdinalIgnoreCase);
        bool preserveWindow = false;
        if (form != null && form.WindowState == FormWindowState.Minimized)
        {
            // A minimised form can't be rendered: show it without activating it, and re-apply the last
            // requested zoom so the restored window shows the same region.
            ShowWindow(form.Handle, SW_SHOWNOACTIVATE);
            preserveWindow = true;

            // If no zoom has been requested since load, the view keeps whatever region it had.
            // _lastZoom is static, so it is shared by every instance.
            if (_lastZoom is { } last)
                ZoomToExtents(last.min, last.max, last.margin);
        }

        try
        {
            _app.Redraw(true, false);

            // A live screen grab only works for a visible, non-minimised window. A window that was
            // restored just for this capture always takes the off-screen path.
            if (!offScreen && !preserveWindow && _app.Visible && form != null)
            {
                // Bring the main window forward and copy its client area off the screen. If another window covers
                // it or the read comes back blank, fall through to the SDK's off-screen render.
                try
                {
                    form.Activate();
                    form.Refresh();
                    var screenRect = _app.RectangleToScreen(_app.ClientRectangle);
                    // CopyFromScreen copies whatever is on top. Unless every probe point belongs
                    // to this process, the grab would capture another window.
                    if (!IsOurProcessWindow(screenRect))
                        throw new InvalidOperationException("viewport is occluded by another SchedAddin window");
                    bmp = new Bitmap(screenRect.Width, screenRect.Height);
                    using (var g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(screenRect.Location, System.Drawing.Point.Empty, screenRect.Size);
                    if (IsBlank(bmp))
                        throw new InvalidOperationException("viewport read back as blank (occluded)");
                    cap = "client-grab+tint";
                }
                catch (Exception ex)
                {
                    // Any failure throws away the partial grab, so bmp == null below reliably
                    // selects the off-screen fallback.
                    bmp?.Dispose(); bmp = null;
                    note = "client-grab failed: " + ex.Message;
                }
            }

            if (bmp == null)
            {
                // Direct grab unavailable: fall back to the SDK's own ViewToBitmap capture, which is rendered off-screen.
                if (width <= 0) width = Math.Max(_app.Width, 320);
                if (height <= 0) height = Math.Max(_app.Height, 240);
                var plainBmp = CaptureView(bg, width, height, ref note);

                // Re-capture with every selected element tinted magenta and combine the two frames.
                Bitmap highlightedBmp = null;
                // The tint always has to be undone, so it is applied just before the second
                // capture and restored in finally, even when the capture throws.
                var highlightedTint = ApplyTint(255, 0, 255);
                try
                {
                    // Only re-render when there are actually elements tinted; otherwise the second capture
                    // would just duplicate the first.
                    if (highlightedTint.Figures.Count > 0)
                        highlightedBmp = CaptureView(bg, width, height, ref note);
                }
                catch { plainBmp.Dispose(); throw; }
                finally
                {
                    RestoreTint(highlightedTint);
                }

                // With no tinted figures, or a failed second capture leaving this null, the plain
                // render is saved as is. No darkening or outline is applied.
                if (highlightedBmp == null)
                {
                    bmp = plainBmp;
                }
                else
                {
                    int differing;
                    using (plainBmp)
                    using (highlightedBmp)
                        bmp = FlattenHighlight(plainBmp, highlightedBmp, out differing);
                    note = (note == null ? "" : note + "; ") +
                           (differing <= 0
                               ? "blank (no selection)"
                               : StringTable.GetText82() + highlightedTint.Figures.Count + StringTable.GetText83());
                }
            }
        }
        finally
        {
            // A window shown only for the capture goes back to its minimised state.
            if (preserveWindow && form != null)
                ShowWindow(form.Handle, SW_SHOWMINNOACTIVE);
        }

        try
        {
            // A relative path resolves against the current working directory.
            if (!string.IsNullOrWhiteSpace(path))
                path = System.IO.Path.GetFullPath(path);
            else
                path = System.IO.Path.Combine(DefaultScreenshotDir, "kit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");

            // Creates the folder if it is missing, and does nothing if it already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            bmp.Save(path, ImageFormat.Png);
            return new { path, width = bmp.Width, height = bmp.Height, capture = cap, note };
        }
        finally
        {
            // bmp is always owned here and disposed even if Save throws.
            bmp.Dispose();
        }
    }

    // --- helpers ----------------------------------------------------------------

    /// <summary>Reads a public property by name, returning null when absent or on reflection failure.</summary>
    private static object AttrProp(object o, string name)
    {
        try { return o.GetType().GetProperty(name)?.GetValue(o); }
        catch { return null; }
    }

    /// <summary>Keeps simple values as they are and turns anything else into its text.</summary>
    private static object PlainValue(object v) =>
        v is string or bool or int or long or double or float ? v : v?.ToString();
}
