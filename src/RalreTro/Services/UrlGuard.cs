/*
 * Decides which URLs and cookies belong to the portal. A host matches when it equals Host or is
 * any subdomain of it. TrustedPortalUrl filters a server-supplied URL before it is returned to
 * callers, and CookieAllowed filters each server cookie in ApiClient.ParseCookies. IsLogoutUrl and
 * IsAdminPanel sort URLs by path and query.
 */
namespace RalreTro.Services;

// Единственная граница безопасности навигации.
public static class UrlGuard
{
    public const string Host = "portal.example";

    public static bool IsPortalHost(string host)
    {
        var h = (host ?? "").Trim().ToLowerInvariant();
        // The dot in the suffix check matters: "evilportal.example" fails while "a.portal.example"
        // passes. Case and surrounding spaces are ignored.
        return h == Host || h.EndsWith("." + Host, StringComparison.Ordinal);
    }

    public static string? TrustedPortalUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        if (!string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.IsNullOrEmpty(u.UserInfo)) return null;
        if (!IsPortalHost(u.Host)) return null;

        // Пути с /admin или acplogin уводим на корень портала.
        var path = u.AbsolutePath.ToLowerInvariant();
        // The match works on any part of the path, so "/x/administrator" also contains "/admin"
        // and is sent to the portal root.
        if (path.Contains("/admin", StringComparison.Ordinal) || path.Contains("acplogin", StringComparison.Ordinal))
            return "https://" + Host + "/";
        return u.ToString();
    }

    // Куки приходят с сервера: доверять домену, имени и значению на слово нельзя.
    public static bool CookieAllowed(PortalCookie cookie)
    {
        // A leading dot, as in ".portal.example", is dropped before the host check.
        var domain = cookie.Domain.Trim().TrimStart('.').ToLowerInvariant();
        if (!IsPortalHost(domain)) return false;
        // Names must be 1 to 80 characters of ASCII letters, digits, '-', '.' or '_'. Values may
        // be empty but no longer than 1024 characters.
        if (cookie.Name.Length < 1 || cookie.Name.Length > 80) return false;
        foreach (var c in cookie.Name)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
                return false;
        if (cookie.Value.Length > 1024) return false;
        if (cookie.Value.Contains(';') || cookie.Value.Contains('\n') || cookie.Value.Contains('\r'))
            return false;
        return true;
    }

    // Выход через /logout или do=logout на портале (но не в /admin).
    public static bool IsLogoutUrl(string? raw)
    {
        // Only an exact "/admin" or a path under "/admin/" blocks logout. So "/admin/?do=logout"
        // gives false, while "/administrator/logout" gives true.
        if (!Uri.TryCreate(raw ?? "", UriKind.Absolute, out var u)) return false;
        if (!IsPortalHost(u.Host)) return false;
        var path = u.AbsolutePath.ToLowerInvariant();
        if (path == "/admin" || path.StartsWith("/admin/", StringComparison.Ordinal)) return false;
        if (u.Query.ToLowerInvariant().Contains("do=logout", StringComparison.Ordinal)) return true;
        if (path.Contains("/logout", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The host is not checked here. An autologin path returns false even when acplogin appears,
    /// and any path containing "/admin/", such as "/foo/admin/x", returns true.
    /// </summary>
    public static bool IsAdminPanel(string? raw)
    {
        if (!Uri.TryCreate(raw ?? "", UriKind.Absolute, out var u)) return false;
        var path = u.AbsolutePath.ToLowerInvariant();
        var query = u.Query.ToLowerInvariant();
        if (path.Contains("rusmobile_autologin", StringComparison.Ordinal)) return false;
        if (path.Contains("acplogin", StringComparison.Ordinal) || query.Contains("acplogin", StringComparison.Ordinal))
            return true;
        // Корень «/admin», каталог «/admin/», страницы вида «/admin/fb.php» или
        // «/admin/index.php», в query admin — каждый вариант считается admin-поверхностью.
        if (path == "/admin" || path.StartsWith("/admin/", StringComparison.Ordinal)
            || path.Contains("/admin/", StringComparison.Ordinal))
            return true;
        // Query includes its leading "?", so "?admin" matches a query starting with admin, such as
        // "?admin=1". "/admin" matches anywhere in the query, such as "?next=/admin".
        return query.Contains("/admin", StringComparison.Ordinal) || query.Contains("?admin", StringComparison.Ordinal);
    }
}
