// Stand-in for the scheduler process that hosts the bridge: it builds a small schedule in code and
// runs the bridge with it as the task handler. SchedulerHost.exe [pipe name] [log path]
using System;
using Pelmezo.Scheduler.API;
using Pelmezo.Scheduler.Engine;

static class SchedulerHost
{
    static void Main(string[] args)
    {
        var day = new DateTime(2025, 1, 6);
        var schedule = new Schedule("/mine/plans/north-pit.sched", day);
        var tasks = new[]
        {
            new ScheduleTask("T1", 1, day, day.AddDays(3)) { Fields = { ["Name"] = "Strip overburden" } },
            new ScheduleTask("T2", 2, day.AddDays(3), day.AddDays(8), 2) { Fields = { ["Name"] = "Drill bench 120" } },
            new ScheduleTask("T3", 3, day.AddDays(8), day.AddDays(10)) { Fields = { ["Name"] = "Haul ore to ROM" } },
        };
        schedule.Tasks.AddRange(tasks);
        schedule.Resources.Add(new Resource { Id = "R1", Name = "Excavator fleet", IsPool = true, MaxUnits = 3, Rate = 850, Description = "Face loading" });
        schedule.Resources.Add(new Resource { Id = "R2", Name = "Drill rig", MaxUnits = 1, Rate = 420, Description = "Production drilling" });
        schedule.Dependencies.Add(new Dependency(tasks[0], tasks[1], LinkType.FinishToStart));
        schedule.Dependencies.Add(new Dependency(tasks[1], tasks[2], LinkType.StartToStart, lag: 2, percentageOverlap: 25, layer: "Bench 120"));
        Haulage.Program.Run(schedule, args.Length > 0 ? args[0] : Haulage.Program.DefaultPipeName, args.Length > 1 ? args[1] : null);
    }
}
