using Microsoft.AspNetCore.DataProtection;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Both generations behind one call graph: Protect writes only the fixed-key form, unwrap reads
/// either. A blank value maps to a blank value in both directions — there's nothing to protect,
/// and overwriting a stored "no password" with an encrypted empty string just makes the UI think
/// something is configured. The same envelopes protect server connection strings in the store.
/// </summary>
public class NotificationSecretProtector : INotificationSecretProtector, IConnectionStringProtector
{
    /// <summary>
    /// The envelope prefixes are part of the stored format; changing either one makes existing
    /// stored values unreadable.
    /// </summary>
    private const string EnvelopeV2 = "enc:v2:";
    private const string EnvelopeV1 = "enc:v1:";

    private readonly IFixedKeyCipher _cipher;
    private readonly IDataProtector _legacyProtector;
    private readonly ILogger<NotificationSecretProtector> _logger;

    public NotificationSecretProtector(
        IFixedKeyCipher cipher,
        IDataProtectionProvider legacyProvider,
        ILogger<NotificationSecretProtector> logger)
    {
        _cipher = cipher;
        // Same purpose string as the v1 values were written with, so they can still be read.
        _legacyProtector = legacyProvider.CreateProtector("SqlServerHealthMonitor.NotificationSettings.v1");
        _logger = logger;
    }

    public string Protect(string plain)
    {
        // Null and empty both give empty, so a stored "no secret" never turns into a ciphertext.
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        // An already-wrapped value stays as it is — re-wrapping would nest envelopes and leave
        // the inner one undecryptable after the next save cycle.
        if (plain.StartsWith(EnvelopeV2, StringComparison.Ordinal) ||
            plain.StartsWith(EnvelopeV1, StringComparison.Ordinal)) return plain;

        // New values are always written as v2; v1 is only ever read, never produced.
        return EnvelopeV2 + _cipher.Encrypt(plain);
    }

    public string Unprotect(string cipher)
    {
        if (string.IsNullOrEmpty(cipher)) return string.Empty;

        if (cipher.StartsWith(EnvelopeV2, StringComparison.Ordinal))
        {
            try
            {
                // Only the text after the prefix goes to the cipher, so the prefix itself is not
                // treated as ciphertext.
                return _cipher.Decrypt(cipher[EnvelopeV2.Length..]);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to decrypt a notification settings payload with the fixed key. " +
                    "The Encryption:Key may have changed. Re-enter the settings on the Notifications page.");
                // A failed decrypt returns empty rather than throwing, so the caller sees the
                // setting as unset and the error goes to the log.
                return string.Empty;
            }
        }

        if (cipher.StartsWith(EnvelopeV1, StringComparison.Ordinal))
        {
            try
            {
                // v1 values can only be read while the Data Protection key store still holds the
                // keys they were written with.
                return _legacyProtector.Unprotect(cipher[EnvelopeV1.Length..]);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to unprotect a legacy (v1) notification settings payload. " +
                    "The DataProtection key store may have been lost. Re-enter the settings on the Notifications page.");
                return string.Empty;
            }
        }

        // Plaintext arriving where a ciphertext was expected: pass it through unchanged.
        return cipher;
    }
}
