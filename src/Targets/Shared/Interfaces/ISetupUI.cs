using System.Xml;

namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// The setup interface backend.
  /// </summary>
  public interface ISetupUI
  {
    /// <summary>
    /// Called before use so the UI can reach the core; LoadSettings reads UI options from
    /// configuration XML.
    /// </summary>
    void SetCore(ICore core);
    void LoadSettings(XmlElement element);

    /// <summary>
    /// Call view to update.
    /// </summary>
    /// <param name="progress">Current progress information.</param>
    void OnProgress(ProgressData progress);

    /// <summary>
    /// Suspends or resumes UI
    /// </summary>
    /// <param name="suspend">True if suspended.</param>
    void SetSuspended(bool suspend);
    /// <summary>
    /// Shows a message to user.
    /// </summary>
    /// <param name="title">Message title.</param>
    /// <param name="text">Message text.</param>
    /// <param name="icon">Icon index.</param>
    void ShowMessage(string title, string text, MessageBoxIcon icon);

    /// <summary>
    /// Shows a question to user.
    /// </summary>
    /// <param name="title">Message title.</param>
    /// <param name="text">Message text.</param>
    /// <param name="icon">Icon index.</param>
    /// <param name="focusedButton">Focused button on "Show" action. -1 default setup behavior; 0 - yes; 1 - no.</param>
    /// <returns>True if yes.</returns>
    bool ShowMessageAsk(string title, string text, MessageBoxIcon icon, int focusedButton = -1);

    /// <summary>
    /// Shows a proposal to try again after non-cancelable exception.
    /// </summary>
    /// <param name="error">Error type.</param>
    /// <param name="message">Message text.</param>
    /// <returns>True if operation should be repeated</returns>
    bool OnRetriableError(RetriableError error, string message);
  }
}
