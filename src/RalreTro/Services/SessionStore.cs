/*
 * Keeps the app's session state in a single SessionData object. That object is stored as JSON,
 * encrypted with Windows DPAPI for the current user, in a file under local application data. Load
 * must run before Data holds saved values, Save writes the whole object each time, and Clear
 * resets it and writes the empty state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalreTro.Services;

// DPAPI (CurrentUser): токен и PIN не хранятся открытым текстом.
public sealed class SessionData
{
    public string? AccessToken { get; set; }
    public string? LoginToken { get; set; }
    public string? MemberName { get; set; }
    public bool IsAdmin { get; set; }
    public string? PinHash { get; set; }
    public bool HelloEnabled { get; set; }
    public int PinFailCount { get; set; }
    public long PinLockUntil { get; set; }
    public List<PortalCookie> Cookies { get; set; } = new();
    public List<long> SeenPushIds { get; set; } = new();

    /// <summary>
    /// A whitespace-only token counts as no session, and the same holds for PinHash in HasPin.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(AccessToken);
    public bool HasPin => !string.IsNullOrWhiteSpace(PinHash);
}

public sealed class SessionStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalreTro");
    private static readonly string FilePath = Path.Combine(Dir, "session.bin");

    public SessionData Data { get; private set; } = new();

    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            // A file written by another Windows user, or corrupt JSON, lands in the catch and
            // resets Data to empty, so HasSession becomes false.
            Data = JsonSerializer.Deserialize<SessionData>(plain) ?? new SessionData();
        }
        catch { Data = new SessionData(); }
    }

    public void Save()
    {
        // Save creates the folder if needed and overwrites the whole file. Errors are not caught
        // here and go to the caller.
        Directory.CreateDirectory(Dir);
        var json = JsonSerializer.Serialize(Data);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, blob);
    }

    public void Clear()
    {
        Data = new SessionData();
        Save();
    }
}
