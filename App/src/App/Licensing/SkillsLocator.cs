using System;
using System.IO;
using Localization;

namespace App.Licensing;

/// <summary>
/// Where the planning-judgement skills live on this machine, in the form the tool
/// places in its final prompt.
///
/// Resolved once, at first use, and in this order:
///   1. A path named by an environment variable.
///   2. The skills folder in the add-in's own folder or one of its ancestors, or in
///      a direct subfolder of either.
///   3. A folder under the user's profile.
///
/// Null until one of those is found, and a message takes its place in the prompt.
/// </summary>
internal static class SkillsLocator
{
    private const string RelativeSkills = @"claude-plugin\pelmezo-stope-design\skills";
    private const int MaxLevelsUp = 7; // far beyond any real checkout

    // Absence here is a legitimate way to run, recorded once and reported in the prompt.
    public static readonly string? SkillsRoot = FindSkillsRoot();

    /// <summary>
    /// A line for the prompt: a path the model may read when one is available, and a
    /// statement that it is not otherwise.
    /// </summary>
    public static string GetSkillPath(string slug) =>
        SkillsRoot is not null
            ? StringTable.GetText366() + Path.Combine(SkillsRoot, slug, StringTable.GetText367()).Replace('\\', '/') + StringTable.GetText242()
            : StringTable.GetText368();

    /// <summary>
    /// The skills folder, or a description of it when none was found.
    /// </summary>
    public static string GetSkillsRoot() =>
        SkillsRoot ?? StringTable.GetText369();

    private static string? FindSkillsRoot()
    {
        try
        {
            var over = Environment.GetEnvironmentVariable(StringTable.GetText370());
            // The override is used only if the folder exists. A stale setting falls through to the
            // search below rather than to nothing.
            if (!string.IsNullOrWhiteSpace(over) && Directory.Exists(over))
                return Path.GetFullPath(over);

            // An assembly loaded from bytes has an empty Location. In that case the search starts
            // from the application's base folder.
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(SkillsLocator).Assembly.Location) ?? AppContext.BaseDirectory);
            // Each level checks the folder itself, then each of its direct subfolders. The first
            // match, nearest the add-in, wins.
            for (var level = 0; dir is not null && level < MaxLevelsUp; level++, dir = dir.Parent)
            {
                var nested = Path.Combine(dir.FullName, StringTable.GetText371());
                if (Directory.Exists(nested))
                    return nested;
                // A folder that cannot be listed ends only the subfolder scan at that level. The
                // climb continues to its parent.
                try
                {
                    foreach (var sub in dir.EnumerateDirectories())
                    {
                        var alt = Path.Combine(sub.FullName, StringTable.GetText371());
                        if (Directory.Exists(alt))
                            return alt;
                    }
                }
                catch
                {
                    // a folder that cannot be listed is skipped
                }
            }

            var beside = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.GetText372(), StringTable.GetText373());
            // The profile location is accepted only when it holds the expected marker entry, not
            // merely when the folder exists.
            if (Directory.Exists(Path.Combine(beside, StringTable.GetText374())))
                return beside;
        }
        catch
        {
            // no usable filesystem or profile — reported the same way as not found
        }
        return null;
    }
}
