using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Subset of <c>ComicDetailDto</c> koji koristimo u viewer-u — favorite,
/// want-to-read + progress.
/// </summary>
public sealed record ComicViewerDto(
    [property: JsonPropertyName("is_favorite")] bool IsFavorite,
    [property: JsonPropertyName("is_want_to_read")] bool IsWantToRead,
    [property: JsonPropertyName("progress")] ReadingProgressDto? Progress);
