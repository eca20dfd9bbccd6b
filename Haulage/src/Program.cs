/*
 * Runs the haulage bridge. It builds the CAD, routing, stope, game and schedule services once,
 * then serves named-pipe requests, routing each by its action name to one service call. Standalone
 * use passes no schedule and takes the pipe name and log path from the first two arguments. The
 * same service instances answer every request in a run, so stope cache and game state carry over
 * from one client to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Haulage
{
    /// <summary>
    /// The bridge program: serves every haulage action on a named pipe, one client after another.
    /// </summary>
    public static class Program
    {
        public const string DefaultPipeName = "haulage-bridge";

        /// <summary>Standalone, with no schedule: haulage.exe [pipe name] [log path].</summary>
        public static void Main(string[] args) =>
            Run(null, args.Length > 0 ? args[0] : DefaultPipeName, args.Length > 1 ? args[1] : null);

        /// <summary>
        /// Serves until cancelled. A scheduler process hands its Schedule in as the task handler;
        /// without one the schedule actions answer the adapter's own failure.
        /// </summary>
        public static void Run(object? taskHandler, string pipeName = DefaultPipeName, string? logPath = null, CancellationToken cancel = default)
        {
            var cad = new CadService();
            cad.Initialize();
            var routing = new RoutingService();
            routing.Initialize();
            var stopes = new StopeCache();
            // Without this call every stope query except the summary would throw from the cache's
            // initialization check.
            stopes.MarkInitialized();
            var game = new GameController(stopes, cad);
            var schedule = new ScheduleAdapter();
            // In standalone mode taskHandler is null and is passed on as it is, despite the
            // null-forgiving operator.
            schedule.SetSchedule(taskHandler!);

            // Logging is off unless a path is given; each line is cut to at most 1000 characters
            // plus a length note before it is appended.
            Action<string>? log = logPath is null ? null : line => FileLogger.AppendLine(logPath, FileLogger.TruncateMessage(line));
            using var pipe = new ActionPipe(pipeName, request => Dispatch(request, cad, routing, stopes, game, schedule), log);
            // Cancelling the token disposes the pipe; leaving this block drops the registration
            // before the pipe itself is disposed.
            using (cancel.Register(pipe.Dispose))
                pipe.Serve();
        }

        /// <summary>
        /// Whatever a service returns becomes the handler's result, and any exception thrown here,
        /// including the three explicit ones below, goes back to ActionPipe.
        /// </summary>
        private static object? Dispatch(ActionRequest request, CadService cad, RoutingService routing, StopeCache stopes,
            GameController game, ScheduleAdapter schedule)
        {
            var p = new ActionParams(request);
            switch (request.Action)
            {
                case "get_loads": return cad.GetLoads();
                case "get_routes": return cad.GetRoutes();
                case "get_stockpiles": return cad.GetStockpiles();
                case "get_label_pair": return cad.GetLabelPair();
                case "get_layer_labels": return cad.GetLayerLabels(p.Text("layer", null)!);
                case "get_dump_sites": return routing.GetDumpSites();
                case "plan_route": return routing.PlanRoute(p.Text("from"), p.Text("to"));
                case "get_road_segments": return routing.GetRoadSegments();
                case "get_node_ids": return routing.GetNodeIds();
                case "get_stope_bounds": return stopes.GetStopeBounds();
                case "get_stopes": return stopes.GetStopes();
                case "find_stopes_near": return stopes.FindStopesNear(p.Number("x"), p.Number("y"), p.Number("z"), p.Number("radius"));
                // Forces a regeneration first, whereas get_stope_summary reports whatever is
                // cached, which is empty before any stope query or refresh.
                case "refresh_stopes": stopes.RefreshCache(); return stopes.ComputeSummary();
                case "get_stope_summary": return stopes.ComputeSummary();
                case "start_game": return game.StartGame(p.Number("court_size", 100), p.Number("ball_speed", 5), p.Number("paddle_size", 20));
                case "stop_game": return game.StopGame();
                case "move_paddle": game.MovePlayerPaddle(p.Number("x"), p.Number("y")); return game.GetSnapshot();
                case "get_game_state": return game.GetSnapshot();
                case "get_schedule_summary": return schedule.GetSummary();
                // The casts truncate toward zero, so a limit of 2.9 becomes 2; an omitted limit or
                // offset defaults to 100 or 0.
                case "get_tasks": return schedule.GetTasks((int)p.Number("limit", 100), (int)p.Number("offset", 0), p.Text("filter", null));
                case "get_task": return schedule.GetTask(p.Text("task_id")) ?? throw new KeyNotFoundException("no task with id " + p.Text("task_id"));
                case "get_resources": return schedule.GetResources();
                case "get_dependencies": return schedule.GetDependencies(p.Text("task_id", null));
                case "update_fields":
                    // The fields parameter must be a JSON object; each property value stays a
                    // boxed JsonElement, keyed by its property name.
                    var fields = p.Need("fields").EnumerateObject().ToDictionary(f => f.Name, f => (object)f.Value);
                    return schedule.UpdateFields(p.Text("task_id"), fields);
                case "get_material_block": return schedule.GetMaterialBlock(p.Text("block_id")) ?? throw new FormatException("not a material block id: " + p.Text("block_id"));
                default: throw new NotSupportedException("unknown action: " + request.Action);
            }
        }
    }
}
