/*
 * Registry record flags; Reg_KeyHandleMask clears bits 24 to 30, dropping Reg_64BitKey.
 */
using System;

namespace ISULR.Model
{
  [Flags]
  internal enum RegFlags : uint
  {
    Reg_KeyHandleMask = 0x80FFFFFF,

    Reg_64BitKey = 0x01000000,
  }
}
