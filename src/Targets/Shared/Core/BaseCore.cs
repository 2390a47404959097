/*
 * Runs one setup session: it loads the embedded settings, strings and license, performs the
 * startup checks, steps through the setup stages and, on shutdown, saves logs, removes files and
 * turns the result into an exit code. Initialize runs its checks in a fixed order: wait for a
 * parent process, relaunch from a temp copy, claim the single instance, then load metadata. After
 * that, GetSetupSequence yields stages whose handlers call the abstract and virtual hooks that
 * subclasses supply. The stage loop and the cancel, fail and suspend calls share the variable
 * store, setupResult and suspendEvent. Shutdown must come last because it disposes the core and
 * clears SetupTarget.core.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Script;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared.Core
{
  /// <summary>
  /// Concrete cores supply the resource names, package opening and dependency and download
  /// handling, and may override the init, stage and shutdown hooks declared below.
  /// </summary>
  internal abstract class BaseCore : SetupScript.ICoreEx, ICore, IVariableTranslator, IStringProvider, IBundle
  {
    #region resources

    /// <summary>
    /// Holds a {0} placeholder, so it must go through string.Format before use.
    /// </summary>
    internal const string FILE_SCRIPT = ".{0}.Script.xml";
    internal const string FILE_ASSETS = ".Assets.dll";
    internal const string RESOURCE_STRINGS = "Strings.xml";
    /// <summary>
    /// LoadLicense uses this name exactly as written, without ResourcePrefix, unlike the settings
    /// and strings resources.
    /// </summary>
    internal const string RESOURCE_LICENSE = "VallaVio.License.text";

    #endregion

    #region private

    /// <summary>
    /// Keyed by each element's id attribute; filled from Strings.xml and then from the install
    /// script's strings section, and overwritten by SetString.
    /// </summary>
    private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    private readonly List<FileDescription> lockFilesList = new List<FileDescription>();
    /// <summary>
    /// A set, so a path requested more than once is deleted only once in Shutdown.
    /// </summary>
    internal readonly HashSet<string> filesToRemove = new HashSet<string>();

    /// <summary>
    /// Built once, on the first UpdateFilesInUse call, and never rebuilt, so lock-search files
    /// added after that are not checked.
    /// </summary>
    private List<string> filesList;
    private RestartManager restartManager;
    protected ISetupLogSaveloader setupLogSaveloader;
    protected Statistics statistics;
    private readonly ISetupIO io;
    /// <summary>
    /// Read from the settings resource; LoadInstallScript rejects any package whose guid differs.
    /// </summary>
    private Guid guid;
    private ISetupUI ui;
    /// <summary>
    /// Starts signaled, so IsCanceled(true) blocks only after SetSuspended(true) resets it.
    /// </summary>
    private readonly ManualResetEvent suspendEvent = new ManualResetEvent(true);
    /// <summary>
    /// Volatile so reads in IsCanceled and MoveNext see results written by other threads, such as
    /// CancelSetup.
    /// </summary>
    private volatile SetupResult setupResult;

    /// <summary>
    /// Non-null only between OnStageOpenPackage and the point where OnStageFilesInUse finds no
    /// locking processes; GetProcessesToBeClosed throws while it is null.
    /// </summary>
    private List<ProcessVisualInfo> processesToBeClosed;
    private string licenseText;

    /// <summary>
    /// The stage a new SetupSequence starts in; its handler simply moves to Initialization.
    /// </summary>
    private readonly SetupStage startStage = (SetupStage) (-1);
    protected SetupSequence setupSequence;
    protected readonly SetupScript script;
    private Mutex singleInstanceMutex;
    /// <summary>
    /// Created on the first PreloadNativeLib call; every entry is released during Shutdown.
    /// </summary>
    private List<NativeLibWrapper> nativeLibs;

    #endregion

    #region .dll functions

    [DllImport("kernel32.dll")]
    private static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr hModule);

    #endregion

    protected readonly VariableTranslatorImpl vars;

    /// <summary>
    /// ~startupPath records this executable's path; Initialize may later overwrite it from the
    /// command line, which is how a relaunched temp copy learns the original path.
    /// </summary>
    protected BaseCore(ISetupUI ui)
    {
      vars = new VariableTranslatorImpl();
      // Subscribed before anything else runs, so every SetVariable that raises OnSet is logged and
      // rewritten through SetupTarget.WriteVariables.
      vars.OnSet += Variables_OnSet;

      io = new SetupIO(this);
      this.ui = ui;

      vars.Variables["~startupPath"] = IO.GetCurrentExecutablePath();
      script = new SetupScript(ui, this);

      // Runs last so the UI receives a core whose variables, IO and script already exist.
      ui.SetCore(this);
    }

    #region init

    /// <summary>
    /// The license and strings are optional, but a missing settings resource throws. Child sections
    /// are applied in order (variables, setup logs, statistics, pre-tasks, post-tasks, subclass
    /// settings, UI), and the guid is read only at the end.
    /// </summary>
    internal void LoadSettings()
    {
      LoadLicense();
      LoadStrings();

      var doc = new XmlDocument();
      // For example, prefix "App" and name "Setup.xml" give the manifest name "App.Setup.xml".
      string resourceName = ResourcePrefix + "." + ResourceName;
      using (Stream stream = SetupTarget.SETUP_ASSEMBLY.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          throw new Exception("Failed to load resource: " + resourceName);
        doc.Load(stream);
      }

      XmlElement element = doc.DocumentElement;
      XmlElement variables = element["variables"];
      if (variables != null)
        foreach (XmlNode node in variables.ChildNodes)
          if (node.NodeType == XmlNodeType.Element)
          {
            var el = (XmlElement) node;
            // Assigned directly through the dictionary indexer, so a repeated name keeps its last
            // value.
            vars.Variables[el.GetAttribute("name")] = el.InnerText;
          }

      XmlElement subelem = element["setupLogs"];
      if (subelem != null) setupLogSaveloader = SetupTarget.CreateSetupLogsSaveloader(subelem);

      subelem = element["statistics"];
      if (subelem != null) statistics = SetupTarget.CreateStatistics(subelem);

      subelem = element["preTasks"];
      if (subelem != null) script.LoadPreTasks(subelem);

      subelem = element["postTasks"];
      if (subelem != null) script.LoadPostTasks(subelem);

      LoadSettings(element);
      ui.LoadSettings(element["ui"]);

      guid = element.GetAttributeRequired("guid", Guid.Parse);

      // Writes the full variable set once, after all settings have been applied.
      SetupTarget.WriteVariables(vars.Variables);
    }

    /// <summary>
    /// A missing Strings.xml resource is not an error; strings then stays empty and GetString falls
    /// back to the ids. A repeated id keeps its last text.
    /// </summary>
    internal void LoadStrings()
    {
      var doc = new XmlDocument();
      string resourceName = ResourcePrefix + ".Strings.xml";
      using (Stream stream = SetupTarget.SETUP_ASSEMBLY.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          return;
        doc.Load(stream);
      }

      XmlElement element = doc.DocumentElement;
      foreach (XmlNode node in element.ChildNodes)
        if (node.NodeType == XmlNodeType.Element)
        {
          var el = (XmlElement) node;
          string localeCode = el.GetAttribute("id");
          strings[localeCode] = node.InnerText;
        }
    }

    /// <summary>
    /// A missing license resource leaves licenseText null; otherwise the stream's bytes are decoded
    /// as UTF-8.
    /// </summary>
    internal void LoadLicense()
    {
      string resourceName = RESOURCE_LICENSE;
      using (Stream stream = SetupTarget.SETUP_ASSEMBLY.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          return;
        var buf = new byte[stream.Length];
        stream.Read(buf, 0, buf.Length);
        licenseText = Encoding.UTF8.GetString(buf);
      }
    }

    #endregion

    #region Implementation of ICoreEx

    /// <summary>
    /// Hands the script a new dictionary, so changes the script makes to it do not reach vars.
    /// </summary>
    IDictionary<string, string> SetupScript.ICoreEx.GetCurrentVariables()
    {
      return new Dictionary<string, string>(vars.Variables);
    }

    #endregion

    #region Derived

    public virtual PreTaskExecutionSettings OnPreTaskExecuted()
    {
      return PreTaskExecutionSettings.Default;
    }

    public virtual void ReopenPackage()
    {
    }

    public virtual Source Source
    {
      get { return null; }
    }

    public virtual Package Package
    {
      get { return null; }
    }

    public abstract IEnumerable<IFailedDependency> GetFailedDependencies();
    public abstract void AddFailedDependency(IFailedDependency failedDependency);
    public abstract void AddToDownload(UrlToDownload url);
    public abstract void PreloadNativeLibFile(NativeLibsSettings settings);

    protected abstract string ResourceName { get; }
    protected abstract string ResourcePrefix { get; }
    protected abstract void DoOpenPackage(out string errorMessage);

    #endregion

    #region Virtual

    /// <summary>
    /// Subtracts the size already recorded in the setup log from the total. For example, a total of
    /// 5000 with 2000 logged gives 3000. Returns null when the total is unknown.
    /// </summary>
    public virtual long? GetSizeRequired()
    {
      long? total = GetTotalSize();
      if (!total.HasValue) return null;
      long done = io.SetupLog.GetTotalSize();

      total -= done;
      return total;
    }

    /// <summary>
    /// Before the script is loaded, it uses the untranslated ~estimatedSize in kilobytes, so "300"
    /// gives 307200, and a missing or unparsable value gives null. Once the script is loaded, it
    /// sums the sizes of the script's files.
    /// </summary>
    public long? GetTotalSize()
    {
      long size = 0;

      if (script == null || !script.IsLoaded())
      {
        if (!this.TryGetVariable("~estimatedSize", long.TryParse, out size, false))
          return null;
        return size * 1024;
      }

      foreach (FileDescription description in script.EnumerateFiles())
        size += description.Size;

      return size;
    }

    /// <summary>
    /// An unknown id is used as the message itself, and the result is translated through the
    /// variables either way.
    /// </summary>
    public string GetString(string id)
    {
      if (id == null) return null;

      string message;
      if (!strings.TryGetValue(id, out message))
        message = id;
      return TranslateString(message);
    }

    /// <summary>
    /// Unlike the overload above, an unknown id is returned untranslated; a known message is
    /// translated using both the variables and the given locals.
    /// </summary>
    public string GetString(string id, params Local[] locals)
    {
      if (id == null) return null;

      string message;
      if (!strings.TryGetValue(id, out message))
        return id;

      return VariableCore.TranslateString(message, vars.Variables, locals);
    }

    /// <summary>
    /// The locale argument is not used; the string is stored under name alone, replacing any
    /// earlier value.
    /// </summary>
    public void SetString(string name, string value, string locale)
    {
      strings[name] = value;
      SetupTarget.Log("Set string '{0}': {1}", name, value);
    }

    #endregion

    /// <summary>
    /// Called only at the end of Shutdown. The mutex is released only if InitSingleInstance kept
    /// it, because that method nulls the field when another instance holds it.
    /// </summary>
    private void Dispose()
    {
      SetupTarget.DisposeClient();
      suspendEvent.Dispose();

      if (singleInstanceMutex != null)
      {
        singleInstanceMutex.ReleaseMutex();
        singleInstanceMutex = null;
      }

      if (restartManager != null)
        restartManager.Dispose();
    }

    /// <summary>
    /// On the first call it builds the watched file list from the script's files, the non-directory
    /// setup-log entries and the lock-search files, removing duplicates case-insensitively and
    /// skipping the running setup executable. Each call then re-queries the restart manager for
    /// locking processes. processesToBeClosed must already exist, because it is cleared first.
    /// </summary>
    protected void UpdateFilesInUse()
    {
      if (filesList == null)
      {
        string setupPath = IO.GetCurrentExecutablePath();
        filesList = new List<string>();

        foreach (FileDescription file in script.EnumerateFiles())
        {
          if (string.Equals(file.Filename, setupPath, StringComparison.InvariantCultureIgnoreCase)) continue;
          if (!filesList.ContainsCaseInsensitive(file.Filename)) filesList.Add(file.Filename);
        }

        for (int i = 0; i < io.SetupLog.Count; i++)
        {
          SetupLog.ActionRecord action = io.SetupLog[i];
          if ((action.Flags & FileLogFlags.Directory) != 0) continue;
          if (string.Equals(action.Path, setupPath, StringComparison.InvariantCultureIgnoreCase)) continue;
          if (!filesList.ContainsCaseInsensitive(action.Path)) filesList.Add(action.Path);
        }

        for (int i = 0; i < lockFilesList.Count; i++)
          if (!filesList.ContainsCaseInsensitive(lockFilesList[i].Filename))
            filesList.Add(lockFilesList[i].Filename);
      }

      processesToBeClosed.Clear();
      // With SuppressBusyFiles set, the list stays empty, so the FilesInUse stage is skipped.
      if (!SetupTarget.CheckDebugFlags(Debug.DebugFlags.SuppressBusyFiles))
      {
        if (restartManager == null)
        {
          restartManager = new RestartManager();
          // The restart manager is created and given the files only once; later calls reuse the
          // same registration.
          restartManager.RegisterFiles(filesList);
        }

        try
        {
          // A Win32Exception leaves the list empty, so setup continues as if no file were locked.
          processesToBeClosed.AddRange(SetupHelpers.GetProcessVisualInfoList(restartManager.EnumerateLockingProcesses()));
        }
        catch (Win32Exception)
        {
        }
      }
    }

    internal void AddFileToRemove(string path)
    {
      filesToRemove.Add(path);
    }

    /// <summary>
    /// Yields the three fixed names even when they are unset, then every variable whose name does
    /// not start with "~".
    /// </summary>
    internal IEnumerable<string> EnumerateSaveableVariables()
    {
      yield return "~targetDir";
      yield return "~uninstallPath";
      yield return "~license.accepted";

      foreach (KeyValuePair<string, string> pair in vars.Variables)
      {
        if (pair.Key.StartsWith("~")) continue;
        yield return pair.Key;
      }
    }

    internal void DoStatisticsEvent(StatisticsEvent e)
    {
      statistics?.OnEvent(e);
    }

    /// <summary>
    /// Steps run in order: shutdown hook (logs and self-delete), native library release, file
    /// deletion, exit-code mapping, statistics exit, disposal, and finally clearing
    /// SetupTarget.core. Post-tasks run only in the default branch.
    /// </summary>
    public int Shutdown()
    {
      OnShutdown();

      // destroying automatically loaded native libraries

      if (nativeLibs != null)
      {
        foreach (NativeLibWrapper lib in nativeLibs)
          lib.Release();
      }

      // deleting requested files

      foreach (string file in filesToRemove)
      {
        // In debug mode, requested files are only logged, not deleted; deletion errors are
        // ignored.
        if (SetupTarget.IsDebug)
          SetupTarget.Log("Deleting file: {0}", file);
        else
        {
          try
          {
            File.Delete(file);
          }
          catch
          {
          }
        }
      }

      // setting return code

      int result;

      switch (setupResult)
      {
        case SetupResult.Cancel:
          DoStatisticsEvent(StatisticsEvent.Cancel);
          result = SetupTarget.EXIT_CANCEL;
          break;
        case SetupResult.NotNeeded:
          DoStatisticsEvent(StatisticsEvent.NotNeeded);
          result = SetupTarget.EXIT_NOT_NEEDED;
          break;
        // Restart maps to EXIT_OK but sends no statistics event.
        case SetupResult.Restart:
          result = SetupTarget.EXIT_OK;
          break;
        case SetupResult.DependenciesFailed:
        case SetupResult.Failure:
          DoStatisticsEvent(StatisticsEvent.Failure);
          result = SetupTarget.EXIT_FAILURE;
          break;
        // Covers every result not listed above, such as Success, and is the only branch that sends
        // Finish and runs the post-tasks.
        default:
          DoStatisticsEvent(StatisticsEvent.Finish);
          result = SetupTarget.EXIT_OK;

          script.ExecutePostTasks();

          break;
      }

      statistics?.OnExit();
      Dispose();
      SetupTarget.core = null;

      return result;
    }

    #region Implementation of ISetupCore

    /// <summary>
    /// Created once; the sequence is its own enumerator, so every call returns the same walk, which
    /// cannot be restarted because Reset throws.
    /// </summary>
    public IEnumerable<SetupStage> GetSetupSequence()
    {
      if (setupSequence == null)
        setupSequence = new SetupSequence(this);
      return setupSequence;
    }

    public ISetupUI UI
    {
      get { return ui; }
    }

    /// <summary>
    /// Refreshes the list before returning it, so repeated calls at the FilesInUse stage reflect
    /// processes that have since exited.
    /// </summary>
    public IEnumerable<ProcessVisualInfo> GetProcessesToBeClosed()
    {
      if (processesToBeClosed == null)
        throw new InvalidOperationException("GetProcessesToBeClosed should be called only at FilesInUse stage.");

      UpdateFilesInUse();
      return processesToBeClosed;
    }

    public SetupResult Result
    {
      get { return setupResult; }
      // Raises OnResultChanged on every assignment, even when the value does not change.
      internal set
      {
        setupResult = value;
        OnResultChanged?.Invoke(value);
      }
    }

    /// <summary>
    /// The result is set before the suspend event is signaled, so a thread blocked in
    /// IsCanceled(true) wakes and sees Cancel. The cancel progress message is shown only during
    /// Acquiring or Action.
    /// </summary>
    public void CancelSetup()
    {
      Result = SetupResult.Cancel;

      suspendEvent.Set();
      SetupTarget.Log("Setup is canceled");

      if (setupSequence != null
          && (setupSequence.Current == SetupStage.Acquiring || setupSequence.Current == SetupStage.Action))
      {
        ui.OnProgress(new ProgressData("Common.CancelProgress.Title", null));
      }
    }

    public void CancelNotNeeded()
    {
      // Compares stages by their underlying enum values, so it is allowed only before the sequence
      // starts or while Current is at or before OpenPackage.
      if (setupSequence == null || setupSequence.Current > SetupStage.OpenPackage)
        throw new InvalidOperationException("Unable to cancel setup as not needed afterAcquiring stage");

      Result = SetupResult.NotNeeded;
      SetupTarget.Log("Setup is not needed");
    }

    /// <summary>
    /// Only the first reason is kept. Once ~failDesc exists, MoveNext ends the sequence after the
    /// current handler.
    /// </summary>
    public void FailSetup(string reason)
    {
      if (!vars.Variables.ContainsKey("~failDesc"))
        SetVariable("~failDesc", reason);
      Result = SetupResult.Failure;
    }

    public void SetSuspended(bool suspend)
    {
      if (suspend)
      {
        suspendEvent.Reset();
        SetupTarget.Log("Setup is suspended");
      }
      else
      {
        suspendEvent.Set();
        SetupTarget.Log("Setup is resumed");
      }
    }

    /// <summary>
    /// With canWait set, this blocks for as long as setup is suspended, then reports whether it was
    /// canceled.
    /// </summary>
    public bool IsCanceled(bool canWait)
    {
      if (canWait)
        suspendEvent.WaitOne();
      return setupResult == SetupResult.Cancel;
    }

    public bool HasExecutedTasks
    {
      get { return script != null && script.HasExecutedTasks; }
    }

    /// <summary>
    /// Picks the x64 or x86 path from the process bitness; a null path throws. The resource stream
    /// is closed even if the preload fails.
    /// </summary>
    public void PreloadNativeLibResource(NativeLibsSettings settings)
    {
      string path = Environment.Is64BitProcess ? settings.PathX64 : settings.PathX86;
      if (path == null)
        throw new ArgumentNullException();

      Stream stream = GetResource(path);
      if (stream == null)
        throw new InvalidOperationException("Failed to load resource: " + path);

      try
      {
        PreloadNativeLib(stream, settings.LibName);
      }
      finally
      {
        stream.Close();
      }
    }

    public string LicenseText
    {
      get { return licenseText; }
      set { licenseText = value; }
    }

    public void AddToLockSearchList(FileDescription file)
    {
      lockFilesList.Add(file);
    }

    public ISetupIO IO
    {
      get { return io; }
    }

    public IStatistics Statistics
    {
      get { return statistics; }
    }

    public IStringProvider Strings
    {
      get { return this; }
    }

    public IBundle Bundle
    {
      get { return this; }
    }

    #endregion

    #region Implementation of ISetupTarget

    public event Action<string, string> OnVariableSet;
    public event Action<SetupResult> OnResultChanged;

    /// <summary>
    /// When a "pid" variable is present, it waits up to PROCESS_EXIT_WAIT_TIME for that process to
    /// exit. A timeout shows an error and fails. Any exception, such as an unparsable pid or a
    /// process that no longer exists, is ignored, and pid is then left in place.
    /// </summary>
    protected virtual int InitTryAwaitProcess()
    {
      string pid;
      if (TryGetVariable("pid", out pid))
      {
        try
        {
          var process = Process.GetProcessById(int.Parse(pid));
          if (!process.WaitForExit(SetupTarget.PROCESS_EXIT_WAIT_TIME))
          {
            ui.ShowMessage("Common.Error.WaitFailed.Title",
                           GetString("Common.Error.WaitFailed.Text",
                                     new Local(".name", new ProcessVisualInfo(process, false).Title)),
                           MessageBoxIcon.Error);
            return SetupTarget.EXIT_FAILURE;
          }
          vars.Variables.Remove("pid");
        }
        catch
        {
        }
      }
      return 0;
    }

    /// <summary>
    /// When ignoreDuplicateCheck is true, the check is skipped. The named mutex is shared by all
    /// processes, and the wait is capped at 5 seconds; an abandoned mutex counts as acquired,
    /// because heldElsewhere stays false.
    /// </summary>
    protected virtual int InitSingleInstance()
    {
      if (this.GetVariable("ignoreDuplicateCheck", bool.Parse, false)) return 0;

      singleInstanceMutex = new Mutex(true, "4DD8F0E6-D638-47D6-BE70-79B9B77C2CDC");
      bool heldElsewhere = false;
      try
      {
        heldElsewhere = !singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(5), true);
      }
      catch (AbandonedMutexException)
      {
      }

      if (heldElsewhere)
      {
        ui.ShowMessage("Common.Error.SingleInstance.Title", "Common.Error.SingleInstance.Text",
                       MessageBoxIcon.Error);
        // Nulled so Dispose does not release a mutex this process does not hold.
        singleInstanceMutex = null;
        return SetupTarget.EXIT_DUPLICATE;
      }

      return 0;
    }

    /// <summary>
    /// An unparsable ignoreVersionCheck counts as false. When the check is ignored, no logs are
    /// loaded, so OnReadInstallationLogsFailure decides; its default of false lets setup continue.
    /// </summary>
    protected virtual int InitLoadMetadata()
    {
      bool ignoreVersionCheck;
      bool.TryParse(GetVariable("ignoreVersionCheck", "False"), out ignoreVersionCheck);

      bool loadedLogs = false;

      if (!ignoreVersionCheck)
      {
        loadedLogs = setupLogSaveloader.LoadSetupLogs(this);
        SetupTarget.WriteVariables(vars.Variables);
      }

      if (!loadedLogs)
      {
        if (OnReadInstallationLogsFailure()) return SetupTarget.EXIT_FAILURE;
      }

      return 0;
    }

    /// <summary>
    /// A relaunch happens only when ~volatile is true, the executable is not under the temp path
    /// and ~startupPath still equals the current path. The setup assembly is copied to a temp file
    /// and started with this process's pid, so the copy waits for this process in
    /// InitTryAwaitProcess. EXIT_VOLATILE then ends this process.
    /// </summary>
    protected virtual int InitCheckRestart()
    {
      bool isPathNotEquals = vars.Variables["~startupPath"] != IO.GetCurrentExecutablePath();
      bool isInTemp = IO.GetCurrentExecutablePath()
                        .StartsWith(Path.GetTempPath(), true, CultureInfo.CurrentCulture);
      bool volatileStart = this.GetVariable("~volatile", bool.Parse, false);

      if (!isInTemp && !isPathNotEquals && volatileStart)
      {
        string path = Path.GetTempFileName();

        try
        {
          File.Copy(SetupTarget.SETUP_ASSEMBLY.Location, path, true);
        }
        catch (Exception e)
        {
          // If the copy fails, the temp file is removed, an error is shown and initialization
          // fails.
          File.Delete(path);
          ui.ShowMessage("Common.Error.Volatile.Title",
                         GetString("Common.Error.Volatile.Text", new Local(".message", e.Message)),
                         MessageBoxIcon.Error);
          return SetupTarget.EXIT_FAILURE;
        }

        var startInfo = new ProcessStartInfo(path)
        {
          Arguments = new CommandLineBuilder(this, SetupTarget.CommandLineParser)
                        .AddVariable("pid", Process.GetCurrentProcess().Id)
                        .AddVariable("~startupPath")
                        .AddVariable("ignoreVersionCheck")
                        .AddDependentArg("~silent", "silent", null, false)
                        .AddDependentArg("~attachedPack", "attach", null, true)
                        .ToString(),
          UseShellExecute = false,
          WorkingDirectory = Path.GetDirectoryName(path)
        };
        Process.Start(startInfo);
        return SetupTarget.EXIT_VOLATILE;
      }
      return 0;
    }

    /// <summary>
    /// Returns null to continue into the stage sequence, or an exit code to stop. Command-line
    /// variables are applied first, so they override the settings. The restart check does not call
    /// OnInitFailed.
    /// </summary>
    public virtual int? Initialize()
    {
      SetupTarget.CommandLineParser.ApplyVariables(this);

      // For example, a ~startupPath of C:\Dir\setup.exe gives C:\Dir.
      vars.Variables["~startupDir"] = Path.GetDirectoryName(vars.Variables["~startupPath"]);

      int init;

      if ((init = InitTryAwaitProcess()) != 0)
      {
        OnInitFailed();
        return init;
      }

      if ((init = InitCheckRestart()) != 0)
        return init;

      if ((init = InitSingleInstance()) != 0)
      {
        OnInitFailed();
        return init;
      }

      if ((init = InitLoadMetadata()) != 0)
      {
        OnInitFailed();
        return init;
      }

      DoStatisticsEvent(StatisticsEvent.Launch);
      return null;
    }

    /// <summary>
    /// Writes the library into the temp folder under libName, replacing any file already there,
    /// then loads it. Shutdown later frees the library and deletes the file.
    /// </summary>
    protected void PreloadNativeLib(Stream stream, string libName)
    {
      string temp = Path.Combine(Path.GetTempPath(), libName);
      SetupTarget.Log("Deploying Native lib: {0} [{1}] ({2})", libName, Environment.Is64BitProcess ? "x64" : "x86", temp);

      using (Stream file = new FileStream(temp, FileMode.Create))
        stream.CopyTo(file);

      if (nativeLibs == null)
        nativeLibs = new List<NativeLibWrapper>();

      nativeLibs.Add(new NativeLibWrapper(temp));
    }

    private void Variables_OnSet(string name, string value)
    {
      SetupTarget.Log("Adding variable '{0}': '{1}'", name, value);
      SetupTarget.WriteVariables(vars.Variables);

      OnVariableSet?.Invoke(name, value);
    }

    public string TranslateString(string value, Local[] locals = null)
    {
      return vars.TranslateString(value, locals);
    }

    public void SetVariable(string name, string value)
    {
      vars.SetVariable(name, value);
    }

    public bool TryGetVariable(string name, out string value, bool translate = true)
    {
      return vars.TryGetVariable(name, out value, translate);
    }

    public bool TryGetVariable<TType>(string name, TryParseDelegate<TType> parser, out TType value,
                                      bool translate = true)
    {
      return vars.TryGetVariable(name, parser, out value, translate);
    }

    public string GetVariable(string name, string defaultValue, bool translate = true)
    {
      return vars.GetVariable(name, defaultValue, translate);
    }

    public TType GetVariable<TType>(string name, Func<string, TType> parser, TType defaultValue = default(TType),
                                    bool translate = true)
    {
      return vars.GetVariable(name, parser, defaultValue, translate);
    }

    /// <summary>
    /// Without AssetsOnly, it searches the setup assembly's manifest resources; with AssetsOnly,
    /// this base version always returns null.
    /// </summary>
    public virtual Stream GetResource(string name, ResourceSearchFlags flags = 0)
    {
      if ((flags & ResourceSearchFlags.AssetsOnly) == 0)
      {
        Stream asmStream = SetupTarget.SETUP_ASSEMBLY.GetManifestResourceStream(name);
        if (asmStream != null) return asmStream;
      }

      return null;
    }

    #endregion

    #region virtual

    protected virtual bool OnReadInstallationLogsFailure()
    {
      return false;
    }

    protected virtual bool IsSingleInstanceRequired
    {
      get { return true; }
    }

    /// <summary>
    /// Deletes the executable only when it is running as a copy, detected by ~startupPath differing
    /// from the current path.
    /// </summary>
    protected virtual void OnInitFailed()
    {
      if (vars.Variables["~startupPath"] != IO.GetCurrentExecutablePath())
        SetupTarget.DoSelfDelete(this);
    }

    protected virtual void OnShutdownSelfDelete(bool runFromNonOriginal)
    {
      // On success with ~doSelfDelete set, the running file schedules its own deletion, and a temp
      // copy also deletes the original, which has exited. A temp copy is always removed.
      if (Result == SetupResult.Success
          && this.GetVariable("~doSelfDelete", bool.Parse, false))
      {
        SetupTarget.DoSelfDelete(this);
        if (runFromNonOriginal)
          File.Delete(vars.Variables["~startupPath"]);
      }
      else if (runFromNonOriginal)
        SetupTarget.DoSelfDelete(this);
    }

    /// <summary>
    /// Setup logs are saved only on Success, and only if ~skipSetupLogs is not true.
    /// </summary>
    protected virtual void OnShutdown()
    {
      if (Result == SetupResult.Success && !this.GetVariable("~skipSetupLogs", bool.Parse, false))
        setupLogSaveloader.SaveSetupLogs(this, EnumerateSaveableVariables());

      bool runFromNonOriginal = vars.Variables["~startupPath"] != IO.GetCurrentExecutablePath();
      OnShutdownSelfDelete(runFromNonOriginal);
    }

    protected virtual void LoadSettings(XmlElement doc)
    {
    }

    protected virtual SetupStage OnPreTasksFinished()
    {
      return SetupStage.Configuration;
    }

    internal virtual void SetSetupPackFile(string path)
    {
    }

    #endregion

    #region Stages

    protected virtual bool HasSomethingToDownload()
    {
      return false;
    }

    protected virtual void DoAcquiring()
    {
    }

    protected virtual SetupStage DoAfterPreTasks()
    {
      return SetupStage.Configuration;
    }

    #endregion

    /// <summary>
    /// With XmlResolver set to null, external resources referenced by the document are not
    /// resolved. A guid mismatch throws before anything is loaded.
    /// </summary>
    protected virtual void LoadInstallScript(Stream stream)
    {
      var xmlDoc = new XmlDocument();
      xmlDoc.XmlResolver = null;
      xmlDoc.Load(stream);

      XmlElement element = xmlDoc.DocumentElement;
      if (element.GetAttributeRequired("guid", Guid.Parse) != guid)
        throw new ArgumentException("Project identifier mismatch. Is this a package from another project?");

      script.LoadScript(xmlDoc);

      XmlElement variablesNode = element["variables"];
      if (variablesNode != null)
        foreach (XmlNode node in variablesNode.ChildNodes)
          if (node.NodeType == XmlNodeType.Element)
          {
            var el = (XmlElement) node;
            // Package variables overwrite settings variables of the same name directly through the
            // indexer.
            vars.Variables[el.GetAttribute("name")] = el.InnerText;
          }

      Dictionary<string, string> additionalStrings = null;
      XmlElement localesNode = element["strings"];
      if (localesNode != null)
      {
        additionalStrings = new Dictionary<string, string>();

        foreach (XmlNode node in localesNode.ChildNodes)
          if (node.NodeType == XmlNodeType.Element)
          {
            var el = (XmlElement) node;
            string localeCode = el.GetAttribute("id");
            // Dictionary.Add throws on a repeated id inside the package's strings section.
            additionalStrings.Add(localeCode, node.InnerText);
          }
      }

      // New strings are merged only after CommitLoading, using Add, so an id that already exists
      // in strings throws.
      script.CommitLoading();

      if (strings != null && additionalStrings != null)
        foreach (var pair in additionalStrings)
          strings.Add(pair.Key, pair.Value);
    }

    internal virtual long GetSizeToDownload(string path)
    {
      return 0;
    }

    #region subclasses

    /// <summary>
    /// A stage state machine: each MoveNext runs the handler for the current stage and moves to the
    /// stage it returns. Finish has no handler, so the call after reaching Finish returns false.
    /// Before the first MoveNext, Current is startStage.
    /// </summary>
    protected class SetupSequence : IEnumerator<SetupStage>, IEnumerable<SetupStage>
    {
      private readonly BaseCore core;

      private readonly Dictionary<SetupStage, Func<SetupStage>> stageSwitchMethods;
      private SetupStage currentStage;

      public SetupSequence(BaseCore core)
      {
        this.core = core;
        currentStage = core.startStage;

        stageSwitchMethods = new Dictionary<SetupStage, Func<SetupStage>>
                             {
                               {core.startStage, OnInitialState},
                               {SetupStage.Initialization, OnStageInitialization},
                               {SetupStage.PreTasks, OnStagePreTasks},
                               {SetupStage.Configuration, OnStageConfiguration},
                               {SetupStage.PreAcquiring, OnStagePreAcquiring},
                               {SetupStage.Acquiring, OnStageAcquiring},
                               {SetupStage.OpenPackage, OnStageOpenPackage},
                               {SetupStage.FilesInUse, OnStageFilesInUse},
                               {SetupStage.PreAction, OnStagePreAction},
                               {SetupStage.Action, OnStageAction}
                             };
      }

      #region Implementation of IEnumerable

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public IEnumerator<SetupStage> GetEnumerator()
      {
        return this;
      }

      #endregion

      /// <summary>
      /// Reports the innermost exception's message, inserted at {0} of errorFormat when one is
      /// given.
      /// </summary>
      private void HandleSetupFailure(Exception e, string errorFormat = null)
      {
        while (e.InnerException != null)
          e = e.InnerException;

        core.FailSetup(errorFormat == null ? e.Message : string.Format(errorFormat, e.Message));
      }

      private SetupStage OnInitialState()
      {
        return SetupStage.Initialization;
      }

      private SetupStage OnStageInitialization()
      {
        return SetupStage.PreTasks;
      }

      private SetupStage OnStagePreTasks()
      {
        try
        {
          core.script.ExecutePreTasks();
        }
        catch (Exception e)
        {
          HandleSetupFailure(e, "PreTasks failed:\n{0}");
          return SetupStage.Finish;
        }
        return core.DoAfterPreTasks();
      }

      private SetupStage OnStageConfiguration()
      {
        return core.HasSomethingToDownload() ? SetupStage.PreAcquiring : SetupStage.OpenPackage;
      }

      private SetupStage OnStagePreAcquiring()
      {
        return SetupStage.Acquiring;
      }

      private SetupStage OnStageAcquiring()
      {
        try
        {
          core.DoStatisticsEvent(StatisticsEvent.DownloadStart);

          core.DoAcquiring();
          if (core.Result != SetupResult.Running)
            return SetupStage.Finish;

          core.DoStatisticsEvent(StatisticsEvent.DownloadOk);
        }
        catch (Exception e)
        {
          core.DoStatisticsEvent(StatisticsEvent.DownloadFailed);
          HandleSetupFailure(e, "Download failed:\n{0}");
          return SetupStage.Finish;
        }

        return SetupStage.OpenPackage;
      }

      private SetupStage OnStageOpenPackage()
      {
        // If DoOpenPackage assigns errorMessage before it throws, the new text is used as the
        // format; otherwise this default is kept.
        string errorMessage = "Failed to open setup package:\n{0}";

        try
        {
          core.DoOpenPackage(out errorMessage);
        }
        catch (Exception e)
        {
          HandleSetupFailure(e, errorMessage);
          return SetupStage.Finish;
        }

        // Creating the list here is what lets UpdateFilesInUse and GetProcessesToBeClosed run.
        core.processesToBeClosed = new List<ProcessVisualInfo>();
        // Called directly, so FilesInUse becomes the current stage only when locking processes are
        // found.
        return OnStageFilesInUse();
      }

      private SetupStage OnStageFilesInUse()
      {
        core.UpdateFilesInUse();
        // Returning FilesInUse makes the next MoveNext run this handler again, repeating the check
        // until no processes remain.
        if (core.processesToBeClosed.Count > 0)
          return SetupStage.FilesInUse;

        core.processesToBeClosed = null;
        return SetupStage.PreAction;
      }

      private SetupStage OnStagePreAction()
      {
        return SetupStage.Action;
      }

      private SetupStage OnStageAction()
      {
        try
        {
          core.DoStatisticsEvent(StatisticsEvent.SetupStart);
          core.script.Execute();

          // Marks Success only if nothing changed the result while the script ran, such as a
          // cancel or failure.
          if (core.Result == SetupResult.Running)
          {
            core.DoStatisticsEvent(StatisticsEvent.SetupOk);
            core.Result = SetupResult.Success;
          }
        }
        catch (Exception e)
        {
          HandleSetupFailure(e);
          core.DoStatisticsEvent(StatisticsEvent.SetupFailed);
        }

        return SetupStage.Finish;
      }

      #region Implementation of IDisposable

      public void Dispose()
      {
      }

      #endregion

      #region Implementation of IEnumerator

      /// <summary>
      /// Runs under lock(core). After a handler returns, Cancel, NotNeeded or an existing ~failDesc
      /// forces Finish; the ~failDesc case also sends SetupFailed. A handler that returns Finish
      /// itself skips these checks. For example, Configuration with nothing to download moves to
      /// OpenPackage.
      /// </summary>
      public bool MoveNext()
      {
        lock (core)
        {
          Func<SetupStage> func;
          if (!stageSwitchMethods.TryGetValue(currentStage, out func))
            return false;

          SetupStage next = func();
          if (next != SetupStage.Finish)
          {
            if (core.Result == SetupResult.Cancel || core.Result == SetupResult.NotNeeded)
              next = SetupStage.Finish;

            if (core.TryGetVariable("~failDesc", out string _, false))
            {
              core.DoStatisticsEvent(StatisticsEvent.SetupFailed);
              next = SetupStage.Finish;
            }
          }

          currentStage = next;
          SetupTarget.Log("Setup stage switch: {0}", next);
          return true;
        }
      }

      public void Reset()
      {
        throw new NotSupportedException("Reset operation is not supported.");
      }

      public SetupStage Current
      {
        get { return currentStage; }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      #endregion
    }

    /// <summary>
    /// Holds a native library loaded from a temp file. Release frees it and deletes the file,
    /// ignoring any error.
    /// </summary>
    private class NativeLibWrapper
    {
      private readonly string path;
      private readonly IntPtr handle;

      public NativeLibWrapper(string path)
      {
        this.path = path;
        handle = LoadLibrary(path);
      }

      public void Release()
      {
        SetupTarget.Log("Releasing Native lib: {0}", path);

        try
        {
          FreeLibrary(handle);
          FreeLibrary(handle);
          File.Delete(path);
        }
        catch
        {
        }
      }
    }

    #endregion
  }
}
