/*
 * View model for a yes/no dialog: it holds the texts and icon, passes itself to the MyMessageBox
 * window it creates, and derives taskbar, placement and default-button state from the owner and
 * focusedButton.
 */
using VallaVio.Targets.Shared.Interfaces;
using System.Windows;

namespace VallaVio.WPF.RunnerShared.UI
{
  internal class MyMessageBoxModel
  {
    private readonly int focusedButton;
    private readonly Window owner;

    public MyMessageBoxModel(Window owner, string title, string text, MessageBoxIcon icon, string buttonYesText, string buttonNoText, int focusedButton)
    {
      this.owner = owner;

      Title = title;
      Text = text;
      ButtonYesText = buttonYesText;
      ButtonNoText = buttonNoText;
      this.focusedButton = focusedButton;
      Icon = icon;
    }

    public bool Show()
    {
      MyMessageBox message = new MyMessageBox(this);

      message.Owner = owner;
      // An ownerless dialog centers on screen and, through ShowInTaskbar, gets its own taskbar
      // button.
      message.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

      return message.ShowDialog().Value;
    }

    public string Title { get; }
    public string Text { get; }
    public string ButtonYesText { get; }
    public string ButtonNoText { get; }
    public MessageBoxIcon Icon { get; }

    public bool ShowInTaskbar
    {
      get { return owner == null; }
    }

    public Visibility ButtonNoVisibility
    {
      get { return ButtonNoText == null ? Visibility.Collapsed : Visibility.Visible; }
    }

    public bool ButtonYesIsDefault
    {
      // A focusedButton of -1 or 0 makes Yes the default and 1 makes No the default, so exactly
      // one of the two is true.
      get { return focusedButton < 1; }
    }

    public bool ButtonNoIsDefault
    {
      get { return focusedButton > 0; }
    }
  }
}
