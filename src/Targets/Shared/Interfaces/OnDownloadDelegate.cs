/*
 * Callback signature that writes a URL's content into a target stream, with UI access.
 */
using System.IO;

namespace VallaVio.Targets.Shared.Interfaces
{
  public delegate void OnDownloadDelegate(string url, Stream targetStream, ISetupUI ui);
}
