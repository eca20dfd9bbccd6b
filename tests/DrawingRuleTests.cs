/*
 * Tests call the drawing tool's services directly on an in-memory application object and read
 * their answers by serializing them to JSON elements. They cover layer moves and deletes, a
 * screenshot that marks the selection, the settings remapper and its undo, and validations. The
 * validations need an open scheduler control, so that test builds a form holding one on a UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using App.Licensing;
using Pelmezo.Common.Utilities;
using Pelmezo.Graphics.Figures;
using Pelmezo.Graphics.Geometry;
using Pelmezo.Graphics.Primaries;
using Pelmezo.InteractiveScheduler;
using Pelmezo.InteractiveScheduler.ActivityTypes;
using Pelmezo.InteractiveScheduler.Objects;
using Xunit;
using Point = Pelmezo.Graphics.Geometry.Point;

/// <summary>The rules of the drawing tool: layer moves and deletes, the highlighted screenshot, remaps and validations.</summary>
public class DrawingRuleTests
{
    /// <summary>
    /// B builds a box from a corner and sizes in x and y, always 0 to 10 high; B(0, 0, 0, 0) gives
    /// a box of no width, used for a point figure.
    /// </summary>
    static Box B(double x, double y, double dx, double dy) => new(new Point(x, y, 0), new Point(x + dx, y + dy, 10));

    /// <summary>
    /// Services answer with plain objects; serializing them lets the tests read the properties by
    /// name.
    /// </summary>
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void Moved_layers_take_the_places_of_the_listed_ones_in_the_order_given()
    {
        var app = new PelmezoApplication();
        foreach (var name in new[] { "P", "P\\a", "P\\b", "Q", "P\\c", "P\\d" }) app.Layers.Add(name);
        var layers = new LayerService(app);

        // With verify true nothing moves: after is null and the layer order stays as added.
        var verify = Json(layers.MoveLayers("P", ["d", "b"], verify: true));
        Assert.Equal(JsonValueKind.Null, verify.GetProperty("after").ValueKind);
        Assert.Equal("P,P\\a,P\\b,Q,P\\c,P\\d", string.Join(",", app.Layers.Select(l => l.Name)));

        // P's children in order are a, b, c and d, Q not being one; the listed d and b take the
        // slots of b and d in the order given, so d lands in b's slot and b in d's, giving a, d,
        // c, b.
        var moved = Json(layers.MoveLayers("P\\", ["d", "b"], verify: false));
        Assert.Equal("[\"a\",\"d\",\"c\",\"b\"]", moved.GetProperty("after").GetRawText());
        Assert.True(app.IsDirty);
    }

    [Fact]
    public void A_delete_is_refused_for_an_unloaded_layer_figures_an_unlisted_sublayer_or_the_hosts_veto()
    {
        var app = new PelmezoApplication { ActiveLayerName = "Active" };
        app.Layers.Add("Active");
        app.Layers.Add("Unloaded").IsLoaded = false;
        app.Layers.Add("Full").Entities.Add(new Figure("point", B(0, 0, 0, 0)));
        app.Layers.Add("Tree");
        app.Layers.Add("Tree\\Kept");
        app.Layers.Add("Gone");
        app.Layers.Add("Gone\\Child");

        // Each refusal is one string in pfx and the rest are deleted; Gone and its child, both
        // listed, go child first, while Tree is refused because its sublayer Tree\Kept is not
        // listed, and Missing is reported too.
        var result = Json(new LayerService(app).DeleteLayers(["Active", "Unloaded", "Full", "Tree", "Gone", "Gone\\Child", "Missing"], dryRun: false));
        Assert.Equal(["ActiveGetText153GetText235", "UnloadedGetText230", "FullGetText2311GetText232", "TreeGetText233Tree\\Kept", "MissingGetText229"],
            result.GetProperty("pfx").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("[\"Gone\\\\Child\",\"Gone\"]", result.GetProperty("deleted").GetRawText());
        Assert.Null(app.Layers.FindName("Gone"));
    }

    [Fact]
    public void The_screenshot_outlines_the_selection_darkens_the_rest_and_restores_the_pens()
    {
        var app = new PelmezoApplication();
        var layer = app.Layers.Add("L");
        var picked = layer.Entities.Add(new Figure("polyline", B(0, 0, 40, 40)));
        var other = layer.Entities.Add(new Figure("polyline", B(60, 0, 40, 40)));
        // The unpicked figure is drawn green so its darkened colour can be told apart in the
        // image.
        other.PenColor.SetRGB(0, 200, 0);
        app.Selections.MainSelection.AddItem(picked);
        var path = System.IO.Path.Combine(Paths.Temp(), "shot.png");

        var shot = Json(new ViewExporter(app).SaveScreenshot(path, 203, 83, Color.Black, "GetText76"));
        Assert.Equal("GetText821GetText83", shot.GetProperty("note").GetString());
        using var png = new Bitmap(path);
        // The picked figure is outlined in white, the unpicked green is darkened from 200 to 80,
        // and the gap between them keeps the black background.
        Assert.Equal(Color.White.ToArgb(), png.GetPixel(2, 40).ToArgb());
        Assert.Equal(Color.FromArgb(0, 80, 0).ToArgb(), png.GetPixel(122, 40).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), png.GetPixel(60, 40).ToArgb());
        // The pen colours changed for the shot are put back and the drawing is not marked dirty.
        Assert.Equal((255, 255, 255), (picked.PenColor.R, picked.PenColor.G, picked.PenColor.B));
        Assert.False(app.IsDirty);
    }

    [Fact]
    public void A_remap_rewrites_units_and_fields_and_its_dispose_undoes_all_but_activity_rates()
    {
        var settings = new Settings { Interrogation_DefaultDensityField = "SG" };
        settings.InterrogationFields.Add(new InterrogationField { FieldName = "MAT" });
        var task = new DerivedTask { Name = "Haul", Rate = "t$/ore_EX", ResourceRate = "h$/ore_EX", Fields = { new DerivedField { FieldNamePropertyName = "SG" } } };
        settings.DerivedTasks.Add(task);
        var solids = new Solids { new ActivityType { Description = "Stope", DefaultRate = "t$/ore_EX" } };
        var remap = SettingsRemapper.Create(settings, Json(new { rate_units = new { ORE = "rock", waste = "" }, fields = new { MAT = "Material", SG = "Density" } }));

        // Text with no mapped unit stays as it is, null becomes an empty string, and the unit is
        // matched despite spaces and case, so " t$/ Ore _EX2" becomes " t$/rock_EX2".
        Assert.Equal(("a$/b_EX", "", " t$/rock_EX2"), (remap.RemapRate("a$/b_EX"), remap.RemapRate(null), remap.RemapRate(" t$/ Ore _EX2")));
        remap.RemapInterrogationAndTasks();
        remap.RemapSolids(solids);
        Assert.Equal(("Material", "Density", "t$/rock_EX", "h$/rock_EX", "Density"),
            (settings.InterrogationFields[0].FieldName, settings.Interrogation_DefaultDensityField, task.Rate, task.ResourceRate, task.Fields[0].FieldNamePropertyName));
        Assert.Equal(4, remap.Applied.Count);

        // Dispose restores the interrogation field, density field, task rates and task field, but
        // the solid's DefaultRate keeps its remapped value.
        remap.Dispose();
        Assert.Equal(("MAT", "SG", "t$/ore_EX", "h$/ore_EX", "SG"),
            (settings.InterrogationFields[0].FieldName, settings.Interrogation_DefaultDensityField, task.Rate, task.ResourceRate, task.Fields[0].FieldNamePropertyName));
        Assert.Equal("t$/rock_EX", solids[0].DefaultRate);
    }

    [Fact]
    public void Validations_run_on_the_open_schedulers_settings_each_with_its_own_error()
    {
        using var ui = new UiThread();
        var app = ui.Do(() => new PelmezoApplication());
        var runner = new ValidationRunner(app);
        // Without an open scheduler control RunValidations throws.
        Assert.Equal("No open Pelmezo Scheduler project.", Assert.Throws<InvalidOperationException>(() => ui.Do(() => runner.RunValidations())).Message);

        var scheduler = new AppScheduler { Project = new Project { FileName = "p.sched" } };
        scheduler.Settings.Fields.Add("Material");
        scheduler.Settings.InterrogationFields.Add(new InterrogationField { FieldName = "Material" });
        scheduler.Settings.Interrogation_DefaultDensityField = "Density";
        // The control sits in a panel on a form created and shown on the UI thread; once it is
        // open, the runner has a project and settings to validate.
        var form = ui.Do(() => new Form { Controls = { new Panel { Controls = { new MainControl { App = app, AppScheduler = scheduler } } } } });
        ui.Do(form.Show);
        app.Layers.Add("L").Entities.Add(new Figure("point", B(0, 0, 0, 0)));

        // The run takes a remap of Material to Grade; each result names its check and carries its
        // own error, or null when the check passed.
        var result = Json(ui.Do(() => runner.RunValidations(SettingsRemapper.Create(scheduler.Settings, Json(new { fields = new { Material = "Grade" } })))));
        Assert.Equal("p.sched", result.GetProperty("project").GetString());
        var errors = result.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("name").GetString()!, r => r.GetProperty("error").GetString());
        Assert.Equal((null, "field Material is not an attribute of the drawing", "field Density is not defined", "field Grade is not defined"),
            (errors["validate_data"], errors["validate_attributes"], errors["validate_field_builder"], errors["validate_interrogation_fields"]));
        // The remap is undone after the run, so the interrogation field reads Material again.
        Assert.Equal("Material", scheduler.Settings.InterrogationFields[0].FieldName);
        ui.Do(form.Close);
    }
}
