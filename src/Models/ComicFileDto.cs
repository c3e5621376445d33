using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Subset of <c>ComicFileDto</c> koji koristimo u viewer-u.
/// Format / size / sha su opcioni (nullable).
/// </summary>
public sealed record ComicFileDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("format")] string? Format,
    [property: JsonPropertyName("size_bytes")] long? SizeBytes,
    [property: JsonPropertyName("sha256")] string? Sha256);
