using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Progress is null when none is sent; absent is_favorite or is_want_to_read reads as false.
/// </summary>
public sealed record ViewerStatusDto(
    [property: JsonPropertyName("comic_id")] int ComicId,
    [property: JsonPropertyName("is_favorite")] bool IsFavorite,
    [property: JsonPropertyName("is_want_to_read")] bool IsWantToRead,
    [property: JsonPropertyName("progress")] ReadingProgressDto? Progress);
