/*
 * Wraps the portal's HTTP API for the app. Each public method builds a request through GetAsync,
 * PostAsync or DeleteAsync. SendAsync adds the app-key and member-token headers, sends the request
 * and returns the parsed JSON root, and the static helpers pull strings, flags, names and cookies
 * out of it. Sign-in takes two calls in order: LoginAsync stores a login_token in the shared
 * SessionStore, then VerifyAsync trades that token and the code for an access token, admin flag,
 * member name and portal cookies. RefreshAsync later updates the same fields, and every change is
 * saved to the store at once.
 */
using System.Net.Http;
using System.Text.Json;

namespace RalreTro.Services;

/// <summary>
/// Failures that SendAsync finds in an HTTP reply, and missing tokens in LoginAsync and
/// VerifyAsync, reach callers as this type.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

// Запросы участника идут с заголовком X-Rusmobile-Token.
// App API key: и Basic, и заголовок X-Authorization.
public sealed class ApiClient
{
    /// <summary>
    /// One HttpClient serves every request of this instance, and a request that runs past 40
    /// seconds is cancelled by HttpClient rather than raising ApiException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(40) };
    private readonly SessionStore _store;
    private readonly string _base;
    private readonly string _apiKey;

    public ApiClient(SessionStore store, string portalUrl, string apiKey)
    {
        _store = store;
        _base = portalUrl.TrimEnd('/') + "/";
        _apiKey = apiKey;
    }

    public async Task LoginAsync(string email, string password)
    {
        // This goes through PostAsync with member left false, so no X-Rusmobile-Token is sent
        // while signing in.
        var j = await PostAsync("rusmobile/login",
            new() { ["email"] = email, ["password"] = password });
        var loginToken = Str(j, "login_token");
        if (string.IsNullOrWhiteSpace(loginToken))
            throw new ApiException("Сервер не вернул код входа");
        // Saving at once keeps the token in the store, where VerifyAsync reads it back even after
        // the store has been reloaded.
        _store.Data.LoginToken = loginToken;
        _store.Save();
    }

    public async Task VerifyAsync(string code)
    {
        var loginToken = _store.Data.LoginToken;
        if (string.IsNullOrWhiteSpace(loginToken))
            throw new ApiException("Сначала запросите код");
        var j = await PostAsync("rusmobile/verify",
            new() { ["login_token"] = loginToken, ["code"] = code });
        var access = Str(j, "access_token");
        if (string.IsNullOrWhiteSpace(access))
            throw new ApiException("Нет access_token");
        _store.Data.AccessToken = access;
        // The admin flag is accepted either at the top level or inside the "member" object.
        _store.Data.IsAdmin = Admin(j);
        _store.Data.MemberName = MemberName(j);
        // Cookies are replaced outright here, with an empty list when the reply has none or
        // CookieAllowed rejects them all.
        _store.Data.Cookies = ParseCookies(j);
        // Clearing the used token means a second VerifyAsync call throws "Сначала запросите код"
        // until LoginAsync runs again.
        _store.Data.LoginToken = null;
        _store.Save();
    }

    // Вернёт доверенный URL портала либо null.
    public async Task<string?> RefreshAsync()
    {
        // IsAdmin is always overwritten, and becomes false when the flag is absent. Name and
        // cookies change only when the reply carries a non-blank name or at least one allowed
        // cookie, so otherwise the old values stay.
        var j = await GetAsync("rusmobile/weblogin");
        _store.Data.IsAdmin = Admin(j);
        var n = MemberName(j);
        if (!string.IsNullOrWhiteSpace(n)) _store.Data.MemberName = n;
        var cs = ParseCookies(j);
        if (cs.Count > 0) _store.Data.Cookies = cs;
        _store.Save();
        // A missing, non-https or non-portal web_login yields null.
        return UrlGuard.TrustedPortalUrl(Str(j, "web_login"));
    }

    public async Task<List<ApiKeyItem>> KeysAsync()
    {
        var j = await GetAsync("rusmobile/apikeys");
        var list = new List<ApiKeyItem>();
        // A reply without a "keys" array gives an empty list rather than an error.
        if (!j.TryGetProperty("keys", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
            list.Add(new ApiKeyItem
            {
                Id = e.TryGetProperty("id", out var i) ? i.GetInt64() : 0,
                Label = Str(e, "label"),
                Key = Str(e, "key"),
            });
        return list;
    }

    public async Task<List<PushLogItem>> PushLogAsync()
    {
        var j = await GetAsync("rusmobile/pushlog");
        var list = new List<PushLogItem>();
        // Missing or non-array "messages" gives an empty list. A missing id or created value
        // becomes 0.
        if (!j.TryGetProperty("messages", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
            list.Add(new PushLogItem
            {
                Id = e.TryGetProperty("id", out var i) ? i.GetInt64() : 0,
                Title = Str(e, "title"),
                Body = Str(e, "body"),
                Created = e.TryGetProperty("created", out var c) ? c.GetInt64() : 0,
            });
        return list;
    }

    public async Task LogoutAsync()
    {
        // The method never throws, so the caller cannot tell whether the server actually removed
        // the device.
        try { await DeleteAsync("rusmobile/device"); }
        catch { /* выход на сервере не подтвердится — локально всё равно выходим */ }
    }

    // --- низкоуровневое ---

    private async Task<JsonElement> GetAsync(string path)
        => await SendAsync(new HttpRequestMessage(HttpMethod.Get, ApiUrl(path)), true);

    /// <summary>
    /// The member flag defaults to false, so POST calls go out without X-Rusmobile-Token, while
    /// GetAsync and DeleteAsync always pass true.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, Dictionary<string, string> fields,
                                              bool member = false)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, ApiUrl(path))
        {
            Content = new FormUrlEncodedContent(fields!),
        };
        return await SendAsync(req, member);
    }

    private async Task<JsonElement> DeleteAsync(string path)
        => await SendAsync(new HttpRequestMessage(HttpMethod.Delete, ApiUrl(path)), true);

    private string ApiUrl(string endpoint) => _base + "api/index.php?/" + endpoint.TrimStart('/');

    private async Task<JsonElement> SendAsync(HttpRequestMessage req, bool member)
    {
        // TryAddWithoutValidation skips header-format checks. Each header is added only when the
        // key or token is non-blank.
        req.Headers.TryAddWithoutValidation("User-Agent", "RalreTroWindows/1.0");
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            // The key is sent as a Basic user name with an empty password. For a key "abc", "abc:"
            // encodes to "YWJjOg==", sent as "Basic YWJjOg==" and, with no prefix, as
            // X-Authorization.
            var basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_apiKey + ":"));
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);
            req.Headers.TryAddWithoutValidation("X-Authorization", basic);
        }
        if (member && !string.IsNullOrWhiteSpace(_store.Data.AccessToken))
            req.Headers.TryAddWithoutValidation("X-Rusmobile-Token", _store.Data.AccessToken!);

        using var resp = await _http.SendAsync(req);
        var raw = await resp.Content.ReadAsStringAsync();
        // Error text is chosen in order. {"errorMessage":"Bad","errorCode":"42"} gives "Bad (42)",
        // and a message alone gives just the message. A non-JSON body is used as it is, and an
        // empty body gives "HTTP 500" for a 500 status.
        if (!resp.IsSuccessStatusCode)
        {
            var message = raw;
            try
            {
                using var err = JsonDocument.Parse(raw);
                var m = Str(err.RootElement, "errorMessage");
                var code = Str(err.RootElement, "errorCode");
                if (!string.IsNullOrWhiteSpace(m) && !string.IsNullOrWhiteSpace(code))
                    message = m + " (" + code + ")";
                else if (!string.IsNullOrWhiteSpace(m))
                    message = m;
            }
            catch { /* тело — не JSON */ }
            throw new ApiException(string.IsNullOrWhiteSpace(message)
                ? "HTTP " + (int)resp.StatusCode : message);
        }
        // An empty successful body returns a default JsonElement, whose ValueKind is Undefined.
        if (string.IsNullOrWhiteSpace(raw)) return default;
        using var doc = JsonDocument.Parse(raw);
        // Clone is needed because doc is disposed when the method returns. The clone owns its
        // data, so the returned element stays valid.
        return doc.RootElement.Clone();
    }

    // cookies для web-сессии на портале приходят в ответах verify и weblogin.
    private static List<PortalCookie> ParseCookies(JsonElement json)
    {
        // A blank domain falls back to UrlGuard.Host and a blank path to "/". Cookies that
        // CookieAllowed rejects are dropped without notice, so the list can be empty even when the
        // server sent some.
        var list = new List<PortalCookie>();
        if (!json.TryGetProperty("cookies", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
        {
            var c = new PortalCookie
            {
                Name = Str(e, "name"),
                Value = Str(e, "value"),
                Domain = string.IsNullOrWhiteSpace(Str(e, "domain")) ? UrlGuard.Host : Str(e, "domain"),
                Path = string.IsNullOrWhiteSpace(Str(e, "path")) ? "/" : Str(e, "path"),
            };
            // Домен, имя и значение приходят с сервера — не доверяем им на слово.
            if (UrlGuard.CookieAllowed(c)) list.Add(c);
        }
        return list;
    }

    // Флаг может прийти как JSON-true, число (1)
    // или строка ("true") — терпим все три формы.
    private static bool Admin(JsonElement json)
    {
        // The top-level is_admin is checked first, then is_admin inside a "member" object. Any
        // other shape counts as not admin.
        if (Flag(json, "is_admin")) return true;
        return json.TryGetProperty("member", out var m)
            && m.ValueKind == JsonValueKind.Object && Flag(m, "is_admin");
    }

    private static bool Flag(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var v)) return false;
        if (v.ValueKind == JsonValueKind.True) return true;
        // Only the integer 1 counts as true, so 0 or 2 give false.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n == 1;
        if (v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            // The strings "1" and "true" in any case pass. Anything else, such as "yes", gives
            // false, as do other kinds like arrays.
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static string MemberName(JsonElement json)
    {
        // A reply with no "member" object gives an empty name. The callers above treat an empty
        // name differently: VerifyAsync stores it, while RefreshAsync keeps the old one.
        if (!json.TryGetProperty("member", out var m) || m.ValueKind != JsonValueKind.Object) return "";
        return Str(m, "name");
    }

    private static string Str(JsonElement o, string key)
    {
        // A missing or null value gives "". Non-string values give their raw JSON text, so a
        // number 42 becomes "42".
        if (!o.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }
}

/// <summary>
/// Domain defaults to the portal host and Path to the site root. ParseCookies applies the same
/// defaults when the server leaves them blank.
/// </summary>
public sealed class PortalCookie
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Domain { get; set; } = UrlGuard.Host;
    public string Path { get; set; } = "/";
}

/// <summary>
/// Id is 0 when the server omitted it.
/// </summary>
public sealed class ApiKeyItem
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public string Key { get; set; } = "";
}

/// <summary>
/// Created is the server's integer as received, 0 when absent.
/// </summary>
public sealed class PushLogItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public long Created { get; set; }
}
