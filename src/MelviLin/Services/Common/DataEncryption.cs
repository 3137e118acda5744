using System.Security.Cryptography;
using System.Text;

namespace MelviLin.Services.Common;

/// <summary>
/// AES-256-GCM encryption of short strings (tokens, login keys). The output is standard Base64 of
/// nonce | tag | ciphertext. The default key is derived from the DATA_ENCRYPTION_KEY environment
/// variable, or from a random secret made once per process when it is not set (tokens then do
/// not survive a restart).
/// </summary>
public static class DataEncryption
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] KeyInfo = Encoding.UTF8.GetBytes("MelviLin.DataEncryption.v1");

    private static readonly Lazy<byte[]> DefaultKey = new(() =>
    {
        var secret = Environment.GetEnvironmentVariable("DATA_ENCRYPTION_KEY");
        return string.IsNullOrEmpty(secret)
            ? DeriveKey(RandomNumberGenerator.GetBytes(32))
            : DeriveKey(Encoding.UTF8.GetBytes(secret));
    });

    public static string EncryptString(string plainText, string key = null)
    {
        var plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        var tag = output.AsSpan(NonceSize, TagSize);
        var cipher = output.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(GetKey(key), TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String(output);
    }

    /// <summary>
    /// Returns an empty string when the text cannot be decrypted (wrong key, tampered or not a
    /// token of this class). Text in the link form (PLUS/BAR/UNDER in place of '+', '/', '_') is
    /// accepted too.
    /// </summary>
    public static string DecryptString(string cipherText, string key = null)
    {
        if (string.IsNullOrWhiteSpace(cipherText))
            return string.Empty;

        var keyBytes = GetKey(key);
        var plain = TryDecrypt(cipherText.Trim(), keyBytes);
        if (plain == null && (cipherText.Contains("PLUS") || cipherText.Contains("BAR") || cipherText.Contains("UNDER")))
            plain = TryDecrypt(cipherText.Trim().Replace("PLUS", "+").Replace("BAR", "/").Replace("UNDER", "_"), keyBytes);
        return plain ?? string.Empty;
    }

    private static string TryDecrypt(string cipherText, byte[] key)
    {
        byte[] data;
        try
        {
            data = Convert.FromBase64String(cipherText);
        }
        catch (FormatException)
        {
            return null;
        }

        if (data.Length < NonceSize + TagSize)
            return null;

        var plain = new byte[data.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] GetKey(string key) =>
        string.IsNullOrEmpty(key) ? DefaultKey.Value : DeriveKey(Encoding.UTF8.GetBytes(key));

    private static byte[] DeriveKey(byte[] secret) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt: null, info: KeyInfo);
}
