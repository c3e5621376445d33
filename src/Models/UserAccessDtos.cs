/*
 * Immutable records that System.Text.Json fills from API answers, each property bound by
 * JsonPropertyName to its snake_case JSON field, so renaming a C# property keeps the wire name
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// Both fields are non-nullable in C#, but System.Text.Json does not enforce that by default, so a
/// missing field can still yield null.
/// </summary>
public sealed record ApiMessage(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("reason")] string Reason
);

/// <summary>
/// Pairs a message with the created upload, read from the data field.
/// </summary>
public sealed record UploadResponse(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("data")] UserComicUploadDto Data
);

/// <summary>
/// Timestamps stay raw strings and are not parsed here; a missing issue number, page count or
/// timestamp deserializes as null.
/// </summary>
public sealed record UserComicUploadDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("issue_number")] string? IssueNumber,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("pages_count")] int? PagesCount,
    [property: JsonPropertyName("submitted_at")] string? SubmittedAt,
    [property: JsonPropertyName("reviewed_at")] string? ReviewedAt
);

/// <summary>
/// Progress is nullable, so an answer that lacks the progress field still deserializes, with
/// Progress left null.
/// </summary>
public sealed record ReaderOpenDto(
    [property: JsonPropertyName("comic_id")] int ComicId,
    [property: JsonPropertyName("pdf_url")] string PdfUrl,
    [property: JsonPropertyName("progress")] ReadingProgressDto? Progress
);

/// <summary>
/// Nested under data in AuthResponse.
/// </summary>
public sealed record UserDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string Email
);

/// <summary>
/// Answer to login and register: the bearer token and the signed-in user.
/// </summary>
public sealed record AuthResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("data")] UserDto Data
);
