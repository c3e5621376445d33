/*
 * Maps one comic JSON object to a record, using the snake_case names from JsonPropertyName, with
 * nested edition, series, collection, file and viewer objects. Every field except Id is nullable,
 * so missing data stays null. The computed properties turn those nullable fields into display
 * strings without changing the stored data.
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

public sealed record ComicDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("slug")] string? Slug,
    [property: JsonPropertyName("issue_number")] string? IssueNumber,
    [property: JsonPropertyName("language")] string? Language,
    [property: JsonPropertyName("year")] int? Year,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("pages_count")] int? PagesCount,
    [property: JsonPropertyName("reads_count")] int? ReadsCount,
    [property: JsonPropertyName("downloads_count")] int? DownloadsCount,
    [property: JsonPropertyName("cover_url")] string? CoverUrl,
    [property: JsonPropertyName("detail_url")] string? DetailUrl,
    [property: JsonPropertyName("api_url")] string? ApiUrl,
    [property: JsonPropertyName("reader_url")] string? ReaderUrl,
    [property: JsonPropertyName("download_url")] string? DownloadUrl,
    [property: JsonPropertyName("edition")] EditionDto? Edition,
    [property: JsonPropertyName("series")] SeriesDto? Series,
    [property: JsonPropertyName("collection")] CollectionDto? Collection,
    [property: JsonPropertyName("file")] ComicFileDto? File,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("viewer")] ComicViewerDto? Viewer,
    [property: JsonPropertyName("created_at")] string? CreatedAt)
{
    /// <summary>
    /// Prefixes the issue number only when it has visible text: IssueNumber "12" and Title "Zagor"
    /// give "12 - Zagor". A blank issue returns Title unchanged, which may be null.
    /// </summary>
    public string? DisplayTitle => string.IsNullOrWhiteSpace(IssueNumber) ? Title : $"{IssueNumber} - {Title}";
    /// <summary>
    /// A missing nested object and a null Name both fall back to the fixed label.
    /// </summary>
    public string SeriesName => Series?.Name ?? "Bez serijala";
    public string EditionName => Edition?.Name ?? "Bez edicije";
    public string CollectionName => Collection?.Name ?? "Bez kolekcije";
    /// <summary>
    /// Null, zero and negative counts all show "PDF"; 48 gives "48 stranica".
    /// </summary>
    public string PageInfo => PagesCount is > 0 ? $"{PagesCount} stranica" : "PDF";
}
