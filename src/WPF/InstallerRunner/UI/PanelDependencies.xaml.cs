/*
 * Code-behind for the panel shown when dependencies fail; it routes hyperlink clicks to the view
 * model.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using VallaVio.WPF.RunnerShared.ViewModel;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class PanelDependencies: UserControl
  {
    public PanelDependencies()
    {
      InitializeComponent();
    }

    #region Event handlers

    /// <summary>
    /// The view model opens the link.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      ((CoreViewModel)DataContext).OpenUrl(e.Uri.ToString());
    }
    #endregion
  }
}
