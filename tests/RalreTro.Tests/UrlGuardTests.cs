/*
 * Table-driven tests for UrlGuard. They check which addresses count as the trusted portal, which
 * cookies may be set, and which links are a portal logout or the admin panel. Each case passes a
 * raw string or a PortalCookie and compares the single result.
 */
using RalreTro.Services;

namespace RalreTro.Tests;

public sealed class UrlGuardTests
{
    /// <summary>
    /// Only https on portal.example or a subdomain such as www passes. The rows for
    /// evilportal.example and portal.example.evil.test show that a bare suffix match is not enough.
    /// Embedded user info and unparsable text give null. Admin pages are not refused but are
    /// rewritten to the portal root.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/forum/topic/1", "https://portal.example/forum/topic/1")]
    [InlineData("https://www.portal.example/", "https://www.portal.example/")]
    [InlineData("http://portal.example/", null)]
    [InlineData("https://user:pw@portal.example/", null)]
    [InlineData("https://evilportal.example/", null)]
    [InlineData("https://portal.example.evil.test/", null)]
    [InlineData("не адрес", null)]
    [InlineData("https://portal.example/admin/index.php", "https://portal.example/")]
    [InlineData("https://portal.example/acplogin.php", "https://portal.example/")]
    public void TrustedPortalUrl_AcceptsOnlyHttpsPortalAndSendsAdminToRoot(string raw, string? expected)
        => Assert.Equal(expected, UrlGuard.TrustedPortalUrl(raw));

    /// <summary>
    /// The leading dot and the capital letter in .Portal.example are accepted, and subdomains are
    /// allowed. Names must be non-empty and contain no spaces, while dash, dot and underscore are
    /// fine. Values with a semicolon or a line break are refused.
    /// </summary>
    [Theory]
    [InlineData(".Portal.example", "ips4_member_id", "5", true)]
    [InlineData("forum.portal.example", "a-b.c_d", "x", true)]
    [InlineData("other.example", "ips4_member_id", "5", false)]
    [InlineData("portal.example", "", "5", false)]
    [InlineData("portal.example", "bad name", "5", false)]
    [InlineData("portal.example", "id", "a;b", false)]
    [InlineData("portal.example", "id", "a\nSet-Cookie: x", false)]
    public void CookieAllowed_ChecksDomainNameAndValue(string domain, string name, string value, bool allowed)
        => Assert.Equal(allowed, UrlGuard.CookieAllowed(new PortalCookie { Domain = domain, Name = name, Value = value }));

    /// <summary>
    /// The limits are inclusive: 80 characters of name and 1024 of value pass, while 81 and 1025
    /// fail. Each overlong field is tested with the other field kept short.
    /// </summary>
    [Fact]
    public void CookieAllowed_LimitsLengths()
    {
        Assert.True(UrlGuard.CookieAllowed(new PortalCookie { Name = new string('n', 80), Value = new string('v', 1024) }));
        Assert.False(UrlGuard.CookieAllowed(new PortalCookie { Name = new string('n', 81), Value = "v" }));
        Assert.False(UrlGuard.CookieAllowed(new PortalCookie { Name = "n", Value = new string('v', 1025) }));
    }

    /// <summary>
    /// Logout is recognised either by a logout path or by a do=logout query, but only on the portal
    /// host and never under /admin.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/logout/?csrfKey=1", true)]
    [InlineData("https://portal.example/index.php?app=core&do=logout", true)]
    [InlineData("https://portal.example/admin/?do=logout", false)]
    [InlineData("https://other.example/logout", false)]
    [InlineData("https://portal.example/forum/", false)]
    public void IsLogoutUrl_PortalLogoutOutsideAdmin(string raw, bool expected)
        => Assert.Equal(expected, UrlGuard.IsLogoutUrl(raw));

    /// <summary>
    /// Admin is found by an admin path segment at any depth, by an acplogin query, or by a
    /// query-style /admin route. administration-rules shows that the match is on whole segments,
    /// and the autologin page under /admin is the one exception.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/admin", true)]
    [InlineData("https://portal.example/admin/index.php", true)]
    [InlineData("https://portal.example/sub/admin/fb.php", true)]
    [InlineData("https://portal.example/index.php?app=core&acplogin=1", true)]
    [InlineData("https://portal.example/index.php?/admin/members", true)]
    [InlineData("https://portal.example/admin/rusmobile_autologin.php", false)]
    [InlineData("https://portal.example/administration-rules", false)]
    public void IsAdminPanel_FindsAdminSurfaceButNotAutologin(string raw, bool expected)
        => Assert.Equal(expected, UrlGuard.IsAdminPanel(raw));
}
