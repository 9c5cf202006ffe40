/*
 * Checks that ReleaseManifest reads a release list from FakeSite and returns null when it cannot,
 * that ReleaseSelector picks the newest usable entry, and that ProbeSizeAsync gets the size from
 * the server. Each Manifest call builds a new manifest on a fresh client.
 */
using System.Text;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Releases;

namespace InsurgenceInstaller.Tests;

public sealed class ReleaseTests
{
    private readonly FakeSite _site = new();

    private ReleaseManifest Manifest() => new(_site.Client(), new InstallLog(null));

    [Fact]
    public async Task Newest_usable_release_is_chosen_from_the_list()
    {
        // "1.10" must beat "1.9", so versions are compared as numbers, not text. The higher 9.0,
        // 8.0 and 7.0 entries (ftp, .exe and relative URLs), "latest" and the entry with no
        // version must all be passed over.
        _site.Files["/releases.json"] = Encoding.UTF8.GetBytes("""
            [
              { "version": "1.9", "url": "https://site.test/r19.zip" },
              { "version": "1.10", "url": "https://site.test/r110.zip" },
              { "version": "9.0", "url": "ftp://site.test/r90.zip" },
              { "version": "8.0", "url": "https://site.test/setup.exe" },
              { "version": "7.0", "url": "/relative.zip" },
              { "version": "latest", "url": "https://site.test/latest.zip" },
              { "url": "https://site.test/none.zip" }
            ]
            """);

        IReadOnlyList<ReleaseEntry>? entries = await Manifest().LoadAsync("http://site.test/releases.json", CancellationToken.None);

        Assert.Equal(new SelectedRelease("1.10", new Uri("https://site.test/r110.zip")), ReleaseSelector.Select(entries!));
        // With the first two entries skipped, no usable entry remains, so Select returns null.
        Assert.Null(ReleaseSelector.Select(entries!.Skip(2).ToList()));
    }

    [Fact]
    public async Task Unreadable_list_gives_null()
    {
        _site.Files["/broken.json"] = Encoding.UTF8.GetBytes("{ not json");

        // Bad JSON, a 404 and a string that is not a URL each give null instead of an exception.
        Assert.Null(await Manifest().LoadAsync("http://site.test/broken.json", CancellationToken.None));
        Assert.Null(await Manifest().LoadAsync("http://site.test/missing.json", CancellationToken.None));
        Assert.Null(await Manifest().LoadAsync("not a url", CancellationToken.None));
    }

    [Fact]
    public async Task Size_comes_from_the_server_or_is_unknown()
    {
        _site.Files["/game.zip"] = new byte[1234];

        // FakeSite sets Content-Length to the file's length, 1234 here, and a 404 gives null.
        Assert.Equal(1234, await Manifest().ProbeSizeAsync(new Uri("http://site.test/game.zip"), CancellationToken.None));
        Assert.Null(await Manifest().ProbeSizeAsync(new Uri("http://site.test/gone.zip"), CancellationToken.None));
    }
}
