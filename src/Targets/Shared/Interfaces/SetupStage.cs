namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Stages are listed in running order; GetSetupSequence returns which of them run.
  /// </summary>
  public enum SetupStage
  {
    /// <summary>
    /// Initial state
    /// </summary>
    Initialization,
    /// <summary>
    /// Immediate setup tasks
    /// </summary>
    PreTasks,
    /// <summary>
    /// A dependency check has failed.
    /// </summary>
    DependenciesFailed,
    /// <summary>
    /// Show settings.
    /// </summary>
    Configuration,
    /// <summary>
    /// Before load network resources
    /// </summary>
    PreAcquiring,
    /// <summary>
    /// Download or extract data from bundle
    /// </summary>
    Acquiring,
    /// <summary>
    /// Opening package
    /// </summary>
    OpenPackage,
    /// <summary>
    /// Counting files in use
    /// </summary>
    FilesInUse,
    /// <summary>
    /// The setup is about to write to disk or change the system.
    /// </summary>
    PreAction,
    /// <summary>
    /// Writing to disk and changing the system.
    /// </summary>
    Action,
    /// <summary>
    /// Just one tasks before the application is about to launch.
    /// </summary>
    Finish,
    /// <summary>
    /// Finalization done. Safe to exit.
    /// </summary>
    Shutdown
  }
}
