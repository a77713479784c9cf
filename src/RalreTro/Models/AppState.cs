namespace RalreTro.Services;

public enum AppScreen
{
    Login,
    Otp,
    PinSetup,
    PinUnlock,
    Portal,
    ApiKeys,
    Journal,
    Message,
}
