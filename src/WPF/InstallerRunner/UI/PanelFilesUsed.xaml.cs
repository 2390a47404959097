/*
 * Code-behind for the panel shown while files are in use.
 */
using System.Windows.Controls;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class PanelFilesUsed: UserControl
  {
    public PanelFilesUsed()
    {
      InitializeComponent();
    }
  }
}
