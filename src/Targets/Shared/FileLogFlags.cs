/*
 * Bit flags for a file log entry: directory, shell notification, ignored size.
 */
using System;

namespace VallaVio.Targets.Shared
{
  [Flags]
  public enum FileLogFlags
  {
    Directory = 0x01,
    ShellNotifyChanged = 0x02,
    IgnoreSize = 0x04
  }
}
