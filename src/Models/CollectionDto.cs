/*
 * Maps a JSON collection object onto a record by its snake_case property names, and gives the
 * record a display label through ToString.
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Object iz kolekcije (uključuje path + count).
/// </summary>
public sealed record CollectionDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("edition_id")] int? EditionId,
    [property: JsonPropertyName("series_id")] int? SeriesId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("slug")] string? Slug,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("comics_count")] int? ComicsCount)
{
    /// <summary>
    /// The pattern fails for a null count as well as for zero or negative ones, so those show only
    /// the name; Name "Alpha" with ComicsCount 12 gives "Alpha (12)".
    /// </summary>
    public override string ToString() =>
        ComicsCount is > 0 ? $"{Name} ({ComicsCount})" : Name;
}
