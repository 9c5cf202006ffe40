using System.Text.Json.Serialization;

namespace InsurgenceInstaller.Download;

/// <summary>
/// The sidecar kept beside a part file: which URL it came from and the validators that tell
/// whether a resumed response is still the same file.
/// </summary>
public sealed record PartFileMetadata(string Url, string? ETag, DateTimeOffset? LastModified, long? TotalLength);

[JsonSerializable(typeof(PartFileMetadata))]
internal sealed partial class DownloadJsonContext : JsonSerializerContext;
