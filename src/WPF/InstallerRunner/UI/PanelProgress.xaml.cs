/*
 * Code-behind for the panel shown while setup is in progress.
 */
using System.Windows.Controls;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class PanelProgress: UserControl
  {
    public PanelProgress()
    {
      InitializeComponent();
    }
  }
}
