/*
 * Code-behind for the license window, a fading window that can be dragged by its header.
 */
using System.Windows;
using System.Windows.Input;
using VallaVio.WPF.RunnerShared.UI;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class WindowLicense: FadingWindow
  {
    public WindowLicense()
    {
      InitializeComponent();
    }

    #region Event handlers

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Only the left button drags the window.
      if(e.ChangedButton == MouseButton.Left)
        DragMove();
    }

    #endregion
  }
}
