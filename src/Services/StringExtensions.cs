namespace Calrafen.Windows.Services;

public static class StringExtensions
{
    /// <summary>
    /// Null for a null, empty or blank text, so that an unfilled form field is sent as null.
    /// </summary>
    public static string? NullIfWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
