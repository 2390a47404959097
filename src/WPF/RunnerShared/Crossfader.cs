using System.Windows;
using System.Windows.Media.Animation;

namespace VallaVio.WPF.RunnerShared
{
  /// <summary>
  /// Shows one page at a time: a new page fades in while the old one fades out and is then
  /// collapsed. CurrentControl may be set from any thread.
  /// </summary>
  sealed class Crossfader
  {
    readonly Storyboard fadeIn;
    readonly Storyboard fadeOut;
    FrameworkElement current;

    public Crossfader(Storyboard fadeIn, Storyboard fadeOut, FrameworkElement first)
    {
      this.fadeIn = fadeIn;
      this.fadeOut = fadeOut;
      current = first;
      first.Visibility = Visibility.Visible;
    }

    public FrameworkElement CurrentControl
    {
      get => current;
      set => current.Dispatcher.Invoke(() => Show(value));
    }

    void Show(FrameworkElement next)
    {
      if (next == current)
        return;

      FrameworkElement old = current;
      current = next;

      Storyboard hide = fadeOut.Clone();
      // The old page is collapsed only if it has not been shown again meanwhile.
      hide.Completed += (s, e) =>
      {
        if (current != old)
          old.Visibility = Visibility.Collapsed;
      };
      hide.Begin(old);

      next.Visibility = Visibility.Visible;
      fadeIn.Begin(next);
    }
  }
}
