// Заглушка Windows DPAPI: компилируется только при сборке не на Windows и НЕ шифрует —
// отдаёт байты как есть. На Windows SessionStore работает с настоящим пакетом
// System.Security.Cryptography.ProtectedData.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}

public static class ProtectedData
{
    /// <summary>
    /// This stub returns the bytes unencrypted and ignores entropy and scope, unlike Windows DPAPI,
    /// which encrypts them.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => userData;

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => encryptedData;
}
