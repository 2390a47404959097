/*
 * Links the setup core to the WPF window. Start pulls stages from the core's setup sequence on a
 * thread-pool worker. Each stage refreshes bound collections on the dispatcher, then asks
 * OnStageSwitch whether to continue, stop or retry. CommandNext and cancelling resume the sequence
 * through GoCycle(). It either wakes a waiting worker or queues a new one, and busyCounter under
 * the goCycleEvent lock decides which. SetCore must run before LoadSettings and Start, because
 * both use core. The class also exposes core variables, progress and results as notifying
 * properties, and shows message boxes on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;
using VallaVio.WPF.RunnerShared.UI;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
  class CoreViewModel: ISetupUI, INotifyPropertyChanged
  {
    /// <summary>
    /// Name of the core variable that IsAuto reads and parses with bool.Parse.
    /// </summary>
    public const string VAR_AUTO = "wpfAuto";

    protected ICore core;
    protected SetupStage stage;
    /// <summary>
    /// Created by Start. Only GoCycle workers advance it.
    /// </summary>
    IEnumerator<SetupStage> setupSequence;

    protected Window window;

    bool isCancelEnabled = true;

    bool isSuspended;
    /// <summary>
    /// Number of GoCycle workers currently running. GoCycle() reads it under the lock to choose
    /// between signalling and queueing.
    /// </summary>
    int busyCounter;
    /// <summary>
    /// Wakes a worker that is waiting after a Retry stage. It is reset after every stage runs so
    /// an old signal cannot skip the next wait.
    /// </summary>
    ManualResetEventSlim goCycleEvent = new ManualResetEventSlim(false);
    /// <summary>
    /// Every switch from the settings, in document order. The Actual collections are the bound
    /// lists, which are filled once their stage arrives.
    /// </summary>
    readonly List<SwitchTask> preSwitches = new List<SwitchTask>();
    readonly List<SwitchTask> postSwitches = new List<SwitchTask>();
    protected readonly ObservableCollection<SwitchBase> preSwitchesActual = new ObservableCollection<SwitchBase>();
    protected readonly ObservableCollection<SwitchBase> postSwitchesActual = new ObservableCollection<SwitchBase>();

    readonly ObservableCollection<FailedDependencyModel> failedDependencies = new ObservableCollection<FailedDependencyModel>();
    readonly ObservableCollection<ProcessModel> processesToClose = new ObservableCollection<ProcessModel>();
    /// <summary>
    /// Maps each listed PID to its model, so a process keeps the same row across refreshes.
    /// </summary>
    readonly Dictionary<int, ProcessModel> processesCache = new Dictionary<int, ProcessModel>();

    float progressValue;
    string progressName;
    string progressText;
    /// <summary>
    /// Starts true, so the bar stays indeterminate until OnProgress reports a known maximum.
    /// </summary>
    bool progressIsIntereminate = true;

    TaskbarItemProgressState taskbarState = TaskbarItemProgressState.Indeterminate;
    float taskbarProgressValue;

    public ICommand CommandNext {get;}

    public CoreViewModel()
    {
      CommandNext = new RelayCommand(GoCycle);
    }

    /// <summary>
    /// Subscribes to core events and sets the default progress caption. It must be called before
    /// LoadSettings, because SwitchTask reads core.
    /// </summary>
    public void SetCore(ICore core)
    {
      this.core = core;

      core.OnResultChanged += CoreOnResultChanged;
      core.OnVariableSet += CoreOnVariableSet;

      progressName = core.Strings.GetString(StringIdConsts.PreTasksProgressName);
    }

    /// <summary>
    /// The "accent" attribute is required and replaces the application-wide BrushAccent resource.
    /// Only element children named "pre" or "post" become switches; all other nodes are ignored.
    /// </summary>
    public virtual void LoadSettings(System.Xml.XmlElement element)
    {
      // converting the color
      var accentColor = (Color) ColorConverter.ConvertFromString(SetupHelpers.GetAttributeRequired(element, "accent"));
      Application.Current.Resources["BrushAccent"] = new SolidColorBrush(accentColor);

      // iterating through entries
      foreach (System.Xml.XmlNode childNode in element.ChildNodes)
      {
        if (childNode.NodeType != System.Xml.XmlNodeType.Element)
          continue;

        if (childNode.Name == "pre")
          preSwitches.Add(new SwitchTask(core, (System.Xml.XmlElement) childNode));
        else if (childNode.Name == "post")
          postSwitches.Add(new SwitchTask(core, (System.Xml.XmlElement) childNode));
      }
    }

    /// <summary>
    /// Refreshes every property derived from the result. It re-enables cancel, which QueryClose
    /// disables after a confirmed cancel.
    /// </summary>
    void CoreOnResultChanged(SetupResult result)
    {
      OnPropertyChanged(nameof(Result));
      OnPropertyChanged(nameof(IsSuccess));
      OnPropertyChanged(nameof(SetupFailureDescription));
      OnPropertyChanged(nameof(FinishDescription));
      IsCancelEnabled = true;
    }

    protected virtual void CoreOnVariableSet(string name, string value)
    {
      if (name == "~targetDir")
        OnPropertyChanged(nameof(TargetDir));

      // "Item[]" tells WPF that every binding through the string indexer must re-read its value.
      OnPropertyChanged("Item[]");
    }

    public Window Window
    {
      get => window;
      set => window = value;
    }

    public void Start()
    {
      setupSequence = core.GetSetupSequence().GetEnumerator();
      ThreadPool.QueueUserWorkItem(GoCycle);
    }

    /// <summary>
    /// When no handler is attached, each stage continues at once.
    /// </summary>
    public event Func<SetupStage, StageSwitchBehavior> OnStageSwitch;

    /// <summary>
    /// If a worker is running, the event either wakes a Retry wait or is noticed when the worker
    /// finishes. If no worker is running, a new one is queued to advance the sequence.
    /// </summary>
    public void GoCycle()
    {
      lock (goCycleEvent)
        if (busyCounter > 0)
          goCycleEvent.Set();
        else
          ThreadPool.QueueUserWorkItem(GoCycle);
    }

    /// <summary>
    /// Worker loop. Continue moves straight to the next stage. Retry waits up to 2.5 s, or until
    /// signalled, then calls MoveNext again. Stop ends the worker until GoCycle() resumes the
    /// sequence.
    /// </summary>
    void GoCycle(object state)
    {
      Interlocked.Increment(ref busyCounter);

      OnStageLeft();

      while (true)
      {
        if (!setupSequence.MoveNext())
        {
          // Closing must run on the UI thread. This path returns without lowering busyCounter, so
          // later GoCycle() calls only set the event.
          Application.Current.Dispatcher.BeginInvoke((Action)window.Close);
          return;
        }

        stage = setupSequence.Current;
        // A signal sent while the stage ran, as a cancel sends one, is dropped.
        goCycleEvent.Reset();

        StageSwitchBehavior behaviour = OnStageSwitched();
        if (behaviour == StageSwitchBehavior.Stop)
          break;

        if (behaviour == StageSwitchBehavior.Retry)
          goCycleEvent.Wait(2500);
      }

      // Under GoCycle()'s lock, so a signal sent after the stage ran and before the count drops
      // starts a new worker instead of being lost.
      lock (goCycleEvent)
        if (Interlocked.Decrement(ref busyCounter) == 0 && goCycleEvent.IsSet)
          ThreadPool.QueueUserWorkItem(GoCycle);
    }

    /// <summary>
    /// Hook that runs once per worker, before the next stage is taken.
    /// </summary>
    protected virtual void OnStageLeft()
    {
    }

    /// <summary>
    /// Runs on the worker thread, so changes to the bound collections are marshalled with a
    /// blocking Dispatcher.Invoke. The handler's answer is returned only after the UI is updated.
    /// </summary>
    protected virtual StageSwitchBehavior OnStageSwitched()
    {
      switch (stage)
      {
        case SetupStage.DependenciesFailed:
          Application.Current.Dispatcher.Invoke(UpdateFailedDependencies);
          break;
        case SetupStage.FilesInUse:
          Application.Current.Dispatcher.Invoke(UpdateAppsToClose);
          break;
        case SetupStage.Configuration:
          OnPropertyChanged(nameof(WelcomeDescription));
          Application.Current.Dispatcher.Invoke(UpdatePreSwitches);
          break;
        case SetupStage.Finish:
          OnPropertyChanged(nameof(XButtonTooltip));
          Application.Current.Dispatcher.Invoke(UpdatePostSwitches);
          break;
      }

      OnPropertyChanged(nameof(Header));

      // Each new stage clears the taskbar state and re-enables cancel until progress or an error
      // sets them again.
      TaskbarState = TaskbarItemProgressState.None;
      IsCancelEnabled = true;

      return OnStageSwitch != null? OnStageSwitch(stage): StageSwitchBehavior.Continue;
    }

    protected virtual void UpdateFailedDependencies()
    {
      // Appends to the list without clearing it first.
      foreach (var dep in core.GetFailedDependencies())
        failedDependencies.Add(new FailedDependencyModel(dep, core));
    }

    protected virtual void UpdatePreSwitches()
    {
      foreach (var switchTask in preSwitches)
      {
        switchTask.Update();
        preSwitchesActual.Add(switchTask);
      }
    }

    protected virtual void UpdatePostSwitches()
    {
      foreach (var switchTask in postSwitches)
      {
        switchTask.Update();
        postSwitchesActual.Add(switchTask);
      }
    }

    /// <summary>
    /// Diffs the core's current list against the shown rows. For example, if rows show PIDs 10 and
    /// 20 and the core now reports 20 and 30, then 10 is removed, 20 keeps its model, and 30 is
    /// added.
    /// </summary>
    protected virtual void UpdateAppsToClose()
    {
      // Starts as every shown row. Each process that is still reported is taken out, and whatever
      // is left afterwards has exited.
      HashSet<ProcessModel> toRemove = new HashSet<ProcessModel>();
      foreach (var p in processesToClose)
        toRemove.Add(p);

      foreach (ProcessVisualInfo proc in core.GetProcessesToBeClosed())
      {
        if (processesCache.TryGetValue(proc.Process.Id, out var model))
        {
          toRemove.Remove(model);
        }
        else
        {
          model = new ProcessModel(proc);
          processesToClose.Add(model);
          processesCache.Add(model.Pid, model);
        }
      }

      // remove apps that has been closed
      foreach (var model in toRemove)
      {
        processesToClose.Remove(model);
        processesCache.Remove(model.Pid);
      }
    }

    public ICore Core => core;

    public SetupResult Result => core.Result;

    public bool IsSuccess => core.Result == SetupResult.Success;

    public bool IsEnabled => !isSuspended;

    public bool IsCancelEnabled
    {
      get => isCancelEnabled;
      private set
      {
        isCancelEnabled = value;
        OnPropertyChanged(nameof(IsCancelEnabled));
      }
    }

    /// <summary>
    /// Only a Win32Exception from Process.Start is turned into an error box, with its message
    /// inserted. Other exceptions propagate to the caller.
    /// </summary>
    public void OpenUrl(string url)
    {
      try
      {
        Process.Start(url);
      }
      catch (System.ComponentModel.Win32Exception error)
      {
        ShowMessage(StringIdConsts.ErrorTitle,
          core.Strings.GetString(StringIdConsts.ErrorBrowserText,
            new Local(StringIdConsts.ErrorMessageArg, error.Message)),
          MessageBoxIcon.Error
        );
      }
    }

    public IReadOnlyList<SwitchBase> PreSwitches => preSwitchesActual;

    public IReadOnlyList<SwitchBase> PostSwitches => postSwitchesActual;

    public string TargetDir
    {
      get => core.GetVariable("~targetDir", null);
      set
      {
        core.SetVariable("~targetDir", value);
        OnPropertyChanged(nameof(
          TargetDir));
      }
    }

    /// <summary>
    /// True whenever the variable exists, whatever its value.
    /// </summary>
    public bool HasInstalledVersion => core.TryGetVariable("~installed.version", out _);

    /// <summary>
    /// Corrupted means the program is not the uninstaller, a version is installed, and the setup
    /// log reports changes.
    /// </summary>
    public bool IsInstalledVersionCorrupted => SetupTarget.GetCurrentApplicationType() != ApplicationType.Uninstall && HasInstalledVersion && core.IO.SetupLog.HasChanged;

    public string this[string name]
    {
      get => core.GetVariable(name, null);
      set => core.SetVariable(name, value);
    }

    public string SetupFailureDescription => core.GetVariable("~failDesc", null);

    /// <summary>
    /// Cancel and Failure each have two texts, chosen by whether the installed version was left
    /// corrupted.
    /// </summary>
    public string FinishDescription => core.Result switch
    {
      SetupResult.Cancel => core.Strings.GetString(IsInstalledVersionCorrupted
        ? StringIdConsts.FinishTextCancelCorrupt
        : StringIdConsts.FinishTextCancelClean),
      SetupResult.NotNeeded => core.Strings.GetString(StringIdConsts.FinishTextNotNeeded),
      SetupResult.Failure => core.Strings.GetString(IsInstalledVersionCorrupted
        ? StringIdConsts.FinishTextFailedCorrupt
        : StringIdConsts.FinishTextFailedClean),
      SetupResult.Success => core.Strings.GetString(StringIdConsts.FinishTextSuccess),
      _ => "This should never happen."
    };

    public string WelcomeDescription => core.Strings.GetString(StringIdConsts.WelcomeDescription);

    public string Header
    {
      get
      {
        string header = Result switch
        {
          SetupResult.Success => StringIdConsts.HeaderSuccess,
          SetupResult.Cancel or SetupResult.NotNeeded => StringIdConsts.HeaderCancel,
          SetupResult.Running => stage <= SetupStage.Configuration ? StringIdConsts.HeaderWelcome :StringIdConsts.HeaderAction,
          _ => StringIdConsts.HeaderFailure,
        };

        return core.Strings.GetString(header);
      }
    }

    public bool IsAuto => core.GetVariable(VAR_AUTO, bool.Parse);

    public string XButtonTooltip => core.Strings.GetString(stage == SetupStage.Finish ? StringIdConsts.ButtonXTipFinish : StringIdConsts.ButtonXTip);

    /// <summary>
    /// Returns true only when setup is not running. While it runs, the answer is always false: an
    /// existing cancel returns at once, and otherwise the user is asked. A Yes cancels the core,
    /// disables cancel and resumes the sequence with GoCycle(), so the window closes once the
    /// sequence ends. The core stays suspended while the question is open.
    /// </summary>
    public bool QueryClose()
    {
      // asking only when active
      if (core.Result != SetupResult.Running) return true;

      if (core.IsCanceled(false))
        return false;

      TaskbarState = TaskbarItemProgressState.Paused;
      try
      {
        core.SetSuspended(true);

        MyMessageBoxModel msgBox = new MyMessageBoxModel(window, core.Strings.GetString(StringIdConsts.MessageCancelTitle),
          core.Strings.GetString(IsInstalledVersionCorrupted ? StringIdConsts.MessageCancelTextCorrupt : StringIdConsts.MessageCancelTextClear),
          MessageBoxIcon.Warning,
          core.Strings.GetString(StringIdConsts.MessageButtonYes),
          core.Strings.GetString(StringIdConsts.MessageButtonNo),
          1);

        if (msgBox.Show())
        {
          core.CancelSetup();
          IsCancelEnabled = false;
          GoCycle();
          return false;
        }
        else
          return false;
      }
      finally
      {
        core.SetSuspended(false);
      }
    }

    public ObservableCollection<FailedDependencyModel> FailedDependencies => failedDependencies;

    public ObservableCollection<ProcessModel> ProcessesToClose => processesToClose;

    public float ProgressValue
    {
      get => progressValue;
      private set
      {
        progressValue = value;
        OnPropertyChanged(nameof(ProgressValue));
      }
    }

    public float TaskbarProgressValue
    {
      get => taskbarProgressValue;
      private set
      {
        taskbarProgressValue = value;
        OnPropertyChanged(nameof(TaskbarProgressValue));
      }
    }

    public string ProgressName
    {
      get => progressName;
      private set
      {
        progressName = value;
        OnPropertyChanged(nameof(ProgressName));
      }
    }

    public string ProgressText
    {
      get => progressText;
      private set
      {
        progressText = value;
        OnPropertyChanged(nameof(ProgressText));
      }
    }

    public bool ProgressIsIntereminate
    {
      get => progressIsIntereminate;
      private set
      {
        progressIsIntereminate = value;
        OnPropertyChanged(nameof(ProgressIsIntereminate));
      }
    }

    /// <summary>
    /// A Max of -1 means an unknown total. Otherwise the fraction fills both bars, for example
    /// Current 30 and Max 120 give 0.25.
    /// </summary>
    public void OnProgress(ProgressData progress)
    {
      // When Text is null, the caption falls back to the default pre-tasks caption.
      ProgressName = core.Strings.GetString(progress.Text ?? StringIdConsts.PreTasksProgressName);
      ProgressText = core.Strings.GetString(progress.Comment);

      if (progress.Max == -1)
      {
        ProgressIsIntereminate = true;
        TaskbarState = TaskbarItemProgressState.Indeterminate;
      }
      else
      {
        ProgressIsIntereminate = false;
        TaskbarState = TaskbarItemProgressState.Normal;
        TaskbarProgressValue = ProgressValue = (float) progress.Current / progress.Max;
      }
    }

    public TaskbarItemProgressState TaskbarState
    {
      get => taskbarState;
      private set
      {
        taskbarState = value;
        OnPropertyChanged(nameof(TaskbarState));
      }
    }

    public void SetSuspended(bool suspend)
    {
      // Skips the notification when the state has not changed.
      if (isSuspended == suspend)
        return;

      isSuspended = suspend;
      OnPropertyChanged(nameof(IsEnabled));
    }

    /// <summary>
    /// Title and text are string ids resolved through core. Without a core they are shown as given,
    /// with a literal "OK" button. The call blocks until the box is closed.
    /// </summary>
    public void ShowMessage(string title, string text, MessageBoxIcon icon)
    {
      string okButtonText = "OK";

      if (core != null)
      {
        title = core.Strings.GetString(title);
        text = core.Strings.GetString(text);
        okButtonText = core.Strings.GetString(StringIdConsts.MessageButtonOk);
      }

      MyMessageBoxModel model = new MyMessageBoxModel(Window, title, text, icon, okButtonText, null, -1);
      Application.Current.Dispatcher.Invoke((Action<MyMessageBoxModel>) (m => m.Show()), model);
    }

    /// <summary>
    /// Returns the result of model.Show. As in QueryClose, true is treated as the first (Yes)
    /// button. Without a core, the literal texts are used.
    /// </summary>
    public bool ShowMessageAsk(string title, string text, MessageBoxIcon icon, int focusedButton = -1)
    {
      string okButtonText = "Yes";
      string cancelButtonText = "No";

      if (core != null)
      {
        title = core.Strings.GetString(title);
        text = core.Strings.GetString(text);
        okButtonText = core.Strings.GetString(StringIdConsts.MessageButtonYes);
        cancelButtonText = core.Strings.GetString(StringIdConsts.MessageButtonNo);
      }

      MyMessageBoxModel model = new MyMessageBoxModel(Window, title, text, icon, okButtonText, cancelButtonText, focusedButton);
      return Application.Current.Dispatcher.Invoke(() => model.Show());
    }

    /// <summary>
    /// Maps the error kind to a text id, with a fallback template for any other kind. The message
    /// is inserted as ErrorMessageArg. The call shows the taskbar in its error state and returns
    /// true for Retry, the first button.
    /// </summary>
    public bool OnRetriableError(RetriableError error, string message)
    {
      string textId = "Unknown error: ${" + StringIdConsts.ErrorMessageArg + "}";
      switch (error)
      {
        case RetriableError.ExtractionInputError:
        case RetriableError.ExtractionOutputError:
          textId = StringIdConsts.ErrorIOText;
          break;
        case RetriableError.WebConnectionError:
          textId = StringIdConsts.ErrorWebText;
          break;
        case RetriableError.WebOutputError:
          textId = StringIdConsts.ErrorWebText;
          break;
      }

      MyMessageBoxModel model = new MyMessageBoxModel(window, core.Strings.GetString(StringIdConsts.ErrorTitle),
        core.Strings.GetString(textId, new Local(StringIdConsts.ErrorMessageArg, message)), MessageBoxIcon.Error,
        core.Strings.GetString(StringIdConsts.MessageButtonRetry), core.Strings.GetString(StringIdConsts.MessageButtonCancel), -1);

      TaskbarState = TaskbarItemProgressState.Error;
      TaskbarProgressValue = 1;
      return Application.Current.Dispatcher.Invoke(() => model.Show());
    }

#region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
#endregion
  }
}
