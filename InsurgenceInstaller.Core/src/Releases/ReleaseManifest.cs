using System.Text.Json;
using InsurgenceInstaller.Logging;

namespace InsurgenceInstaller.Releases;

/// <summary>Reads the release list and asks the server how big a download is.</summary>
public sealed class ReleaseManifest
{
    private readonly HttpClient _http;
    private readonly InstallLog _log;

    public ReleaseManifest(HttpClient http, InstallLog log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>The entries, or null when the list can't be read; the caller falls back then.</summary>
    public async Task<IReadOnlyList<ReleaseEntry>?> LoadAsync(string source, CancellationToken cancellationToken)
    {
        try
        {
            string json = await _http.GetStringAsync(source, cancellationToken);
            return JsonSerializer.Deserialize(json, ReleaseJsonContext.Default.ListReleaseEntry)
                ?? throw new JsonException("The list is null.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or UriFormatException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _log.Warn($"Could not read the release list {source}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The download's size from a HEAD request, or null when the server won't say.</summary>
    public async Task<long?> ProbeSizeAsync(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength : null;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _log.Warn($"Could not learn the size of {url}: {ex.Message}");
            return null;
        }
    }
}
