/*
 * Mutable data holders with no behavior. ScheduleAdapter fills ScheduleSummary, ResourceRecord and
 * DependencyRecord. String properties start empty and lists start as new lists, so readers only
 * need null checks on the nullable numbers and dates, where null marks an absent value.
 */
using System;
using System.Collections.Generic;

namespace Haulage
{
    /// <summary>An axis-aligned box in court or mine coordinates.</summary>
    public class BoundingBox
    {
        /// <summary>
        /// Leaves both corners as a default-constructed Vector3.
        /// </summary>
        public BoundingBox() { }
        public BoundingBox(Vector3 min, Vector3 max) => (Min, Max) = (min, max);
        public Vector3 Min { get; set; } = new Vector3();
        public Vector3 Max { get; set; } = new Vector3();
    }

    public class Waypoint
    {
        public int Order { get; set; }
        /// <summary>
        /// Each coordinate is null when unknown, independently of the other two.
        /// </summary>
        public double? Easting { get; set; }
        public double? Northing { get; set; }
        public double? Elevation { get; set; }
        public string NodeType { get; set; } = string.Empty;
    }

    public class Route
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string StartPoint { get; set; } = string.Empty;
        public string EndPoint { get; set; } = string.Empty;
        public double? Distance { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so a route with no waypoints can still be enumerated.
        /// </summary>
        public List<Waypoint> Waypoints { get; set; } = new List<Waypoint>();
    }

    public class Stockpile
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double? Easting { get; set; }
        public double? Northing { get; set; }
        public double? Elevation { get; set; }
        public double? Capacity { get; set; }
    }

    /// <summary>
    /// Positional records, so two labels with equal components compare equal.
    /// </summary>
    public record LabelPair<T1, T2>(T1 First, T2 Second);

    public record LayerLabel<T1, T2, T3>(T1 First, T2 Second, T3 Layer);

    public class ScheduleSummary
    {
        public string FileName { get; set; } = string.Empty;
        public string DirectoryName { get; set; } = string.Empty;
        public DateTime? TargetStart { get; set; }
        /// <summary>
        /// The task count is 0 when the schedule exposes no tasks.
        /// </summary>
        public int TotalTasks { get; set; }
        public int TotalResources { get; set; }
        /// <summary>
        /// This count includes dependencies marked Deleted, unlike ScheduleAdapter.GetDependencies.
        /// </summary>
        public int TotalDependencies { get; set; }
    }

    public class ResourceRecord
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsPool { get; set; }
        public double MaxUnits { get; set; }
        public double Rate { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public class DependencyRecord
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// FromTaskId and ToTaskId are empty strings when that end of the link is absent.
        /// </summary>
        public string FromTaskId { get; set; } = string.Empty;
        public string ToTaskId { get; set; } = string.Empty;
        public string LinkType { get; set; } = string.Empty;
        public double Lag { get; set; }
        public double PercentageOverlap { get; set; }
        public string Layer { get; set; } = string.Empty;
    }
}
