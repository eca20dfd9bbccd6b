/*
 * Gives read and update access to a Pelmezo Scheduler Schedule once SetSchedule has wrapped it in
 * a ScheduleQuery. Every public method calls EnsureInitialized first and throws until a Schedule
 * has been set. Reads project tasks, resources and dependencies into TimedActivity and the Records
 * types, mostly as lazy sequences. UpdateFields turns JSON-typed values into plain values before
 * handing them over. Failures inside UpdateFields and GetMaterialBlock become false or null
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Pelmezo.Scheduler.API;
using Pelmezo.Scheduler.API.Contracts;
using Pelmezo.Scheduler.Engine;

namespace Haulage
{
    public class ScheduleAdapter
    {
        /// <summary>
        /// Non-null whenever _isInitialized is true.
        /// </summary>
        private ScheduleQuery? _scheduleQuery;
        /// <summary>
        /// Goes true once and is never reset.
        /// </summary>
        private bool _isInitialized = false;

        public ScheduleAdapter()
        {
        }

        /// <summary>
        /// An argument that is not a Schedule is ignored without error, and any earlier schedule
        /// stays in place.
        /// </summary>
        public void SetSchedule(object taskHandler)
        {
            if (taskHandler is Schedule schedule)
            {
                _scheduleQuery = new ScheduleQuery(schedule);
                _isInitialized = true;
            }
        }

        public ScheduleSummary GetSummary()
        {
            EnsureInitialized();

            // Tasks and Dependencies are counted by enumeration; Resources is an array and uses
            // Length.
            return new ScheduleSummary
            {
                FileName = _scheduleQuery?.FileName ?? string.Empty,
                DirectoryName = _scheduleQuery?.DirectoryName ?? string.Empty,
                TargetStart = _scheduleQuery?.TargetStart,
                TotalTasks = _scheduleQuery?.Tasks?.Count() ?? 0,
                TotalResources = _scheduleQuery?.Resources?.Length ?? 0,
                TotalDependencies = _scheduleQuery?.Dependencies?.Count() ?? 0
            };
        }

        /// <summary>
        /// The filter is applied before paging, so offset counts matching tasks only. For example,
        /// 250 matches with offset 200 and limit 100 yield 50 tasks. The result is lazy and
        /// re-reads the schedule each time it is enumerated.
        /// </summary>
        public IEnumerable<TimedActivity> GetTasks(int limit = 100, int offset = 0, string? filter = null)
        {
            EnsureInitialized();

            var tasks = _scheduleQuery?.Tasks ?? Enumerable.Empty<ITaskQuery>();

            if (!string.IsNullOrEmpty(filter))
            {
                // Case-insensitive substring match on the name GetTaskName resolves.
                tasks = tasks.Where(t => GetTaskName(t).Contains(filter, StringComparison.OrdinalIgnoreCase));
            }

            return tasks
                .Skip(offset)
                .Take(limit)
                .Select(t => CreateTaskInfo(t));
        }

        public TimedActivity? GetTask(string taskId)
        {
            EnsureInitialized();

            // The first task whose Id matches exactly, with case counting; null when none matches.
            var task = _scheduleQuery?.Tasks?.FirstOrDefault(t => t.Id == taskId);
            return task != null ? CreateTaskInfo(task) : null;
        }

        public IEnumerable<ResourceRecord> GetResources()
        {
            EnsureInitialized();

            return _scheduleQuery?.Resources?.Select(r => new ResourceRecord
            {
                Id = r.Id,
                Name = r.Name,
                IsPool = r.IsPool,
                MaxUnits = r.MaxUnits,
                Rate = r.Rate,
                Description = r.Description
            }) ?? Enumerable.Empty<ResourceRecord>();
        }

        public IEnumerable<DependencyRecord> GetDependencies(string? taskId = null)
        {
            EnsureInitialized();

            // Links marked Deleted are dropped before any other step.
            var dependencies = _scheduleQuery?.Dependencies?.Where(d => !d.Deleted) ?? Enumerable.Empty<IDependencyQuery>();

            if (!string.IsNullOrEmpty(taskId))
            {
                // Keeps links that touch the task at either end.
                dependencies = dependencies.Where(d => d.From.Id == taskId || d.To.Id == taskId);
            }

            // A link from A to B gets the id "A-B", and an absent end leaves its side empty, as in
            // "-B".
            return dependencies.Select(d => new DependencyRecord
            {
                Id = $"{d.From?.Id ?? ""}-{d.To?.Id ?? ""}",
                FromTaskId = d.From?.Id ?? string.Empty,
                ToTaskId = d.To?.Id ?? string.Empty,
                LinkType = d.LinkType.ToString(),
                Lag = d.Lag,
                PercentageOverlap = d.PercentageOverlap,
                Layer = d.Layer
            });
        }

        /// <summary>
        /// Updates custom field values for a task using UpdateFieldValues protocol.
        /// </summary>
        public bool UpdateFields(string taskId, Dictionary<string, object> fieldValues)
        {
            // Called outside the try block, so an uninitialized adapter throws instead of
            // returning false.
            EnsureInitialized();

            try
            {
                // Convert JsonElement values to proper types
                var convertedValues = new Dictionary<string, object>();
                foreach (var kvp in fieldValues)
                {
                    // Strings stay strings, numbers become double (3 becomes 3.0), and true and
                    // false become bools. Objects, arrays and JSON null become their raw text, so
                    // null becomes "null". Non-JSON values pass through unchanged, and a null
                    // value becomes an empty string.
                    object value = kvp.Value is JsonElement jsonElement
                        ? jsonElement.ValueKind switch
                        {
                            JsonValueKind.String => jsonElement.GetString() ?? string.Empty,
                            JsonValueKind.Number => jsonElement.GetDouble(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => jsonElement.GetRawText()
                        }
                        : kvp.Value ?? string.Empty;

                    convertedValues[kvp.Key] = value;
                }

                // Any exception from the conversion or the update makes the method return false.
                return _scheduleQuery?.UpdateFieldValues(taskId, convertedValues) ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Validates a material block ID and returns an empty block record for it.
        /// </summary>
        public ScheduledBlock? GetMaterialBlock(string blockId)
        {
            // Also called outside the try block, so this throws when the adapter is uninitialized.
            EnsureInitialized();
            try
            {
                // The MaterialBlockId constructor validates and parses the block ID format
                _ = new MaterialBlockId(blockId);

                // The schedule is not consulted; material is empty, volume 0 and period null for
                // every valid id.
                return new ScheduledBlock
                {
                    BlockId = blockId,
                    Material = string.Empty,
                    ScheduledVolume = 0,
                    ScheduledPeriod = null
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("LiveSchedulerBridge not initialized. Task handler must be passed to Initialize().");
            }
        }

        /// <summary>
        /// Uses the custom field "Name", and falls back to the Id when that field is null or
        /// reading it throws.
        /// </summary>
        private static string GetTaskName(ITaskQuery task)
        {
            try
            {
                // Try to get a name from custom fields
                return task.GetCustomFieldValue("Name")?.ToString() ?? task.Id;
            }
            catch
            {
                return task.Id;
            }
        }

        private static TimedActivity CreateTaskInfo(ITaskQuery task)
        {
            var info = new TimedActivity
            {
                Id = task.Id,
                Name = GetTaskName(task),
                Start = task.Start,
                Finish = task.Finish,
                Duration = task.Duration,
                UniqueId = task.UniqueId,
                DistributionCount = task.DistributionCount
            };

            try
            {
                // Always an empty dictionary; the task's custom field values are not copied in.
                info.CustomFields = new Dictionary<string, object?>();
            }
            catch { }

            return info;
        }
    }
}
