/*
 * Encrypts and decrypts workflow manifest JSON by handing one fixed key span to the core
 * protected-package helper in both directions.
 */
namespace Dalsavik.Runtime.Security;

/// <summary>
/// Encrypt/decrypt of .nodpkg workflow manifest JSON.
/// </summary>
public static class RuntimeManifestPackage
{
   private static ReadOnlySpan<byte> KeyMaterial => "REPLACE_WITH_MANIFEST_KEY_MATERIAL"u8;

   public static byte[] Encrypt(string manifestJson)
      => Dalsavik.Core.Security.ProtectedFilePackage.Encrypt(KeyMaterial, manifestJson);

   public static string Decrypt(byte[] package)
      => Dalsavik.Core.Security.ProtectedFilePackage.Decrypt(KeyMaterial, package);
}
