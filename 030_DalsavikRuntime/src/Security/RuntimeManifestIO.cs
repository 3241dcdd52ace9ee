namespace Dalsavik.Runtime.Security;

using System.Security.Cryptography;

public static class RuntimeManifestIO
{
   /// <summary>
   /// Reads an encrypted .nodpkg workflow file.
   ///
   /// Packages that are corrupt or in the wrong format fail cleanly with a
   /// readable message asking for a re-export from Dalsavik Studio.
   /// </summary>
   /// <exception cref="FileNotFoundException">The manifest file does not exist.</exception>
   /// <exception cref="InvalidOperationException">Wrapped with a user-friendly message.</exception>
   public static string ReadJson(string path)
   {
      // Existence and extension are checked before reading, so these failures give their own
      // messages.
      if (!File.Exists(path))
         throw new FileNotFoundException("Manifest file not found.", path);

      if (!path.EndsWith(".nodpkg", StringComparison.OrdinalIgnoreCase))
      {
         throw new InvalidOperationException(
            $"Unsupported manifest format '{Path.GetFileName(path)}'. Re-export the workflow from Dalsavik Studio.");
      }

      // Decrypt failures are rewrapped so the caller sees the file name and a re-export hint, with
      // the cause kept as inner exception.
      try
      {
         var raw = File.ReadAllBytes(path);
         return RuntimeManifestPackage.Decrypt(raw);
      }
      catch (CryptographicException ex)
      {
         throw new InvalidOperationException(
            $"Manifest decrypt failed (corrupt package or wrong format): {Path.GetFileName(path)}. Re-export from Dalsavik Studio.", ex);
      }
      catch (InvalidOperationException ex) when (ex.Message.Contains("Protected package", StringComparison.Ordinal))
      {
         throw new InvalidOperationException(
            $"Manifest package header invalid: {Path.GetFileName(path)}. Re-export from Dalsavik Studio.", ex);
      }
   }
}
