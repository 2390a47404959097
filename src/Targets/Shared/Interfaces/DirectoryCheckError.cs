namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Possible results of directory check.
  /// </summary>
  public enum DirectoryCheckError
  {
    /// <summary>
    /// Directory contains invalid chars.
    /// </summary>
    InvalidPath,
    /// <summary>
    /// Directory already exists
    /// </summary>
    AlreadyExists,
    /// <summary>
    /// Drive does not mounted.
    /// </summary>
    InvalidDrive,
    /// <summary>
    /// Drive not ready
    /// </summary>
    DriveNotReady,
    /// <summary>
    /// Drive is CD-ROM
    /// </summary>
    DriveCDRom,
    /// <summary>
    /// Drive is removable
    /// </summary>
    DriveRemoveable,
    /// <summary>
    /// Drive is network path
    /// </summary>
    NetworkPath,
    /// <summary>
    /// System directory, such as Windows directory etc.
    /// </summary>
    SystemDirectory,
    /// <summary>
    /// Not enough space on directory
    /// </summary>
    InsufficientSpace,
    /// <summary>
    /// No write access to the directory
    /// </summary>
    InsufficientAccess
  }
}
