using System;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// What resources to look at.
  /// </summary>
  [Flags]
  public enum ResourceSearchFlags
  {
    /// <summary>
    /// Restricts resource lookup to packaged assets.
    /// </summary>
    AssetsOnly = 0x01
  }
}
