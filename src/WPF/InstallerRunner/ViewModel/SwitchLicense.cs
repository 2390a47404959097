/*
 * Presents license acceptance as a checkable switch. Reading and writing IsChecked go straight
 * through to the view model's IsLicenseAccepted, so the switch and the view model always show the
 * same core variable state.
 */
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.WPF.RunnerShared.ViewModel;
using System.Windows;

namespace VallaVio.WPF.InstallerRunner.ViewModel
{
  sealed class SwitchLicense: SwitchBase
  {
    private readonly InstallerViewModel viewModel;

    public SwitchLicense(ICore core, InstallerViewModel viewModel): base(core)
    {
      this.viewModel = viewModel;
    }

    #region Properties

    public override bool IsChecked
    {
      get { return viewModel.IsLicenseAccepted; }
      set { viewModel.IsLicenseAccepted = value; }
    }

    #endregion
  }
}
