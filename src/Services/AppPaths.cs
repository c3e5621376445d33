using System.IO;

namespace Calrafen.Windows.Services;

/// <summary>
/// Where the app keeps its files: a "Calrafen" folder under LocalApplicationData holding the
/// stored token, downloaded PDFs and the WebView2 profile.
/// </summary>
public static class AppPaths
{
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calrafen");

    public static string WebView2UserDataFolder => Path.Combine(DataFolder, "WebView2");

    public static string TokenFile => Path.Combine(DataFolder, "token.txt");

    /// <summary>
    /// Absolute path of a comic's downloaded PDF, named after its slug.
    /// </summary>
    public static string ComicPdf(string? slug) => Path.Combine(DataFolder, $"{slug}.pdf");
}
