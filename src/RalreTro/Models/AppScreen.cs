/*
 * Enumerates the app's screens, from login and one-time code through PIN, portal, keys, journal
 * and message.
 */
namespace RalreTro.Services;

public enum AppScreen
{
    Login,
    Otp,
    PinSetup,
    PinUnlock,
    Portal,
    Keys,
    Journal,
    Message,
}
