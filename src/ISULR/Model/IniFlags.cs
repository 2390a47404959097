/*
 * Bit flags for INI entries, with OnlyIfEmpty as the sole bit.
 */
using System;

namespace ISULR.Model
{
  [Flags]
  internal enum IniFlags
  {
    OnlyIfEmpty = 1,
  }
}
