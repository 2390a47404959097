using System;

namespace ISULR.Model
{
  /// <summary>
  /// Flags on a delete-directory-or-files record in the uninstall log; values match the log format.
  /// </summary>
  [Flags]
  internal enum DeleteDirOrFilesFlags
  {
    Extra = 1,                        // Is it safe to delete when uninstalling, even if our application didn't create it?
    IsDir = 2,                        // If this flag is set, the 'Name' string contains a directory name. Otherwise it contains a filename.
    DeleteFiles = 4,
    DeleteSubdirsAlso = 8,
    CallChangeNotify = 16,
    DisableFsRedir = 32
  }
}
