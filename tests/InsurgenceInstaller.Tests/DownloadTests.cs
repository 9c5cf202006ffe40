/*
 * Checks that ResumableDownloader resumes a cut-off transfer from its part file and that a missing
 * file fails without retries. FakeSite serves the bytes from memory. Each test gets its own
 * temporary folder, deleted on Dispose.
 */
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Logging;

namespace InsurgenceInstaller.Tests;

public sealed class DownloadTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeSite _site = new();
    /// <summary>
    /// The bytes are i * 7 kept to the low byte (i = 37 gives 259, stored as 3), so the content
    /// varies and a resume at the wrong offset changes what is compared at the end.
    /// </summary>
    private readonly byte[] _data = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    public void Dispose() => Directory.Delete(_dir, true);

    private ResumableDownloader Downloader() => new(_site.Client(), new InstallLog(null));

    [Fact]
    public async Task Cut_off_transfer_resumes_from_the_part_file()
    {
        _site.Files["/game.zip"] = _data;
        // FakeSite clears CutAfter after its first use, so only the first body stops short at
        // 100,000 bytes.
        _site.CutAfter = 100_000;
        string part = Path.Combine(_dir, "game.zip");
        var url = new Uri("http://site.test/game.zip");

        // The first call is stopped at its retry notice, as a player closing the installer would.
        using var stop = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Downloader().DownloadAsync(
            url, part, new SyncProgress<DownloadProgress>(p => { if (p.Notice is not null) stop.Cancel(); }), stop.Token));
        // The part file holds exactly the bytes received before the cut, and a ".json" file sits
        // beside it.
        Assert.Equal(100_000, new FileInfo(part).Length);
        Assert.True(File.Exists(part + ".json"));

        await Downloader().DownloadAsync(url, part, null, CancellationToken.None);

        // The resumed request must ask for a range starting at the part file's length.
        Assert.Equal(100_000, _site.Requests[^1].Headers.Range!.Ranges.Single().From);
        Assert.Equal(_data, File.ReadAllBytes(part));
    }

    [Fact]
    public async Task Missing_file_fails_at_once_without_retrying()
    {
        var error = await Assert.ThrowsAsync<InstallException>(() => Downloader().DownloadAsync(
            new Uri("http://site.test/gone.zip"), Path.Combine(_dir, "gone.zip"), null, CancellationToken.None));

        Assert.Contains("HTTP 404", error.Message);
        // One request in all shows the 404 was not retried.
        Assert.Single(_site.Requests);
    }
}
