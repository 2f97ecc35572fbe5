/*
 * Encrypts the text of a legacy script package into Base64 and back. AES-GCM with a fixed package
 * key keeps the text unreadable in the file and detects damage: a payload that is not Base64, is
 * too short, or fails authentication raises FormatException.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syravel.Modern.Application.Scripting;

public static class LegacyStringCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Syravel legacy script package"));

    public static string Encrypt(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        var plain = Encoding.UTF8.GetBytes(plainText);
        var payload = new byte[NonceSize + TagSize + plain.Length];
        var nonce = payload.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plain, payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(payload);
    }

    public static string Decrypt(string cipherText)
    {
        ArgumentNullException.ThrowIfNull(cipherText);
        var payload = Convert.FromBase64String(cipherText.Trim());
        if (payload.Length < NonceSize + TagSize)
            throw new FormatException("Encrypted payload is too short.");

        var plain = new byte[payload.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize), plain);
        }
        catch (CryptographicException ex)
        {
            throw new FormatException("Encrypted payload is damaged or was not written by Syravel.", ex);
        }

        return Encoding.UTF8.GetString(plain);
    }
}
