/*
 * Runs the main window: a sign-in and registration screen, a shell with navigation, a comic grid
 * and a detail pane, and a full-window PDF reader overlay, all served by one ApiClient. On load a
 * stored token is tried first, and a valid one skips sign-in. Every list view fills _currentComics
 * and selects its first item, and that selection drives SelectComicAsync, which fetches full
 * details and the favourite and read-later flags. Toggling a flag patches the matching record in
 * place, and reading downloads the PDF and shows it in a WebView2 created once per window.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using Calrafen.Windows.Models;
using Calrafen.Windows.Services;

namespace Calrafen.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pack URI for the logo image; one bitmap built from it is shared by the shell and the auth
    /// screen.
    /// </summary>
    private static readonly Uri LogoUri = new("pack://application:,,,/Assets/logo.png");
    /// <summary>
    /// One client for the window's lifetime; its token is set after sign-in, cleared on logout, and
    /// it is disposed when the window closes.
    /// </summary>
    private readonly ApiClient _apiClient = new();
    private readonly TokenStore _tokenStore = new();
    /// <summary>
    /// Backing list for ComicsList. It is cleared and refilled in place, and records are replaced
    /// by index when a flag changes, so the list control must be rebound or refreshed after each
    /// change.
    /// </summary>
    private readonly List<ComicDto> _currentComics = new();
    /// <summary>
    /// False means the auth form logs in, true means it registers; flipped by
    /// AuthToggleButton_Click.
    /// </summary>
    private bool _registerMode;
    /// <summary>
    /// One-based page of the filtered catalogue; _lastPage comes from the last response's Meta and
    /// caps the next-page button.
    /// </summary>
    private int _currentPage = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Set while LoadCatalogAsync repopulates the filter combos, so that their SelectionChanged
    /// events do not each start a comic reload.
    /// </summary>
    private bool _catalogLoading;
    private ComicDto? _selectedComic;
    /// <summary>
    /// Cached flags for _selectedComic; the toggle buttons send their negation to the server.
    /// </summary>
    private bool _selectedIsFavorite;
    private bool _selectedIsWantToRead;
    /// <summary>
    /// Becomes true after the first WebView2 environment is created, so later reads only change the
    /// Source.
    /// </summary>
    private bool _readerInitialized;
    /// <summary>
    /// Set while RefreshCurrentComicFavoriteState refreshes and reselects the list, so the
    /// resulting SelectionChanged does not start another detail fetch.
    /// </summary>
    private bool _refreshingComicItem;
    /// <summary>
    /// Path chosen in the file dialog; null until a file is chosen and again after a successful
    /// upload.
    /// </summary>
    private string? _selectedUploadFilePath;

    public MainWindow()
    {
        InitializeComponent();
        // Startup work waits for Loaded so the named controls exist and async calls can update
        // them.
        Loaded += MainWindow_Loaded;
        Closed += (_, _) => _apiClient.Dispose();
        SetLogo();
        SetAuthPlaceholders();
    }

    /// <summary>
    /// Tries to resume a saved session. Any exception from MeAsync, LoadCatalogAsync or the first
    /// comic load is treated as an invalid session: the token is dropped from the client and the
    /// store, and the auth screen is shown.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ShowBusy("Provjeravam prijavu...");
        var token = await _tokenStore.LoadAsync();
        if (!string.IsNullOrWhiteSpace(token))
        {
            _apiClient.SetToken(token);
            try
            {
                var user = await _apiClient.MeAsync();
                ShowShell(user);
                await LoadCatalogAsync();
                await LoadComicsAsync(resetPage: true);
                return;
            }
            catch
            {
                _apiClient.SetToken(null);
                _tokenStore.Clear();
            }
        }

        ShowAuth();
    }

    private void SetLogo()
    {
        var logo = new System.Windows.Media.Imaging.BitmapImage(LogoUri);
        LogoImage.Source = logo;
        AuthLogoImage.Source = logo;
    }

    private void SetAuthPlaceholders()
    {
        // The name box starts with the placeholder "Ime"; AuthSubmitButton_Click treats that exact
        // text like an empty name.
        NameBox.Text = "Ime";
        EmailBox.Text = "";
        EmailBox.Tag = "Email";
    }

    private void ShowAuth()
    {
        ShellGrid.Visibility = Visibility.Collapsed;
        AuthGrid.Visibility = Visibility.Visible;
        AuthStatusText.Text = "";
    }

    private void ShowShell(UserDto user)
    {
        AuthGrid.Visibility = Visibility.Collapsed;
        ShellGrid.Visibility = Visibility.Visible;
        UserNameText.Text = user.Name;
        UserEmailText.Text = user.Email;
        StatusText.Text = "Prijava je aktivna.";
    }

    /// <summary>
    /// Logs in or registers, then stores the returned token, opens the shell and loads the
    /// catalogue and first page. Any exception, including one from the loads that follow, is shown
    /// in AuthStatusText, and the button is always re-enabled.
    /// </summary>
    private async void AuthSubmitButton_Click(object sender, RoutedEventArgs e)
    {
        AuthSubmitButton.IsEnabled = false;
        AuthStatusText.Text = "";
        try
        {
            var email = EmailBox.Text.Trim();
            var password = PasswordBox.Password;
            // When registering with a blank name or the untouched placeholder, the part of the
            // email before the first @ becomes the name; an email with no @ is used whole.
            var auth = _registerMode
                ? await _apiClient.RegisterAsync(string.IsNullOrWhiteSpace(NameBox.Text) || NameBox.Text == "Ime" ? email.Split('@')[0] : NameBox.Text.Trim(), email, password)
                : await _apiClient.LoginAsync(email, password);

            // The token must be on the client before the catalogue requests that follow, and it is
            // saved so the next start can skip sign-in.
            _apiClient.SetToken(auth.AccessToken);
            await _tokenStore.SaveAsync(auth.AccessToken);
            ShowShell(auth.Data);
            await LoadCatalogAsync();
            await LoadComicsAsync(resetPage: true);
        }
        catch (Exception exception)
        {
            AuthStatusText.Text = exception.Message;
        }
        finally
        {
            AuthSubmitButton.IsEnabled = true;
        }
    }

    private void AuthToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _registerMode = !_registerMode;
        NameBox.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
        AuthTitleText.Text = _registerMode ? "Registracija" : "Prijava";
        AuthSubmitButton.Content = _registerMode ? "Kreiraj nalog" : "Prijavi se";
        AuthToggleButton.Content = _registerMode ? "Imam nalog, prijavi me" : "Nemam nalog, registruj me";
        AuthStatusText.Text = "";
    }

    /// <summary>
    /// Fills the edition, series and collection combos in turn, each with an "all" entry at index 0
    /// that means no filter. Selecting index 0 raises SelectionChanged, which _catalogLoading
    /// suppresses; the flag is cleared in finally so a failed request does not leave filtering
    /// blocked.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        _catalogLoading = true;
        try
        {
            ShowBusy("Ucitavam edicije i serijale...");
            var editions = await _apiClient.EditionsAsync();
            EditionCombo.ItemsSource = BuildComboItems("Sve edicije", editions.Data);
            EditionCombo.SelectedIndex = 0;

            var allSeries = await _apiClient.SeriesAsync();
            SeriesCombo.ItemsSource = BuildComboItems("Svi serijali", allSeries.Data);
            SeriesCombo.SelectedIndex = 0;

            var collections = await _apiClient.CollectionsAsync();
            CollectionCombo.ItemsSource = BuildComboItems("Sve kolekcije", collections.Data);
            CollectionCombo.SelectedIndex = 0;
        }
        finally
        {
            _catalogLoading = false;
        }
    }

    /// <summary>
    /// Prepends a choice with a null Value as the "all" entry; the rest show the item's ToString
    /// text, or an empty label if that is null.
    /// </summary>
    private static List<ComboChoice<T>> BuildComboItems<T>(string label, IEnumerable<T> items) where T : class
    {
        var result = new List<ComboChoice<T>> { new(label, null) };
        result.AddRange(items.Select(item => new ComboChoice<T>(item.ToString() ?? "", item)));
        return result;
    }

    /// <summary>
    /// Queries one page of comics using the search text, the three filter slugs, the sort key and
    /// _currentPage, then shows them. resetPage is true for any new query and false only for
    /// paging, which has already moved _currentPage.
    /// </summary>
    private async Task LoadComicsAsync(bool resetPage)
    {
        if (resetPage)
        {
            _currentPage = 1;
        }

        ShowBusy("Ucitavam stripove...");
        var result = await _apiClient.ComicsAsync(
            SearchBox.Text.Trim(),
            SelectedSlug<EditionDto>(EditionCombo),
            SelectedSlug<SeriesDto>(SeriesCombo),
            SelectedSlug<CollectionDto>(CollectionCombo),
            SelectedSort(),
            _currentPage);

        _currentComics.Clear();
        _currentComics.AddRange(result.Data);
        // Assigning the same List instance again would not rebind, because List<T> raises no
        // change events, so the source is nulled first.
        ComicsList.ItemsSource = null;
        ComicsList.ItemsSource = _currentComics;
        // Without Meta the result is treated as one page, so the next-page button does nothing.
        _lastPage = result.Meta?.LastPage ?? 1;
        ViewTitleText.Text = "Biblioteka";
        ViewSubtitleText.Text = $"Prikazujem {_currentComics.Count} od {result.Meta?.Total ?? _currentComics.Count} stripova. Stranica {_currentPage}/{_lastPage}.";
        StatusText.Text = "Spremno.";
        if (_currentComics.Count > 0)
        {
            ComicsList.SelectedIndex = 0;
        }
        else
        {
            ClearDetails();
        }
    }

    /// <summary>
    /// The type argument only shapes the cast; the slug is chosen by the value's runtime type. The
    /// "all" entry, or an item of another choice type, gives null, so that filter is not sent.
    /// </summary>
    private static string? SelectedSlug<T>(System.Windows.Controls.ComboBox combo) where T : class
    {
        return (combo.SelectedItem as ComboChoice<T>)?.Value switch
        {
            EditionDto edition => edition.Slug,
            SeriesDto series => series.Slug,
            CollectionDto collection => collection.Slug,
            _ => null
        };
    }

    private string SelectedSort()
    {
        // The sort key is the Tag of the selected ComboBoxItem, falling back to "latest" when
        // nothing usable is selected.
        return (SortCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "latest";
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SafeLoadComicsAsync(resetPage: true);
    }

    /// <summary>
    /// Opens or closes the search field by showing its panel and giving its grid column 1.45 star
    /// width, or zero width when closed.
    /// </summary>
    private void SearchToggleButton_Click(object sender, RoutedEventArgs e)
    {
        var isOpening = SearchPanel.Visibility != Visibility.Visible;
        SearchPanel.Visibility = isOpening ? Visibility.Visible : Visibility.Collapsed;
        SearchInputColumn.Width = isOpening ? new GridLength(1.45, GridUnitType.Star) : new GridLength(0);
        SearchToggleButton.Content = isOpening ? "×" : "⌕";
        SearchToggleButton.ToolTip = isOpening ? "Zatvori pretragu" : "Otvori pretragu";

        if (isOpening)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            return;
        }

        // Closing with text clears it and reloads the unfiltered first page; closing an empty
        // search sends no request. The task is discarded because SafeLoadComicsAsync catches its
        // own errors.
        if (!string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            SearchBox.Text = "";
            _ = SafeLoadComicsAsync(resetPage: true);
        }
    }

    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await SafeLoadComicsAsync(resetPage: true);
        }
    }

    private async void FilterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes while the catalogue fills the combos and before the window is loaded,
        // such as the initial SelectedIndex on the sort combo in markup.
        if (_catalogLoading || !IsLoaded)
        {
            return;
        }

        await SafeLoadComicsAsync(resetPage: true);
    }

    /// <summary>
    /// Wraps LoadComicsAsync for event handlers: any failure goes to the status line instead of
    /// escaping an async void handler.
    /// </summary>
    private async Task SafeLoadComicsAsync(bool resetPage)
    {
        try
        {
            await LoadComicsAsync(resetPage);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowLibraryContent();
            // Reloading the catalogue puts every filter combo back on its "all" entry before the
            // first page is fetched.
            await LoadCatalogAsync();
            await LoadComicsAsync(resetPage: true);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void LibraryButton_Click(object sender, RoutedEventArgs e)
    {
        ShowLibraryContent();
        ViewTitleText.Text = "Biblioteka";
        await SafeLoadComicsAsync(resetPage: true);
    }

    private async void FavoritesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowLibraryContent();
        await LoadFavoritesAsync();
    }

    private async Task LoadFavoritesAsync()
    {
        try
        {
            ShowBusy("Ucitavam favorite...");
            var result = await _apiClient.FavoritesAsync();
            SetComicList("Favoriti", "Tvoji sacuvani stripovi.", result.Data);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Shows comics from reading progress; entries whose Comic is null are dropped, and Cast only
    /// narrows the nullable type.
    /// </summary>
    private async void ProgressButton_Click(object sender, RoutedEventArgs e)
    {
        ShowLibraryContent();
        try
        {
            ShowBusy("Ucitavam nastavak citanja...");
            var result = await _apiClient.ReadingProgressAsync();
            var comics = result.Data
                .Select(progress => progress.Comic)
                .Where(comic => comic is not null)
                .Cast<ComicDto>();
            SetComicList("Nastavi citanje", "Stripovi koje si vec otvarao.", comics);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void WantToReadButton_Click(object sender, RoutedEventArgs e)
    {
        ShowLibraryContent();
        try
        {
            ShowBusy("Ucitavam listu za kasnije...");
            var result = await _apiClient.WantToReadAsync();
            SetComicList("Za kasnije", "Stripovi koje zelis citati poslije.", result.Data);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Switches the centre area to the upload form by hiding the library and request panels;
    /// ShowLibraryContent switches back.
    /// </summary>
    private void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        LibraryContent.Visibility = Visibility.Collapsed;
        RequestContent.Visibility = Visibility.Collapsed;
        UploadContent.Visibility = Visibility.Visible;
        ViewTitleText.Text = "Upload";
        ViewSubtitleText.Text = "Posalji PDF, CBR ili CBZ adminu na pregled i objavu.";
        StatusText.Text = "Odaberi fajl i popuni osnovne podatke.";
    }

    private void RequestComicButton_Click(object sender, RoutedEventArgs e)
    {
        LibraryContent.Visibility = Visibility.Collapsed;
        UploadContent.Visibility = Visibility.Collapsed;
        RequestContent.Visibility = Visibility.Visible;
        ViewTitleText.Text = "Zahtjev za strip";
        ViewSubtitleText.Text = "Posalji naziv stripa koji nedostaje u biblioteci.";
        StatusText.Text = "Unesi sto preciznije podatke.";
    }

    /// <summary>
    /// Remembers the chosen file and shows its size. The title is filled from the file name only
    /// when the user has not typed one.
    /// </summary>
    private void UploadChooseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Odaberi strip za upload",
            Filter = "Strip fajlovi (*.pdf;*.cbr;*.cbz)|*.pdf;*.cbr;*.cbz|PDF (*.pdf)|*.pdf|CBR/CBZ (*.cbr;*.cbz)|*.cbr;*.cbz",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _selectedUploadFilePath = dialog.FileName;
        UploadFileBox.Text = dialog.FileName;

        if (string.IsNullOrWhiteSpace(UploadTitleBox.Text))
        {
            UploadTitleBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
        }

        var fileInfo = new FileInfo(dialog.FileName);
        UploadStatusText.Text = $"Spreman za upload: {FormatBytes(fileInfo.Length)}.";
    }

    /// <summary>
    /// Sends the chosen file and trimmed form fields for review. The file is checked again because
    /// it may have been moved or deleted since it was chosen. The button stays disabled while the
    /// upload runs, so it cannot be sent twice.
    /// </summary>
    private async void UploadSubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedUploadFilePath) || !File.Exists(_selectedUploadFilePath))
        {
            UploadStatusText.Text = "Prvo odaberi PDF, CBR ili CBZ fajl.";
            return;
        }

        if (string.IsNullOrWhiteSpace(UploadTitleBox.Text))
        {
            UploadStatusText.Text = "Naziv stripa je obavezan.";
            return;
        }

        UploadSubmitButton.IsEnabled = false;
        UploadStatusText.Text = "Upload je u toku. Kod velikih fajlova moze potrajati nekoliko minuta...";
        StatusText.Text = "Saljem upload na server...";

        try
        {
            var result = await _apiClient.UploadComicAsync(
                _selectedUploadFilePath,
                UploadTitleBox.Text.Trim(),
                UploadIssueBox.Text.Trim(),
                UploadPublisherBox.Text.Trim(),
                UploadYearBox.Text.Trim(),
                UploadDescriptionBox.Text.Trim(),
                UploadNoteBox.Text.Trim());

            UploadStatusText.Text = $"{result.Message} ID #{result.Data.Id}, status: {result.Data.Status}.";
            StatusText.Text = "Upload je poslan adminu na pregled.";
            // keepStatus keeps the server message just written to UploadStatusText visible after
            // the fields are cleared.
            ClearUploadForm(keepStatus: true);
        }
        catch (Exception exception)
        {
            UploadStatusText.Text = exception.Message;
            StatusText.Text = "Upload nije uspio.";
        }
        finally
        {
            UploadSubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends a missing-title request. Only the title is required; the other filled fields go
    /// through NullIfWhiteSpace, and the payload slots this form does not collect are passed as
    /// null.
    /// </summary>
    private async void RequestSubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(RequestTitleBox.Text))
        {
            RequestStatusText.Text = "Naziv stripa je obavezan.";
            return;
        }

        RequestSubmitButton.IsEnabled = false;
        RequestStatusText.Text = "Saljem zahtjev...";

        try
        {
            var result = await _apiClient.CreateComicRequestAsync(new ComicRequestPayload(
                RequestTitleBox.Text.Trim(),
                RequestSeriesBox.Text.Trim().NullIfWhiteSpace(),
                RequestEditionBox.Text.Trim().NullIfWhiteSpace(),
                null,
                null,
                null,
                null,
                null,
                RequestNoteBox.Text.Trim().NullIfWhiteSpace()));

            // Falls back to a message built from the returned id when the server sends no Message.
            RequestStatusText.Text = result.Message ?? $"Zahtjev #{result.Data.Id} je poslan.";
            RequestTitleBox.Text = "";
            RequestSeriesBox.Text = "";
            RequestEditionBox.Text = "";
            RequestNoteBox.Text = "";
            StatusText.Text = "Zahtjev je poslan adminu.";
        }
        catch (Exception exception)
        {
            RequestStatusText.Text = exception.Message;
            StatusText.Text = "Zahtjev nije poslan.";
        }
        finally
        {
            RequestSubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows a non-paged list such as favourites; it does not change _currentPage or _lastPage, so
    /// paging buttons pressed afterwards reload the filtered catalogue.
    /// </summary>
    private void SetComicList(string title, string subtitle, IEnumerable<ComicDto> comics)
    {
        _currentComics.Clear();
        _currentComics.AddRange(comics);
        ComicsList.ItemsSource = null;
        ComicsList.ItemsSource = _currentComics;
        ViewTitleText.Text = title;
        ViewSubtitleText.Text = subtitle;
        StatusText.Text = "Spremno.";
        if (_currentComics.Count > 0)
        {
            ComicsList.SelectedIndex = 0;
        }
        else
        {
            ClearDetails();
        }
    }

    /// <summary>
    /// The page is moved before loading with resetPage false, so LoadComicsAsync keeps it; page 1
    /// is the lower bound.
    /// </summary>
    private async void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage <= 1)
        {
            return;
        }

        _currentPage--;
        await SafeLoadComicsAsync(resetPage: false);
    }

    private async void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage >= _lastPage)
        {
            return;
        }

        _currentPage++;
        await SafeLoadComicsAsync(resetPage: false);
    }

    /// <summary>
    /// Returns at once during RefreshCurrentComicFavoriteState's refresh; otherwise a selection
    /// loads details and an empty selection clears the pane.
    /// </summary>
    private async void ComicsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_refreshingComicItem)
        {
            return;
        }

        if (ComicsList.SelectedItem is not ComicDto comic)
        {
            ClearDetails();
            return;
        }

        await SelectComicAsync(comic);
    }

    /// <summary>
    /// Fills the detail pane first from the list record, then replaces it with the full record from
    /// ComicAsync. Each flag comes from the record's Viewer when present, and only when Viewer is
    /// null is the matching status request sent. A reply that arrives after the selection has moved
    /// to another comic is dropped. If any request fails, the buttons, heart and cached flags fall
    /// back to not set.
    /// </summary>
    private async Task SelectComicAsync(ComicDto comic)
    {
        _selectedComic = comic;
        ReadButton.IsEnabled = true;
        FavoriteButton.IsEnabled = true;
        WantToReadDetailButton.IsEnabled = true;
        _selectedIsFavorite = comic.Viewer?.IsFavorite ?? false;
        _selectedIsWantToRead = comic.Viewer?.IsWantToRead ?? false;
        DetailFavoriteHeart.Visibility = _selectedIsFavorite ? Visibility.Visible : Visibility.Collapsed;
        FavoriteButton.Content = _selectedIsFavorite ? "Ukloni iz favorita" : "Dodaj u favorite";
        WantToReadDetailButton.Content = _selectedIsWantToRead ? "Ukloni iz liste za kasnije" : "Citat cu kasnije";
        DetailTitleText.Text = comic.DisplayTitle;
        DetailMetaText.Text = BuildDetailMeta(comic);
        DetailDescriptionText.Text = comic.Description ?? "";
        // A cover URL that is not an absolute URI makes the Uri constructor throw here, before the
        // try block.
        DetailCoverImage.Source = string.IsNullOrWhiteSpace(comic.CoverUrl)
            ? null
            : new System.Windows.Media.Imaging.BitmapImage(new Uri(comic.CoverUrl));

        try
        {
            var detailed = await _apiClient.ComicAsync(comic.Slug);
            var isFavorite = detailed.Data.Viewer?.IsFavorite
                ?? await _apiClient.FavoriteStatusAsync(comic.Slug);
            var isWantToRead = detailed.Data.Viewer?.IsWantToRead
                ?? await _apiClient.WantToReadStatusAsync(comic.Slug);
            if (_selectedComic?.Id != comic.Id)
            {
                // The selection moved on while the requests ran; this reply is stale.
                return;
            }

            _selectedComic = detailed.Data;
            DetailDescriptionText.Text = detailed.Data.Description ?? "";
            DetailMetaText.Text = BuildDetailMeta(detailed.Data);
            _selectedIsFavorite = isFavorite;
            _selectedIsWantToRead = isWantToRead;
            FavoriteButton.Content = _selectedIsFavorite ? "Ukloni iz favorita" : "Dodaj u favorite";
            WantToReadDetailButton.Content = _selectedIsWantToRead ? "Ukloni iz liste za kasnije" : "Citat cu kasnije";
            DetailFavoriteHeart.Visibility = _selectedIsFavorite ? Visibility.Visible : Visibility.Collapsed;
            // Writes the confirmed favourite flag back into the list record so reselecting it
            // later starts from that value.
            RefreshCurrentComicFavoriteState(comic.Id, _selectedIsFavorite);
        }
        catch
        {
            if (_selectedComic?.Id != comic.Id)
            {
                return;
            }

            _selectedIsFavorite = false;
            _selectedIsWantToRead = false;
            FavoriteButton.Content = "Dodaj u favorite";
            WantToReadDetailButton.Content = "Citat cu kasnije";
            DetailFavoriteHeart.Visibility = Visibility.Collapsed;
        }
    }

    private void ComicsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_selectedComic is not null)
        {
            // The first click of a double-click has already selected the comic. The task is
            // discarded because OpenReaderAsync reports its own errors.
            _ = OpenReaderAsync(_selectedComic);
        }
    }

    private async void ReadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedComic is not null)
        {
            await OpenReaderAsync(_selectedComic);
        }
    }

    /// <summary>
    /// Asks the server to open the comic for reading, downloads the PDF from the returned URL, and
    /// shows the downloaded file in the inline reader; any failure is written to the status line.
    /// </summary>
    private async Task OpenReaderAsync(ComicDto comic)
    {
        try
        {
            ShowBusy($"Pripremam PDF: {comic.DisplayTitle}");
            var open = await _apiClient.OpenReaderAsync(comic.Slug);
            var localPdfPath = await _apiClient.DownloadPdfAsync(comic.Slug, open.PdfUrl);
            await OpenInlineReaderAsync(comic.DisplayTitle, localPdfPath);
            StatusText.Text = "Reader je otvoren unutar aplikacije.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Shows the reader overlay and loads the PDF into WebView2. The environment is created once
    /// with AppPaths.WebView2UserDataFolder, and EnsureCoreWebView2Async must finish before
    /// CoreWebView2 can be used, so the settings are applied after it.
    /// </summary>
    private async Task OpenInlineReaderAsync(string title, string pdfPath)
    {
        if (!File.Exists(pdfPath))
        {
            throw new FileNotFoundException("PDF fajl nije pronadjen.", pdfPath);
        }

        ReaderTitleText.Text = title;
        ReaderGrid.Visibility = Visibility.Visible;
        if (!_readerInitialized)
        {
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: AppPaths.WebView2UserDataFolder);
            await InlinePdfView.EnsureCoreWebView2Async(environment);
            InlinePdfView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            InlinePdfView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _readerInitialized = true;
        }

        // new Uri(pdfPath) needs an absolute path and yields a file URI; a relative path would
        // throw UriFormatException.
        InlinePdfView.Source = new Uri(pdfPath);
    }

    /// <summary>
    /// Only hides the overlay; the WebView2 and its environment stay alive for the next comic.
    /// </summary>
    private void ReaderBackButton_Click(object sender, RoutedEventArgs e)
    {
        ReaderGrid.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The outer ScrollViewer takes the wheel in the preview phase, before the ListBox, whose own
    /// scrolling is disabled. Wheel delta is subtracted from the offset, so one notch down with
    /// delta -120 moves the grid 120 units further down. Marking the event handled stops the
    /// ListBox from also using it.
    /// </summary>
    private void ComicsScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        ComicsScrollViewer.ScrollToVerticalOffset(ComicsScrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedComic is null)
        {
            return;
        }

        try
        {
            // The server's reply becomes the new flag instead of the requested value, so the UI
            // follows whatever state the server reports.
            _selectedIsFavorite = await _apiClient.SetFavoriteAsync(_selectedComic.Slug, !_selectedIsFavorite);
            FavoriteButton.Content = _selectedIsFavorite ? "Ukloni iz favorita" : "Dodaj u favorite";
            DetailFavoriteHeart.Visibility = _selectedIsFavorite ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _selectedIsFavorite ? "Dodat u favorite." : "Uklonjen iz favorita.";
            RefreshCurrentComicFavoriteState(_selectedComic.Id, _selectedIsFavorite);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void WantToReadDetailButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedComic is null)
        {
            return;
        }

        try
        {
            // As with favourites, the returned value is stored. Only the list record is updated
            // here; there is no list refresh or reselection.
            _selectedIsWantToRead = await _apiClient.SetWantToReadAsync(_selectedComic.Slug, !_selectedIsWantToRead);
            WantToReadDetailButton.Content = _selectedIsWantToRead ? "Ukloni iz liste za kasnije" : "Citat cu kasnije";
            StatusText.Text = _selectedIsWantToRead ? "Sacuvano za kasnije citanje." : "Uklonjeno iz liste za kasnije.";
            RefreshCurrentComicWantToReadState(_selectedComic.Id, _selectedIsWantToRead);
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// The server logout is best effort; the local token is cleared and the auth screen shown
    /// whether or not the call succeeds.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _apiClient.LogoutAsync();
        }
        catch
        {
            // Ignore network failures while signing out.
        }

        _tokenStore.Clear();
        _apiClient.SetToken(null);
        ShowAuth();
    }

    /// <summary>
    /// Puts the pane back to its empty state and disables the actions that need a selected comic.
    /// </summary>
    private void ClearDetails()
    {
        _selectedComic = null;
        DetailCoverImage.Source = null;
        DetailFavoriteHeart.Visibility = Visibility.Collapsed;
        DetailTitleText.Text = "Odaberi strip";
        DetailMetaText.Text = "";
        DetailDescriptionText.Text = "";
        ReadButton.IsEnabled = false;
        FavoriteButton.IsEnabled = false;
        WantToReadDetailButton.IsEnabled = false;
    }

    /// <summary>
    /// Joins edition, series, collection and page info with a pipe separator and adds the language
    /// when set. string.Join writes a null part as empty text, so its separators still appear.
    /// </summary>
    private static string BuildDetailMeta(ComicDto comic)
    {
        var parts = new[]
        {
            comic.EditionName,
            comic.SeriesName,
            comic.CollectionName,
            comic.PageInfo
        };

        if (!string.IsNullOrWhiteSpace(comic.Language))
        {
            parts = parts.Append($"Jezik: {comic.Language}").ToArray();
        }

        return string.Join("  |  ", parts);
    }

    /// <summary>
    /// Replaces the matching record with a copy whose Viewer has the new favourite flag, creating a
    /// Viewer with both flags false if there is none. Items.Refresh and setting SelectedIndex both
    /// raise SelectionChanged, so _refreshingComicItem is held around them and reset in finally to
    /// stop a new detail fetch from starting.
    /// </summary>
    private void RefreshCurrentComicFavoriteState(int comicId, bool isFavorite)
    {
        var index = _currentComics.FindIndex(comic => comic.Id == comicId);
        if (index < 0)
        {
            return;
        }

        var current = _currentComics[index];
        var viewer = (current.Viewer ?? new ComicViewerDto(false, false, null)) with { IsFavorite = isFavorite };
        var updated = current with { Viewer = viewer };
        _currentComics[index] = updated;
        // The detail pane keeps pointing at the same record the list now holds, so later toggles
        // start from the updated flags.
        _selectedComic = _selectedComic?.Id == comicId ? updated : _selectedComic;

        _refreshingComicItem = true;
        try
        {
            ComicsList.Items.Refresh();
            ComicsList.SelectedIndex = index;
        }
        finally
        {
            _refreshingComicItem = false;
        }
    }

    private void RefreshCurrentComicWantToReadState(int comicId, bool isWantToRead)
    {
        var index = _currentComics.FindIndex(comic => comic.Id == comicId);
        if (index < 0)
        {
            return;
        }

        var current = _currentComics[index];
        var viewer = (current.Viewer ?? new ComicViewerDto(false, false, null)) with { IsWantToRead = isWantToRead };
        var updated = current with { Viewer = viewer };
        _currentComics[index] = updated;
        _selectedComic = _selectedComic?.Id == comicId ? updated : _selectedComic;
    }

    private void ShowLibraryContent()
    {
        UploadContent.Visibility = Visibility.Collapsed;
        RequestContent.Visibility = Visibility.Collapsed;
        LibraryContent.Visibility = Visibility.Visible;
    }

    private void ClearUploadForm(bool keepStatus)
    {
        _selectedUploadFilePath = null;
        UploadFileBox.Text = "";
        UploadTitleBox.Text = "";
        UploadIssueBox.Text = "";
        UploadYearBox.Text = "";
        UploadPublisherBox.Text = "";
        UploadDescriptionBox.Text = "";
        UploadNoteBox.Text = "";

        if (!keepStatus)
        {
            UploadStatusText.Text = "";
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the largest unit is reached, with up to two
    /// decimals. For example 1536 gives 1.5 KB and 5242880 gives 5 MB; anything past GB stays in
    /// GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var suffixIndex = 0;

        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return $"{value:0.##} {suffixes[suffixIndex]}";
    }

    private void ShowBusy(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Combo entry pairing a label with an optional value; ToString returns the label, so the
    /// ComboBox shows it without a template.
    /// </summary>
    private sealed record ComboChoice<T>(string Name, T? Value) where T : class
    {
        public override string ToString() => Name;
    }
}
