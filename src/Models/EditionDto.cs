using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// ToString gives the name, which the edition filter combo shows.
/// </summary>
public sealed record EditionDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("slug")] string Slug)
{
    public override string ToString() => Name;
}
