using VallaVio.Targets.Shared.Templates;
using System.Collections.Generic;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Interface for setup IO.
  /// </summary>
  public interface ISetupIO
  {
    /// <summary>
    /// Check of file or directory exists.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>True if file or directory exists.</returns>
    bool CheckCreated(string path);

    /// <summary>
    /// Checks if a path points to a directory.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>True if path points to a directory.</returns>
    bool IsDirectory(string path);

    /// <summary>
    /// Deletes file.
    /// </summary>
    /// <param name="path">The path to file.</param>
    /// <param name="flags">Flags.</param>
    /// <returns>True if no errors or file didn't exists</returns>
    bool DeleteFile(string path, FileFlags flags = 0);

    /// <summary>
    /// Checks if a path points to a file.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>True if path points to a file.</returns>
    bool IsFile(string path);

    /// <summary>
    /// Deletes directory with all files
    /// </summary>
    /// <param name="path">Path to directory</param>
    /// <param name="flags">Flags.</param>
    /// <returns>True if no errors or directory didn't exists</returns>
    bool DeleteDirectory(string path, FileFlags flags = 0);
    
    /// <summary>
    /// Move or rename file.
    /// </summary>
    /// <param name="sourcePath">The current path.</param>
    /// <param name="destinationPath">The new path.</param>
    /// <param name="flags">Flags.</param>
    void MoveFile(string sourcePath, string destinationPath, FileFlags flags = 0);

    /// <summary>
    /// Move or rename directory.
    /// </summary>
    /// <param name="sourcePath">The current path.</param>
    /// <param name="targetPath">The new path.</param>
    /// <param name="flags">Flags.</param>
    void MoveDirectory(string sourcePath, string targetPath, FileFlags flags = 0);
    /// <summary>
    /// Extracts a package file to target and applies flags; ui, when given, is used for progress
    /// and retry prompts.
    /// </summary>
    void ExtractFile(IPackageFile file, string target, FileFlags flags, ISetupUI ui = null, string tag = null);

    /// <summary>
    /// Applies a set of flags for a specific path
    /// </summary>
    /// <param name="path">Path to file or directory</param>
    /// <param name="flags">Action flags</param>
    /// <param name="tag">Tag</param>
    void PerformFileAction(string path, FileFlags flags, string tag = null);

    /// <summary>
    /// Defaults to logging the directory but not removing it on uninstall; pass AddToRemoveList to
    /// have it removed.
    /// </summary>
    void CreateDirectory(string path, FileFlags flags = FileFlags.AddToLogs, string tag = null);

    /// <summary>
    /// Enumerates all direct files of a directory.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="recurse">If true, enumerate files in subfolders aswell.</param>
    /// <returns>Enumeration of files.</returns>
    IEnumerable<string> EnumerateFiles(string path, bool recurse = false);

    /// <summary>
    /// Enumerates all direct subdirectories of a directory.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="recurse">if true, enumerate subdirectories recursive.</param>
    /// <returns>Enumeration of subdirectories.</returns>
    IEnumerable<string> EnumerateDirectories(string path, bool recurse = false);

    /// <summary>
    /// Log of files and directories touched by this run, used for uninstall and rollback.
    /// </summary>
    SetupLog SetupLog { get; }
    /// <summary>
    /// Path of the running setup executable.
    /// </summary>
    string GetCurrentExecutablePath();
    
    /// <summary>
    /// Checks existing installation directory.
    /// </summary>
    /// <param name="targetDir">Installation directory.</param>
    /// <param name="sizeRequired">Bytes required for the application.</param>
    IEnumerable<DirectoryCheckState> CheckInstallDirectory(string targetDir, long? sizeRequired);

    /// <summary>
    /// Returns path for a temporary file. Failes if larger than 256 symbols.
    /// </summary>
    /// <param name="deleteOnExit">Add the file to logs to delete on exit</param>
    /// <returns>Path for a temporary file.</returns>
    string GetTempFilePath(bool deleteOnExit = true);
  }
}
