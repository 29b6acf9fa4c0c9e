namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Encrypts/decrypts server connection strings at the persistence boundary.
/// </summary>
public interface IConnectionStringProtector
{
    /// <summary>Plain connection string → storable cipher.</summary>
    string Protect(string plain);

    /// <summary>Cipher from <see cref="Protect"/> → plain connection string.</summary>
    string Unprotect(string cipher);
}
