using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// What the request form sends; only the title is required, the rest may be null.
/// </summary>
public sealed record ComicRequestPayload(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("series")] string? Series,
    [property: JsonPropertyName("edition")] string? Edition,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("issue_number")] string? IssueNumber,
    [property: JsonPropertyName("year")] int? Year,
    [property: JsonPropertyName("language")] string? Language,
    [property: JsonPropertyName("source_url")] string? SourceUrl,
    [property: JsonPropertyName("note")] string? Note);
