// Stand-in for the scheduler host's SDK (Pelmezo.Scheduler.API, .API.Contracts, .Engine): a plain in-memory
// schedule with only the members the bridge calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pelmezo.Scheduler.API.Contracts;
using Pelmezo.Scheduler.Engine;

namespace Pelmezo.Scheduler.API
{
    /// <summary>The schedule a scheduler process has open.</summary>
    public class Schedule
    {
        public Schedule(string path, DateTime targetStart) => (Path, TargetStart) = (path, targetStart);
        public string Path { get; }
        public DateTime TargetStart { get; }
        public List<ScheduleTask> Tasks { get; } = new();
        public List<Resource> Resources { get; } = new();
        public List<Dependency> Dependencies { get; } = new();
    }

    /// <summary>Read access to a schedule, and field updates on its tasks.</summary>
    public class ScheduleQuery
    {
        private readonly Schedule _schedule;
        public ScheduleQuery(Schedule schedule) => _schedule = schedule;
        public string FileName => System.IO.Path.GetFileName(_schedule.Path);
        public string? DirectoryName => System.IO.Path.GetDirectoryName(_schedule.Path);
        public DateTime TargetStart => _schedule.TargetStart;
        public IEnumerable<ITaskQuery> Tasks => _schedule.Tasks;
        public Resource[] Resources => _schedule.Resources.ToArray();
        public IEnumerable<IDependencyQuery> Dependencies => _schedule.Dependencies;

        /// <summary>Stores the values as the task's custom fields; false when no task has that id.</summary>
        public bool UpdateFieldValues(string taskId, Dictionary<string, object> values)
        {
            var task = _schedule.Tasks.FirstOrDefault(t => t.Id == taskId);
            if (task is null) return false;
            foreach (var pair in values) task.Fields[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Pelmezo.Scheduler.API.Contracts
{
    public interface ITaskQuery
    {
        string Id { get; }
        int UniqueId { get; }
        DateTime Start { get; }
        DateTime Finish { get; }
        TimeSpan Duration { get; }
        int DistributionCount { get; }
        object? GetCustomFieldValue(string name);
    }

    public interface IDependencyQuery
    {
        bool Deleted { get; }
        ITaskQuery From { get; }
        ITaskQuery To { get; }
        LinkType LinkType { get; }
        double Lag { get; }
        double PercentageOverlap { get; }
        string Layer { get; }
    }
}

namespace Pelmezo.Scheduler.Engine
{
    public enum LinkType { FinishToStart, StartToStart, FinishToFinish, StartToFinish }

    public class ScheduleTask : ITaskQuery
    {
        public ScheduleTask(string id, int uniqueId, DateTime start, DateTime finish, int distributionCount = 1)
            => (Id, UniqueId, Start, Finish, DistributionCount) = (id, uniqueId, start, finish, distributionCount);
        public string Id { get; }
        public int UniqueId { get; }
        public DateTime Start { get; }
        public DateTime Finish { get; }
        public TimeSpan Duration => Finish - Start;
        public int DistributionCount { get; }
        public Dictionary<string, object> Fields { get; } = new();
        public object? GetCustomFieldValue(string name) => Fields.TryGetValue(name, out var value) ? value : null;
    }

    public class Dependency : IDependencyQuery
    {
        public Dependency(ScheduleTask from, ScheduleTask to, LinkType linkType, double lag = 0, double percentageOverlap = 0, string layer = "")
            => (From, To, LinkType, Lag, PercentageOverlap, Layer) = (from, to, linkType, lag, percentageOverlap, layer);
        public bool Deleted { get; set; }
        public ITaskQuery From { get; }
        public ITaskQuery To { get; }
        public LinkType LinkType { get; }
        public double Lag { get; }
        public double PercentageOverlap { get; }
        public string Layer { get; }
    }

    public class Resource
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsPool { get; set; }
        public double MaxUnits { get; set; }
        public double Rate { get; set; }
        public string Description { get; set; } = "";
    }

    /// <summary>A material block's id, "MATERIAL-NUMBER" such as "ORE-0042"; any other form is refused.</summary>
    public class MaterialBlockId
    {
        public MaterialBlockId(string id)
        {
            if (id is null || !Regex.IsMatch(id, @"^[A-Za-z]+-\d+$"))
                throw new FormatException($"'{id}' is not a material block id (MATERIAL-NUMBER).");
        }
    }
}
