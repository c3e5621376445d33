/*
 * Holds one comic request as an immutable record that System.Text.Json fills from the server's
 * snake_case JSON fields through the primary constructor.
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property. Year is int?, so a
/// JSON null or absent year becomes null rather than failing or becoming 0.
/// </summary>
public sealed record ComicRequestDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("series")] string Series,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("publisher")] string Publisher,
    [property: JsonPropertyName("issue_number")] string IssueNumber,
    [property: JsonPropertyName("year")] int? Year,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("source_url")] string SourceUrl,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("admin_note")] string AdminNote,
    [property: JsonPropertyName("created_at")] string CreatedAt);
