/*
 * Code-behind for the welcome panel, which lets the user pick the parent folder of the install
 * target while keeping the target's own folder name.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using VallaVio.WPF.RunnerShared.ViewModel;
using UserControl = System.Windows.Controls.UserControl;

namespace VallaVio.WPF.InstallerRunner.UI
{
  sealed partial class PanelWelcome: UserControl
  {
    public PanelWelcome()
    {
      InitializeComponent();
    }

    #region Event handlers

    private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
    {
      CoreViewModel model = (CoreViewModel)DataContext;

      FolderBrowserDialog dialog = new FolderBrowserDialog();
      dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
      dialog.Description = model.Core.Strings.GetString(StringIdConsts.WelcomeBrowse);
      string origPath = model.TargetDir;
      // The last path segment is kept and added back after browsing. With TargetDir "C:\Program
      // Files\App", the dialog opens at "C:\Program Files"; choosing "D:\Tools" gives
      // "D:\Tools\App".
      string folderName = Path.GetFileName(origPath);
      dialog.SelectedPath = Path.GetDirectoryName(origPath);

      if(dialog.ShowDialog() != DialogResult.OK)
        return;

      // If the dialog is cancelled, TargetDir stays unchanged.
      model.TargetDir = Path.Combine(dialog.SelectedPath, folderName);
    }

    #endregion
  }
}
