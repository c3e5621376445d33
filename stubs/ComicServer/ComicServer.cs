/*
 * Stand-in for the comic library's server, not the real one: it serves the routes that the
 * client's ApiClient calls, from the catalogue in catalogue.json, and keeps readers,
 * tokens, their lists, uploads and requests in memory until it stops.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Calrafen.Windows.Models;

namespace Calrafen.Stubs;

/// <summary>
/// Build loads catalogue.json from the program folder, and every route closure shares it with the
/// account, token and counter state held in memory for the life of the process. One middleware
/// admits a single request at a time through a semaphore. For any path but register or login, it
/// looks up the bearer token and stores the matching Reader in HttpContext.Items, where Me reads it
/// back. Each register or login issues a fresh random hex token, so one reader can hold several,
/// and logout removes only the token it was sent with. Errors are ApiMessage JSON, the shape
/// ApiClient.EnsureSuccessAsync reads.
/// </summary>
public static class ComicServer
{
    private const int PageSize = 6;

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Listens on http://localhost:8000 unless --urls names another address. Requests are served
    /// one at a time; every route under /api but register and login needs a bearer token.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://localhost:8000");
        }

        var app = builder.Build();
        var catalogue = JsonSerializer.Deserialize<Catalogue>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")), JsonSerializerOptions.Web)!;
        var accounts = new Dictionary<string, Reader>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, Reader>();
        var uploadCount = 0;
        var requestCount = 0;
        var gate = new SemaphoreSlim(1);

        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                if (context.Request.Path.Value is not ("/api/auth/register" or "/api/auth/login"))
                {
                    if (!tokens.TryGetValue(Token(context), out var reader))
                    {
                        await Fail(401, "Niste prijavljeni.", "unauthenticated").ExecuteAsync(context);
                        return;
                    }

                    context.Items[nameof(Reader)] = reader;
                }

                await next(context);
            }
            finally
            {
                gate.Release();
            }
        });

        var api = app.MapGroup("/api");

        api.MapPost("auth/register", (Credentials body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
            {
                return Fail(422, "Ime, email i lozinka su obavezni.", "validation");
            }

            if (accounts.ContainsKey(body.Email.Trim()))
            {
                return Fail(422, "Nalog sa ovim emailom vec postoji.", "email_taken");
            }

            var reader = new Reader(new UserDto(accounts.Count + 1, body.Name.Trim(), body.Email.Trim()), body.Password);
            accounts[reader.User.Email] = reader;
            return Results.Json(SignIn(reader), statusCode: 201);
        });

        api.MapPost("auth/login", (Credentials body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
            {
                return Fail(422, "Email i lozinka su obavezni.", "validation");
            }

            return accounts.TryGetValue(body.Email.Trim(), out var reader) && reader.Password == body.Password
                ? Results.Ok(SignIn(reader))
                : Fail(422, "Pogresan email ili lozinka.", "invalid_credentials");
        });

        api.MapGet("auth/me", (HttpContext context) => new ApiEnvelope<UserDto>(Me(context).User));

        api.MapPost("auth/logout", (HttpContext context) =>
        {
            tokens.Remove(Token(context));
            return new { message = "Odjavljeni ste." };
        });

        api.MapGet("editions", () => new ApiEnvelope<List<EditionDto>>(catalogue.Editions));
        api.MapGet("series", () => new ApiEnvelope<List<SeriesDto>>(catalogue.Series));
        api.MapGet("collections", () => new ApiEnvelope<List<CollectionDto>>(catalogue.Collections
            .Select(collection => collection with { ComicsCount = catalogue.Comics.Count(comic => comic.Collection?.Slug == collection.Slug) })
            .ToList()));

        // Newest first: latest is the only sort the window offers.
        api.MapGet("comics", (HttpContext context, string? search, string? edition, string? series, string? collection, int? page) =>
        {
            var found = catalogue.Comics
                .Where(comic => string.IsNullOrEmpty(search) || comic.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                .Where(comic => string.IsNullOrEmpty(edition) || comic.Edition?.Slug == edition)
                .Where(comic => string.IsNullOrEmpty(series) || comic.Series?.Slug == series)
                .Where(comic => string.IsNullOrEmpty(collection) || comic.Collection?.Slug == collection)
                .OrderByDescending(comic => comic.CreatedAt)
                .ToList();
            var current = page ?? 1;
            var meta = new PageMeta(current, Math.Max(1, (found.Count + PageSize - 1) / PageSize), PageSize, found.Count);
            return new ApiEnvelope<List<ComicDto>>(
                found.Skip((current - 1) * PageSize).Take(PageSize).Select(comic => WithViewer(comic, Me(context))).ToList(), meta);
        });

        api.MapGet("comics/{slug}", (HttpContext context, string slug) =>
            Find(slug) is { } comic ? Results.Ok(new ApiEnvelope<ComicDto>(WithViewer(comic, Me(context)))) : NotFound());

        // GET reads the flag, POST sets it and DELETE clears it; each answers the viewer status.
        foreach (var (flag, list, ids) in new (string, string, Func<Reader, List<int>>)[]
        {
            ("favorite", "favorites", reader => reader.Favorites),
            ("want-to-read", "want-to-read", reader => reader.WantToRead)
        })
        {
            api.MapMethods($"comics/{{slug}}/{flag}", ["GET", "POST", "DELETE"], (HttpContext context, string slug) =>
            {
                if (Find(slug) is not { } comic)
                {
                    return NotFound();
                }

                var reader = Me(context);
                if (!HttpMethods.IsGet(context.Request.Method))
                {
                    ids(reader).Remove(comic.Id);
                    if (HttpMethods.IsPost(context.Request.Method))
                    {
                        ids(reader).Add(comic.Id);
                    }
                }

                var viewer = WithViewer(comic, reader).Viewer!;
                return Results.Ok(new ViewerStatusDto(comic.Id, viewer.IsFavorite, viewer.IsWantToRead, viewer.Progress));
            });

            api.MapGet($"me/{list}", (HttpContext context) => new ApiEnvelope<List<ComicDto>>(
                ids(Me(context)).Select(id => WithViewer(catalogue.Comics.First(comic => comic.Id == id), Me(context))).ToList()));
        }

        api.MapGet("me/reading-progress", (HttpContext context) => new ApiEnvelope<List<ReadingProgressDto>>(
            Me(context).Progress
                .Select(progress => progress with { Comic = WithViewer(catalogue.Comics.First(comic => comic.Id == progress.ComicId), Me(context)) })
                .ToList()));

        // Opening the reader moves the comic to the front of the reader's progress list.
        api.MapPost("comics/{slug}/reader", (HttpContext context, string slug) =>
        {
            if (Find(slug) is not { } comic)
            {
                return NotFound();
            }

            var reader = Me(context);
            var lastPage = reader.Progress.Find(progress => progress.ComicId == comic.Id)?.LastPage ?? 1;
            var opened = new ReadingProgressDto(comic.Id, lastPage, comic.PagesCount, 100.0 * lastPage / comic.PagesCount, Now(), null);
            reader.Progress.RemoveAll(progress => progress.ComicId == comic.Id);
            reader.Progress.Insert(0, opened);
            var pdfUrl = $"{context.Request.Scheme}://{context.Request.Host}/api/comics/{comic.Slug}/pdf";
            return Results.Ok(new ReaderOpenDto(comic.Id, pdfUrl, opened));
        });

        // Every comic is served with the same sample PDF.
        api.MapGet("comics/{slug}/pdf", (string slug) => Find(slug) is null
            ? NotFound()
            : Results.File(Path.Combine(AppContext.BaseDirectory, "sample.pdf"), "application/pdf"));

        api.MapPost("me/uploads", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var file = form.Files["file"];
            var format = Path.GetExtension(file?.FileName ?? "").TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(form["title"]))
            {
                return Fail(422, "Naziv stripa je obavezan.", "validation");
            }

            if (file is null || format is not ("pdf" or "cbr" or "cbz"))
            {
                return Fail(422, "Fajl mora biti PDF, CBR ili CBZ.", "validation");
            }

            var upload = new UserComicUploadDto(++uploadCount, form["title"].ToString().Trim(), form["issue_number"], format, "pending", file.Length, null, Now(), null);
            Me(context).Uploads.Add(upload);
            return Results.Json(new UploadResponse("Upload je primljen i ceka pregled.", upload), statusCode: 201);
        });

        api.MapPost("comic-requests", (HttpContext context, ComicRequestPayload body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title))
            {
                return Fail(422, "Naziv stripa je obavezan.", "validation");
            }

            var request = new ComicRequestDto(++requestCount, body.Title.Trim(), body.Series, body.Edition, body.Publisher,
                body.IssueNumber, body.Year, body.Language, body.SourceUrl, body.Note, "pending", null, Now());
            Me(context).Requests.Add(request);
            return Results.Json(new ComicRequestResponse("Zahtjev je primljen.", request), statusCode: 201);
        });

        return app;

        ComicDto? Find(string slug) => catalogue.Comics.Find(comic => comic.Slug == slug);

        AuthResponse SignIn(Reader reader)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = reader;
            return new AuthResponse(token, reader.User);
        }
    }

    private static string Token(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

    private static Reader Me(HttpContext context) => (Reader)context.Items[nameof(Reader)]!;

    private static ComicDto WithViewer(ComicDto comic, Reader reader) => comic with
    {
        Viewer = new ComicViewerDto(
            reader.Favorites.Contains(comic.Id),
            reader.WantToRead.Contains(comic.Id),
            reader.Progress.Find(progress => progress.ComicId == comic.Id))
    };

    private static IResult Fail(int status, string message, string reason) =>
        Results.Json(new ApiMessage(message, reason), statusCode: status);

    private static IResult NotFound() => Fail(404, "Strip nije pronadjen.", "not_found");

    private static string Now() => DateTime.UtcNow.ToString("o");

    private sealed record Catalogue(
        List<EditionDto> Editions, List<SeriesDto> Series, List<CollectionDto> Collections, List<ComicDto> Comics);

    private sealed record Credentials(string? Name, string? Email, string? Password);

    /// <summary>
    /// One registered reader and what the server keeps for them; progress is last read first.
    /// </summary>
    private sealed class Reader(UserDto user, string password)
    {
        public UserDto User { get; } = user;
        public string Password { get; } = password;
        public List<int> Favorites { get; } = [];
        public List<int> WantToRead { get; } = [];
        public List<ReadingProgressDto> Progress { get; } = [];
        public List<UserComicUploadDto> Uploads { get; } = [];
        public List<ComicRequestDto> Requests { get; } = [];
    }
}
