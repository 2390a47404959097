using System;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Pre tasks are subtasks but executed on program start.
  /// </summary>
  [Flags]
  internal enum PreTaskExecutionSettings
  {
    /// <summary>
    /// Default runs the task only when dependencies did not fail.
    /// </summary>
    Default = 0,
    ExecuteOnFailedDependency = 1,

    /// <summary>
    /// All flag bits set, so it includes every setting, among them ExecuteOnFailedDependency.
    /// </summary>
    NeverSkip = 0xFFFFFFF
  }

  /// <summary>
  /// Runs at program start with direct access to the core, before the main task list.
  /// </summary>
  internal interface IPreTask
  {
    void Execute(ICore core);
    bool ShouldExecute(ICore core);
    PreTaskExecutionSettings ExecutionSettings { get; }
  }
}
