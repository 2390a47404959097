/*
 * Defines the names of the setup's shared variables and the Local pair for call-specific values,
 * which VariableCore consults after the variable dictionary, plus a helper that wraps a name in
 * placeholder syntax.
 */
using VallaVio.Targets.Shared.Interfaces;

// ReSharper disable once CheckNamespace
namespace VallaVio.Targets.Shared
{
  public struct Local
  {
    public readonly string Name;
    public readonly string Value;

    /// <summary>
    /// The value is stored as its ToString result, so it must not be null, and later changes to the
    /// object do not affect the stored text.
    /// </summary>
    public Local(string name, object value)
    {
      Name = name;
      Value = value.ToString();
    }
  }

  public static class Variables
  {
    public const string VAR_SETUP_FAIL_DESC = "~failDesc";

    public const string VAR_REGISTER_ME = "~registerMe";
    public const string VAR_EXECUTABLE = "~executable";
    /// <summary>
    /// HandleException reads this variable for the title of its error dialog.
    /// </summary>
    public const string VAR_SHORTNAME = "~shortName";
    public const string VAR_LONGNAME = "~longName";
    public const string VAR_VERSION = "~version";
    public const string VAR_COPYRIGHT = "~copyright";
    public const string VAR_COMPANY = "~company";
    public const string VAR_TRADEMARK = "~trademark";
    public const string VAR_TARGETDIR = "~targetDir";
    public const string VAR_UNINSTALL_PATH = "~uninstallPath";
    public const string VAR_UPDATE_PATH = "~updatePath";

    public const string VAR_INSTALLED_VERSION = "~installed.version";
    public const string VAR_INSTALLED_UNINSTALL = "~installed.uninstall";
    public const string VAR_INSTALLED_ME = "~installed.me";

    public const string VAR_IGNOREVERSIONCHECK = "ignoreVersionCheck";
    public const string VAR_IGNOREDUPLICATECHECK = "ignoreDuplicateCheck";

    public const string VAR_AWAIT_PID = "pid";  

    public const string VAR_LICENSE_VERSION_ACTUAL = "~license.actual";
    public const string VAR_LICENSE_VERSION_ACCEPTED = "~license.accepted";

    public const string VAR_STARTUP_PATH = "~startupPath";
    public const string VAR_STARTUP_DIR = "~startupDir";

    public const string VAR_ATTACHED_PACK = "~attachedPack";

    public const string VAR_DO_SELF_DELETE = "~doSelfDelete";
    public const string VAR_VOLATILE = "~volatile";

    public const string VAR_SILENT = "~silent";
    public const string VAR_SKIP_SETUP_LOGS = "~skipSetupLogs";
    public const string VAR_NO_FULL_ROLLBACK = "~noFullRollback";

    public const string VAR_ESTIMATED_SIZE = "~estimatedSize";

    /// <summary>
    /// Produces the "${name}" form that VariableCore expands; for example,
    /// VAR_TARGETDIR.WrapVariable() gives "${~targetDir}". No '?' is added, so an unresolved name
    /// stays in the text.
    /// </summary>
    public static string WrapVariable(this string varName)
    {
      return "${" + varName + "}";
    }
  }
}
