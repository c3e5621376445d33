using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// ToString gives the name, which the series filter combo shows.
/// </summary>
public sealed record SeriesDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("slug")] string Slug)
{
    public override string ToString() => Name;
}
