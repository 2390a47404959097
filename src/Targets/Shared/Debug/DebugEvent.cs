namespace VallaVio.Targets.Shared.Debug
{
  /// <summary>
  /// Debug event, for loggins
  /// </summary>
  public enum DebugEvent
  {
    /// <summary>
    /// Just text
    /// </summary>
    Log = 1,
    /// <summary>
    /// Warning
    /// </summary>
    Warning = 2,
    /// <summary>
    /// Error
    /// </summary>
    Error = 3,
    /// <summary>
    /// UI event
    /// </summary>
    UIEvent = 4,
    /// <summary>
    /// System event
    /// </summary>
    SystemEvent = 5,
    /// <summary>
    /// Script event
    /// </summary>
    Script = 6
  }
}
