namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Encrypts/decrypts secret values in the notification channel settings.
/// </summary>
public interface INotificationSecretProtector
{
    /// <summary>Plain secret → storable cipher.</summary>
    string Protect(string plain);

    /// <summary>Cipher from <see cref="Protect"/> → plain secret.</summary>
    string Unprotect(string cipher);
}
