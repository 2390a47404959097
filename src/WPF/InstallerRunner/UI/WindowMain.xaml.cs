/*
 * Hosts the installer wizard and switches panels as the view model reports setup stages. Each
 * stage maps to one panel through a crossfade animation, and the returned StageSwitchBehavior
 * tells the model how to proceed. The model starts only once the window has loaded. Closing the
 * window is subject to the model's QueryClose.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.WPF.InstallerRunner.ViewModel;
using VallaVio.WPF.RunnerShared;
using VallaVio.WPF.RunnerShared.UI;
using VallaVio.WPF.RunnerShared.ViewModel;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class WindowMain: FadingWindow
  {
    private readonly CoreViewModel model;
    private readonly Crossfader crossfader;

    public WindowMain(CoreViewModel model)
    {
      this.model = model;

      InitializeComponent();
      // The model gets a reference to this window, which it uses as the owner of dialogs such as
      // the license window.
      model.Window = this;

      // The handler is attached before Start runs in Window_Loaded, so the first stage switch is
      // always seen.
      model.OnStageSwitch += Model_OnStageSwitch;
      DataContext = model;

      // The crossfader starts on the progress panel; the fade-in and fade-out storyboards come
      // from application resources.
      crossfader = new Crossfader(
        (Storyboard)Application.Current.FindResource("PagesFadeIn"),
        (Storyboard)Application.Current.FindResource("PagesFadeOut"),
        PanelProgress);
    }

    #region Event handlers

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      model.Start();
    }

    /// <summary>
    /// Stages that need the user (failed dependencies, configuration, finish) return Stop; progress
    /// stages return Continue; files in use return Retry. Any other stage keeps the current panel
    /// and returns Continue.
    /// </summary>
    private StageSwitchBehavior Model_OnStageSwitch(SetupStage stage)
    {
      switch(stage)
      {
        case SetupStage.DependenciesFailed:
          crossfader.CurrentControl = PanelDependencies;
          return StageSwitchBehavior.Stop;
        case SetupStage.Configuration:
          crossfader.CurrentControl = PanelWelcome;
          return StageSwitchBehavior.Stop;
        case SetupStage.PreAcquiring:
        case SetupStage.PreAction:
          crossfader.CurrentControl = PanelProgress;
          return StageSwitchBehavior.Continue;
        case SetupStage.Finish:
          crossfader.CurrentControl = PanelFinish;
          return StageSwitchBehavior.Stop;
        case SetupStage.FilesInUse:
          crossfader.CurrentControl = PanelFilesUsed;
          return StageSwitchBehavior.Retry;
        default:
          return StageSwitchBehavior.Continue;
      }
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if(e.ChangedButton == MouseButton.Left)
        DragMove();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // If the model refuses, the close is cancelled and the window stays open.
      if(!model.QueryClose())
      {
        e.Cancel = true;
        return;
      }

      base.OnClosing(e);
    }

    #endregion
  }
}
