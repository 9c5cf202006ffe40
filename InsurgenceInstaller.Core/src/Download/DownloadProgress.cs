namespace InsurgenceInstaller.Download;

/// <summary>Bytes so far, the total when the server said, or a notice such as a retry message.</summary>
public sealed record DownloadProgress(long BytesReceived, long? TotalBytes, string? Notice = null);

/// <summary>
/// Throttles byte reports the way GameArchiveExtractor does: the first passes, then at most one
/// per interval, and the final one always. Notices pass at once.
/// </summary>
public sealed class ProgressTracker
{
    private readonly IProgress<DownloadProgress>? _progress;
    private readonly TimeSpan _interval;
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    private TimeSpan? _lastReport;

    public ProgressTracker(IProgress<DownloadProgress>? progress, TimeSpan interval)
    {
        _progress = progress;
        _interval = interval;
    }

    public void Report(long received, long? total, bool final = false)
    {
        if (!final && _lastReport is { } last && _stopwatch.Elapsed - last < _interval)
        {
            return;
        }

        _lastReport = _stopwatch.Elapsed;
        _progress?.Report(new DownloadProgress(received, total));
    }

    public void ReportNotice(string notice) => _progress?.Report(new DownloadProgress(0, null, notice));
}
