using System.IO;

namespace MimeTypes
{
  /// <summary>
  /// MediaTypeMap.Core 2.3.3 serves GetMimeType and GetExtension but not TryGetMimeType; this adds
  /// it over the package's own map: a name whose extension the map does not know gives false.
  /// </summary>
  internal static class MimeTypeMapExtensions
  {
    private const string DefaultMimeType = "application/octet-stream";

    extension(MimeTypeMap)
    {
      public static bool TryGetMimeType(string fileName, out string mimeType)
      {
        mimeType = null;
        string extension = Path.GetExtension(fileName ?? string.Empty);
        if (string.IsNullOrEmpty(extension))
        {
          return false;
        }
        string found = MimeTypeMap.GetMimeType(extension);
        if (found == DefaultMimeType && MimeTypeMap.GetExtension(DefaultMimeType, false) != extension.ToLowerInvariant())
        {
          return false;
        }
        mimeType = found;
        return true;
      }
    }
  }
}
