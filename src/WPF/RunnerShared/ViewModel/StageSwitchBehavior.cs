namespace VallaVio.WPF.RunnerShared.ViewModel
{
  /// <summary>
  /// What the UI does when a stage cannot proceed.
  /// </summary>
  internal enum StageSwitchBehavior
  {
    /// <summary>
    /// Contine
    /// </summary>
    Continue,
    /// <summary>
    /// Just stop
    /// </summary>
    Stop,
    /// <summary>
    /// Show retry dialog
    /// </summary>
    Retry
  }
}
