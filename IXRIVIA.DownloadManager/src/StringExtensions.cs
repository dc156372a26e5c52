/*
 * Hashes the UTF-8 bytes of a string with SHA-256 and returns the digest as 64 lowercase hex
 * characters, two per byte.
 */
using System.Text;
using System.Security.Cryptography;

public static class StringExtensions
{
  public static string Sha256Hash(this string value)
  {
    StringBuilder stringBuilder = new StringBuilder();
    using (SHA256 sha256 = SHA256.Create())
    {
      foreach (byte b in sha256.ComputeHash(Encoding.UTF8.GetBytes(value)))
        stringBuilder.Append(b.ToString("x2"));
    }
    return stringBuilder.ToString();
  }
}
