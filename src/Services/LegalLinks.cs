/*
 * Builds terms and privacy addresses on the host of the sharing address. Blank, relative or
 * hostless input gives null.
 */
namespace TalriRia.Services;

/// <summary>Адреса документов на домене из адреса вызова.</summary>
public static class LegalLinks {
    public const string TermsTitle = "Условия использования";

    public const string PrivacyTitle = "Политика конфиденциальности";

    public static string? Terms(string? shareUrl) => Page(shareUrl, "terms");

    public static string? Privacy(string? shareUrl) => Page(shareUrl, "privacy");

    /// <summary>Строит https-адрес страницы по хосту адреса вызова: порт, путь и запрос не переносятся.</summary>
    public static string? Page(string? shareUrl, string path) {
        if (string.IsNullOrWhiteSpace(shareUrl)) return null;
        if (!Uri.TryCreate(shareUrl.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
        return "https://" + uri.Host + "/" + path;
    }
}
