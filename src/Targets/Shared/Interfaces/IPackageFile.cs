using System;
using System.IO;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// File in package
  /// </summary>
  public interface IPackageFile
  {
    /// <summary>
    /// Length of the uncompressed file data
    /// </summary>
    long UncompressedLength { get; }

    /// <summary>
    /// Name of the file with all directories
    /// </summary>
    string Name { get; }

    /// <summary>
    /// File attributes
    /// </summary>
    FileAttributes Attributes { get; }

    /// <summary>
    /// Last change date
    /// </summary>
    DateTime LastChangeDate { get; }
    
    /// <summary>
    /// Expression which should evaluate to true on start
    /// </summary>
    string Expression { get; }

    /// <summary>
    /// Where this file should be placed at installation.
    /// </summary>
    string OutputPath { get; }
    
    /// <summary>
    /// Flags for setup logic.
    /// </summary>
    FileFlags FileFlags { get; }

    /// <summary>
    /// Free-form label passed through to file actions; may be null.
    /// </summary>
    string Tag { get; }
    /// <summary>
    /// Digest of the file contents, 16 bytes when present.
    /// </summary>
    byte[] MD5 { get; }

    /// <summary>
    /// Opens file stream of the file.
    /// </summary>
    /// <returns>Stream with a file.</returns>
    Stream OpenStream();
  }
}
