/*
 * Defines data shapes for scheduling. TimedActivity stores Start, Finish and Duration as separate
 * values, and nothing here keeps them consistent; its CustomFields dictionary starts empty.
 * ScheduledBlock leaves ScheduledPeriod null until a period is assigned.
 */
using Pelmezo.Scheduler.Engine;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text.Json;

namespace Haulage
{
    public class TimedActivity
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public TimeSpan Duration { get; set; }
        public int UniqueId { get; set; }
        public int DistributionCount { get; set; }
        public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
    }

    public class ScheduledBlock
    {
        public string BlockId { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public double ScheduledVolume { get; set; }
        public DateTime? ScheduledPeriod { get; set; }
    }
}
