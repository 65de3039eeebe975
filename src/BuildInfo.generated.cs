/// <summary>
/// Holds the version string that the uninstall registry entry reports.
/// </summary>
internal static class BuildInfo
{
    public const string Version = "0.1.35";
}
