/*
 * Immutable records describing an archive summary and extraction progress.
 */
namespace InsurgenceInstaller.Archive;

public sealed record ArchiveSummary(string? StrippedRoot, long TotalBytes, int FileCount);

public sealed record ExtractionProgress(long BytesWritten, long TotalBytes, string CurrentEntry)
{
    /// <summary>
    /// A total of zero or less counts as done; 50 of 200 bytes gives 0.25.
    /// </summary>
    public double Fraction => TotalBytes <= 0 ? 1d : Math.Min(1d, (double)BytesWritten / TotalBytes);
}
