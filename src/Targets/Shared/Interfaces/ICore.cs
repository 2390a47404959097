using System;
using System.Collections.Generic;
using System.IO;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Central setup object; variable access is inherited, so the core is also the variable store.
  /// </summary>
  public interface ICore : IVariableTranslator
  {
    IEnumerable<SetupStage> GetSetupSequence();
    IEnumerable<ProcessVisualInfo> GetProcessesToBeClosed();
    ISetupIO IO { get; }
    ISetupUI UI { get; }
    IBundle Bundle { get; }
    IStatistics Statistics { get; }
    IStringProvider Strings { get; }

    /// <summary>
    /// Executes on start. Mustn't use old logs; delete all old logs!
    /// </summary>
    /// <returns>Time to wait if setup locked (usal after another instance force terminate)</returns>
    int? Initialize();
    /// <summary>
    /// Ends setup and returns the process exit code.
    /// </summary>
    int Shutdown();
    /// <summary>
    /// Marks setup as failed with the given reason.
    /// </summary>
    void FailSetup(string reason);

    /// <summary>
    /// Cancels setup. Status is Cancel.
    /// </summary>
    void CancelSetup();

    /// <summary>
    /// Cancels setup. Status is NotNeeded.
    /// </summary>
    void CancelNotNeeded();
    void SetSuspended(bool suspend);
    /// <summary>
    /// With canWait true the call may block while setup is suspended before answering.
    /// </summary>
    bool IsCanceled(bool canWait = true);
    /// <summary>
    /// True once any task has run, so there is something to roll back.
    /// </summary>
    bool HasExecutedTasks { get; }
    void PreloadNativeLibFile(NativeLibsSettings args);
    void PreloadNativeLibResource(NativeLibsSettings args);
    string LicenseText { get; set; }
    SetupResult Result { get; }
    void AddToDownload(UrlToDownload url);
    void AddFailedDependency(IFailedDependency failedDependency);
    void AddToLockSearchList(FileDescription file);
    IEnumerable<IFailedDependency> GetFailedDependencies();
    Stream GetResource(string name, ResourceSearchFlags flags = 0);

    /// <summary>
    /// Raised with name and value whenever a variable is set.
    /// </summary>
    event Action<string, string> OnVariableSet;
    event Action<SetupResult> OnResultChanged;
  }
}
