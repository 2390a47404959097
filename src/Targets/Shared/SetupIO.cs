/*
 * Carries out the setup's file-system work through one SetupLog and the BaseCore given to the
 * constructor. CheckInstallDirectory screens a chosen install folder and reports each problem as a
 * DirectoryCheckState. The methods that extract, create, delete or move files and folders change
 * the disk, send shell change notices when the flags ask for it, and keep setup log entries in
 * step. PerformFileAction applies the log, pack and remove-list flags to a single path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using VallaVio.Targets.Shared.Core;
using VallaVio.Targets.Shared.Debug;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  class SetupIO : ISetupIO
  {
    private readonly BaseCore core;
    private SetupLog setupLog;

    /// <summary>
    /// Returns false when the root cannot be read or when any character after it is invalid in a
    /// file name. Scanning starts after the root so the ':' of C:\ is not rejected, and both
    /// separator kinds are allowed: C:\a\b passes, while C:\a*b fails.
    /// </summary>
    private static bool CheckInvalidPath(string targetDir)
    {
      string root;
      try
      {
        root = Path.GetPathRoot(targetDir);
      }
      catch
      {
        return false;
      }

      char[] invalidChars = Path.GetInvalidFileNameChars();
      for (int chIndex = root.Length; chIndex < targetDir.Length; chIndex++)
      {
        char c = targetDir[chIndex];

        if (c != Path.DirectorySeparatorChar && c != Path.AltDirectorySeparatorChar)
          for (int i = 0; i < invalidChars.Length; i++)
            if (c == invalidChars[i]) return false;
      }

      return true;
    }
    
    private static bool CheckDirectoryRights(string targetDir)
    {
      // The target often does not exist yet, so the rights of its nearest existing ancestor are
      // checked instead.
      while (!Directory.Exists(targetDir))
      {
        targetDir = Path.GetDirectoryName(targetDir);
      }

      SecurityIdentifier sid = null;
      DirectorySecurity ds;
      try
      {
        ds = Directory.GetAccessControl(targetDir);
        sid = WindowsIdentity.GetCurrent().User;
      }
      catch (UnauthorizedAccessException)
      {
        return false;
      }
      catch (PlatformNotSupportedException)
      {
        // No Windows ACLs on this platform (Mono), so nothing restricts the folder here.
        return true;
      }

      // get rules than can be asserted to the current user
      AuthorizationRuleCollection acl = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));
      // Only rules that grant every bit of ReadAndExecute are kept.
      List<FileSystemAccessRule> list = new List<FileSystemAccessRule>();
      foreach (FileSystemAccessRule rule in acl)
        if ((rule.FileSystemRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute)
          list.Add(rule);

      // Precedence: the first kept rule naming the current user decides Allow or Deny. Failing
      // that, built-in Users decide, then domain users, then Everyone; when none of these has a
      // rule, access counts as denied.
      foreach (FileSystemAccessRule rule in list)
      {
        SecurityIdentifier current = (SecurityIdentifier) rule.IdentityReference;
        if (sid.Equals(current))
          return rule.AccessControlType == AccessControlType.Allow;
      }

      foreach (FileSystemAccessRule rule in list)
        if (((SecurityIdentifier) rule.IdentityReference).IsWellKnown(WellKnownSidType.BuiltinUsersSid))
          return rule.AccessControlType == AccessControlType.Allow;

      foreach (FileSystemAccessRule rule in list)
        if (((SecurityIdentifier) rule.IdentityReference).IsWellKnown(WellKnownSidType.AccountDomainUsersSid))
          return rule.AccessControlType == AccessControlType.Allow;

      foreach (FileSystemAccessRule rule in list)
        if (((SecurityIdentifier) rule.IdentityReference).IsWellKnown(WellKnownSidType.WorldSid))
          return rule.AccessControlType == AccessControlType.Allow;

      return false;
    }

    /// <summary>
    /// As an iterator it runs nothing until enumerated, so even the null check fires on the first
    /// MoveNext rather than at the call. Checks run in order: a fatal one yields one state and
    /// stops. A removable drive, the Windows folder, an existing folder and low space are each
    /// yielded and checking goes on, so several states can come back.
    /// </summary>
    public IEnumerable<DirectoryCheckState> CheckInstallDirectory(string targetDir, long? sizeRequired)
    {
      if (targetDir == null)
        throw new ArgumentNullException("targetDir");

      // directory is not absolute
      Uri uri;
      // Relative paths fail TryCreate with UriKind.Absolute, and IsFile rejects absolute URIs of
      // other schemes.
      if (!Uri.TryCreate(targetDir, UriKind.Absolute, out uri) || !uri.IsFile)
      {
        yield return new DirectoryCheckState(DirectoryCheckError.InvalidPath, targetDir);
        yield break;
      }

      // network path
      if (uri.IsUnc)
      {
        yield return new DirectoryCheckState(DirectoryCheckError.NetworkPath, targetDir);
        yield break;
      }

      // invalid directory name
      if (!CheckInvalidPath(targetDir))
      {
        yield return new DirectoryCheckState(DirectoryCheckError.InvalidPath, targetDir);
        yield break;
      }

      // Example: c:\Program Files\App gives C:\, which is compared case-insensitively with each
      // DriveInfo.Name.
      string driveName = Path.GetPathRoot(targetDir).ToUpper();
      DriveInfo info = null;
      foreach (DriveInfo currentInfo in DriveInfo.GetDrives())
        if (String.Equals(currentInfo.Name, driveName, StringComparison.InvariantCultureIgnoreCase))
        {
          info = currentInfo;
          break;
        }

      // no such drive (a:\tmp\)
      if (info == null)
      {
        yield return new DirectoryCheckState(DirectoryCheckError.InvalidDrive, driveName);
        yield break;
      }

      // drive not ready
      if (!info.IsReady)
      {
        yield return new DirectoryCheckState(DirectoryCheckError.DriveNotReady, driveName);
        yield break;
      }

      // CDROM
      if (info.DriveType == DriveType.CDRom)
      {
        yield return new DirectoryCheckState(DirectoryCheckError.DriveCDRom, driveName);
        yield break;
      }

      // Removable
      if (info.DriveType == DriveType.Removable) yield return new DirectoryCheckState(DirectoryCheckError.DriveRemoveable, driveName);

      // no read access
      if (!CheckDirectoryRights(targetDir))
      {
        yield return new DirectoryCheckState(DirectoryCheckError.InsufficientAccess, targetDir);
        yield break;
      }

      // file instead of directory
      if (File.Exists(targetDir))
      {
        // unknown directory state (file with this name exists)
        yield return new DirectoryCheckState(DirectoryCheckError.InvalidPath, targetDir);
        yield break;
      }

      // system directory
      if (SetupHelpers.CompareDirectoryRoot(targetDir, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
        yield return new DirectoryCheckState(DirectoryCheckError.SystemDirectory, targetDir);

      // already exists
      if (!String.Equals(info.Name, targetDir, StringComparison.InvariantCultureIgnoreCase) &&
          Directory.Exists(targetDir)) yield return new DirectoryCheckState(DirectoryCheckError.AlreadyExists, targetDir);

      // there is not enough space
      if (sizeRequired.HasValue)
      {
        long free = info.AvailableFreeSpace;
        // The need is the requested size plus GetSizeToDownload for this drive. For example, 500
        // MB plus 100 MB against 550 MB free yields InsufficientSpace carrying 600 MB required and
        // 550 MB free.
        long required = sizeRequired.Value + SetupTarget.core.GetSizeToDownload(driveName);
        if (free < required) yield return new DirectoryCheckState(DirectoryCheckError.InsufficientSpace, driveName, required, free);
      }
    }

    public SetupIO(BaseCore core)
    {
      this.core = core;

      // The log created here is the one the logging methods below write to.
      setupLog = new SetupLog(core);
    }

    public bool CheckCreated(string path)
    {
      bool isDirectory;
      // True when the setup log has a record for path; whether that record is a directory is
      // ignored.
      return setupLog.TryGetRecord(path, out isDirectory);
    }

    public void ExtractFile(IPackageFile file, string target, FileFlags flags, ISetupUI ui, string tag)
    {
      string dir = Path.GetDirectoryName(target);
      // The parent folder is created first with the same flags but no tag, before any extraction.
      CreateDirectory(dir, flags);

      // current file not need to be extracted
      if (String.Equals(target, GetCurrentExecutablePath(), StringComparison.InvariantCultureIgnoreCase)) return;

      ExtractHelper.ExtractFileCarefully(file, target, ui, core);
      // A canceled extraction leaves no file, so there is nothing to log.
      if (!File.Exists(target)) return;

      // A null tag falls back to the package file's own tag before logging.
      if (tag == null) tag = file.Tag;
      PerformFileAction(target, flags, tag);
    }

    public void PerformFileAction(string path, FileFlags flags, string tag = null)
    {
      if (String.IsNullOrWhiteSpace(path))
        throw new ArgumentNullException("path");

      // FileInfo.Length needs the file to exist, so a missing file fails here unless IgnoreSize is
      // set, in which case size 0 is logged.
      if ((flags & FileFlags.AddToLogs) != 0)
      {
        if (IsDirectory(path)) setupLog.AddDirectory(path, tag, flags);
        else
        {
          long size = 0;
          if ((flags & FileFlags.IgnoreSize) == 0) size = new FileInfo(path).Length;

          setupLog.AddFile(path, size, tag, flags);
        }
      }

      if ((flags & FileFlags.AttachPack) == FileFlags.AttachPack) core.SetSetupPackFile(path);

      if ((flags & FileFlags.AddToRemoveList) != 0) core.AddFileToRemove(path);
    }

    /// <summary>
    /// Yields, from shallowest to deepest, the folders of path that must be created. Once one
    /// folder is missing every deeper one is yielded without checking. Paths under 3 characters
    /// yield nothing, and a root such as "C:\" or "/" is skipped.
    /// </summary>
    internal static IEnumerable<string> GetDirsToCreate(string path, Func<string, bool> checkFunc)
    {
      if (path.Length < 3) yield break;

      int i = 0; // current index

      // skip root
      if (path[1] == ':')
      {
        if (path[2] == '\\' || path[2] == '/')
          i = 3;
      }
      else if (path[0] == '/')
        i = 1;

      bool foundMissing = false;
      // Example: for C:\a\b\c where only C:\a exists, C:\a is checked, then C:\a\b is found
      // missing and yielded, and C:\a\b\c is yielded after the loop without another check.
      while (i < path.Length)
      {
        string current;

        if (path[i] == '\\' || path[i] == '/')
        {
          current = path.Substring(0, i);

          if (!foundMissing)
            foundMissing |= !checkFunc(current);

          if (foundMissing)
            yield return current;
        }

        i++;
      }

      // the last index is dir; it was checked already
      if (path[i - 1] == '\\' || path[i - 1] == '/') yield break;

      // for last directory
      if (!foundMissing)
        foundMissing |= !checkFunc(path);

      if (foundMissing) yield return path;
    }

    public void CreateDirectory(string path, FileFlags flags, string tag = null)
    {
      // IsDirectory is the existence check, so a file standing where a folder should be counts as
      // missing.
      foreach (string currentDir in GetDirsToCreate(path, IsDirectory))
        try
        {
          // A folder that fails to be created is skipped silently and the loop moves on to deeper
          // ones. Folders that are logged get flags 0, not the caller's flags.
          Directory.CreateDirectory(currentDir);

          if ((flags & FileFlags.ShellNotifyChanged) != 0) Shell32.SHChangeNotify(Shell32.NotifyChangeEvent.MakeDir, Shell32.NotifyChangeFlags.PathWChar, currentDir, IntPtr.Zero);

          if ((flags & FileFlags.AddToLogs) != 0) setupLog.AddDirectory(currentDir, tag, 0);
        }
        catch { }
    }

    public bool IsDirectory(string path)
    {
      if (path == null)
        return false;

      return Directory.Exists(path);
    }

    public bool DeleteFile(string path, FileFlags flags)
    {
      try
      {
        // Errors are swallowed and success is judged afterwards by the file no longer existing, so
        // a path that was already gone returns true and still has its log record removed.
        File.Delete(path);

        if ((flags & FileFlags.ShellNotifyChanged) != 0) Shell32.SHChangeNotify(Shell32.NotifyChangeEvent.Delete, Shell32.NotifyChangeFlags.PathWChar, path, IntPtr.Zero);
      }
      catch { }

      if (!IsFile(path))
      {
        core.IO.SetupLog.Delete(path);

        return true;
      }

      return false;
    }

    public bool IsFile(string path)
    {
      if (path == null)
        return false;

      return File.Exists(path);
    }

    public bool DeleteDirectory(string path, FileFlags flags)
    {
      try
      {
        // Directory.Delete without recursion fails on a non-empty folder; that error is swallowed,
        // and false is returned because the folder still exists.
        Directory.Delete(path);

        if ((flags & FileFlags.ShellNotifyChanged) != 0) Shell32.SHChangeNotify(Shell32.NotifyChangeEvent.RemoveDir, Shell32.NotifyChangeFlags.PathWChar, path, IntPtr.Zero);
      }
      catch { }

      if (!IsDirectory(path))
      {
        core.IO.SetupLog.Delete(path);

        return true;
      }

      return false;
    }

    public void MoveFile(string sourcePath, string destinationPath, FileFlags flags)
    {
      // Unlike the delete methods, errors from the move reach the caller, and the log is updated
      // only after the move succeeds.
      File.Move(sourcePath, destinationPath);

      if ((flags & FileFlags.ShellNotifyChanged) != 0) Shell32.SHChangeNotify(Shell32.NotifyChangeEvent.RenameItem, Shell32.NotifyChangeFlags.PathWChar, sourcePath, destinationPath);

      core.IO.SetupLog.Move(sourcePath, destinationPath);
    }

    public void MoveDirectory(string sourcePath, string destinationPath, FileFlags flags)
    {
      Directory.Move(sourcePath, destinationPath);

      if ((flags & FileFlags.ShellNotifyChanged) != 0) Shell32.SHChangeNotify(Shell32.NotifyChangeEvent.RenameDir, Shell32.NotifyChangeFlags.PathWChar, sourcePath, destinationPath);

      core.IO.SetupLog.Move(sourcePath, destinationPath);
    }

    public IEnumerable<string> EnumerateFiles(string path, bool recurse)
    {
      // The *.* pattern matches every file, including names without an extension.
      return Directory.EnumerateFiles(path, "*.*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public IEnumerable<string> EnumerateDirectories(string path, bool recurse)
    {
      return Directory.EnumerateDirectories(path, "*.*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public string GetTempFilePath(bool deleteOnExit = true)
    {
      // Path.GetTempFileName creates an empty file on disk, so the path already exists when
      // returned; with deleteOnExit it is queued on the core's removal list.
      string path = Path.GetTempFileName();

      SetupTarget.Log(DebugEvent.SystemEvent, "Created temp file: {0}", path);
      if (deleteOnExit) core.AddFileToRemove(path);

      return path;
    }

    public string GetCurrentExecutablePath()
    {
      // ExtractFile skips any target equal to this path.
      return SetupTarget.SETUP_ASSEMBLY.Location;
    }

    public SetupLog SetupLog
    {
      get { return setupLog; }
    }
  }
}
