using InsurgenceInstaller.Logging;

namespace InsurgenceInstaller.Download;

/// <summary>
/// Streams a file to disk with byte-range resume, retry with exponential backoff, and
/// stall detection. A single dropped connection must not throw away everything downloaded
/// so far, and a stalled connection must not hang the installer.
/// </summary>
public sealed class ResumableDownloader
{
    private readonly HttpClient _http;
    private readonly InstallLog _log;

    public ResumableDownloader(HttpClient http, InstallLog log)
    {
        _http = http;
        _log = log;
        MaxAttempts = 10;
        StallTimeout = TimeSpan.FromSeconds(30);
        ProgressInterval = TimeSpan.FromMilliseconds(200);
        // Attempt n waits 2^n seconds, capped at 30: 2, 4, 8, 16, then 30 from attempt 5 on.
        // Capping the shift at 5 keeps it from overflowing on large attempt numbers.
        Backoff = attempt => TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt, 5)));
    }

    public int MaxAttempts { get; }
    public TimeSpan StallTimeout { get; }
    public TimeSpan ProgressInterval { get; }
    public Func<int, TimeSpan> Backoff { get; }

    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="partPath"/>. The file is complete
    /// once this returns; on failure it is resumable by calling again with the same arguments.
    /// </summary>
    public async Task DownloadAsync(
        Uri url,
        string partPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
        var tracker = new ProgressTracker(progress, ProgressInterval);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await RunAttemptAsync(url, partPath, tracker, cancellationToken);
                return;
            }
            catch (Exception ex) when (IsRetryable(ex, cancellationToken) && attempt < MaxAttempts)
            {
                var wait = Backoff(attempt);
                _log.Warn($"Download attempt {attempt} failed: {ex.Message}");
                tracker.ReportNotice($"The download was interrupted. Trying again in {wait.TotalSeconds:0} s (attempt {attempt + 1} of {MaxAttempts}).");
                // Cancelling during the wait ends the download instead of starting another
                // attempt.
                await Task.Delay(wait, cancellationToken);
            }
        }
    }

    /// <summary>
    /// A cancellation the caller did not request comes from a timeout such as HttpClient's, so it
    /// is retried. A cancellation the caller asked for propagates.
    /// </summary>
    private static bool IsRetryable(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException or IOException
        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    private async Task RunAttemptAsync(
        Uri url,
        string partPath,
        ProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        var sidecarPath = partPath + ".json";
        var meta = ReadSidecar(sidecarPath);
        var partLength = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;

        void DeletePartFiles()
        {
            File.Delete(partPath);
            File.Delete(sidecarPath);
        }

        // A sidecar that does not fit the current part file or the current URL means the part
        // file cannot be trusted, so both are discarded and the download starts from scratch.
        if (meta is null || meta.Url != url.AbsoluteUri || (meta.TotalLength is { } knownTotal && partLength > knownTotal))
        {
            DeletePartFiles();
            meta = null;
            partLength = 0;
        }

        // A total of zero is never treated as complete, so an empty part is fetched again.
        if (meta?.TotalLength is { } total && total > 0 && partLength == total)
        {
            _log.Info($"{Path.GetFileName(partPath)} is already complete");
            tracker.Report(partLength, total, final: true);
            return;
        }

        // The first pass resumes; if the server rejects the resume, the part is discarded
        // and the second pass starts over.
        for (var pass = 0; pass < 2; pass++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (partLength > 0)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(partLength, null);
                // partLength > 0 implies meta is set, because the check above zeroes partLength
                // whenever meta is null.
                AddIfRange(request, meta!);
            }

            // ResponseHeadersRead streams the body instead of buffering the whole archive in
            // memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.PartialContent when partLength > 0:
                {
                    if (!ResumeMatches(response, partLength, meta!))
                    {
                        _log.Info("Server answered the resume request with a different file; starting over");
                        DeletePartFiles();
                        meta = null;
                        partLength = 0;
                        continue;
                    }

                    // Validators already stored are kept. The response only fills in ones still
                    // missing.
                    meta = meta! with
                    {
                        ETag = meta.ETag ?? response.Headers.ETag?.ToString(),
                        LastModified = meta.LastModified ?? response.Content.Headers.LastModified,
                        TotalLength = response.Content.Headers.ContentRange?.Length ?? meta.TotalLength,
                    };
                    WriteSidecar(sidecarPath, meta);
                    _log.Info($"Resuming {Path.GetFileName(partPath)} from byte {partLength}");
                    await CopyAsync(response, partPath, append: true, partLength, meta.TotalLength, tracker, cancellationToken);
                    return;
                }

                case System.Net.HttpStatusCode.OK:
                {
                    // OK after asking for a range means the range was dropped, or there was no
                    // partial content. The body is the whole file and must replace the part.
                    if (partLength > 0)
                    {
                        _log.Info("Server sent the whole file instead of a range; starting over");
                        DeletePartFiles();
                        meta = null;
                        partLength = 0;
                    }

                    // Without Content-Length, TotalLength is null and CopyAsync cannot check the
                    // byte count.
                    meta = new PartFileMetadata(
                        url.AbsoluteUri,
                        response.Headers.ETag?.ToString(),
                        response.Content.Headers.LastModified,
                        response.Content.Headers.ContentLength);
                    // The sidecar is written before any body bytes, so an interrupted copy leaves
                    // a part file the next attempt can resume.
                    WriteSidecar(sidecarPath, meta);
                    _log.Info($"Downloading {Path.GetFileName(partPath)} ({meta.TotalLength?.ToString() ?? "unknown size"} bytes)");
                    await CopyAsync(response, partPath, append: false, startAt: 0, meta.TotalLength, tracker, cancellationToken);
                    return;
                }

                case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable:
                {
                    // 416 with Content-Range "*/total" means our part is already the whole file.
                    if (response.Content.Headers.ContentRange?.Length is { } serverTotal && serverTotal == partLength)
                    {
                        meta = meta! with { TotalLength = serverTotal };
                        WriteSidecar(sidecarPath, meta);
                        _log.Info($"{Path.GetFileName(partPath)} was already complete");
                        tracker.Report(partLength, serverTotal, final: true);
                        return;
                    }

                    // Any other 416 means the part does not fit the server's file, so the next
                    // pass starts over.
                    DeletePartFiles();
                    meta = null;
                    partLength = 0;
                    continue;
                }

                default:
                {
                    var code = (int)response.StatusCode;
                    // 4xx codes other than 408 and 429 are permanent. InstallException is not
                    // retryable, so the download stops at once.
                    if (code is >= 400 and < 500 and not 408 and not 429)
                    {
                        throw new Install.InstallException(
                            $"{url.Host} refused the download (HTTP {code} {response.ReasonPhrase}). " +
                            "The release may have moved; check game-site.example for a newer installer.",
                            null);
                    }

                    // 408, 429 and 5xx throw HttpRequestException here and are retried.
                    response.EnsureSuccessStatusCode();
                    throw new HttpRequestException($"Unexpected response {code} from {url.Host}");
                }
            }
        }

        // Reached only when both passes discarded the part. IOException lets the outer loop retry.
        throw new IOException("The server kept rejecting the download.");
    }

    private static void AddIfRange(HttpRequestMessage request, PartFileMetadata meta)
    {
        // If-Range takes an entity-tag or an HTTP-date, never both. A strong ETag is preferred;
        // fall back to the date when the server only offered Last-Modified.
        if (meta.ETag is not null
            && System.Net.Http.Headers.EntityTagHeaderValue.TryParse(meta.ETag, out var tag)
            && !tag.IsWeak)
        {
            request.Headers.IfRange = new System.Net.Http.Headers.RangeConditionHeaderValue(tag);
            return;
        }

        if (meta.LastModified is { } lastModified)
        {
            request.Headers.IfRange = new System.Net.Http.Headers.RangeConditionHeaderValue(lastModified);
        }
    }

    /// <summary>
    /// A 206 for a resumed download only counts if it starts where the part file already ends
    /// and comes from the same representation we downloaded the first part from.
    /// </summary>
    private static bool ResumeMatches(HttpResponseMessage response, long partLength, PartFileMetadata meta)
    {
        var range = response.Content.Headers.ContentRange;
        // A missing Content-Range gives a null From, which never equals partLength.
        if (range?.From != partLength)
        {
            return false;
        }

        var etag = response.Headers.ETag?.ToString();
        // If either side has no ETag, the match is accepted on position alone and relies on
        // If-Range.
        return meta.ETag is null || etag is null || etag == meta.ETag;
    }

    private async Task CopyAsync(
        HttpResponseMessage response,
        string partPath,
        bool append,
        long startAt,
        long? total,
        ProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // With bufferSize 0, FileStream does no buffering of its own; each 1 MiB chunk goes
        // straight to the file. Create truncates any old part.
        await using var file = new FileStream(
            partPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 0,
            FileOptions.SequentialScan);

        // The stall watchdog is restarted before every read of the body.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            var received = startAt;
            tracker.Report(received, total);

            while (true)
            {
                // CancelAfter restarts the timer, so the limit applies to each single read, not to
                // the whole transfer.
                stall.CancelAfter(StallTimeout);
                int read;
                try
                {
                    read = await body.ReadAsync(buffer, stall.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // This is reported as IOException so the outer loop retries it with a readable
                    // message. Cancellation by the caller is rethrown unchanged.
                    throw new IOException($"No data received for {StallTimeout.TotalSeconds:0} seconds.");
                }

                if (read == 0)
                {
                    break;
                }

                // The watchdog is stopped and the write uses only the caller's token, so a slow
                // disk cannot trip it.
                stall.CancelAfter(Timeout.InfiniteTimeSpan);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                tracker.Report(received, total);
            }

            // The byte total is the completeness check when the size is known.
            if (total is { } expected && received != expected)
            {
                throw new IOException($"Connection closed after {received} of {expected} bytes.");
            }

            tracker.Report(received, total, final: true);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// A missing or unreadable sidecar returns null, which makes the caller discard the part file.
    /// </summary>
    private PartFileMetadata? ReadSidecar(string path)
    {
        try
        {
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path), DownloadJsonContext.Default.PartFileMetadata)
                : null;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            _log.Warn($"Ignoring unreadable download state {path}: {ex.Message}");
            return null;
        }
    }

    private static void WriteSidecar(string path, PartFileMetadata meta) =>
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(meta, DownloadJsonContext.Default.PartFileMetadata));
}
