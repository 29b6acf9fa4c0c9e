/*
 * Declares string encryption whose Decrypt takes a Base64 payload.
 */
namespace SqlServerHealthMonitor.Services;

public interface IFixedKeyCipher
{
    string Encrypt(string plaintext);
    string Decrypt(string payloadBase64);
}
