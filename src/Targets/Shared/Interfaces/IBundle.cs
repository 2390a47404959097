using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// An interface to work with package
  /// </summary>
  public interface IBundle
  {
    /// <summary>
    /// Package opened from the bundle; reload with ReopenPackage after the file changes.
    /// </summary>
    Package Package { get; }

    /// <summary>
    /// Reloads package in case of package file change
    /// </summary>
    void ReopenPackage();

    /// <summary>
    /// Where the package data comes from; see SourceFlags.
    /// </summary>
    Source Source { get; }

    /// <summary>
    /// Gets bytes need to extract from package
    /// </summary>
    /// <returns>Bytes</returns>
    long? GetSizeRequired();

    /// <summary>
    /// Gets total package size
    /// </summary>
    /// <returns>Bytes</returns>
    long? GetTotalSize();
  }
}
