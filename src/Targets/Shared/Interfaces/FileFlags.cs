using System;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// AttachPack includes the AddToRemoveList bit, so testing for AddToRemoveList is also true for
  /// AttachPack files.
  /// </summary>
  [Flags]
  public enum FileFlags
  {
    /// <summary>
    /// File will be added to the log for removing on uninstall.
    /// </summary>
    AddToRemoveList = 0x01,
    /// <summary>
    /// File will be added to the log for tracking how installed files.
    /// </summary>
    AddToLogs = 0x02,
    /// <summary>
    /// File from package is to be placed to bundle as is -- before installing the bundle will be extracted.
    /// </summary>
    AttachPack = 1 | 0x04,
    /// <summary>
    /// Shell notified about file change
    /// </summary>
    ShellNotifyChanged = 0x08,
    /// <summary>
    /// File not monitored for size
    /// </summary>
    IgnoreSize = 0x10
  }
}
