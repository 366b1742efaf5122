/*
 * Holds two exact-match checks for outbound links: one for the product's fixed documentation pages
 * and one for folder links on drive.google.com.
 */
namespace HomeSecurityDesktop;

// Recognises the public documentation pages and Drive's /drive/folders/<ID> links.
internal static class ExternalLinks {
    /// <summary>
    /// Requires https on port 443, the exact host, no user info, query or fragment, and one of six
    /// case-sensitive paths; "/kamera/rodo.html?x" fails.
    /// </summary>
    internal static bool IsDocumentation(string value) => Uri.TryCreate(value,
        UriKind.Absolute, out Uri? u) && u.Scheme == "https" && u.Port == 443 &&
        u.Host == "homesecurity.example" && u.UserInfo.Length == 0 &&
        u.Query.Length == 0 && u.Fragment.Length == 0 &&
        (u.AbsolutePath is "/kamera/dokumenty.html" or "/kamera/instrukcja.html" or
            "/kamera/polityka-prywatnosci.html" or "/kamera/rodo.html" or
            "/kamera/regulamin.html" or "/kamera/zasady-korzystania.html");

    internal static bool IsDriveFolder(string value) {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? u) || u.Scheme != "https" ||
            u.Port != 443 || u.Host != "drive.google.com" || u.UserInfo.Length != 0 ||
            u.Query.Length != 0 || u.Fragment.Length != 0) return false;
        string[] parts = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3 && parts[0] == "drive" && parts[1] == "folders" &&
            parts[2].Length is >= 10 and <= 200 &&
            parts[2].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }
}
