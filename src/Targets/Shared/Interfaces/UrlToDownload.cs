/*
 * Mutable description of one download: URL, target file name, flags, condition, tag, callback and
 * estimated size.
 */
namespace VallaVio.Targets.Shared.Interfaces {
  public struct UrlToDownload {
    public string Url;
      public string Filename;
      public FileFlags Flags;
      public string Condition;
      public string Tag;
      public OnDownloadDelegate OnDownloadDelegate;
      public long EstimatedSize;

      public UrlToDownload(string url, string filename) {
          // Zeroes every field, so only Url, Filename and Flags end up set.
          this = new UrlToDownload();
          Url = url;
          Filename = filename;

          Flags = FileFlags.AddToRemoveList;
      }
  }
}
