using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Subset of <c>ComicDetailDto</c> koji koristimo u viewer-u — favorite +
/// progress.
/// </summary>
public sealed record ComicViewerDto(
    [property: JsonPropertyName("is_favorite")] bool IsFavorite,
    [property: JsonPropertyName("progress")] ReadingProgressDto? Progress);
