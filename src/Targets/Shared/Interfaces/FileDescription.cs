/*
 * Names a file and, when known, its size. The one-argument form leaves Size at 0, and neither
 * value changes after construction.
 */
namespace VallaVio.Targets.Shared.Interfaces {
  public class FileDescription {
    public FileDescription(string filename) {
              Filename = filename;
          }

          public FileDescription(string filename, long size) {
              Filename = filename;
              Size = size;
          }

          public string Filename { get; private set; }

          public long Size { get; private set; }
  }
}
