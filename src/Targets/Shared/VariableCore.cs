/*
 * Expands "${name}" placeholders in text into values looked up, in order, from prefixed folder and
 * environment variables, fixed system names, a variable dictionary and optional locals. Translate
 * scans the text, writes literal parts into a shared StringBuilder and expands each found value
 * recursively, while a set of names under expansion stops cycles. A placeholder ending in '?' is
 * dropped when it cannot be resolved; otherwise it is kept literally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using VallaVio.Targets.Shared.Interfaces;

// ReSharper disable once CheckNamespace
namespace VallaVio.Targets.Shared
{
  internal static class VariableCore
  {
    public const string VAR_WINDIR = ":winDir";
    public const string VAR_MY_DOCUMENTS = ":myDocs";
    public const string VAR_USER_PROFILE = ":appData";
    public const string VAR_START_MENU = ":startMenu";
    public const string VAR_DESKTOP = ":desktop";
    public const string VAR_PROGRAM_FILES = ":programFiles";
    public const string VAR_TEMP = ":temp";
    public const string VAR_LOCALE = ":locale";
    public const string VAR_LANG = ":lang";
    public const string VAR_X64 = ":x64";
    public const string VAR_STARTUP = ":startup";
    public const string VAR_LOCAL = ":appLocal";
    public const string VAR_SYSTEM = ":system";
    public const string VAR_PROFILE = ":userProfile";
    public const string VAR_MACHINENAME = ":machineName";
    public const string VAR_USERNAME = ":username";
    public const string VAR_DOMAIN = ":userDomain";
    public const string VAR_QUICKLAUNCH = ":quickLaunch";

    public const string VAR_ENV_PREFIX = ":env:";
    public const string VAR_PROGRAM_FILES_PREFIX = ":programFiles:";
    public const string VAR_SYSTEM_PREFIX = ":system:";
    public const string VAR_DESKTOP_PREFIX = ":desktop:";
    public const string VAR_START_MENU_PREFIX = ":startMenu:";
    public const string VAR_MY_DOCUMENTS_PREFIX = ":myDocs:";
    public const string VAR_USER_PROFILE_PREFIX = ":appData:";
    public const string VAR_STARTUP_PREFIX = ":startup:";

    /// <summary>
    /// Maps the fixed ":" names to folders, user and machine names, culture or OS bitness; any
    /// other value gives null, which tells the caller to keep looking. VAR_X64 yields the bool text
    /// "True" or "False".
    /// </summary>
    public static string TranslateSystemVariable(string value)
    {
      switch (value)
      {
        // specials
        case VAR_WINDIR:
          return Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        case VAR_MY_DOCUMENTS:
          return Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        case VAR_USER_PROFILE:
          return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        case VAR_START_MENU:
          return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);

        case VAR_DESKTOP:
          return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        case VAR_PROGRAM_FILES:
          return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        case VAR_STARTUP:
          return Environment.GetFolderPath(Environment.SpecialFolder.Startup);

        case VAR_LOCAL:
          return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        case VAR_SYSTEM:
          return Environment.GetFolderPath(Environment.SpecialFolder.System);

        case VAR_PROFILE:
          return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        case VAR_QUICKLAUNCH:
          return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft\\Internet Explorer\\Quick Launch");

        case VAR_USERNAME:
          return Environment.UserName;

        case VAR_DOMAIN:
          return Environment.UserDomainName;

        case VAR_MACHINENAME:
          return Environment.MachineName;

        // simulated
        case VAR_TEMP:
          return Path.GetTempPath();

        case VAR_LOCALE:
          return CultureInfo.CurrentCulture.Name;

        case VAR_LANG:
          return CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        case VAR_X64:
          return Environment.Is64BitOperatingSystem.ToString();

        default:
          return null;
      }
    }

    /// <summary>
    /// Returns the text after the prefix, or null when the prefix is absent; for ":env:PATH" with
    /// VAR_ENV_PREFIX this is "PATH".
    /// </summary>
    private static string ProcessPrefixVariable(string value, string prefix)
    {
      if (!value.StartsWith(prefix))
        return null;

      return (value.Substring(prefix.Length));
    }

    /// <summary>
    /// For each folder prefix, the remainder names another variable, and its truth picks between
    /// two folders. For example, ":desktop:perUser" gives the user's desktop when perUser is true
    /// or not a bool, and the common desktop when it is "false" or missing. An empty remainder
    /// counts as no match.
    /// </summary>
    private static string TranslateSystemVariable(string value, TranslationContext variables)
    {
      string result = ProcessPrefixVariable(value, VAR_ENV_PREFIX);
      // An unset environment variable returns null here, and TryGetValue then goes on to the
      // dictionary and locals with the full key.
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetEnvironmentVariable(result);

      result = ProcessPrefixVariable(value, VAR_PROGRAM_FILES_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.ProgramFiles
          : Environment.SpecialFolder.ProgramFilesX86);

      result = ProcessPrefixVariable(value, VAR_SYSTEM_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.System
          : Environment.SpecialFolder.SystemX86);

      result = ProcessPrefixVariable(value, VAR_DESKTOP_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.DesktopDirectory
          : Environment.SpecialFolder.CommonDesktopDirectory);

      result = ProcessPrefixVariable(value, VAR_START_MENU_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.StartMenu
          : Environment.SpecialFolder.CommonStartMenu);

      result = ProcessPrefixVariable(value, VAR_MY_DOCUMENTS_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.Personal
          : Environment.SpecialFolder.CommonDocuments);

      result = ProcessPrefixVariable(value, VAR_USER_PROFILE_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.ApplicationData
          : Environment.SpecialFolder.CommonApplicationData);

      result = ProcessPrefixVariable(value, VAR_STARTUP_PREFIX);
      if (!string.IsNullOrWhiteSpace(result))
        return Environment.GetFolderPath(variables.IsTrue(result)
          ? Environment.SpecialFolder.Startup
          : Environment.SpecialFolder.CommonStartup);

      return TranslateSystemVariable(value);
    }

    /// <summary>
    /// A struct whose fields are references, so the copy passed to TranslateSystemVariable and the
    /// one passed by ref through Translate share one builder and one recursion set.
    /// </summary>
    private struct TranslationContext
    {
      private readonly IDictionary<string, string> innerDictionary;
      private readonly Local[] locals;
      public readonly StringBuilder StringBuilder;
      public HashSet<string> RecursionTree;

      public TranslationContext(IDictionary<string, string> innerDictionary, Local[] locals)
      {
        this.innerDictionary = innerDictionary;
        this.locals = locals;
        StringBuilder = new StringBuilder();
        RecursionTree = new HashSet<string>();
      }

      /// <summary>
      /// Values are returned raw, and Translate expands any placeholders in them. Local names are
      /// compared exactly, and the first match wins.
      /// </summary>
      public bool TryGetValue(string key, out string value)
      {
        string systemValue = TranslateSystemVariable(key, this);
        if (systemValue != null)
        {
          value = systemValue;
          return true;
        }

        value = null;

        if (innerDictionary.TryGetValue(key, out value))
          return true;

        if (locals == null)
          return false;

        foreach (var local in locals)
        {
          if (local.Name == key)
          {
            value = local.Value;
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// A missing variable is false, a value bool.TryParse accepts gives its parsed result, and
      /// any other value counts as true, so "yes" is true and "False" is false.
      /// </summary>
      public bool IsTrue(string key)
      {
        string value;
        if (!TryGetValue(key, out value))
          return false;

        bool result;
        return !bool.TryParse(value, out result) || result;
      }
    }

    /// <summary>
    /// Null gives null, and an empty string gives an empty string.
    /// </summary>
    public static string TranslateString(string value, IDictionary<string, string> variables, Local[] locals = null)
    {
      if (value == null)
        return null;

      TranslationContext context = new TranslationContext(variables, locals);
      Translate(value, ref context);

      return context.StringBuilder.ToString();
    }

    private static void Translate(string str, ref TranslationContext context)
    {
      if (string.IsNullOrEmpty(str))
        return;

      // find patters
      int cursor = 0;

      while (true)
      {
        if (cursor >= str.Length)
          break;

        // The first '}' after "${" closes the placeholder, so placeholders do not nest and names
        // cannot contain '}'. Without a complete "${...}", the rest of the text is copied
        // literally.
        int index = str.IndexOf("${", cursor);
        int end = -1;
        if (index != -1)
          end = str.IndexOf('}', index + 2);

        if (end == -1)
        {
          context.StringBuilder.Append(str, cursor, str.Length - cursor);
          break;
        }

        int nameLengthAdjust = 0;
        bool ignoreMissing;
        // A '?' just before the brace marks the placeholder optional and is not part of the name.
        if (str[end - 1] == '?')
        {
          nameLengthAdjust = -1;
          ignoreMissing = true;
        }
        else
          ignoreMissing = false;

        context.StringBuilder.Append(str, cursor, index - cursor);

        index += 2;
        string name = str.Substring(index, end - index + nameLengthAdjust);

        string replace;
        // The name stays in RecursionTree while its value is expanded, so a cycle leaves the inner
        // reference literal: with a = "x${b}" and b = "${a}", translating "${a}" yields "x${a}".
        if (!context.RecursionTree.Contains(name) && context.TryGetValue(name, out replace))
        {
          context.RecursionTree.Add(name);
          Translate(replace, ref context);

          cursor = end + 1;

          context.RecursionTree.Remove(name);
        }
        else
        {
          // Copies the whole placeholder from "${" through "}", so an unknown required name stays
          // visible in the output, while an optional one disappears.
          if (!ignoreMissing)
            context.StringBuilder.Append(str, index - 2, end - index + 3);

          cursor = end + 1;
        }
      }
    }
  }
}
