/*
 * Adds installer-specific behaviour to the shared runner view model: license acceptance, locking
 * the target directory when a version is already installed, and validating the install directory
 * before moving on. License state lives in core variables, where "~license.actual" is the current
 * license revision and "~license.accepted" is the accepted one. The two commands are created in
 * the constructor and bound from the panels and windows.
 */
using System.Collections.Generic;
using System.Windows.Input;

using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.WPF.InstallerRunner.UI;

namespace VallaVio.WPF.InstallerRunner.ViewModel
{
  sealed class InstallerViewModel: RunnerShared.ViewModel.CoreViewModel
  {
    public InstallerViewModel()
    {
      CommandNextCheckDir = new RunnerShared.ViewModel.RelayCommand(CommandNextCheckDir_Execute);
      CommandShowLicense = new RunnerShared.ViewModel.RelayCommand(CommandShowLicense_Execute);
    }

    /// <summary>
    /// Here we can create switches before dependencies fails
    /// </summary>
    protected override void UpdatePreSwitches()
    {
      int actual;
      // The license switch is added only when "~license.actual" exists and parses as an int.
      if(core.TryGetVariable("~license.actual", int.TryParse, out actual, false))
        preSwitchesActual.Add(new SwitchLicense(core, this));

      base.UpdatePreSwitches();
    }

    /// <summary>
    /// Here we can catch click on Next on some stage
    /// </summary>
    protected override void OnStageLeft()
    {
      base.OnStageLeft();

      // Leaving the configuration stage with a license present counts as acceptance for
      // statistics. The target-directory binding is also refreshed here.
      if(stage == SetupStage.Configuration)
      {
        int actual;
        if(core.TryGetVariable("~license.actual", int.TryParse, out actual, false))
          core.Statistics?.OnEvent(StatisticsEvent.LicenseAccepted);

        OnPropertyChanged("IsTargetDirSelectionEnabled");
      }
    }

    #region Properties

    /// <summary>
    /// With no license revision, this is always true. Otherwise the accepted revision must be at
    /// least the current one: actual 3 with accepted 2 gives false, and accepted 3 gives true.
    /// </summary>
    public bool IsLicenseAccepted
    {
      get
      {
        int actual;
        if(!core.TryGetVariable("~license.actual", int.TryParse, out actual, false))
          return true;

        int accept;
        return core.TryGetVariable("~license.accepted", int.TryParse, out accept, false) && accept >= actual;
      }
      set
      {
        // Setting true stores the current revision as accepted, defaulting to "1"; setting false
        // clears the variable.
        core.SetVariable("~license.accepted", value ? core.GetVariable("~license.actual", "1", false) : null);
        OnPropertyChanged("IsLicenseAccepted");
      }
    }

    public bool IsTargetDirSelectionEnabled
    {
      get
      {
        string installedVersion;
        // The target folder is locked once a version is already installed.
        return !core.TryGetVariable("~installed.version", out installedVersion, false);
      }
    }

    #endregion

    #region Commands

    public ICommand CommandNextCheckDir { get; private set; }
    private void CommandNextCheckDir_Execute()
    {
      // Every reported state is checked in order. A warning asks the user and stops on refusal,
      // while any error stops at once; only if all states pass does the wizard advance.
      IEnumerable<DirectoryCheckState> result = core.IO.CheckInstallDirectory(TargetDir, core.Bundle.GetSizeRequired());

      foreach(DirectoryCheckState state in result)
      {
        switch(state.Error)
        {
          case DirectoryCheckError.AlreadyExists:
            // An existing folder is expected when upgrading an installed version, so it raises no
            // question in that case.
            if(!HasInstalledVersion && !ShowMessageAsk(StringIdConsts.DestDirWarningTitle, core.Strings.GetString(StringIdConsts.DestDirExists, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Warning))
              return;
            break;
          case DirectoryCheckError.SystemDirectory:
            if(!ShowMessageAsk(StringIdConsts.DestDirWarningTitle, core.Strings.GetString(StringIdConsts.DestDirSystem, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Warning))
              return;
            break;
          case DirectoryCheckError.DriveRemoveable:
            if(!ShowMessageAsk(StringIdConsts.DestDirWarningTitle, core.Strings.GetString(StringIdConsts.DestDirRemovable, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Warning))
              return;
            break;
          case DirectoryCheckError.DriveCDRom:
            ShowMessage(StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirCdRom, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Error);
            return;
          case DirectoryCheckError.InvalidDrive:
            ShowMessage(StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirInvalidDrive, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Error);
            return;
          case DirectoryCheckError.InvalidPath:
            ShowMessage(StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirInvalidPath, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Error);
            return;
          case DirectoryCheckError.DriveNotReady:
            ShowMessage(StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirDriveNotReady, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Error);
            return;
          case DirectoryCheckError.InsufficientAccess:
            ShowMessage(StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirNoPermissions, new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget)), MessageBoxIcon.Error);
            return;
          case DirectoryCheckError.InsufficientSpace:
            ShowMessage(
              StringIdConsts.DestDirErrorTitle, core.Strings.GetString(StringIdConsts.DestDirNoFreeSpace, 
                new Local(StringIdConsts.DestDirTargetArg, state.ErrorTarget), 
                new Local(StringIdConsts.DestDirAvailableArg, SetupHelpers.FormatByteSize(state.SizeAvailable)), 
                new Local(StringIdConsts.DestDirRequiredArg, SetupHelpers.FormatByteSize(state.SizeRequired)), 
                new Local(StringIdConsts.DestDirDeltaArg, SetupHelpers.FormatByteSize(state.SizeRequired - state.SizeAvailable))),
              MessageBoxIcon.Error);
            return;
        }
      }

      GoCycle();
    }

    public ICommand CommandShowLicense { get; private set; }
    private void CommandShowLicense_Execute()
    {
      // The license window shares this view model, so its switch binds to the same
      // IsLicenseAccepted.
      new WindowLicense() { Owner = window, DataContext = this }.ShowDialog();
    }

    #endregion
  }
}
