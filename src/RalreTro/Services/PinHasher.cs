/*
 * Turns a PIN into a "salt:hash" hex string and checks a PIN against one. Verify derives again
 * with the stored salt, so Hash and Verify rely on the same fixed Derive parameters.
 */
using System.Security.Cryptography;

namespace RalreTro.Services;

// PBKDF2-SHA256, 16-байт соль из CSPRNG (128 бит).
// Формат: "salt:hash" в hex, 120000 итераций.
public static class PinHasher
{
    public static string Hash(string pin)
    {
        // A fresh salt per call means hashing the same PIN twice gives different strings.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Derive(pin, salt);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(hash);
    }

    public static bool Verify(string pin, string stored)
    {
        var parts = stored.Split(':');
        // Strings with no colon or more than one, or halves that are not hex, give false instead
        // of throwing. A hash of the wrong length also fails in FixedTimeEquals.
        if (parts.Length != 2) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromHexString(parts[0]);
            expected = Convert.FromHexString(parts[1]);
        }
        catch (FormatException) { return false; }
        return CryptographicOperations.FixedTimeEquals(Derive(pin, salt), expected);
    }

    private static byte[] Derive(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, 120000, HashAlgorithmName.SHA256, 32);
}
