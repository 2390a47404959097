using System;

namespace ISULR.Model
{
  [Flags]
  internal enum DeleteFileFlags
  {
    /// <summary>
    /// Flags on a delete-file record; bits match the log format, so renumbering breaks reading
    /// existing logs.
    /// </summary>
    ExistedBeforeInstall = 1,         // File existed before installation?
    Extra = 2,                        // Is it safe to delete when uninstalling, even if the installed didn't install it?
    IsFont = 4,
    SharedFile = 8,
    RegisteredServer = 16,
    CallChangeNotify = 32,
    RegisteredTypeLib = 64,
    RestartDelete = 128,              // Delete via delete-after-reboot of file?
    RemoveReadOnly = 256,             // Remove read-only attribute first?
    NoSharedFilePrompt = 512,         // Don't prompt when decrementing shared count to 0 and removing the file?
    SharedFileIn64BitKey = 1024,
    /// <summary>
    /// Set for entries written with file system redirection off.
    /// </summary>
    DisableFsRedir = 2048,
    GacInstalled = 4096               // File was installed into the GAC?
  }
}
