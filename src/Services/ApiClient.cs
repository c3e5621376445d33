/*
 * The window's one way to the library's web API. Every member makes one HTTP call with JSON in
 * snake_case; a non-2xx answer becomes an HttpRequestException carrying the server's message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Calrafen.Windows.Models;

namespace Calrafen.Windows.Services;

public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Relative paths resolve against COMIC_API_URL, or the local server when it is not set; the
    /// address must end with a slash.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("COMIC_API_URL") is { Length: > 0 } url
            ? url
            : "http://localhost:8000/api/")
    };

    /// <summary>
    /// Sets the bearer token sent with every later call, or removes it when null.
    /// </summary>
    public void SetToken(string? token) =>
        _http.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);

    public Task<AuthResponse> RegisterAsync(string name, string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/register", JsonContent.Create(new { name, email, password }));

    public Task<AuthResponse> LoginAsync(string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/login", JsonContent.Create(new { email, password }));

    public async Task<UserDto> MeAsync() => (await SendAsync<ApiEnvelope<UserDto>>(HttpMethod.Get, "auth/me")).Data;

    public Task LogoutAsync() => SendAsync<ApiMessage>(HttpMethod.Post, "auth/logout");

    public Task<ApiEnvelope<List<EditionDto>>> EditionsAsync() =>
        SendAsync<ApiEnvelope<List<EditionDto>>>(HttpMethod.Get, "editions");

    public Task<ApiEnvelope<List<SeriesDto>>> SeriesAsync() =>
        SendAsync<ApiEnvelope<List<SeriesDto>>>(HttpMethod.Get, "series");

    public Task<ApiEnvelope<List<CollectionDto>>> CollectionsAsync() =>
        SendAsync<ApiEnvelope<List<CollectionDto>>>(HttpMethod.Get, "collections");

    /// <summary>
    /// One page of the catalogue; blank filters are left out of the query.
    /// </summary>
    public Task<ApiEnvelope<List<ComicDto>>> ComicsAsync(
        string? search, string? edition, string? series, string? collection, string? sort, int page)
    {
        var query = new[] { ("search", search), ("edition", edition), ("series", series), ("collection", collection), ("sort", sort), ("page", page.ToString()) }
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Item2))
            .Select(pair => $"{pair.Item1}={Uri.EscapeDataString(pair.Item2!)}");
        return SendAsync<ApiEnvelope<List<ComicDto>>>(HttpMethod.Get, "comics?" + string.Join("&", query));
    }

    public Task<ApiEnvelope<ComicDto>> ComicAsync(string? slug) =>
        SendAsync<ApiEnvelope<ComicDto>>(HttpMethod.Get, $"comics/{slug}");

    public async Task<bool> FavoriteStatusAsync(string? slug) =>
        (await SendAsync<ViewerStatusDto>(HttpMethod.Get, $"comics/{slug}/favorite")).IsFavorite;

    /// <summary>
    /// Adds (on) or removes the favourite and returns the flag as the server now has it.
    /// </summary>
    public async Task<bool> SetFavoriteAsync(string? slug, bool on) =>
        (await SendAsync<ViewerStatusDto>(on ? HttpMethod.Post : HttpMethod.Delete, $"comics/{slug}/favorite")).IsFavorite;

    public async Task<bool> WantToReadStatusAsync(string? slug) =>
        (await SendAsync<ViewerStatusDto>(HttpMethod.Get, $"comics/{slug}/want-to-read")).IsWantToRead;

    public async Task<bool> SetWantToReadAsync(string? slug, bool on) =>
        (await SendAsync<ViewerStatusDto>(on ? HttpMethod.Post : HttpMethod.Delete, $"comics/{slug}/want-to-read")).IsWantToRead;

    public Task<ApiEnvelope<List<ComicDto>>> FavoritesAsync() =>
        SendAsync<ApiEnvelope<List<ComicDto>>>(HttpMethod.Get, "me/favorites");

    public Task<ApiEnvelope<List<ComicDto>>> WantToReadAsync() =>
        SendAsync<ApiEnvelope<List<ComicDto>>>(HttpMethod.Get, "me/want-to-read");

    public Task<ApiEnvelope<List<ReadingProgressDto>>> ReadingProgressAsync() =>
        SendAsync<ApiEnvelope<List<ReadingProgressDto>>>(HttpMethod.Get, "me/reading-progress");

    public Task<ReaderOpenDto> OpenReaderAsync(string? slug) =>
        SendAsync<ReaderOpenDto>(HttpMethod.Post, $"comics/{slug}/reader");

    /// <summary>
    /// Saves the PDF behind the absolute pdfUrl as &lt;slug&gt;.pdf in the app's data folder and
    /// returns that file's absolute path.
    /// </summary>
    public async Task<string> DownloadPdfAsync(string? slug, string pdfUrl)
    {
        using var response = await _http.GetAsync(pdfUrl);
        await EnsureSuccessAsync(response);
        Directory.CreateDirectory(AppPaths.DataFolder);
        var path = AppPaths.ComicPdf(slug);
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
        return path;
    }

    /// <summary>
    /// Sends the file with the form fields as multipart; blank fields are left out.
    /// </summary>
    public Task<UploadResponse> UploadComicAsync(
        string path, string title, string issue, string publisher, string year, string description, string note)
    {
        var form = new MultipartFormDataContent { { new StreamContent(File.OpenRead(path)), "file", Path.GetFileName(path) } };
        foreach (var (name, value) in new[] { ("title", title), ("issue_number", issue), ("publisher", publisher), ("year", year), ("description", description), ("note", note) })
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                form.Add(new StringContent(value), name);
            }
        }

        return SendAsync<UploadResponse>(HttpMethod.Post, "me/uploads", form);
    }

    public Task<ComicRequestResponse> CreateComicRequestAsync(ComicRequestPayload payload) =>
        SendAsync<ComicRequestResponse>(HttpMethod.Post, "comic-requests", JsonContent.Create(payload));

    public void Dispose() => _http.Dispose();

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        using var response = await _http.SendAsync(request);
        await EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Throws with the server's ApiMessage text, or with the status code when the body has none.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        ApiMessage? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiMessage>();
        }
        catch (JsonException)
        {
        }

        throw new HttpRequestException(error?.Message ?? $"Server je odgovorio sa {(int)response.StatusCode}.", null, response.StatusCode);
    }
}
