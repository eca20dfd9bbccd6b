namespace PipSetup;

/// <summary>One Pelmezo installation found on this PC, with the build of the
/// add-in in it, if any.</summary>
sealed record PelmezoInstall(string Folder, string Build, string Version, string PipBuild) {
    /// <summary>
    /// True for any non-null build string, including an empty one.
    /// </summary>
    public bool HasPip => PipBuild != null;
}
