/*
 * Runs setup with no interface: every question and retriable error is answered "no", and messages
 * and progress are dropped. Run marks the session as silent and initializes the core, then walks
 * the setup stages deciding on its own whether to cancel, and finally returns the core's shutdown
 * code. SetCore must be called before Run, since Run uses the stored core.
 */
using System;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  internal class SilentUI : ISetupUI
  {
    void ISetupUI.ShowMessage(string title, string text, MessageBoxIcon icon)
    {
    }

    bool ISetupUI.ShowMessageAsk(string title, string text, MessageBoxIcon icon, int focusedButton)
    {
      // Returning false sends every prompt down its negative path, since nobody is there to
      // answer.
      return false;
    }

    bool ISetupUI.OnRetriableError(RetriableError error, string message)
    {
      return false;
    }

    void ISetupUI.LoadSettings(System.Xml.XmlElement element)
    {
    }

    private ICore core;

    void ISetupUI.SetCore(ICore core)
    {
      this.core = core;
    }

    void ISetupUI.OnProgress(ProgressData progress)
    {
    }

    void ISetupUI.SetSuspended(bool suspend){}

    public int Run()
    {
      core.SetVariable("~silent", Boolean.TrueString);
      // A non-null code means initialization has already settled the exit code, so no stage is
      // run.
      int? code = core.Initialize();
      if (code != null)
        return code.Value;

      bool install = SetupTarget.GetCurrentApplicationType() == ApplicationType.Install;
      foreach (SetupStage stage in core.GetSetupSequence())
      {
        switch (stage)
        {
          case SetupStage.Configuration:
            if (!install)
              break;

            string path = core.GetVariable("~targetDir", null, true);
            if (path == null)
              break;

            // Setup is cancelled at the first reported state whose error is not one of the two
            // listed kinds; the break below only leaves this inner loop.
            foreach (var state in core.IO.CheckInstallDirectory(path, core.Bundle.GetSizeRequired()))
            {
              if (state.Error != DirectoryCheckError.AlreadyExists && state.Error != DirectoryCheckError.SystemDirectory)
              {
                // let's not do stupid there
                core.CancelSetup();
                break;
              }
            }
            break;

          case SetupStage.Initialization:
            if (install)
            {
              Version installed = core.GetVariable<Version>("~installed.version", Version.Parse, null, true);
              if (installed != null)
              {
                Version current = core.GetVariable<Version>("~version", Version.Parse, null, true);
                // An installed version equal to or newer than the bundled one ends setup as not
                // needed; e.g. installed 2.1 with bundled 2.1 cancels, while installed 2.0 with
                // bundled 2.1 continues.
                if (!(installed < current))
                  core.CancelNotNeeded();
              }
            }
            break;

          case SetupStage.FilesInUse:
            // Reaching the files-in-use stage always cancels a silent setup.
            core.CancelSetup();
            break;
        }
      }

      return core.Shutdown();
    }
  }
}
