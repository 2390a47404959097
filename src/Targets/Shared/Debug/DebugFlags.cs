using System;

namespace VallaVio.Targets.Shared.Debug
{
  /// <summary>
  /// Debug switches for simulating or skipping setup actions
  /// </summary>
  [Flags]
  public enum DebugFlags
  {
    /// <summary>
    /// Simulate flags replace real work with no-op behaviour; Skip flags omit a whole step; flags
    /// combine freely.
    /// </summary>
    SimulateFileSystem = 0x001,
    SimulateDownload = 0x002,
    SimulateStatistics = 0x004,
    SkipShortcuts = 0x008,
    SkipRegistryWrite = 0x010,
    SkipRunApplications = 0x020,
    SkipSystemSettingsChange = 0x040,
    SkipRestorationPoints = 0x080,
    SuppressBusyFiles = 0x100
  }
}
