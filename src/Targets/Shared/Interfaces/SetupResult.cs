namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Setup end result.
  /// </summary>
  public enum SetupResult
  {
    /// <summary>
    /// Not ready yet.
    /// </summary>
    Running,
    /// <summary>
    /// Success!
    /// </summary>
    Success,
    /// <summary>
    /// Some critical dependencies failed.
    /// </summary>
    DependenciesFailed,
    /// <summary>
    /// Setup failed, rollback.
    /// </summary>
    Failure,
    /// <summary>
    /// Setup file locked, full rollback.
    /// </summary>
    Restart,
    /// <summary>
    /// User refused to install, rollback.
    /// </summary>
    Cancel,
    /// <summary>
    /// Setup not needed, rollback.
    /// </summary>
    NotNeeded
  }
}
