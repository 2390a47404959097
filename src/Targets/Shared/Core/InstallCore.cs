/*
 * Runs the install side of the core on top of BaseCore. LoadSettings builds the source and package
 * from the settings element, and SetSetupPackFile, ReopenPackage and DoOpenPackage use those two
 * fields without a null check, so settings must be loaded first. DoOpenPackage opens the source,
 * hands its stream to the package and loads the install script from it. Pre tasks report into the
 * failed-dependency list, whose count then picks the next stage; entries queued by AddToDownload
 * are fetched by DoAcquiring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared.Core
{
  /// <summary>
  /// The core of an installation: opens the package named by the settings, keeps the queued
  /// downloads and the failed dependencies.
  /// </summary>
  internal class InstallCore : BaseCore
  {
    /// <summary>
    /// Filled by pre tasks through AddFailedDependency; its count alone decides both the pre-task
    /// execution settings and the stage after the pre tasks.
    /// </summary>
    private readonly List<IFailedDependency> failedDependencies = new List<IFailedDependency>();
    private readonly List<UrlToDownload> downloads = new List<UrlToDownload>();
    private Source source;
    private Package package;

    public InstallCore(ISetupUI ui) : base(ui)
    {
    }

    protected override string ResourceName => "Settings.xml";
    protected override string ResourcePrefix => "VallaVio";

    public override Source Source => source;
    public override Package Package => package;

    protected override void LoadSettings(XmlElement element)
    {
      source = SetupTarget.CreatePackageSource(element["source"]);
      package = SetupTarget.CreatePackage(element["package"]);
    }

    internal override void SetSetupPackFile(string path)
    {
      source.AttachPack(path);
      SetVariable(Variables.VAR_ATTACHED_PACK, path);
    }

    public override void ReopenPackage()
    {
      // ZipPackage.OpenPackage disposes its old archive and rebuilds its file list, so package
      // file objects taken before a reopen belong to the closed archive.
      source.ReopenStream();
      package.OpenPackage(source.Stream);
    }

    protected override void DoOpenPackage(out string errorMessage)
    {
      // Assigned before anything can throw, so the caller has the format text even when opening
      // fails; the {0} is left for the caller to fill.
      errorMessage = "Failed to open setup package:\n{0}";
      if (!source.OpenStream())
        throw new FileNotFoundException("No setup package was attached or found.");

      package.OpenPackage(source.Stream);

      // The script entry name depends on the current application type, so one package can carry a
      // script per type; ZipPackage looks it up without regard to case.
      string scriptName = string.Format(FILE_SCRIPT, SetupTarget.GetCurrentApplicationType());
      IPackageFile scriptFile = package[scriptName];
      if (scriptFile == null)
        throw new FileNotFoundException("The setup package holds no script: " + scriptName);

      using (Stream stream = scriptFile.OpenStream())
        LoadInstallScript(stream);
    }

    public override IEnumerable<IFailedDependency> GetFailedDependencies()
    {
      return failedDependencies;
    }

    public override void AddFailedDependency(IFailedDependency failedDependency)
    {
      failedDependencies.Add(failedDependency);
    }

    /// <summary>
    /// Once a dependency has failed, the later pre tasks run only where their settings ask for it.
    /// </summary>
    public override PreTaskExecutionSettings OnPreTaskExecuted()
    {
      return failedDependencies.Count > 0 ? PreTaskExecutionSettings.ExecuteOnFailedDependency : PreTaskExecutionSettings.Default;
    }

    protected override SetupStage DoAfterPreTasks()
    {
      if (failedDependencies.Count == 0)
        return SetupStage.Configuration;

      Result = SetupResult.DependenciesFailed;
      DoStatisticsEvent(StatisticsEvent.DependenciesFailed);
      return SetupStage.DependenciesFailed;
    }

    public override void AddToDownload(UrlToDownload url)
    {
      downloads.Add(url);
    }

    protected override bool HasSomethingToDownload()
    {
      // False for an empty queue or when every condition fails; DoAcquiring tests the same
      // conditions, so while the variables stay unchanged it fetches exactly the entries counted
      // here.
      return downloads.Exists(url => ConditionalEntity.EvaluateCondition(this, url.Condition));
    }

    /// <summary>
    /// Downloads each queued entry whose condition holds, then applies its flags, so an
    /// AttachPack download becomes the package.
    /// </summary>
    protected override void DoAcquiring()
    {
      foreach (UrlToDownload url in downloads)
      {
        if (!ConditionalEntity.EvaluateCondition(this, url.Condition)) continue;

        string path = TranslateString(url.Filename);
        SetupTarget.Log("Downloading {0} to {1}", url.Url, path);
        IO.CreateDirectory(Path.GetDirectoryName(path), url.Flags);

        using (Stream stream = new FileStream(path, FileMode.Create))
        {
          if (url.OnDownloadDelegate != null)
            url.OnDownloadDelegate(url.Url, stream, UI);
          else
            WebHelper.DownloadHttp(url.Url, stream, UI.OnProgress, UI);
        }

        // Checked after the file is complete but before its flags are applied, so a cancel leaves
        // the last downloaded file without its file action and the later entries unfetched.
        if (IsCanceled(true)) return;

        IO.PerformFileAction(path, url.Flags, url.Tag);
      }
    }

    internal override long GetSizeToDownload(string path)
    {
      long size = 0;
      // Sums EstimatedSize over entries whose translated path has the given root, compared without
      // case and without evaluating conditions; entries of 7 and 3 bytes under C:\ give 10 for
      // "c:\", and an empty queue gives 0.
      foreach (UrlToDownload url in downloads)
        if (string.Equals(Path.GetPathRoot(TranslateString(url.Filename)), path, StringComparison.InvariantCultureIgnoreCase))
          size += url.EstimatedSize;

      return size;
    }

    public override void PreloadNativeLibFile(NativeLibsSettings settings)
    {
      // Chosen by process bitness, not by OS bitness; a null choice throws, and a missing file
      // makes File.OpenRead throw.
      string path = Environment.Is64BitProcess ? settings.PathX64 : settings.PathX86;
      if (path == null)
        throw new ArgumentNullException();

      using (Stream stream = File.OpenRead(path))
        PreloadNativeLib(stream, settings.LibName);
    }

    /// <summary>
    /// The package and its source are released before the files of the remove list are deleted.
    /// </summary>
    protected override void OnShutdown()
    {
      base.OnShutdown();

      package?.Dispose();
      source?.Dispose();
    }
  }
}
