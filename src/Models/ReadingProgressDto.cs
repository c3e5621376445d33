/*
 * Maps one reading-progress JSON object that may embed its comic. ComicId and LastPage cannot be
 * null and become 0 when absent.
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

public sealed record ReadingProgressDto(
    [property: JsonPropertyName("comic_id")] int ComicId,
    [property: JsonPropertyName("last_page")] int LastPage,
    [property: JsonPropertyName("pages_count")] int? PagesCount,
    [property: JsonPropertyName("percent")] double? Percent,
    [property: JsonPropertyName("last_read_at")] string? LastReadAt,
    [property: JsonPropertyName("comic")] ComicDto? Comic);
