/*
 * Each test signs in through both steps, login and then verify with the code taken from the
 * fixture's mail. It then checks either what ApiClient stored in its SessionStore or what a portal
 * call returns. Portal failures are expected to reach the test as ApiException, whose message is
 * the stub's errorMessage followed by its errorCode in parentheses.
 */
using System.Text.RegularExpressions;
using RalreTro.Services;

namespace RalreTro.Tests;

// ApiClient против заглушки портала, как его создаёт MainWindow.
[Collection("Session")]
public sealed class ApiClientTests(PortalFixture portal)
{
    /// <summary>
    /// The stub sends this as the Basic user name with an empty password and compares it with
    /// api_key from portal.json. The last test relies on a different key being refused.
    /// </summary>
    private const string ApiKey = "stub-app-key";

    private async Task<(ApiClient Api, SessionStore Store)> SignInAsync(string email, string password)
    {
        var store = new SessionStore();
        var api = new ApiClient(store, portal.Url, ApiKey);
        await api.LoginAsync(email, password);
        // Mail is shared by every test in the collection and only grows, so [^1] takes the newest
        // letter for this address and not a code from an earlier sign-in. In the interpolated
        // pattern, {{6}} becomes {6}. The stub pads the code with D6, so 42 arrives as 000042 and
        // always matches.
        var code = Regex.Matches(portal.Mail.ToString(), $@"{Regex.Escape(email)}: код входа (\d{{6}})")[^1].Groups[1].Value;
        await api.VerifyAsync(code);
        return (api, store);
    }

    [Fact]
    public async Task SignIn_SavesTokenMemberAndCookies()
    {
        var (_, store) = await SignInAsync("anna@portal.example", "anna-pass");
        Assert.True(store.Data.HasSession);
        Assert.Null(store.Data.LoginToken);
        Assert.Equal("Анна", store.Data.MemberName);
        Assert.True(store.Data.IsAdmin);
        var cookie = Assert.Single(store.Data.Cookies);
        Assert.Equal(("ips4_login_key", "portal.example"), (cookie.Name, cookie.Domain));
    }

    [Fact]
    public async Task Refresh_GivesTrustedPortalUrl()
    {
        var (api, _) = await SignInAsync("boris@portal.example", "boris-pass");
        var url = await api.RefreshAsync();
        Assert.StartsWith("https://portal.example/rusmobile_autologin.php?key=", url);
    }

    [Fact]
    public async Task PushLog_ListsMessagesNewestFirst()
    {
        var (api, _) = await SignInAsync("boris@portal.example", "boris-pass");
        var items = await api.PushLogAsync();
        // The stub sorts messages by created, descending, so the newest message comes first
        // whatever order portal.json lists them in.
        Assert.Equal(new long[] { 3, 2, 1 }, items.Select(i => i.Id));
        Assert.Equal(("Новая тема", 1780200000L), (items[0].Title, items[0].Created));
    }

    [Fact]
    public async Task Keys_ListsAdminKeys()
    {
        var (api, _) = await SignInAsync("anna@portal.example", "anna-pass");
        var keys = await api.KeysAsync();
        Assert.Equal(new[] { "Бот форума:ak_7f3c9e21b4", "Импорт:ak_52d08a6fe1" }, keys.Select(k => k.Label + ":" + k.Key));
    }

    [Fact]
    public async Task Logout_RevokesDevice()
    {
        var (api, _) = await SignInAsync("boris@portal.example", "boris-pass");
        await api.LogoutAsync();
        var e = await Assert.ThrowsAsync<ApiException>(api.PushLogAsync);
        // Logout makes the stub drop the access token from its sessions, so the next call finds no
        // session.
        Assert.Equal("Сессия недействительна, войдите снова (NO_SESSION)", e.Message);
    }

    [Fact]
    public async Task Errors_ReachTheCallerAsApiException()
    {
        // The wrong password already fails at LoginAsync, so SignInAsync never reaches the mail
        // lookup.
        var e = await Assert.ThrowsAsync<ApiException>(() => SignInAsync("anna@portal.example", "wrong"));
        Assert.Equal("Неверная почта или пароль (BAD_LOGIN)", e.Message);

        // A fresh store has had no login step. The expected text is not one the stub sends and has
        // no code in parentheses.
        e = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new SessionStore(), portal.Url, ApiKey).VerifyAsync("123456"));
        Assert.Equal("Сначала запросите код", e.Message);

        e = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new SessionStore(), portal.Url, "other-key").LoginAsync("anna@portal.example", "anna-pass"));
        Assert.Equal("Неверный ключ API приложения (INVALID_API_KEY)", e.Message);
    }
}
