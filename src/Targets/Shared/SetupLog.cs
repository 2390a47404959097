/*
 * Keeps an in-memory, ordered list of the files and directories a setup has created, with their
 * sizes, tags and flags, and can undo them. Records are added or replaced by path through AddFile
 * and AddDirectory, renamed by Move, dropped by Delete, and removed from disk by Rollback through
 * the core's IO. Paths are matched ignoring case, and each mutating call holds the same lock and
 * sets the changed flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VallaVio.Targets.Shared.Interfaces;

// ReSharper disable once CheckNamespace
namespace VallaVio.Targets.Shared
{
  public class SetupLog : IEnumerable<SetupLog.ActionRecord>
  {
    /// <summary>
    /// Immutable entry; a rename builds a new record through Move instead of changing this one.
    /// </summary>
    public class ActionRecord
    {
      public readonly string Path;
      public readonly long Size;
      public readonly string Tag;
      public readonly FileLogFlags Flags;

      public ActionRecord(string path, FileLogFlags flags, string tag = null, long size = 0)
      {
        Path = path;
        Size = size;
        Tag = tag;
        Flags = flags;
      }

      public override string ToString()
      {
        return GetType(Flags) + ": " + Path;
      }

      /// <summary>
      /// Only the Directory bit is inspected, so any other flag combination reports "File".
      /// </summary>
      public static string GetType(FileLogFlags flags)
      {
        if ((flags & FileLogFlags.Directory) == 0)
          return "File";

        return "Directory";
      }

      internal ActionRecord Move(string path)
      {
        return new ActionRecord(path, Flags, Tag, Size);
      }
    }

    /// <summary>
    /// Supplies the IO that Rollback uses to delete files and directories.
    /// </summary>
    private readonly ICore core;
    /// <summary>
    /// Set by every add, replace, move, delete and rollback; nothing in this class resets it, and
    /// LoadRecord leaves it untouched.
    /// </summary>
    private bool hasChanged;

    private List<ActionRecord> actions = new List<ActionRecord>();

    private object lockObject = new object();

    internal SetupLog(ICore core)
    {
      this.core = core;
    }

    /// <summary>
    /// Carries over only the ShellNotifyChanged and IgnoreSize bits; other bits are dropped, and
    /// AddDirectory adds the Directory bit itself.
    /// </summary>
    private static FileLogFlags FileFlagsToFileLogFlags(FileFlags flags)
    {
      FileLogFlags result = 0;
      if ((flags & FileFlags.ShellNotifyChanged) != 0)
        result |= FileLogFlags.ShellNotifyChanged;

      if ((flags & FileFlags.IgnoreSize) != 0)
        result |= FileLogFlags.IgnoreSize;

      return result;
    }

    private static FileFlags FileLogFlagsToFileFlags(FileLogFlags flags)
    {
      FileFlags result = 0;
      if ((flags & FileLogFlags.ShellNotifyChanged) != 0)
        result |= FileFlags.ShellNotifyChanged;

      if ((flags & FileLogFlags.IgnoreSize) != 0)
        result |= FileFlags.IgnoreSize;

      return result;
    }

    /// <summary>
    /// Linear search that returns the first record whose path equals the given one under invariant,
    /// case-insensitive comparison, or -1 when there is none.
    /// </summary>
    private int IndexOf(string path)
    {
      for (int i = 0; i < actions.Count; i++)
        if (actions[i].Path.Equals(path, StringComparison.InvariantCultureIgnoreCase))
          return i;

      return -1;
    }

    public bool Delete(string path)
    {
      lock (lockObject)
      {
        int index = IndexOf(path);

        if (index != -1)
        {
          hasChanged = true;
          actions.RemoveAt(index);

          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// The record of source, and those of everything under it when it is a directory, take the
    /// new path.
    /// </summary>
    public void Move(string source, string target)
    {
      lock (lockObject)
      {
        // Trimming the trailing separator keeps the prefix length right for the suffix cut below:
        // with source "C:\A\" the root is "C:\A", so a record "C:\A\b.txt" moved to target "D:\X"
        // becomes "D:\X" plus "\b.txt".
        string root = source.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        for (int i = 0; i < actions.Count; i++)
          if (SetupHelpers.CompareDirectoryRoot(actions[i].Path, root))
          {
            hasChanged = true;
            // The moved record keeps its list position and all its other fields.
            actions[i] = actions[i].Move(target + actions[i].Path.Substring(root.Length));
          }
      }
    }

    public ActionRecord AddDirectory(string path, string tag = null, FileFlags flags = 0)
    {
      return AddAction(path, FileFlagsToFileLogFlags(flags) | FileLogFlags.Directory, tag);
    }

    public ActionRecord AddFile(string path, long size, string tag = null, FileFlags flags = 0)
    {
      return AddAction(path, FileFlagsToFileLogFlags(flags), tag, size);
    }

    private ActionRecord AddAction(string path, FileLogFlags flags, string tag, long size = 0)
    {
      if (string.IsNullOrWhiteSpace(path))
        throw new ArgumentNullException("path");

      lock (lockObject)
      {
        // Paths are kept unique ignoring case, so an existing entry is replaced in place rather
        // than appended.
        int index = IndexOf(path);
        if (index == -1)
        {
          // no existing entry

          hasChanged = true;

          ActionRecord record = new ActionRecord(path, flags, tag, size);
          actions.Add(record);
          return record;
        }

        // A file record can only be replaced by a file and a directory by a directory; the
        // replacement takes the new flags, tag and size.
        if ((actions[index].Flags & FileLogFlags.Directory) != (flags & FileLogFlags.Directory))
          throw new ArgumentException("Unable to overwrite " + ActionRecord.GetType(actions[index].Flags) + " with " +
                                      ActionRecord.GetType(flags));

        hasChanged = true;
        ActionRecord result = new ActionRecord(path, flags, tag, size);
        actions[index] = result;

        return result;
      }
    }

    public bool TryGetRecord(string path, out bool isDirectory)
    {
      lock (lockObject)
      {
        int index = IndexOf(path);
        if (index == -1)
        {
          isDirectory = false;
          return false;
        }

        isDirectory = (actions[index].Flags & FileLogFlags.Directory) != 0;
        return true;
      }
    }

    public int Count
    {
      get { return actions.Count; }
    }

    internal SetupLog()
    {
    }

    public bool HasChanged
    {
      get { return hasChanged; }
    }

    public ActionRecord this[int index]
    {
      get { return actions[index]; }
    }

    public ActionRecord this[string path]
    {
      get
      {
        int index = IndexOf(path);
        return index == -1 ? null : actions[index];
      }
    }

    /// <summary>
    /// Directories added through AddDirectory carry size 0, so only files count; for example, files
    /// of 100 and 50 bytes, the second flagged IgnoreSize, give 100.
    /// </summary>
    public long GetTotalSize()
    {
      lock (lockObject)
      {
        long result = 0;

        foreach (var action in actions)
          if ((action.Flags & FileLogFlags.IgnoreSize) == 0)
            result += action.Size;

        return result;
      }
    }

    /// <summary>
    /// Appends as is, with no duplicate check and without marking the log changed.
    /// </summary>
    public void LoadRecord(ActionRecord logRecord)
    {
      actions.Add(logRecord);
    }

    public bool Rollback(Func<ActionRecord, bool> predicate = null)
    {
      lock (lockObject)
      {
        bool res = true;

        // Walks from the newest record to the oldest, so anything logged after its parent
        // directory is deleted before that directory. Records the predicate rejects are skipped,
        // and a null predicate selects all of them.
        for (int i = actions.Count - 1; i >= 0;)
        {
          ActionRecord action = actions[i];

          if (predicate != null && !predicate(action))
          {
            i--;
            continue;
          }

          // Records stay in the list after deletion; a failed delete clears the result, but the
          // walk goes on with the rest.
          if ((action.Flags & FileLogFlags.Directory) != 0)
            res &= core.IO.DeleteDirectory(action.Path, FileLogFlagsToFileFlags(action.Flags));
          else
            res &= core.IO.DeleteFile(action.Path, FileLogFlagsToFileFlags(action.Flags));

          hasChanged = true;
          i--;
        }

        return res;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return actions.GetEnumerator();
    }

    IEnumerator<ActionRecord> IEnumerable<ActionRecord>.GetEnumerator()
    {
      return actions.GetEnumerator();
    }
  }
}
