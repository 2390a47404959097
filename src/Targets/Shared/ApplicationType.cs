namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Install, update or uninstall
  /// </summary>
  public enum ApplicationType
  {
    /// <summary>
    /// Installation
    /// </summary>
    Install,
    /// <summary>
    /// Update to new version
    /// </summary>
    Update,
    /// <summary>
    /// Uninstall
    /// </summary>
    Uninstall
  }
}
