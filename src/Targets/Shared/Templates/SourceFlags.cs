/*
 * Bit flags for a package source; Reopenable is the only one, at bit 1.
 */
using System;

namespace VallaVio.Targets.Shared.Templates
{
  [Flags]
  public enum SourceFlags
  {
    Reopenable = 0x02
  }
}
