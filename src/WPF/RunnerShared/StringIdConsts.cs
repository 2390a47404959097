/*
 * Holds the string ids of the WPF runners as static readonly fields, so they are read at run time
 * instead of being copied into callers as const values would be. The ids follow a dotted
 * Wpf.Area.Item pattern grouped by area, except ErrorMessageArg, which starts with a dot and names
 * an argument rather than a text.
 */
namespace VallaVio.WPF.RunnerShared
{
  // special string ID's shared by the runners
  static class StringIdConsts
  {
    public static readonly string PreTasksProgressName = "Wpf.Progress.PreTasks";

    public static readonly string ErrorTitle = "Wpf.Error.Title";
    public static readonly string ErrorBrowserText = "Wpf.Error.Browser";
    public static readonly string ErrorIOText = "Wpf.Error.IO";
    public static readonly string ErrorWebText = "Wpf.Error.Web";
    /// <summary>
    /// Argument name substituted into the error messages.
    /// </summary>
    public static readonly string ErrorMessageArg = ".message";

    /// <summary>
    /// Finish texts come in Corrupt and Clean pairs for the cancel and the failure case, plus one
    /// for success and one for when setup is not needed.
    /// </summary>
    public static readonly string FinishTextCancelCorrupt = "Wpf.Finish.Cancel.Corrupt";
    public static readonly string FinishTextCancelClean = "Wpf.Finish.Cancel.Clean";
    public static readonly string FinishTextNotNeeded = "Wpf.Finish.NotNeeded";
    public static readonly string FinishTextFailedCorrupt = "Wpf.Finish.Failed.Corrupt";
    public static readonly string FinishTextFailedClean = "Wpf.Finish.Failed.Clean";
    public static readonly string FinishTextSuccess = "Wpf.Finish.Success";

    public static readonly string WelcomeDescription = "Wpf.Welcome.Description";

    public static readonly string HeaderSuccess = "Wpf.Header.Success";
    public static readonly string HeaderCancel = "Wpf.Header.Cancel";
    public static readonly string HeaderWelcome = "Wpf.Header.Welcome";
    public static readonly string HeaderAction = "Wpf.Header.Action";
    public static readonly string HeaderFailure = "Wpf.Header.Failure";

    public static readonly string ButtonXTip = "Wpf.Button.X.Tip";
    public static readonly string ButtonXTipFinish = "Wpf.Button.X.TipFinish";

    public static readonly string MessageCancelTitle = "Wpf.Message.Cancel.Title";
    /// <summary>
    /// The cancel question pairs Corrupt with Clear, unlike the Clean of the finish texts, and
    /// lookups use these values exactly as spelled.
    /// </summary>
    public static readonly string MessageCancelTextCorrupt = "Wpf.Message.Cancel.Corrupt";
    public static readonly string MessageCancelTextClear = "Wpf.Message.Cancel.Clear";

    public static readonly string MessageButtonYes = "Wpf.Message.Button.Yes";
    public static readonly string MessageButtonNo = "Wpf.Message.Button.No";
    public static readonly string MessageButtonOk = "Wpf.Message.Button.Ok";
    public static readonly string MessageButtonRetry = "Wpf.Message.Button.Retry";
    public static readonly string MessageButtonCancel = "Wpf.Message.Button.Cancel";
  }
}
