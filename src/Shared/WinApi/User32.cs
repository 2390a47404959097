using System;
using System.Runtime.InteropServices;

namespace VallaVio.Shared.WinApi
{
  /// <summary>
  /// Import functions from user32.dll, Microsoft Windows API for controlling windows
  /// </summary>
  internal static class User32
  {
    /// <summary>
    /// Returns the desktop shell window handle, which can be zero when no shell is running.
    /// </summary>
    [DllImport("User32.dll")]
    public static extern IntPtr GetShellWindow();

    /// <summary>
    /// Returns the thread id and writes the owning process id to pid; used with GetShellWindow to
    /// find the shell process.
    /// </summary>
    [DllImport("User32.dll")]
    public static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);
  }
}
