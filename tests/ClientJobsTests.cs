extern alias stub;

using System.Net;
using Calrafen.Windows.Models;
using Calrafen.Windows.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Calrafen.Windows.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port, points ApiClient at it through
/// COMIC_API_URL and keeps the app's data folder in a temporary folder.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and because --urls is given, Build skips
    /// its localhost:8000 default; the logging switch keeps console output to warnings.
    /// </summary>
    private readonly WebApplication _server = stub::Calrafen.Stubs.ComicServer.Build(
        ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public async Task InitializeAsync()
    {
        // On Unix systems .NET derives LocalApplicationData from XDG_DATA_HOME, so
        // AppPaths.DataFolder, with the token file and downloaded PDFs, falls under a new
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        await _server.StartAsync();
        // The address is read only after StartAsync, once the bound port is known; /api/ is
        // appended because ApiClient needs a base address ending in a slash and reads this
        // variable each time a client is constructed.
        Environment.SetEnvironmentVariable("COMIC_API_URL", _server.Urls.First() + "/api/");
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}

/// <summary>
/// One test a job of the window, making the calls MainWindow makes for it, in its order.
/// </summary>
public sealed class ClientJobsTests : IClassFixture<StubServer>
{
    /// <summary>
    /// Every test registers with this password; the resume test logs in again with it.
    /// </summary>
    private const string Password = "tajna123";

    /// <summary>
    /// Returns a client already carrying the new reader's token; the Guid makes each email unique,
    /// which matters because the stub rejects a repeated email with email_taken.
    /// </summary>
    private static async Task<(ApiClient Api, AuthResponse Auth)> RegisterAsync()
    {
        var api = new ApiClient();
        var auth = await api.RegisterAsync("Citalac", $"{Guid.NewGuid():N}@example.com", Password);
        api.SetToken(auth.AccessToken);
        return (api, auth);
    }

    [Fact]
    public async Task SignInStoresTheTokenAndTheNextStartResumesWithIt()
    {
        // Logging in on a fresh client issues a second token for the same reader, and only that
        // token is stored.
        var (_, registered) = await RegisterAsync();
        using var api = new ApiClient();
        var auth = await api.LoginAsync(registered.Data.Email, Password);
        var store = new TokenStore();
        await store.SaveAsync(auth.AccessToken);

        // A new client given the token read back from disk stands for the next start, and must get
        // back the same user that registration returned.
        using var nextStart = new ApiClient();
        nextStart.SetToken(await store.LoadAsync());
        Assert.Equal(registered.Data, await nextStart.MeAsync());

        // After Clear deletes the file, LoadAsync answers null rather than an empty string.
        store.Clear();
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task LogoutRevokesTheToken()
    {
        var (api, _) = await RegisterAsync();
        // Logout drops the token on the server, so the same client's next call is refused with
        // 401, a status EnsureSuccessAsync copies into the exception.
        await api.LogoutAsync();
        var error = await Assert.ThrowsAsync<HttpRequestException>(api.MeAsync);
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task CatalogueFiltersSearchesAndPages()
    {
        var (api, _) = await RegisterAsync();
        var editions = (await api.EditionsAsync()).Data;
        Assert.NotEmpty((await api.SeriesAsync()).Data);
        Assert.All((await api.CollectionsAsync()).Data, collection => Assert.True(collection.ComicsCount > 0));

        // ComicsAsync leaves the empty search out of the query, so this asks for the unfiltered
        // first page.
        var firstPage = await api.ComicsAsync("", null, null, null, "latest", 1);
        Assert.Equal(firstPage.Data.OrderByDescending(comic => comic.CreatedAt), firstPage.Data);
        var secondPage = await api.ComicsAsync("", null, null, null, "latest", 2);
        // The expected meta needs a catalogue filling exactly two pages with page one full: with a
        // page size of 6 and 10 comics, the pages hold 6 and 4, total is 10 and last_page is (10 +
        // 5) / 6 = 2.
        Assert.Equal(new PageMeta(2, 2, firstPage.Data.Count, firstPage.Data.Count + secondPage.Data.Count), secondPage.Meta);
        // Records compare by value, so an empty intersection means no comic appears on both pages.
        Assert.Empty(firstPage.Data.Intersect(secondPage.Data));

        // Upper-case text still matches because the stub ignores case, and exactly one title may
        // contain it.
        var searched = await api.ComicsAsync("KARAVANA", null, null, null, "latest", 1);
        Assert.Equal("Posljednja karavana", Assert.Single(searched.Data).Title);

        // Taking the second edition needs at least two in the catalogue; every returned comic's
        // edition must equal it by value.
        var edition = editions[1];
        var filtered = await api.ComicsAsync("", edition.Slug, null, null, "latest", 1);
        Assert.NotEmpty(filtered.Data);
        Assert.All(filtered.Data, comic => Assert.Equal(edition, comic.Edition));
    }

    [Fact]
    public async Task ComicDetailsCarryTheViewerFlags()
    {
        var (api, _) = await RegisterAsync();
        var listed = (await api.ComicsAsync("", null, null, null, "latest", 1)).Data[0];
        // The comic is marked to read later, not favourited and never opened, so its viewer part
        // must read false, true and no progress.
        await api.SetWantToReadAsync(listed.Slug, true);

        var detailed = (await api.ComicAsync(listed.Slug)).Data;
        Assert.Equal(listed.Description, detailed.Description);
        Assert.Equal(new ComicViewerDto(false, true, null), detailed.Viewer);
    }

    [Fact]
    public async Task FavouriteTogglesAndIsListed()
    {
        var (api, _) = await RegisterAsync();
        var slug = (await api.ComicsAsync("", null, null, null, "latest", 1)).Data[0].Slug;

        // SetFavoriteAsync returns the flag as the server holds it after the change, and a
        // separate status read must agree.
        Assert.True(await api.SetFavoriteAsync(slug, true));
        Assert.True(await api.FavoriteStatusAsync(slug));
        Assert.Equal(slug, Assert.Single((await api.FavoritesAsync()).Data).Slug);

        Assert.False(await api.SetFavoriteAsync(slug, false));
        Assert.Empty((await api.FavoritesAsync()).Data);
    }

    [Fact]
    public async Task ReadLaterTogglesAndIsListed()
    {
        var (api, _) = await RegisterAsync();
        var slug = (await api.ComicsAsync("", null, null, null, "latest", 1)).Data[0].Slug;

        Assert.True(await api.SetWantToReadAsync(slug, true));
        Assert.True(await api.WantToReadStatusAsync(slug));
        // The two lists are separate: marking to read later leaves the favourite flag false.
        Assert.False(await api.FavoriteStatusAsync(slug));
        Assert.Equal(slug, Assert.Single((await api.WantToReadAsync()).Data).Slug);

        Assert.False(await api.SetWantToReadAsync(slug, false));
        Assert.Empty((await api.WantToReadAsync()).Data);
    }

    [Fact]
    public async Task ReadingDownloadsThePdfAndListsTheComicToContinue()
    {
        var (api, _) = await RegisterAsync();
        var comics = (await api.ComicsAsync("", null, null, null, "latest", 1)).Data;
        // Opening comics[1] and then comics[0] must leave comics[0] first, since each opening
        // moves the comic to the front of the progress list.
        await api.OpenReaderAsync(comics[1].Slug);

        var open = await api.OpenReaderAsync(comics[0].Slug);
        // PdfUrl is absolute and built from the request's host, so the download works outside the
        // base address; the saved file must begin with %PDF.
        var path = await api.DownloadPdfAsync(comics[0].Slug, open.PdfUrl);
        Assert.True(Path.IsPathRooted(path));
        Assert.StartsWith("%PDF", await File.ReadAllTextAsync(path));

        var progress = (await api.ReadingProgressAsync()).Data;
        Assert.Equal([comics[0].Slug, comics[1].Slug], progress.Select(entry => entry.Comic?.Slug));
    }

    [Fact]
    public async Task UploadIsPendingReview()
    {
        var (api, _) = await RegisterAsync();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "strip.cbz");
        // The stub takes the format from the .cbz extension and the size from the uploaded length,
        // both checked below.
        await File.WriteAllBytesAsync(file, new byte[1536]);

        // The blank publisher, description and note are left out of the form.
        var result = await api.UploadComicAsync(file, "Moj strip", "5", "", "2024", "", "");
        Assert.Equal(("Moj strip", "5", "cbz", "pending", 1536L), (result.Data.Title, result.Data.IssueNumber, result.Data.Format, result.Data.Status, result.Data.SizeBytes));
    }

    [Fact]
    public async Task ComicRequestIsPending()
    {
        var (api, _) = await RegisterAsync();
        var result = await api.CreateComicRequestAsync(new ComicRequestPayload(
            "Izgubljeni broj", "Pustinjski jahac", " ".NullIfWhiteSpace(), null, null, null, null, null, "Hvala"));
        Assert.Equal(("Izgubljeni broj", "Pustinjski jahac", null, "pending"), (result.Data.Title, result.Data.Series, result.Data.Edition, result.Data.Status));
    }

    [Fact]
    public async Task FailuresCarryTheServersMessage()
    {
        var (api, registered) = await RegisterAsync();

        // Login needs no token, so a bare client reaches it; the wrong password's 422 must surface
        // as the server's own text.
        var wrongPassword = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiClient().LoginAsync(registered.Data.Email, "pogresna"));
        Assert.Equal("Pogresan email ili lozinka.", wrongPassword.Message);

        var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => api.ComicAsync("nepostojeci"));
        Assert.Equal((HttpStatusCode.NotFound, "Strip nije pronadjen."), (unknown.StatusCode, unknown.Message));

        // Any route other than register and login is refused with 401 when no token is sent.
        var anonymous = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiClient().EditionsAsync());
        Assert.Equal((HttpStatusCode.Unauthorized, "Niste prijavljeni."), (anonymous.StatusCode, anonymous.Message));
    }

    [Fact]
    public void ModelsGiveTheLabelsTheWindowShows()
    {
        // The assertions below fix the labels: a blank issue number leaves just the title, and a
        // page count of 0 shows PDF instead of a count.
        var comic = new ComicDto(1, "Zagor", "zagor", "7", null, null, null, 24, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null);
        Assert.Equal(("7 - Zagor", "24 stranica"), (comic.DisplayTitle, comic.PageInfo));
        Assert.Equal(("Zagor", "PDF"), ((comic with { IssueNumber = " ", PagesCount = null }).DisplayTitle, (comic with { PagesCount = 0 }).PageInfo));

        var collection = new CollectionDto(1, null, null, "Klasici", "klasici", null, null, null, 12);
        // A collection shows its comic count in brackets, and with a count of 0 only its name.
        Assert.Equal(("Klasici (12)", "Klasici"), (collection.ToString(), (collection with { ComicsCount = 0 }).ToString()));
    }
}
