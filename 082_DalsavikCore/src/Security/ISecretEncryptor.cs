namespace Dalsavik.Core.Security;

/// <summary>
/// Encrypts and decrypts sensitive workflow configuration values.
/// </summary>
public interface ISecretEncryptor
{
    /// <summary>Encrypts plaintext and returns a base64 ciphertext string.</summary>
    string Encrypt(string plaintext);

    /// <summary>Decrypts a base64 ciphertext string back into plaintext.</summary>
    string Decrypt(string ciphertext);

    /// <summary>Returns true if the value looks like an encrypted payload.</summary>
    bool IsEncrypted(string value);
}
