using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Hashing;
using InsurgenceInstaller.Logging;

namespace InsurgenceInstaller.Archive;

public sealed partial class GameArchiveExtractor {
    private readonly InstallLog _log;

    public GameArchiveExtractor(InstallLog log) {
        _log = log;
        ProgressInterval = TimeSpan.FromMilliseconds(200);
    }

    public TimeSpan ProgressInterval { get; }

    public static ArchiveSummary Inspect(string zipPath) {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        return Plan(archive).Summary;
    }

    public Task<ArchiveSummary> ExtractAsync(string zipPath, string destination, IProgress<ExtractionProgress>? progress, CancellationToken cancellationToken) {
        return Task.Run(() => Extract(zipPath, destination, progress, cancellationToken), cancellationToken);
    }

    private ArchiveSummary Extract(
        string zipPath,
        string destination,
        IProgress<ExtractionProgress>? progress,
        CancellationToken cancellationToken) {
        // Resolving once here gives ResolveInside a normalised root, so the prefix comparison
        // works on full paths rather than whatever form the caller passed.
        string root = Path.GetFullPath(destination);
        Directory.CreateDirectory(root);

        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        (ArchiveSummary summary, List<(ZipArchiveEntry Entry, string Relative)> entries) = Plan(archive);

        _log.Info($"Extracting {summary.FileCount} files ({summary.TotalBytes} bytes) to {root}{(summary.StrippedRoot is null ? "" : ", dropping the top-level folder '" + summary.StrippedRoot + "'")}");

        Stopwatch stopwatch = Stopwatch.StartNew();
        TimeSpan? lastReport = null;
        long written = 0;

        byte[] buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        Crc32 crc = new();

        try {
            foreach ((ZipArchiveEntry entry, string relative) in entries) {
                cancellationToken.ThrowIfCancellationRequested();

                // Resolved before the folder check so directory entries are held to the same
                // containment rule as files.
                string targetPath = ResolveInside(root, relative);

                if (relative.EndsWith('/')) {
                    Directory.CreateDirectory(targetPath);
                    continue;
                }

                // Zips may list a file without its parent folder entry, so the parent is created
                // for every file.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

                // One Crc32 instance is reused across entries; resetting is what keeps one file's
                // checksum from leaking into the next.
                crc.Reset();
                using (Stream input = entry.Open())
                using (FileStream output = new(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.SequentialScan)) {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        cancellationToken.ThrowIfCancellationRequested();

                        output.Write(buffer, 0, read);
                        crc.Append(buffer.AsSpan(0, read));
                        written += read;

                        // The first chunk always reports, then at most one report per
                        // ProgressInterval, e.g. every 200 ms, however small the chunks are.
                        if (lastReport is null || stopwatch.Elapsed - lastReport.Value >= ProgressInterval) {
                            lastReport = stopwatch.Elapsed;
                            progress?.Report(new ExtractionProgress(written, summary.TotalBytes, relative));
                        }
                    }
                }

                // Every file carries a CRC-32 of its contents. Checking it as we go is how we
                // find out the download was cut off or flipped bits - the unzipper should not
                // have to be trusted to discover that by itself.
                if (crc.GetCurrentHashAsUInt32() != entry.Crc32) {
                    throw new InvalidDataException($"'{entry.FullName}' is damaged (checksum mismatch). The download is probably corrupt.");
                }

                File.SetLastWriteTime(targetPath, entry.LastWriteTime.DateTime);
            }
        } finally {
            // The rented array may be larger than requested; Read is given buffer.Length, so all
            // of it gets used.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // A final report with an empty name lets listeners see the finished total even when the
        // last throttled report was skipped.
        progress?.Report(new ExtractionProgress(written, summary.TotalBytes, ""));
        return summary;
    }

    private static (ArchiveSummary Summary, List<(ZipArchiveEntry Entry, string Relative)> Entries) Plan(ZipArchive archive) {
        List<(ZipArchiveEntry Entry, string Relative)> names = new(archive.Entries.Count);

        foreach (ZipArchiveEntry entry in archive.Entries) {
            string name = entry.FullName.Replace('\\', '/');
            // Empty names and a bare slash have no path to write and would make CommonRoot see an
            // entry at the archive root.
            if (name.Length == 0 || name == "/") {
                continue;
            }

            Validate(name);
            names.Add((entry, name));
        }

        // Computed over every entry, folders included, so a stray top-level file or second folder
        // cancels stripping.
        string? root = CommonRoot(names.Select(n => n.Relative));
        string prefix = root is null ? "" : root + "/";

        List<(ZipArchiveEntry Entry, string Relative)> writable = new(names.Count);
        long total = 0;
        int files = 0;

        foreach ((ZipArchiveEntry entry, string relative) in names) {
            // Anything no longer than the prefix is the root folder entry itself, for example
            // "Game/" with prefix "Game/", and becomes empty.
            string stripped = relative.Length <= prefix.Length
                ? ""
                : relative[prefix.Length..];

            // The folder entry that was stripped carries nothing beyond its own name.
            if (stripped.Length == 0) {
                continue;
            }

            writable.Add((entry, stripped));

            if (!stripped.EndsWith('/')) {
                // Only file entries count toward TotalBytes, so progress totals match the bytes
                // written by the copy loop.
                total += entry.Length;
                files++;
            }
        }

        return (new ArchiveSummary(root, total, files), writable);
    }

    /// <summary>
    /// The single top-level folder every entry lives under, or null if there isn't one - either
    /// because some entries sit at the archive root, or because there are several top-level
    /// folders. Stripping the folder is exactly what puts the game's own files where the game
    /// expects to find them, and refusing when there are two keeps us from guessing.
    /// </summary>
    private static string? CommonRoot(IEnumerable<string> names) {
        string? root = null;
        bool anyNested = false;

        foreach (string name in names) {
            int slash = name.IndexOf('/');
            string head = slash < 0 ? name : name[..slash];

            // A name with no slash is a file at the archive root, so there is no shared folder.
            if (slash < 0) {
                return null;
            }

            // A lone "Game/" entry with nothing under it is not nested; an archive holding only
            // that folder is left unstripped.
            if (slash < name.Length - 1) {
                anyNested = true;
            }

            if (root is null) {
                root = head;
            } else if (!string.Equals(root, head, StringComparison.Ordinal)) {
                return null;
            }
        }

        return anyNested ? root : null;
    }

    /// <summary>
    /// The last line of defence. ZipArchive already refuses most escapes, but older .NET versions
    /// let `..` entries walk outside the target, and this installer runs elevated. Nothing gets a
    /// second chance at that.
    /// </summary>
    private static string ResolveInside(string destinationRoot, string relativePath) {
        string resolved = Path.GetFullPath(Path.Combine(destinationRoot, relativePath.TrimEnd('/')));

        // The separator is appended so a sibling such as "C:\GameX" does not pass as being inside
        // "C:\Game", unless the root already ends in one, as "C:\" does; the comparison ignores
        // case as Windows paths do.
        string prefix = Path.EndsInDirectorySeparator(destinationRoot) ? destinationRoot : destinationRoot + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && resolved != destinationRoot) {
            throw new InvalidDataException($"The archive tries to write outside the install folder: '{relativePath}'");
        }

        return resolved;
    }

    private static readonly char[] ForbiddenInNames = ['<', '>', ':', '"', '|', '?', '*'];
}
