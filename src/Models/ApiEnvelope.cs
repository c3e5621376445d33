using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

/// <summary>
/// The server's <c>{"data": ...}</c> envelope; Meta is sent only with a paged list.
/// </summary>
public sealed record ApiEnvelope<T>(
    [property: JsonPropertyName("data")] T Data,
    [property: JsonPropertyName("meta")] PageMeta? Meta = null);

public sealed record PageMeta(
    [property: JsonPropertyName("current_page")] int CurrentPage,
    [property: JsonPropertyName("last_page")] int LastPage,
    [property: JsonPropertyName("per_page")] int PerPage,
    [property: JsonPropertyName("total")] int Total);
