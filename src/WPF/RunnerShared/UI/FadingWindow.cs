/*
 * Makes a window fade and scale in when it first appears, and fade and scale out before it closes.
 * OnSourceInitialized installs a ScaleTransform and starts the opening animations. OnClosing
 * cancels the first close request and starts the fade-out. When the opacity animation completes,
 * the saved dialog result is reassigned, which closes the window again, and this time OnClosing
 * lets it through.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VallaVio.WPF.RunnerShared.UI
{
  class FadingWindow: Window
  {
    /// <summary>
    /// Opacity runs over 0.15 s and scale over 0.08 s, so the scale finishes first. Only the
    /// opacity animation's completion decides when the window really closes.
    /// </summary>
    Duration fadeDuration = TimeSpan.FromSeconds(0.15);
    Duration scaleDuration = TimeSpan.FromSeconds(0.08);

    /// <summary>
    /// None until the first close request, Running while the fade-out plays, and Completed once it
    /// has finished and the real close may proceed.
    /// </summary>
    enum FadeOutState
    {
      None,
      Running,
      Completed
    }

    FadeOutState fadeOutState = FadeOutState.None;
    /// <summary>
    /// Holds the dialog result across the cancelled close, so it can be reassigned when the fade
    /// ends.
    /// </summary>
    bool fadeDialogResult;

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);

      // The transform is centred on the window's size, so it shrinks and grows around its middle
      // rather than its top-left corner.
      RenderTransform = new ScaleTransform
      {
        CenterX = Width / 2,
        CenterY = Height / 2
      };

      BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, fadeDuration));
      RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.9, 1, scaleDuration));
      RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.9, 1, scaleDuration));

    }

    protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);

      // This is captured on every call, before the state checks, so the final close request
      // records the same value again.
      fadeDialogResult = DialogResult ?? false;
      if (fadeOutState == FadeOutState.Completed)
        return;

      // Each close request before the fade has finished is cancelled.
      e.Cancel = true;

      if (fadeOutState == FadeOutState.Running)
        return; // already running

      fadeOutState = FadeOutState.Running;

      DoubleAnimation animation = new DoubleAnimation(1, 0, fadeDuration);
      animation.Completed += Animation_Completed;
      BeginAnimation(OpacityProperty, animation);

      RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.9, scaleDuration));
      RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.9, scaleDuration));
    }

    /// <summary>
    /// Marks the fade as done before assigning DialogResult, because assigning it closes the window
    /// and re-enters OnClosing.
    /// </summary>
    void Animation_Completed(object sender, EventArgs eventArgs)
    {
      fadeOutState = FadeOutState.Completed;
      DialogResult = fadeDialogResult;
    }
  }
}
