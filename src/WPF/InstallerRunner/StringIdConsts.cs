/*
 * Holds the keys used to look up localized text through core.Strings.GetString. Message keys are
 * grouped by screen. The dot-prefixed values are placeholder names, passed as Local arguments,
 * that a message may fill in.
 */
namespace VallaVio.WPF.InstallerRunner
{
  // special string ID's
  static class StringIdConsts
  {
    public static readonly string WelcomeFolder = "Wpf.Welcome.Folder";
    public static readonly string WelcomeContinue = "Wpf.Welcome.Footer";
    public static readonly string WelcomeBrowse = "Wpf.Welcome.Browse";
    public static readonly string ButtonBrowse = "Wpf.Welcome.Button.Browse";

    public static readonly string LicenseTitle = "Wpf.License.Title";
    public static readonly string LicenseSwitchText = "Wpf.License.Text";
    public static readonly string LicenseSwitchHyperlink = "Wpf.License.Hyperlink";

    /// <summary>
    /// These are the titles for the warning and error boxes that the install-directory check in
    /// InstallerViewModel shows.
    /// </summary>
    public static readonly string DestDirWarningTitle = "Wpf.DestDir.Warning";
    public static readonly string DestDirErrorTitle = "Wpf.DestDir.Error";
    /// <summary>
    /// These placeholder names are filled in per message; for example, the free-space message
    /// receives the target, available, required and delta values.
    /// </summary>
    public static readonly string DestDirTargetArg = ".target";
    public static readonly string DestDirAvailableArg = ".space";
    public static readonly string DestDirRequiredArg = ".required";
    public static readonly string DestDirDeltaArg = ".delta";

    /// <summary>
    /// There is one message key per DirectoryCheckError that InstallerViewModel reports.
    /// </summary>
    public static readonly string DestDirExists = "Wpf.DestDir.Exists";
    public static readonly string DestDirCdRom = "Wpf.DestDir.CdRom";
    public static readonly string DestDirInvalidDrive = "Wpf.DestDir.InvalidDrive";
    public static readonly string DestDirDriveNotReady = "Wpf.DestDir.DriveNotReady";
    public static readonly string DestDirInvalidPath = "Wpf.DestDir.InvalidPath";
    public static readonly string DestDirRemovable = "Wpf.DestDir.Removable";
    public static readonly string DestDirNoPermissions = "Wpf.DestDir.NoPermissions";
    public static readonly string DestDirNoFreeSpace = "Wpf.DestDir.NoFreeSpace";
    public static readonly string DestDirSystem = "Wpf.DestDir.System";
  }
}
