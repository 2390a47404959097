using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Arguments passed to setup tasks.
  /// </summary>
  public interface ISetupTaskArgs
  {
    /// <summary>
    /// Services shared by all tasks during one setup run.
    /// </summary>
    IVariableTranslator Variables { get; }
    ISetupUI UI { get; }
    IStringProvider StringProvider { get; }
    ICore Core { get; }
    ISetupIO IO { get; }

    /// <summary>
    /// Reports progress of the current task.
    /// </summary>
    /// <param name="progressDelta">Progress change.</param>
    void OnTaskProgress(long progressDelta);

    Package Package { get; }
    /// <summary>
    /// Tasks should poll this during long work and stop early when it turns true.
    /// </summary>
    bool IsCanceled { get; }
  }
}
