using System.IO;

namespace Calrafen.Windows.Services;

/// <summary>
/// Keeps the bearer token between starts in a file in the app's data folder.
/// </summary>
public sealed class TokenStore
{
    /// <summary>
    /// Null when no token is stored.
    /// </summary>
    public async Task<string?> LoadAsync() =>
        File.Exists(AppPaths.TokenFile) ? (await File.ReadAllTextAsync(AppPaths.TokenFile)).Trim() : null;

    public async Task SaveAsync(string token)
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        await File.WriteAllTextAsync(AppPaths.TokenFile, token);
    }

    public void Clear() => File.Delete(AppPaths.TokenFile);
}
