/*
 * Hashes and checks passwords with PBKDF2-SHA256, storing iteration count, 16-byte salt and
 * 32-byte key as "pbkdf2-sha256$iterations$salt$key" with Base64 parts.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal static class MembershipPassword
{
    private const int Iterations = 210000;
    internal static string Hash(string password)
    {
        // Bad input throws here, while Verify returns false for the same input.
        if (password is null || password.Length is < 1 or > 256) throw new ArgumentException("Parola 1–256 karakter olmalıdır.");
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    internal static bool Verify(string? password, string encoded)
    {
        if (password is null || password.Length is < 1 or > 256) return false;
        string[] parts = encoded.Split('$');
        // Stored counts from 100000 to 1000000 are accepted, so hashes made with a count other
        // than 210000 still verify.
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out int iterations) || iterations is < 100000 or > 1000000) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The comparison takes the same time wherever the bytes differ.
            return salt.Length == 16 && expected.Length == 32 && CryptographicOperations.FixedTimeEquals(expected, Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32));
        }
        catch (FormatException) { return false; }
    }
}
