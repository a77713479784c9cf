/*
 * Round-trips a session through the file. One store fills a field of each kind and saves it, and a
 * new SessionStore loads it, so every value checked comes from disk and not from memory. Then
 * Clear is called on that loaded instance, and a third instance must load a state with no session,
 * no PIN and no cookies.
 */
using RalreTro.Services;

namespace RalreTro.Tests;

[Collection("Session")]
public sealed class SessionStoreTests
{
    [Fact]
    public void SavedSessionLoadsInNewStore_AndClearEmptiesIt()
    {
        var store = new SessionStore();
        store.Data.AccessToken = "tok";
        store.Data.MemberName = "Анна";
        store.Data.IsAdmin = true;
        store.Data.PinHash = PinHasher.Hash("2580");
        store.Data.Cookies.Add(new PortalCookie { Name = "ips4_member_id", Value = "7" });
        store.Data.SeenPushIds.Add(42);
        store.Save();

        var loaded = new SessionStore();
        loaded.Load();
        Assert.Equal("tok", loaded.Data.AccessToken);
        Assert.Equal("Анна", loaded.Data.MemberName);
        Assert.True(loaded.Data.IsAdmin);
        Assert.True(PinHasher.Verify("2580", loaded.Data.PinHash!));
        Assert.Equal("7", Assert.Single(loaded.Data.Cookies).Value);
        Assert.Equal(42, Assert.Single(loaded.Data.SeenPushIds));

        // Clear runs on the second instance and a third instance checks the result, so clearing
        // has to reach the file and not just Data.
        loaded.Clear();
        var cleared = new SessionStore();
        cleared.Load();
        Assert.False(cleared.Data.HasSession);
        Assert.False(cleared.Data.HasPin);
        Assert.Empty(cleared.Data.Cookies);
    }
}
