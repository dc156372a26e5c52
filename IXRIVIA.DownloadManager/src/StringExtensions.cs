using System.Text;
using System.Security.Cryptography;

public static class StringExtensions
{
  /// <summary>
  /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, two per byte.
  /// </summary>
  public static string Sha256Hash(this string value)
  {
    StringBuilder stringBuilder = new StringBuilder();
    using (SHA256 shA256 = SHA256.Create())
    {
      Encoding utF8 = Encoding.UTF8;
      foreach (byte num in shA256.ComputeHash(utF8.GetBytes(value)))
        stringBuilder.Append(num.ToString("x2"));
    }
    return stringBuilder.ToString();
  }
}
