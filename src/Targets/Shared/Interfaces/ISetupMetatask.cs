using System.Collections.Generic;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Each metatask must implement this interface.
  /// A metatask is a main task, containing subtasks.
  /// </summary>
  internal interface ISetupMetatask
  {
    /// <summary>
    /// If metatask returs false - all child subtask will fail.
    /// </summary>
    /// <param name="args">Setup task args.</param>
    /// <returns>True if the task is able to be executed.</returns>
    bool ShouldExecute(ISetupTaskArgs args);

    /// <summary>
    /// The task or its subtask metatask is about to do.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Enumerable list of subtasks.
    /// </summary>
    IEnumerable<ISetupTask> Tasks { get; }
  }
}
