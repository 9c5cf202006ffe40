using System.IO.Compression;
using System.Text;
using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Logging;

namespace InsurgenceInstaller.Tests;

public sealed class ArchiveTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own folder, removed by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A stored (uncompressed) zip, so a test can find and flip an entry's bytes.</summary>
    internal static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach ((string name, string text) in entries)
            {
                using Stream entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }

        // Read only after the archive is disposed, which writes the central directory the zip
        // needs.
        return stream.ToArray();
    }

    private Task<ArchiveSummary> Extract(byte[] zip, List<ExtractionProgress>? reports = null, string outDir = "out")
    {
        string path = Path.Combine(_dir, "game.zip");
        File.WriteAllBytes(path, zip);
        IProgress<ExtractionProgress> progress = new SyncProgress<ExtractionProgress>(p => reports?.Add(p));
        return new GameArchiveExtractor(new InstallLog(null)).ExtractAsync(path, Path.Combine(_dir, outDir), progress, CancellationToken.None);
    }

    [Fact]
    public async Task Unpacks_without_the_top_folder_and_reports_progress()
    {
        byte[] zip = Zip(("Game/Game.exe", "exe"), ("Game/Data/a.txt", "hello"));
        var reports = new List<ExtractionProgress>();

        ArchiveSummary summary = await Extract(zip, reports);

        // 8 is the bytes of "exe" (3) and "hello" (5); 2 is the entry count.
        Assert.Equal(new ArchiveSummary("Game", 8, 2), summary);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "out", "Data", "a.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "out", "Game.exe")));
        Assert.Equal(1d, reports[^1].Fraction);
        Assert.Equal(summary, GameArchiveExtractor.Inspect(Path.Combine(_dir, "game.zip")));
    }

    [Fact]
    public async Task Unpacks_into_a_folder_given_with_a_trailing_separator()
    {
        await Extract(Zip(("Game/Game.exe", "exe")), outDir: "out" + Path.DirectorySeparatorChar);

        Assert.True(File.Exists(Path.Combine(_dir, "out", "Game.exe")));
    }

    [Fact]
    public async Task Damaged_entry_fails()
    {
        byte[] zip = Zip(("Game/Game.exe", "ORIGINAL-CONTENT"));
        int at = zip.AsSpan().IndexOf("ORIGINAL"u8);
        // Stored bytes sit raw in the zip; flipping 0x20 turns "O" into "o", so the entry's CRC no
        // longer matches.
        zip[at] ^= 0x20;

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Extract(zip));
        Assert.Contains("checksum mismatch", error.Message);
    }

    [Theory]
    [InlineData("Game/../../evil.txt")]
    [InlineData("/etc/evil.txt")]
    [InlineData("Game/what?.txt")]
    public async Task Names_that_leave_the_folder_or_Windows_cannot_hold_fail(string name)
    {
        // "?" is not allowed in a Windows file name, so that entry fails on any system.
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(Zip((name, "x"))));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }
}
