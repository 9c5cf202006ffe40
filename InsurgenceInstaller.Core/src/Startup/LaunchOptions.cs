namespace InsurgenceInstaller.Startup;

/// <summary>
/// What the command line asked for: `/uninstall`, `/dir=&lt;folder&gt;` and `/manifest=&lt;url&gt;`.
/// TargetDir is the install to remove, filled in by Program from the uninstall entry.
/// </summary>
public sealed record LaunchOptions(LaunchMode Mode, string? TargetDir, string? InstallDir, string? ManifestSource)
{
    public static LaunchOptions Parse(IEnumerable<string> args)
    {
        var options = new LaunchOptions(LaunchMode.Install, null, null, null);
        foreach (string arg in args)
        {
            if (arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                options = options with { Mode = LaunchMode.Uninstall };
            }
            else if (ValueOf(arg, "/dir=") is { } dir)
            {
                options = options with { InstallDir = dir };
            }
            else if (ValueOf(arg, "/manifest=") is { } manifest)
            {
                options = options with { ManifestSource = manifest };
            }
        }

        return options;
    }

    private static string? ValueOf(string arg, string prefix) =>
        arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && arg.Length > prefix.Length ? arg[prefix.Length..] : null;
}
