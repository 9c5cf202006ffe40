using System.Text.Json.Serialization;

namespace InsurgenceInstaller.Releases;

/// <summary>One entry of the release list, a JSON array of { "version": "1.2", "url": "https://.../game.zip" }.</summary>
public sealed record ReleaseEntry(string? Version, string? Url);

/// <summary>The release the wizard will install.</summary>
public sealed record SelectedRelease(string Version, Uri DownloadUrl);

public static class DefaultRelease
{
    /// <summary>Built in, so the installer still works when the release list can't be read.</summary>
    public static SelectedRelease Value { get; } = new("1.0", new Uri("https://game-site.example/releases/PokemonInsurgence-1.0.zip"));
}

public static class ReleaseSelector
{
    /// <summary>
    /// The newest entry this installer can set up: a version that parses and an absolute http(s)
    /// URL to a zip. Entries it can't use are skipped rather than failing the whole list.
    /// </summary>
    public static SelectedRelease? Select(IReadOnlyList<ReleaseEntry> entries)
    {
        SelectedRelease? newest = null;
        Version? newestVersion = null;
        foreach (ReleaseEntry entry in entries)
        {
            if (Version.TryParse(entry.Version, out Version? version)
                && Uri.TryCreate(entry.Url, UriKind.Absolute, out Uri? url)
                && url.Scheme is "http" or "https"
                && url.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && (newestVersion is null || version > newestVersion))
            {
                newest = new SelectedRelease(entry.Version!.Trim(), url);
                newestVersion = version;
            }
        }

        return newest;
    }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(List<ReleaseEntry>))]
internal sealed partial class ReleaseJsonContext : JsonSerializerContext;
