/*
 * Tests start the bridge through Program.Run on a background thread, with a three-task schedule, a
 * pipe name of their own and a log in a fresh temporary folder, and talk to it through one
 * PipeClient. Dispose closes the client, then cancels the token and waits up to 10 s for Run to
 * return, so each test's bridge is gone before the next starts. One test runs the bridge as a
 * separate process with no schedule. BridgeRuleTests step the game controller one tick at a time
 * by stopping its timer and calling its private loop, and check the file logger's rotation and
 * truncation directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Haulage;
using Pelmezo.Scheduler.API;
using Pelmezo.Scheduler.Engine;
using Xunit;

/// <summary>The bridge started with Program.Run, as the scheduler process starts it.</summary>
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Handed to Run; cancelling it in Dispose is how the bridge is told to stop.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly Thread _bridge;
    /// <summary>
    /// A unique pipe name per test keeps each bridge apart from any still closing.
    /// </summary>
    readonly string _pipe = "bridge-" + Guid.NewGuid().ToString("N");
    readonly string _log = Path.Combine(Paths.Temp(), "logs", "bridge.log");
    readonly PipeClient _client;
    /// <summary>
    /// Kept so a test can read the task's Fields directly after changing them through the bridge.
    /// </summary>
    readonly ScheduleTask _haul;

    public BridgeTests()
    {
        var day = new DateTime(2025, 3, 3);
        var schedule = new Schedule("/plans/pit.sched", day);
        var drill = new ScheduleTask("T1", 1, day, day.AddDays(2)) { Fields = { ["Name"] = "Drill bench" } };
        var blast = new ScheduleTask("T2", 2, day.AddDays(2), day.AddDays(3)) { Fields = { ["Name"] = "Blast bench" } };
        // The haul task gets no Name field, and the get_task row expects its id, T3, as its name.
        var haul = _haul = new ScheduleTask("T3", 3, day.AddDays(3), day.AddDays(7), 2);
        schedule.Tasks.AddRange([drill, blast, haul]);
        schedule.Resources.Add(new Resource { Id = "R1", Name = "Rig", MaxUnits = 1, Rate = 300 });
        schedule.Resources.Add(new Resource { Id = "R2", Name = "Trucks", IsPool = true, MaxUnits = 6, Rate = 120 });
        schedule.Dependencies.Add(new Dependency(drill, blast, LinkType.FinishToStart));
        schedule.Dependencies.Add(new Dependency(blast, haul, LinkType.StartToStart, lag: 1) { });
        // The deleted link still counts: the get_schedule_summary row expects 3 dependencies.
        schedule.Dependencies.Add(new Dependency(drill, haul, LinkType.FinishToFinish) { Deleted = true });
        // Run blocks until the token is cancelled, so it gets a thread of its own.
        _bridge = new Thread(() => Haulage.Program.Run(schedule, _pipe, _log, _stop.Token));
        _bridge.Start();
        _client = new PipeClient(_pipe);
    }

    public void Dispose()
    {
        // The order is client first, then cancel, then join; a Run that doesn't return within 10 s
        // fails the test.
        _client.Dispose();
        _stop.Cancel();
        Assert.True(_bridge.Join(10000));
    }

    /// <summary>
    /// Each row gives an action, its parameters as JSON text or null, a path into the answer in the
    /// form At understands, and the expected value as text; numbers compare by their JSON text and
    /// booleans as True or False.
    /// </summary>
    [Theory]
    [InlineData("get_loads", null, "$[1].Tonnage", "18750")]
    [InlineData("get_routes", null, "$[0].Waypoints[2].Order", "3")]
    [InlineData("get_stockpiles", null, "$[0].Capacity", "5000")]
    [InlineData("get_label_pair", null, "$.Second", "GetCachedString26")]
    [InlineData("get_layer_labels", "{\"layer\":\"Bench 120\"}", "$[1].Layer", "Bench 120")]
    [InlineData("get_dump_sites", null, "$[1].CurrentVolume", "320000")]
    [InlineData("plan_route", "{\"from\":\"A\",\"to\":\"B\"}", "$.RouteId", "GetCachedString37AGetCachedString38B")]
    [InlineData("plan_route", "{\"from\":\"\",\"to\":\"B\"}", "$.Success", "False")]
    [InlineData("get_road_segments", null, "$[1].FromNode", "GetCachedString42")]
    [InlineData("get_node_ids", null, "$[3]", "GetCachedString48")]
    [InlineData("get_stope_bounds", null, "$[0].Min.Z", "57")]
    [InlineData("get_stopes", null, "$[0].Name", "GetCachedString691")]
    [InlineData("refresh_stopes", null, "$.TotalStopes", "6")]
    [InlineData("get_stope_summary", null, "$.TotalStopes", "0")]
    [InlineData("get_schedule_summary", null, "$.TotalDependencies", "3")]
    [InlineData("get_tasks", "{\"filter\":\"BENCH\",\"offset\":1,\"limit\":5}", "$[0].Id", "T2")]
    [InlineData("get_task", "{\"task_id\":\"T3\"}", "$.Name", "T3")]
    [InlineData("get_resources", null, "$[1].IsPool", "True")]
    [InlineData("get_dependencies", "{\"task_id\":\"T2\"}", "$[1].Id", "T2-T3")]
    [InlineData("get_material_block", "{\"block_id\":\"ORE-0042\"}", "$.BlockId", "ORE-0042")]
    [InlineData("start_game", "{\"court_size\":60}", "$.PlayerPaddle.Position.Z", "50")]
    [InlineData("stop_game", null, "$.IsRunning", "False")]
    public void Each_action_answers_with_its_data(string action, string? parameters, string path, string expected)
    {
        // A row's parameter text is parsed into an element, or null is sent for an action that
        // takes none; Data returns the answer's data.
        var data = _client.Data(action, parameters is null ? null : JsonDocument.Parse(parameters).RootElement);
        Assert.Equal(expected, At(data, path));
    }

    [Fact]
    public void Stope_search_counts_the_distance_from_each_box_centre()
    {
        // Offsets of 3 and 4 from a stope's centre lie exactly 5 away, so radius 5 takes it in;
        // with 4.1 the distance is sqrt(9 + 16.81), about 5.08, and it drops out, which checks the
        // distance is measured from the box centre and the radius is inclusive.
        var stope = _client.Data("get_stopes")[0];
        double centre(string axis) => (stope.GetProperty("Min" + axis).GetDouble() + stope.GetProperty("Max" + axis).GetDouble()) / 2;
        var (x, y, z) = (centre("X"), centre("Y"), centre("Z"));
        var near = _client.Data("find_stopes_near", new { x = x + 3, y = y + 4, z, radius = 5 });
        Assert.Contains(near.EnumerateArray(), s => s.GetProperty("Id").GetString() == stope.GetProperty("Id").GetString());
        var farther = _client.Data("find_stopes_near", new { x = x + 3, y = y + 4.1, z, radius = 5 });
        Assert.DoesNotContain(farther.EnumerateArray(), s => s.GetProperty("Id").GetString() == stope.GetProperty("Id").GetString());
    }

    [Fact]
    public void Mistakes_the_code_checks_answer_failure()
    {
        // Error returns the failure text of an answer; each case is a mistake the bridge checks
        // before acting.
        Assert.StartsWith("no task with id", _client.Error("get_task", new { task_id = "T9" }));
        Assert.StartsWith("not a material block id", _client.Error("get_material_block", new { block_id = "ore 42" }));
        Assert.Equal("unknown action: fly", _client.Error("fly"));
        Assert.Equal("missing parameter: to", _client.Error("plan_route", new { from = "A" }));
    }

    [Fact]
    public void Updated_fields_are_read_back_and_a_json_null_keeps_its_text()
    {
        // A JSON null field is stored as the text "null" and a number as a double, 2.0, as read
        // straight from the task object below.
        Assert.True(_client.Data("update_fields", new { task_id = "T3", fields = new { Name = "Haul ore", Crew = (string?)null, Shift = 2 } }).GetBoolean());
        Assert.Equal("Haul ore", _client.Data("get_task", new { task_id = "T3" }).GetProperty("Name").GetString());
        Assert.Equal(("null", 2.0), (_haul.Fields["Crew"], _haul.Fields["Shift"]));
        // An unknown task id answers with data false rather than an error.
        Assert.False(_client.Data("update_fields", new { task_id = "T9", fields = new { Name = "x" } }).GetBoolean());
    }

    [Fact]
    public void The_game_runs_on_its_timer_and_takes_the_players_paddle()
    {
        var start = _client.Data("start_game");
        Assert.True(start.GetProperty("IsRunning").GetBoolean());
        // The 300 ms wait lets the game timer tick, so the ball leaves the served depth of 50 that
        // the start_game row shows.
        Thread.Sleep(300);
        // The x of 200 is clamped to 40, while the y of -7 is taken as given.
        var moved = _client.Data("move_paddle", new { x = 200, y = -7 });
        Assert.Equal(40, moved.GetProperty("PlayerPaddle").GetProperty("Position").GetProperty("X").GetDouble());
        Assert.Equal(-7, moved.GetProperty("PlayerPaddle").GetProperty("Position").GetProperty("Y").GetDouble());
        Assert.NotEqual(50, _client.Data("get_game_state").GetProperty("Ball").GetProperty("Position").GetProperty("Z").GetDouble());
        Assert.False(_client.Data("stop_game").GetProperty("IsRunning").GetBoolean());
    }

    [Fact]
    public void A_client_that_leaves_is_followed_by_the_next()
    {
        // After the first client leaves, the bridge accepts a new one on the same pipe name.
        _client.Dispose();
        using var next = new PipeClient(_pipe);
        Assert.Equal(2, next.Data("get_loads").GetArrayLength());
    }

    [Fact]
    public void Each_request_and_answer_is_logged_and_long_lines_truncated()
    {
        // The get_stopes answer is long enough to be cut in the log: the line keeps the first 1000
        // characters plus a note of the full length, hence under 1100.
        _client.Data("get_stopes");
        var lines = File.ReadAllLines(_log);
        Assert.Contains(lines, l => l.StartsWith("> {") && l.Contains("get_stopes"));
        Assert.Contains(lines, l => l.StartsWith("< {") && l.EndsWith(" chars, truncated]") && l.Length < 1100);
    }

    [Fact]
    public void Standalone_the_schedule_actions_answer_that_there_is_no_schedule_and_a_bare_log_name_lands_in_its_folder()
    {
        var pipe = "bridge-" + Guid.NewGuid().ToString("N");
        var folder = Paths.Temp();
        // Run as its own process with no schedule, a bare log file name and the temporary folder
        // as its folder; the log is then found in that folder, as the last check shows.
        using var bridge = Programs.Start(Path.Combine(Paths.Bin, "Haulage.exe"), [pipe, "bridge.log"], folder: folder);
        try
        {
            using var client = new PipeClient(pipe);
            // Schedule actions fail without a schedule while the other actions still answer.
            Assert.StartsWith("LiveSchedulerBridge not initialized", client.Error("get_tasks"));
            Assert.Equal(2, client.Data("get_loads").GetArrayLength());
            Assert.Contains(File.ReadAllLines(Path.Combine(folder, "bridge.log")), l => l.Contains("get_loads"));
        }
        finally { bridge.Kill(); }
    }

    /// <summary>
    /// At walks a path such as $[1].Tonnage or $.PlayerPaddle.Position.Z through a JSON element.
    /// </summary>
    static string At(JsonElement e, string path)
    {
        // The $ is dropped and the rest split at dots and at [, so Waypoints[2] gives Waypoints
        // and 2]; a step ending in ] indexes an array, any other names a property.
        foreach (var step in path.TrimStart('$').Split(['.'], StringSplitOptions.RemoveEmptyEntries).SelectMany(s => s.Split('[')).Where(s => s.Length > 0))
            e = step.EndsWith("]") ? e[int.Parse(step.TrimEnd(']'))] : e.GetProperty(step);
        // Strings come back without quotes and other values by ToString, so 18750 stays "18750"
        // and true reads "True".
        return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ToString();
    }
}

/// <summary>The rules the game, the stope cache and the log rest on.</summary>
public class BridgeRuleTests
{
    /// <summary>One tick of the game loop on a state arranged by the test, with the timer stopped.</summary>
    static GameState Tick(Action<GameState> arrange)
    {
        var stopes = new StopeCache();
        stopes.MarkInitialized();
        var game = new GameController(stopes, new CadService());
        game.StartGame();
        // StartGame starts a timer that moves the ball on its own; stopping it makes the single
        // GameLoop call below the only tick.
        var timer = (System.Timers.Timer)Private.Get(game, "_gameTimer")!;
        timer.Stop();
        // The live state is taken by reflection so the arrange step can set positions directly;
        // obstacles are cleared first so only those the test adds are in the ball's way.
        var state = (GameState)Private.Get(game, "_gameState")!;
        state.StopeObstacles.Clear();
        arrange(state);
        // GameLoop is the timer's handler, so it is called with a null sender and null event
        // arguments.
        Private.Call(typeof(GameController), "GameLoop", game, null, null);
        return game.GetSnapshot();
    }

    [Fact]
    public void The_ball_bounces_off_the_side_walls_and_the_back_wall_behind_the_players_paddle()
    {
        // The ball at x 48 moving +3 would reach 51; it ends at 49 with x speed -3, matching a
        // wall at x 50 that reflects the overshoot of 1.
        var side = Tick(s => { s.Ball.Position = new Vector3(48, 0, 30); s.Ball.Velocity = new Vector3(3, 0, 1); });
        Assert.Equal(49, side.Ball.Position.X);
        Assert.Equal(-3, side.Ball.Velocity.X);
        // With the player's paddle moved to x 40, the ball at z 97 moving +4 passes the back unhit
        // and scores for the computer.
        var back = Tick(s => { s.PlayerPaddle.Position.X = 40; s.Ball.Position = new Vector3(0, 0, 97); s.Ball.Velocity = new Vector3(0, 0, 4); });
        Assert.Equal(1, back.ComputerScore);
    }

    [Fact]
    public void The_players_paddle_returns_the_ball_at_its_own_depth()
    {
        // The ball at z 85 moving +5 would reach 90; it is turned back there with its z speed
        // reversed, its speed still 5, and no one scores.
        var hit = Tick(s => { s.Ball.Position = new Vector3(0, 0, 85); s.Ball.Velocity = new Vector3(0, 0, 5); });
        Assert.Equal(90, hit.Ball.Position.Z);
        Assert.True(hit.Ball.Velocity.Z < 0);
        Assert.Equal(5, hit.Ball.Velocity.Magnitude, 6);
        Assert.Equal(0, hit.PlayerScore + hit.ComputerScore);
    }

    [Fact]
    public void A_ball_past_a_paddle_scores_for_the_other_side_and_is_served_again()
    {
        // With the computer's paddle moved to x -40, the ball at x 20 moving -3 in z gets past it:
        // the player scores and the ball is served again from depth 50 with z speed -4.
        var pastComputer = Tick(s => { s.ComputerPaddle.Position.X = -40; s.Ball.Position = new Vector3(20, 0, 7); s.Ball.Velocity = new Vector3(0, 0, -3); });
        Assert.Equal((1, 0), (pastComputer.PlayerScore, pastComputer.ComputerScore));
        Assert.Equal(50, pastComputer.Ball.Position.Z);
        Assert.Equal(-4, pastComputer.Ball.Velocity.Z);
    }

    [Fact]
    public void A_stope_in_the_balls_way_turns_it_back_out_of_its_nearest_face()
    {
        var bounced = Tick(s =>
        {
            // The ball at x 5 moving +4 heads for the box's x-min face at 10, its nearest face, so
            // the bounce reverses x speed to -4 and leaves the ball at 8.5, short of that face.
            s.StopeObstacles.Add(new BoundingBox(new Vector3(10, -10, 20), new Vector3(30, 10, 40)));
            s.Ball.Position = new Vector3(5, 0, 30);
            s.Ball.Velocity = new Vector3(4, 0, 0);
        });
        Assert.Equal(-4, bounced.Ball.Velocity.X);
        Assert.Equal(8.5, bounced.Ball.Position.X);
    }

    [Fact]
    public void The_players_paddle_stays_inside_the_court_and_only_while_the_game_runs()
    {
        var stopes = new StopeCache();
        stopes.MarkInitialized();
        var game = new GameController(stopes, new CadService());
        // Before StartGame a move is ignored, so x stays 0.
        game.MovePlayerPaddle(10, 10);
        Assert.Equal(0, game.GetSnapshot().PlayerPaddle.Position.X);
        game.StartGame(courtSize: 100, paddleSize: 30);
        // On a court of 100 with a paddle of 30, -90 clamps to -35, half the court less half the
        // paddle, while y 12 passes through.
        game.MovePlayerPaddle(-90, 12);
        var paddle = game.StopGame().PlayerPaddle.Position;
        Assert.Equal((-35.0, 12.0), (paddle.X, paddle.Y));
    }

    [Fact]
    public void The_log_rotates_past_its_limit_and_drops_a_runaway_file()
    {
        var log = Path.Combine(Paths.Temp(), "bridge.log");
        // A file one byte over MaxBytes is moved to .1 before the append, so the log then holds
        // only the new line.
        using (var big = File.Create(log)) big.SetLength(FileLogger.MaxBytes + 1);
        FileLogger.AppendLine(log, "after rotation");
        Assert.Equal(FileLogger.MaxBytes + 1, new FileInfo(log + ".1").Length);
        Assert.Equal("after rotation", File.ReadAllText(log).Trim());

        // A file more than five times the limit is dropped instead of rotated: the log starts
        // afresh and .1 keeps the earlier rotated file of MaxBytes + 1 bytes.
        using (var huge = File.Create(log)) huge.SetLength(FileLogger.MaxBytes * 5 + 1);
        FileLogger.AppendLine(log, "fresh");
        Assert.Equal("fresh", File.ReadAllText(log).Trim());
        Assert.Equal(FileLogger.MaxBytes + 1, new FileInfo(log + ".1").Length);
        // Messages over 1000 characters keep their first 1000 and end with the full length, here
        // 1500.
        Assert.Equal(new string('x', 1000) + "... [1500 chars, truncated]", FileLogger.TruncateMessage(new string('x', 1500)));
    }
}
