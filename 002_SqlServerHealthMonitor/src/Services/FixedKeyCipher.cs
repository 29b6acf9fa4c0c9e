using System.Security.Cryptography;
using System.Text;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// AES-256-GCM with the key from configuration <c>Encryption:Key</c> (Base64 of 32 bytes). The
/// same key on every start and every machine decrypts what any of them encrypted.
///
/// Payload: Base64 of nonce (12 bytes) + tag (16 bytes) + ciphertext. A fresh random nonce per
/// call, so encrypting the same text twice gives different payloads.
///
/// The key is read and checked on first use, not at construction: a missing or malformed key
/// then fails the operation that needs it (with a message naming the setting) instead of
/// every service that merely depends on this one.
/// </summary>
public sealed class FixedKeyCipher : IFixedKeyCipher
{
    public const string KeySetting = "Encryption:Key";

    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly Lazy<byte[]> _key;

    public FixedKeyCipher(IConfiguration configuration)
    {
        _key = new Lazy<byte[]>(() => LoadKey(configuration[KeySetting]));
    }

    public string Encrypt(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        var plain = Encoding.UTF8.GetBytes(plaintext);
        var payload = new byte[NonceSize + TagSize + plain.Length];
        var nonce = payload.AsSpan(0, NonceSize);
        var tag = payload.AsSpan(NonceSize, TagSize);
        var cipher = payload.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);
        // AesGcm instances are not meant to be shared between threads; one per call is cheap.
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        return Convert.ToBase64String(payload);
    }

    /// <exception cref="FormatException">The payload is not Base64.</exception>
    /// <exception cref="CryptographicException">The payload is too short, was altered, or was
    /// encrypted with another key.</exception>
    public string Decrypt(string payloadBase64)
    {
        ArgumentNullException.ThrowIfNull(payloadBase64);

        var payload = Convert.FromBase64String(payloadBase64.Trim());
        if (payload.Length < NonceSize + TagSize)
            throw new CryptographicException("The encrypted payload is too short to be valid.");

        var nonce = payload.AsSpan(0, NonceSize);
        var tag = payload.AsSpan(NonceSize, TagSize);
        var cipher = payload.AsSpan(NonceSize + TagSize);
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Decrypt(nonce, cipher, tag, plain);

        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] LoadKey(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
            throw new InvalidOperationException(
                $"The setting {KeySetting} is not set. It must hold a Base64-encoded 32-byte key " +
                "(for example the output of: openssl rand -base64 32). Notification settings cannot " +
                "be encrypted or decrypted without it.");

        byte[] key;
        try
        {
            key = Convert.FromBase64String(configured.Trim());
        }
        catch (FormatException)
        {
            throw new InvalidOperationException(
                $"The setting {KeySetting} is not valid Base64. It must hold a Base64-encoded 32-byte key.");
        }

        if (key.Length != KeySize)
            throw new InvalidOperationException(
                $"The setting {KeySetting} decodes to {key.Length} bytes; it must be exactly {KeySize} bytes (AES-256).");

        return key;
    }
}
