/*
 * Wraps the server's reply: a message plus the stored request under "data".
 */
using System.Text.Json.Serialization;

namespace Calrafen.Windows.Models;

public sealed record ComicRequestResponse(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("data")] ComicRequestDto Data);
