/*
 * Declares the Windows shell's SHChangeNotify through P/Invoke, with its event codes and the flags
 * that say how the item arguments are read.
 */
using System;
using System.Runtime.InteropServices;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Import functions from shell32.dll
  /// </summary>
  internal static class Shell32
  {
    /// <summary>
    /// The IntPtr second item allows IntPtr.Zero when an event names only one path.
    /// </summary>
    [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
    public static extern void SHChangeNotify(NotifyChangeEvent e, NotifyChangeFlags flags, string item1, IntPtr item2);

    /// <summary>
    /// String second item, for events naming two paths such as a rename; Unicode marshaling matches
    /// PathWChar.
    /// </summary>
    [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
    public static extern void SHChangeNotify(NotifyChangeEvent e, NotifyChangeFlags flags, string item1, string item2);

    public enum NotifyChangeEvent : uint
    {
      RenameItem = 0x00000001,
      Create = 0x00000002,
      Delete = 0x00000004,
      MakeDir = 0x00000008,
      RemoveDir = 0x00000010,
      MediaInserted = 0x00000020,
      MediaRemoved = 0x00000040,
      DriveRemoved = 0x00000080,
      DriveAdded = 0x00000100,
      NetShare = 0x00000200,
      NetUnshare = 0x00000400,
      AttributesChanged = 0x00000800,
      UpdateDir = 0x00001000,
      UpdateItem = 0x00002000,
      ServerDisconnected = 0x00004000,
      UpdateImage = 0x00008000,
      DriveAddGUI = 0x00010000,
      RenameDir = 0x00020000,
      Freespace = 0x00040000,
      ExtendedEvent = 0x04000000,
      AssociationChanged = 0x08000000,
      /// <summary>
      /// DiskEvents, GlobalEvents and AllEvents are unions of the single event bits.
      /// </summary>
      DiskEvents = 0x0002381F,
      GlobalEvents = 0x0C0581E0,
      AllEvents = 0x7FFFFFFF,
      Interrupt = 0x80000000
    }

    [Flags]
    public enum NotifyChangeFlags
    {
      IDList = 0x0000,
      Dword = 0x0003,
      PathWChar = 0x0005,
      PrinterWChar = 0x0006,
      /// <summary>
      /// Type masks the low byte, which selects IDList, Dword, PathWChar or PrinterWChar;
      /// FlushNoWait contains the Flush bit.
      /// </summary>
      Type = 0x00FF,
      Flush = 0x1000,
      FlushNoWait = 0x3000
    }
  }
}
