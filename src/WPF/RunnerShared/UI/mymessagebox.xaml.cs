/*
 * Code-behind for the fading message dialog: it binds the given model, closes with a true result
 * on Yes, and lets the user drag the dialog by its header.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using VallaVio.WPF.RunnerShared.ViewModel;

namespace VallaVio.WPF.RunnerShared.UI
{
  [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
  partial class MyMessageBox: FadingWindow
  {
    public MyMessageBox(MyMessageBoxModel model)
    {
      InitializeComponent();
      DataContext = model;
    }

    void ButtonYes_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      // Setting DialogResult starts the close, so the FadingWindow fade-out runs before the dialog
      // disappears.
      DialogResult = true;
    }

    void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
        DragMove();
    }
  }
}
