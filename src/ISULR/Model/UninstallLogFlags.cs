/*
 * Bit flags for an uninstall log, such as admin install, 64-bit mode and skipping record CRC
 * checks.
 */
using System;

namespace ISULR.Model
{
  [Flags]
  internal enum UninstallLogFlags
  {
    AdminInstalled = 1,

    DontCheckRecCRCs = 2,

    ModernStyle = 4,

    AlwaysRestart = 8,

    ChangesEnvironment = 16,

    Win64 = 32,

    PowerUserInstalled = 64
  }
}
