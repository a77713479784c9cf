using System.Runtime.CompilerServices;

namespace RalreTro.Tests;

// Файл сессии тестов — во временной папке, не в профиле пользователя.
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateTempSubdirectory("ralretro-tests-").FullName);
}

// Тесты, которые сохраняют сессию, делят один файл и не идут параллельно.
[CollectionDefinition("Session")]
public sealed class SessionCollection;
