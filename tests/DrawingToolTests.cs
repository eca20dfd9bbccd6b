/*
 * Tests each action of the drawing add-in by sending requests through its named pipe to a running
 * CAD host that has the sample drawing open. xUnit builds one Host for the whole class through
 * IClassFixture, so every test talks to the same host process and sees changes earlier tests made,
 * such as selections, layer order and deleted layers. Each test instance opens its own PipeClient
 * on the fixture's pipe and closes it on dispose. Data returns the JSON result of a successful
 * action and Error returns the message of a failed one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>The CAD host example with the add-in loaded from its build, reached from outside through the add-in's pipe.</summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// A fresh GUID in the pipe name keeps this host's endpoint apart from any other host started
    /// at the same time.
    /// </summary>
    public readonly string Pipe = "drawing-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The folder is created before the host starts.
    /// get_skill_path_and_root_point_into_the_skills_folder compares the host's answers against
    /// this full path.
    /// </summary>
    public readonly string Skills = Directory.CreateDirectory(Path.Combine(Paths.Temp(), "skills")).FullName;
    readonly Process _host;

    public Host()
    {
        // This becomes the host's HOME, so files the host keeps under HOME land in a throwaway
        // folder and not in the real user profile.
        var home = Paths.Temp();
        // The data folder must exist before the window-open file can be written into it.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share", "iPIP"));
        // The file is written before the process starts, so it is already in place when the host
        // first runs.
        File.WriteAllText(Path.Combine(home, ".local", "share", "iPIP", "window-open"), "0");
        // The built add-in path is the host's only argument. The environment sets HOME to the
        // temporary folder, gives the pipe name the add-in listens on, and passes the skills
        // folder.
        _host = Programs.Start(Path.Combine(Paths.Bin, "Pelmezo.CAD.exe"), [Paths.Built("App")],
            new Dictionary<string, string> { ["HOME"] = home, ["PIP_DRAWING_PIPE"] = Pipe, ["GetText370"] = Skills });
    }

    /// <summary>
    /// Kill ends the host process straight away, and the fixture does not wait for it to exit.
    /// </summary>
    public void Dispose() => _host.Kill();
}

/// <summary>Each action of the drawing tool, on the host example's sample drawing.</summary>
public sealed class DrawingToolTests : IClassFixture<Host>, IDisposable
{
    readonly Host _host;
    readonly PipeClient _client;

    public DrawingToolTests(Host host)
    {
        _host = host;
        // xUnit creates a new test class instance for each test, so every test gets its own client
        // connection on the shared pipe.
        _client = new PipeClient(host.Pipe);
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Asks get_figures for one layer and keeps only the numeric handles, in the order the endpoint
    /// lists them, so tests never hard-code handles.
    /// </summary>
    ulong[] Handles(string layer) =>
        _client.Data("get_figures", new { layer }).EnumerateArray().Select(f => f.GetProperty("handle").GetUInt64()).ToArray();

    /// <summary>
    /// The null-forgiving operator assumes every element of the list is a JSON string.
    /// </summary>
    static string[] Strings(JsonElement list) => list.EnumerateArray().Select(e => e.GetString()!).ToArray();

    [Fact]
    public void get_application_state_describes_the_drawing()
    {
        var state = _client.Data("get_application_state");
        // Comparing a tuple checks the drawing name and the active layer in one assertion.
        Assert.Equal(("north-pit.pdw", "Pit"), (state.GetProperty("drawing").GetString(), state.GetProperty("activeLayer").GetString()));
        // Ties two actions together: layerCount must equal the number of rows that
        // get_layer_summaries returns.
        Assert.Equal(_client.Data("get_layer_summaries").GetArrayLength(), state.GetProperty("layerCount").GetInt32());
    }

    [Fact]
    public void get_layer_summaries_counts_each_layers_figures()
    {
        // ToDictionary throws on a repeated key, so this line also fails if two summary rows share
        // a layer name.
        var rows = _client.Data("get_layer_summaries").EnumerateArray().ToDictionary(r => r.GetProperty("name").GetString()!);
        Assert.Equal(3, rows["Stopes\\Level 1"].GetProperty("entityCount").GetInt32());
        Assert.Equal(0, rows["Pit\\Benches"].GetProperty("entityCount").GetInt32());
    }

    [Fact]
    public void get_figures_lists_a_layers_figures_up_to_the_limit()
    {
        // Stopes\Level 1 has 3 figures (see the summaries test), so max_items = 2 must cut the
        // list down to 2.
        var figures = _client.Data("get_figures", new { layer = "Stopes\\Level 1", max_items = 2 });
        Assert.Equal(2, figures.GetArrayLength());
        Assert.All(figures.EnumerateArray(), f => Assert.Equal(("GetText52", "Stopes\\Level 1"), (f.GetProperty("type").GetString(), f.GetProperty("layer").GetString())));
    }

    [Fact]
    public void get_polyface_info_measures_a_solid_and_refuses_another_kind()
    {
        // The first figure on Stopes\Level 2 is expected to be a closed solid with volume 30000
        // and 8 vertices.
        var info = _client.Data("get_polyface_info", new { handle = Handles("Stopes\\Level 2")[0] });
        Assert.Equal((30000, 8), (info.GetProperty("volume").GetDouble(), info.GetProperty("vertexCount").GetInt32()));
        var ramp = Handles("Pit\\Ramps")[0];
        // The refusal message names the handle and the figure's actual kind.
        Assert.Equal($"Figure {ramp} is a GetText54, not a Polyface.", _client.Error("get_polyface_info", new { handle = ramp }));
    }

    [Fact]
    public void get_layer_info_reads_the_attributes_of_each_figure()
    {
        var info = _client.Data("get_layer_info", new { layer = "Stopes\\Level 2" });
        // uniqueAttrs is compared as an ordered array, so Material must come before Density.
        Assert.Equal(["Material", "Density"], Strings(info.GetProperty("uniqueAttrs")));
        Assert.Equal("waste", info.GetProperty("objects")[2].GetProperty("values").GetProperty("Material").GetString());
        // An unknown layer and a missing layer parameter give two different messages.
        Assert.Equal("Layer not found: Nowhere", _client.Error("get_layer_info", new { layer = "Nowhere" }));
        Assert.Equal("missing parameter: layer", _client.Error("get_layer_info"));
    }

    [Fact]
    public void select_figures_by_handle_reports_what_it_did_not_find_and_selection_info_reads_it_back()
    {
        var handles = Handles("Stopes\\Level 1");
        // Handle 99 is not on the layer, so matched counts only the 3 real figures, and missing
        // reports 99 back as a string, not a number.
        var selected = _client.Data("select_figures", new { handles = handles.Append(99UL), zoom = true });
        Assert.Equal(3, selected.GetProperty("matched").GetInt32());
        Assert.Equal(["99"], Strings(selected.GetProperty("missing")));
        var selection = _client.Data("get_selection_info");
        // The selection lists the selected items in the same order the handles were sent.
        Assert.Equal(handles, selection.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("handle").GetUInt64()));
        // The first selected figure's bounding box is 40 units wide in x.
        Assert.Equal(40, selection.GetProperty("items")[0].GetProperty("boundingBox").GetProperty("dx").GetDouble());
    }

    [Fact]
    public void select_figures_by_attribute_value_within_the_named_layers()
    {
        // Filters on both the attribute value and the layer list, and 2 figures across the two
        // levels hold "waste".
        var selected = _client.Data("select_figures", new { attribute = "Material", values = new[] { "waste" }, layers = new[] { "Stopes\\Level 1", "Stopes\\Level 2" } });
        Assert.Equal(2, selected.GetProperty("matched").GetInt32());
    }

    [Fact]
    public void zoom_to_extents_takes_a_box_and_margin()
    {
        // The box is given as min and max corners of three numbers each, and the reply echoes the
        // margin.
        var zoom = _client.Data("zoom_to_extents", new { min = new[] { 500.0, -10, -100 }, max = new[] { 700.0, 120, 0 }, margin = 0.05 });
        Assert.Equal(0.05, zoom.GetProperty("margin").GetDouble());
        // The missing min is reported even though max is present.
        Assert.Equal("missing parameter: min", _client.Error("zoom_to_extents", new { max = new[] { 1.0, 1, 1 } }));
    }

    [Fact]
    public void save_screenshot_renders_off_screen_with_the_selection_standing_out()
    {
        // Selects one figure so the rendered image has something highlighted.
        _client.Data("select_figures", new { handles = Handles("Stopes\\Level 2").Take(1) });
        var path = Path.Combine(Paths.Temp(), "shot.png");
        var shot = _client.Data("save_screenshot", new { path, width = 400, height = 300 });
        Assert.Equal(path, shot.GetProperty("path").GetString());
        // The note shows that the on-screen window grab failed, so the saved image is the
        // off-screen rendering.
        Assert.Contains("client-grab failed", shot.GetProperty("note").GetString());
        using var png = new Bitmap(path);
        // Reads every pixel (400 × 300 = 120000) into a lookup keyed by ARGB value, so checking
        // whether a colour is present is a single lookup.
        var colours = Enumerable.Range(0, png.Width * png.Height).Select(i => png.GetPixel(i % png.Width, i / png.Width).ToArgb()).ToLookup(c => c);
        // Pure white pixels are expected to come from the selected figure's outline.
        Assert.True(colours[Color.White.ToArgb()].Any(), "selected outline");
        // Grey (102, 102, 102) pixels are expected to come from the figures that are not selected.
        Assert.True(colours[Color.FromArgb(102, 102, 102).ToArgb()].Any(), "other figures darkened");
    }

    [Fact]
    public void move_layers_reorders_under_the_parent_and_refuses_duplicates_and_strangers()
    {
        // The two bench layers come back under their parent in the order they were asked for.
        var moved = _client.Data("move_layers", new { parent = "Pit\\Benches", names = new[] { "B130", "B120" } });
        Assert.Equal(["B130", "B120"], Strings(moved.GetProperty("after")));
        // Names that differ only in case count as a duplicate, and the problem goes into pfx
        // instead of failing the call.
        var duplicate = _client.Data("move_layers", new { parent = "Pit\\Benches", names = new[] { "B120", "b120" } });
        Assert.Equal(["GetText226"], Strings(duplicate.GetProperty("pfx")));
        var stranger = _client.Data("move_layers", new { parent = "Pit\\Benches", names = new[] { "B999" } });
        // A name that is not a child of the parent is reported with its full path and its parent.
        Assert.Equal(["Pit\\Benches\\B999GetText224Pit\\BenchesGetText225"], Strings(stranger.GetProperty("pfx")));
    }

    [Fact]
    public void set_layers_visible_loads_and_shows_and_names_an_unknown_layer()
    {
        // Level 3 is not loaded beforehand. load = true loads it before it is shown, and "Nope" is
        // not a layer.
        var shown = _client.Data("set_layers_visible", new { names = new[] { "Stopes\\Level 3", "Nope" }, on = true, load = true });
        var row = shown.GetProperty("toggled")[0];
        // The first toggled row reports that it was not loaded before and is loaded afterwards.
        Assert.Equal((false, true, true), (row.GetProperty("wasLoaded").GetBoolean(), row.GetProperty("loaded").GetBoolean(), row.GetProperty("isLoaded").GetBoolean()));
        Assert.Equal(["NopeGetText229"], Strings(shown.GetProperty("pfx")));
    }

    [Fact]
    public void delete_layers_removes_an_empty_layer_and_refuses_one_with_figures_or_sublayers()
    {
        // A dry run only reports which layers could be deleted and deletes nothing.
        var dry = _client.Data("delete_layers", new { names = new[] { "Pit\\Ramps\\Old", "Pit\\Ramps", "Pit\\Benches" }, dry_run = true });
        Assert.Equal(["Pit\\Ramps\\Old"], Strings(dry.GetProperty("deletable")));
        // Sorting the problems by length makes the check independent of the order the endpoint
        // lists them in.
        Assert.Equal(["Pit\\RampsGetText2311GetText232", "Pit\\BenchesGetText233Pit\\Benches\\B120, Pit\\Benches\\B130"],
            Strings(dry.GetProperty("pfx")).OrderBy(s => s.Length));
        // The real delete runs after the dry run, on the one layer that was reported as deletable.
        Assert.Equal(["Pit\\Ramps\\Old"], Strings(_client.Data("delete_layers", new { names = new[] { "Pit\\Ramps\\Old" } }).GetProperty("deleted")));
        Assert.DoesNotContain(_client.Data("get_layer_summaries").EnumerateArray(), r => r.GetProperty("name").GetString() == "Pit\\Ramps\\Old");
    }

    [Fact]
    public void run_validations_passes_as_shipped_and_fails_under_a_remap_that_is_then_undone()
    {
        // The shipped rate units pass validation.
        Assert.True(_client.Data("run_validations").GetProperty("ok").GetBoolean());
        // The remap applies only to this validation call.
        var remapped = _client.Data("run_validations", new { rate_units = new { ore = "rock" } });
        Assert.False(remapped.GetProperty("ok").GetBoolean());
        Assert.Equal(["derived task 'Haul' rate t$/ore_EX -> t$/rock_EX"], Strings(remapped.GetProperty("remap")));
        Assert.Contains(remapped.GetProperty("results").EnumerateArray(), r => r.GetProperty("error").GetString() == "rate unit rock is not defined");
        // A plain run passes again, which shows the earlier remap was not kept.
        Assert.True(_client.Data("run_validations").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void remap_rates_rewrites_the_open_schedulers_activity_rates()
    {
        // Unlike run_validations, this call changes the open scheduler's rates, mapping two units
        // at once.
        var applied = _client.Data("remap_rates", new { rate_units = new { waste = "spoil", ore = "rock" } });
        Assert.Equal(["tunnel type 'Decline' rate m$/waste_EX -> m$/spoil_EX", "solid type 'Stope' rate t$/ore_EX -> t$/rock_EX"], Strings(applied));
    }

    [Fact]
    public void get_skill_path_and_root_point_into_the_skills_folder()
    {
        // The skills root the add-in reports is the folder the fixture passed in through the
        // environment.
        Assert.Equal(_host.Skills, _client.Data("get_skills_root").GetString());
        Assert.Equal("GetText366" + _host.Skills + "/stope-design/GetText367GetText242", _client.Data("get_skill_path", new { slug = "stope-design" }).GetString());
    }

    [Fact]
    public void An_unknown_action_fails_and_the_endpoint_answers_the_next_client()
    {
        // An unknown action fails with its name in the message.
        Assert.Equal("unknown action: draw_unicorn", _client.Error("draw_unicorn"));
        // Closing this client and connecting a new one checks that the endpoint accepts the next
        // connection after a failed request.
        _client.Dispose();
        using var next = new PipeClient(_host.Pipe);
        Assert.Equal("north-pit.pdw", next.Data("get_application_state").GetProperty("drawing").GetString());
    }
}
