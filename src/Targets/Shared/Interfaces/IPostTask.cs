namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Post tasks are executed after setup ends; but can not be rollbacked!
  /// </summary>
  internal interface IPostTask
  {
    /// <summary>
    /// Runs after setup ends; its changes are not rolled back.
    /// </summary>
    void Execute(ICore core);
    bool ShouldExecute(ICore core);
  }
}
