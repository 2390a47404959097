using System.Collections.Generic;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Each subtask must implement this interface.
  /// </summary>
  public interface ISetupTask
  {
    /// <summary>
    /// Returns false when the task failed; Rollback must undo whatever Execute did, even partly.
    /// </summary>
    bool Execute(ISetupTaskArgs args);
    void Rollback(ISetupTaskArgs args);
    /// <summary>
    /// If returns false - task fail and the setup will try to handle this situation.
    /// </summary>
    /// <param name="args">Setup task args.</param>
    /// <returns>True if the task is able to be executed.</returns>
    bool ShouldExecute(ISetupTaskArgs args);

    /// <summary>
    /// Returns a collection of files associated with the task.
    /// </summary>
    /// <param name="args">Setup task args.</param>
    /// <returns>Collection of the files associated with the task.</returns>
    IEnumerable<FileDescription> EnumerateFiles(ISetupTaskArgs args);

    /// <summary>
    /// The task is about to do.
    /// </summary>
    string GetDescription(ISetupTaskArgs args);

    /// <summary>
    /// The task is about to rollback.
    /// </summary>
    string GetRollbackDescription(ISetupTaskArgs args);
    
    /// <summary>
    /// Weigth of the task in total process terms
    /// </summary>
    long Weight { get; }
  }
}
