using System.Net;
using System.Net.Http.Headers;

namespace InsurgenceInstaller.Tests;

/// <summary>Serves files from memory with byte ranges, standing in for the release site.</summary>
internal sealed class FakeSite : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<HttpRequestMessage> Requests { get; } = [];

    /// <summary>Cuts the next body off after this many bytes.</summary>
    public int? CutAfter { get; set; }

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        if (!Files.TryGetValue(request.RequestUri!.AbsolutePath, out byte[]? data))
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        long from = request.Headers.Range?.Ranges.First().From ?? 0;
        byte[] body = data[(int)from..];
        if (CutAfter is int cut)
        {
            body = body[..cut];
            CutAfter = null;
        }

        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
        response.Content.Headers.ContentLength = data.Length - from;
        if (from > 0)
        {
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, data.Length - 1, data.Length);
        }

        return Task.FromResult(response);
    }
}

/// <summary>Reports on the caller's thread, so a test can act on a report at once.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
