/*
 * Plain settable record grouping a download's length, MIME type, file name, resolved address,
 * range flag and untyped extra value.
 */
using System;

namespace IXRIVIA.DownloadManager.Downloaders
{
  public class DownloadMetadata
  {
    public long ContentLength { get; set; }

    public string Mimetype { get; set; }

    public string Filename { get; set; }

    public object Other { get; set; }

    public Uri ResolvedUri { get; set; }

    public bool AcceptRangesBytes { get; set; }
  }
}
