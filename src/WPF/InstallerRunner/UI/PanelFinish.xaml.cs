/*
 * Code-behind for the panel shown when setup finishes.
 */
using System.Windows.Controls;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class PanelFinish: UserControl
  {
    public PanelFinish()
    {
      InitializeComponent();
    }
  }
}
