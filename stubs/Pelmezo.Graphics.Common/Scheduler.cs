// Stand-in for the in-process scheduler of the CAD host's SDK (Pelmezo.InteractiveScheduler): a scheduler control
// holding its project, settings and activity types, with only the members the add-in calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Pelmezo.InteractiveScheduler.ActivityTypes;
using Pelmezo.InteractiveScheduler.Objects;

namespace Pelmezo.InteractiveScheduler
{
    /// <summary>The scheduler's panel in the host's window, tied to one drawing.</summary>
    public class MainControl : Control
    {
        public Pelmezo.Graphics.Application? App { get; set; }
        public AppScheduler? AppScheduler { get; set; }
    }

    public class AppScheduler
    {
        public Settings Settings { get; } = new();
        public Scheduler Scheduler { get; } = new();
        public Project? Project { get; set; }
    }

    public class Scheduler
    {
        public Tunnels Tunnels { get; } = new();
        public Solids Solids { get; } = new();
    }

    /// <summary>
    /// The project's settings. Each validation fails, with LastError set, when the settings name a field that
    /// is not among Fields or a rate unit that is not among RateUnits.
    /// </summary>
    public class Settings
    {
        private static readonly Regex RateUnit = new(@"\$/(.+?)_EX");

        public List<string> Fields { get; } = new();
        public List<string> RateUnits { get; } = new();
        public List<InterrogationField> InterrogationFields { get; } = new();
        public string Interrogation_DefaultDensityField { get; set; } = "";
        public List<DerivedTask> DerivedTasks { get; } = new();
        public string? LastError { get; private set; }

        public bool Validate_Data(Pelmezo.Graphics.Application app) =>
            Check(app.Layers.Any(l => l.IsLoaded && l.Entities.Any(f => !f.Deleted)), "the drawing holds no figures");

        public bool Validate_Attributes(Pelmezo.Graphics.Application app, AppScheduler scheduler, bool prompt, bool fix) =>
            Fields.All(f => Check(app.Layers.Any(l => l.Attributes.Any(a => a.Name == f)), $"field {f} is not an attribute of the drawing"));

        public bool Validate_FieldBuilder(Pelmezo.Graphics.Application app, Scheduler scheduler) =>
            Defined(Interrogation_DefaultDensityField);

        public bool Validate_InterrogationFields(Pelmezo.Graphics.Application app, Scheduler scheduler, bool prompt, bool fix) =>
            InterrogationFields.All(f => Defined(f.FieldName));

        public bool Validate_DerivedTasks(Pelmezo.Graphics.Application app, Scheduler scheduler, bool prompt) =>
            DerivedTasks.All(t => Rated(t.Rate) && Rated(t.ResourceRate) && t.Fields.All(f => Defined(f.FieldNamePropertyName)));

        public bool Validate_All(Pelmezo.Graphics.Application app, AppScheduler scheduler, bool data, bool attributes, bool prompt, bool fix) =>
            new[]
            {
                Validate_Data(app), Validate_Attributes(app, scheduler, prompt, fix), Validate_FieldBuilder(app, scheduler.Scheduler),
                Validate_InterrogationFields(app, scheduler.Scheduler, prompt, fix), Validate_DerivedTasks(app, scheduler.Scheduler, prompt),
            }.All(ok => ok);

        private bool Defined(string field) => Check(Fields.Contains(field), $"field {field} is not defined");

        private bool Rated(string rate)
        {
            var unit = RateUnit.Match(rate ?? "");
            return !unit.Success || Check(RateUnits.Contains(unit.Groups[1].Value), $"rate unit {unit.Groups[1].Value} is not defined");
        }

        private bool Check(bool ok, string error)
        {
            if (!ok) LastError = error;
            return ok;
        }
    }
}

namespace Pelmezo.InteractiveScheduler.Objects
{
    public class Project
    {
        public string FileName { get; set; } = "";
    }

    public class InterrogationField
    {
        public string FieldName { get; set; } = "";
    }

    public class DerivedTask
    {
        public string Name { get; set; } = "";
        public string Rate { get; set; } = "";
        public string ResourceRate { get; set; } = "";
        public List<DerivedField> Fields { get; } = new();
    }

    public class DerivedField
    {
        public string FieldNamePropertyName { get; set; } = "";
    }
}

namespace Pelmezo.InteractiveScheduler.ActivityTypes
{
    public class ActivityType
    {
        public string Description { get; set; } = "";
        public string DefaultRate { get; set; } = "";
    }

    public class Tunnels : List<ActivityType> { }

    public class Solids : List<ActivityType> { }
}
