// Stand-in for the CAD host's SDK (Pelmezo.Graphics.Common 2024.1): a plain in-memory drawing of layers and
// figures with only the members the add-in calls. Not the real SDK; it draws each figure as its box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelmezo.Graphics.Collections;
using Pelmezo.Graphics.Figures;
using Pelmezo.Graphics.Geometry;
using Pelmezo.Graphics.Primaries;
using Point = Pelmezo.Graphics.Geometry.Point;

namespace Pelmezo.Graphics
{
    /// <summary>One open drawing and the view that shows it.</summary>
    public class Application : Control
    {
        private Box? _view;

        public Application()
        {
            Layers = new Layers(this);
            DoubleBuffered = true;
        }

        public Layers Layers { get; }
        public Selections Selections { get; } = new();
        public string Filename { get; set; } = "untitled.pdw";
        public string FileDirectory { get; set; } = "";
        public bool IsReadOnly { get; set; }
        public string ActiveLayerName { get; set; } = "";
        public string ActiveLayoutName { get; set; } = "Model";
        public bool IsDirty { get; set; }
        public bool SelectionExists => Selections.MainSelection.Count > 0;

        public void OnLayersRefresh() => Invalidate();
        public void Regen(bool all) => Invalidate();
        public void OnLayerVisibleChanged(string name, bool visible, bool regen) => Invalidate();
        public void MainSelectionRemoveAll(bool redraw, bool notify) => Selections.MainSelection.Clear();
        public void MainSelectionUpdate(bool redraw, bool notify) => Invalidate();
        public void Redraw(bool all, bool now) => Invalidate();
        public bool IsLayerLoaded(Layer layer) => layer.IsLoaded;

        public Layer LoadLayer(string name, bool show)
        {
            var layer = Layers.FindName(name) ?? throw new ArgumentException("No layer " + name);
            layer.IsLoaded = true;
            return layer;
        }

        /// <summary>Shows the box with a margin that is a share of its size on every side.</summary>
        public void ZoomToBox(Box box, double margin, bool redraw)
        {
            double mx = box.DX * margin, my = box.DY * margin, mz = box.DZ * margin;
            _view = new Box(new Point(box.Min.x - mx, box.Min.y - my, box.Min.z - mz), new Point(box.Max.x + mx, box.Max.y + my, box.Max.z + mz));
            Invalidate();
        }

        public Bitmap ViewToBitmap(System.Drawing.Color background) => ViewToBitmap(background, Math.Max(Width, 1), Math.Max(Height, 1));

        /// <summary>Draws the plan view: each visible figure's box in its pen colour, the zoomed box (or all figures) filling the image.</summary>
        public Bitmap ViewToBitmap(System.Drawing.Color background, int width, int height)
        {
            var shown = Layers.Where(l => l.Visible && l.IsLoaded).SelectMany(l => l.Entities).Where(f => f.Visible && !f.Deleted).ToList();
            var view = _view ?? Box.Around(shown.Select(f => f.BoundingBox)) ?? new Box(new Point(0, 0, 0), new Point(1, 1, 1));
            // The pen is 3 pixels wide, so boxes on the view's edge keep their outer line.
            double scale = Math.Min((width - 3) / Math.Max(view.DX, 1e-9), (height - 3) / Math.Max(view.DY, 1e-9));
            var bitmap = new Bitmap(width, height);
            using var g = System.Drawing.Graphics.FromImage(bitmap);
            g.Clear(background);
            foreach (var f in shown)
            {
                var b = f.BoundingBox;
                float x = (float)((b.Min.x - view.Min.x) * scale) + 1, y = (float)((view.Max.y - b.Max.y) * scale) + 1;
                using var pen = new Pen(System.Drawing.Color.FromArgb(f.PenColor.R, f.PenColor.G, f.PenColor.B), 3);
                g.DrawRectangle(pen, x, y, Math.Max((float)(b.DX * scale), 1), Math.Max((float)(b.DY * scale), 1));
            }
            return bitmap;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using var view = ViewToBitmap(BackColor);
            e.Graphics.DrawImage(view, 0, 0);
        }
    }

    public class Selections
    {
        public Selection MainSelection { get; } = new();
        public IEnumerable SelectedEntities() => MainSelection;
    }

    public class Selection : IEnumerable<Figure>
    {
        private readonly List<Figure> _items = new();
        public int Count => _items.Count;
        public void AddItem(Figure figure) { if (!_items.Contains(figure)) _items.Add(figure); }
        public void Clear() => _items.Clear();
        public IEnumerator<Figure> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Pelmezo.Common.Utilities
{
    /// <summary>The application object the host hands to add-ins.</summary>
    public class PelmezoApplication : Pelmezo.Graphics.Application
    {
    }
}

namespace Pelmezo.Graphics.Collections
{
    /// <summary>The drawing's layers in tree order; a layer's parent is its name up to the last '\'.</summary>
    public class Layers : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new();
        private readonly Application _app;

        public Layers(Application app) => _app = app;

        public int Count => _layers.Count;

        public Layer Add(string name)
        {
            var layer = new Layer(FixLayerNameSpaces(name));
            _layers.Add(layer);
            return layer;
        }

        /// <summary>Trims the spaces around each part of a layer name: " Pit \ B1 " gives "Pit\B1".</summary>
        public static string FixLayerNameSpaces(string name) => string.Join("\\", name.Split('\\').Select(p => p.Trim()));

        public Layer? FindName(string name) => _layers.FirstOrDefault(l => Is(l, name));

        public int FindIndex(string name) => _layers.FindIndex(l => Is(l, name));

        /// <summary>Swaps the layer with the one above it; false at the top or for an unknown name.</summary>
        public bool ChangeOrderUp(string name)
        {
            int i = FindIndex(name);
            if (i <= 0) return false;
            (_layers[i - 1], _layers[i]) = (_layers[i], _layers[i - 1]);
            return true;
        }

        /// <summary>A layer can go when it exists, is not the active layer (held) and holds no figures.</summary>
        public bool CanDelete(string name, ref string why, ref bool held, bool prompt)
        {
            var layer = FindName(name);
            if (layer is null) { why = "no such layer"; return false; }
            held = string.Equals(layer.Name, _app.ActiveLayerName, StringComparison.OrdinalIgnoreCase);
            if (held) { why = "it is the active layer"; return false; }
            if (layer.Entities.Any(f => !f.Deleted)) { why = "it holds figures"; return false; }
            return true;
        }

        public bool Delete(string name)
        {
            int i = FindIndex(name);
            if (i < 0) return false;
            _layers[i].Deleted = true;
            _layers.RemoveAt(i);
            return true;
        }

        private static bool Is(Layer layer, string name) => string.Equals(layer.Name, FixLayerNameSpaces(name), StringComparison.OrdinalIgnoreCase);

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Pelmezo.Graphics.Primaries
{
    public class Layer
    {
        public Layer(string name)
        {
            Name = name;
            Entities = new Entities(this);
        }

        public string Name { get; }
        public bool Deleted { get; internal set; }
        public bool Visible { get; set; } = true;
        public bool IsLoaded { get; set; } = true;
        public bool Locked { get; set; }
        public string Description { get; set; } = "";
        public Entities Entities { get; }
        public List<AttributeDefinition> Attributes { get; } = new();
    }

    public class Entities : IEnumerable<Figure>
    {
        private readonly List<Figure> _figures = new();
        private readonly Layer _layer;

        public Entities(Layer layer) => _layer = layer;

        public int Count => _figures.Count;

        public Figure Add(Figure figure)
        {
            figure.Layer = _layer;
            _figures.Add(figure);
            return figure;
        }

        public IEnumerator<Figure> GetEnumerator() => _figures.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AttributeDefinition
    {
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Description { get; set; } = "";
        public object? Default { get; set; }
    }

    /// <summary>One figure of a kind such as "polyline" or "point", spanning its box.</summary>
    public class Figure
    {
        private static long _lastHandle = 1000;

        public Figure(string kind, Box box)
        {
            Kind = kind;
            BoundingBox = box;
            HandleID = (ulong)System.Threading.Interlocked.Increment(ref _lastHandle);
        }

        public string Kind { get; }
        public ulong HandleID { get; }
        public Guid GuidObj { get; } = Guid.NewGuid();
        public string GUID => GuidObj.ToString();
        public string Label { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool Deleted { get; set; }
        public Layer? Layer { get; internal set; }
        public Box BoundingBox { get; }
        public Objects.Color PenColor { get; } = new(255, 255, 255);
        public Dictionary<string, object> Attributes { get; } = new();

        public object? AttributeValueGet(string name) => Attributes.TryGetValue(name, out var value) ? value : null;

        public bool IsPolyline => Kind == "polyline";
        public bool IsPolyface => Kind == "polyface";
        public bool IsCircle => Kind == "circle";
        public bool IsLine => Kind == "line";
        public bool IsArc => Kind == "arc";
        public bool IsPoint => Kind == "point";
        public bool IsPoints => Kind == "points";
        public bool IsText => Kind == "text";
        public bool IsMText => Kind == "mtext";
        public bool IsInsert => Kind == "insert";
        public bool IsImage => Kind == "image";
        public bool IsUGDrillHole => Kind == "ugdrillhole";
        public bool IsBlastHole => Kind == "blasthole";
        public Polyface? asPolyface => this as Polyface;
    }
}

namespace Pelmezo.Graphics.Figures
{
    /// <summary>A closed solid; here always a cuboid spanning its box.</summary>
    public class Polyface : Figure
    {
        public Polyface(Box box) : base("polyface", box) { }

        public Point CenterOfGravity => BoundingBox.Midpoint;
        public double Volume => BoundingBox.DX * BoundingBox.DY * BoundingBox.DZ;
        public int VertexCount => 8;
    }
}

namespace Pelmezo.Graphics.Geometry
{
    public class Point
    {
        public Point(double x, double y, double z) => (this.x, this.y, this.z) = (x, y, z);
        public double x { get; }
        public double y { get; }
        public double z { get; }
    }

    public class Box
    {
        public Box(Point min, Point max) => (Min, Max) = (min, max);
        public Point Min { get; }
        public Point Max { get; }
        public Point Midpoint => new((Min.x + Max.x) / 2, (Min.y + Max.y) / 2, (Min.z + Max.z) / 2);
        public double DX => Max.x - Min.x;
        public double DY => Max.y - Min.y;
        public double DZ => Max.z - Min.z;

        /// <summary>The box around all the boxes, or null when there are none.</summary>
        public static Box? Around(IEnumerable<Box> boxes)
        {
            var all = boxes.ToList();
            return all.Count == 0 ? null : new Box(
                new Point(all.Min(b => b.Min.x), all.Min(b => b.Min.y), all.Min(b => b.Min.z)),
                new Point(all.Max(b => b.Max.x), all.Max(b => b.Max.y), all.Max(b => b.Max.z)));
        }
    }
}

namespace Pelmezo.Graphics.Objects
{
    /// <summary>A mutable RGB colour; a figure's PenColor is changed in place.</summary>
    public class Color
    {
        public Color(byte r, byte g, byte b) => SetRGB(r, g, b);
        public Color(Color other) : this(other.R, other.G, other.B) { }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }
        public void SetRGB(byte r, byte g, byte b) => (R, G, B) = (r, g, b);
        public void CopyFrom(Color other) => SetRGB(other.R, other.G, other.B);
    }
}
