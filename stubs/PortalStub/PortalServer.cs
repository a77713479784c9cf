// Заглушка API портала rusmobile (<портал>api/index.php?/rusmobile/<метод>), которую зовёт ApiClient.
// Участники, ключи и сообщения — в portal.json (читается при каждом запросе), коды и токены — в памяти.
// Письмо с кодом входа пишется в переданный TextWriter: это её почта.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace PortalStub;

public sealed class PortalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataPath;
    private readonly TextWriter _mail;
    private readonly Dictionary<string, (string Email, string Code)> _pending = new();
    private readonly Dictionary<string, (string Email, string LoginKey)> _sessions = new();

    private PortalServer(int port, string dataPath, TextWriter mail)
    {
        _dataPath = dataPath;
        _mail = mail;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static PortalServer Start(int port, string dataPath, TextWriter mail)
    {
        var server = new PortalServer(port, dataPath, mail);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch when (!_listener.IsListening) { return; }
            var status = 200;
            JsonObject body;
            try { body = Handle(ctx.Request); }
            catch (PortalError e) { (status, body) = (e.Status, Error(e.Code, e.Message)); }
            catch (Exception e) { (status, body) = (500, Error("SERVER_ERROR", e.Message)); }
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private JsonObject Handle(HttpListenerRequest req)
    {
        var data = JsonNode.Parse(File.ReadAllText(_dataPath))!;
        var apiKey = (string?)data["api_key"] ?? "";
        var basic = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(apiKey + ":"));
        if (apiKey != "" && req.Headers["Authorization"] != basic)
            throw new PortalError(401, "INVALID_API_KEY", "Неверный ключ API приложения");

        var endpoint = req.HttpMethod + " " + req.Url!.Query.TrimStart('?', '/');
        if (endpoint == "POST rusmobile/login") return Login(data, Form(req));
        if (endpoint == "POST rusmobile/verify") return Verify(data, Form(req));

        var token = req.Headers["X-Rusmobile-Token"] ?? "";
        if (!_sessions.TryGetValue(token, out var session) || Member(data, session.Email) is not { } member)
            throw new PortalError(401, "NO_SESSION", "Сессия недействительна, войдите снова");
        switch (endpoint)
        {
            case "GET rusmobile/weblogin":
                return new JsonObject
                {
                    ["web_login"] = "https://portal.example/rusmobile_autologin.php?key=" + NewSecret(),
                    ["member"] = MemberJson(member),
                    ["cookies"] = Cookies(session.LoginKey),
                };
            case "GET rusmobile/apikeys":
                return new JsonObject { ["keys"] = member["keys"]?.DeepClone() ?? new JsonArray() };
            case "GET rusmobile/pushlog":
                var messages = data["messages"]!.AsArray().OrderByDescending(m => (long)m!["created"]!);
                return new JsonObject { ["messages"] = new JsonArray(messages.Select(m => m!.DeepClone()).ToArray()) };
            case "DELETE rusmobile/device":
                _sessions.Remove(token);
                return new JsonObject();
            default:
                throw new PortalError(404, "NOT_FOUND", "Нет такого метода: " + endpoint);
        }
    }

    private JsonObject Login(JsonNode data, NameValueCollection form)
    {
        var member = Member(data, form["email"] ?? "");
        if (member == null || (string?)member["password"] != form["password"])
            throw new PortalError(403, "BAD_LOGIN", "Неверная почта или пароль");
        var email = (string)member["email"]!;
        var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        var loginToken = NewSecret();
        _pending[loginToken] = (email, code);
        _mail.WriteLine($"Письмо для {email}: код входа {code}");
        _mail.Flush();
        return new JsonObject { ["login_token"] = loginToken };
    }

    private JsonObject Verify(JsonNode data, NameValueCollection form)
    {
        var loginToken = form["login_token"] ?? "";
        if (!_pending.TryGetValue(loginToken, out var pending))
            throw new PortalError(400, "LOGIN_EXPIRED", "Код устарел, войдите снова");
        if (form["code"] != pending.Code)
            throw new PortalError(400, "BAD_CODE", "Неверный код");
        _pending.Remove(loginToken);
        var access = NewSecret();
        var loginKey = NewSecret();
        _sessions[access] = (pending.Email, loginKey);
        return new JsonObject
        {
            ["access_token"] = access,
            ["member"] = MemberJson(Member(data, pending.Email)!),
            ["cookies"] = Cookies(loginKey),
        };
    }

    private static JsonNode? Member(JsonNode data, string email) =>
        data["members"]!.AsArray().FirstOrDefault(m =>
            string.Equals((string?)m!["email"], email.Trim(), StringComparison.OrdinalIgnoreCase));

    private static JsonObject MemberJson(JsonNode member) =>
        new() { ["name"] = (string?)member["name"], ["is_admin"] = (bool?)member["is_admin"] ?? false };

    private static JsonArray Cookies(string loginKey) =>
        new(new JsonObject { ["name"] = "ips4_login_key", ["value"] = loginKey, ["domain"] = "portal.example", ["path"] = "/" });

    private static NameValueCollection Form(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return HttpUtility.ParseQueryString(reader.ReadToEnd());
    }

    private static JsonObject Error(string code, string message) =>
        new() { ["errorCode"] = code, ["errorMessage"] = message };

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private sealed class PortalError(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }
}
