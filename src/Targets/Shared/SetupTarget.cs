/*
 * Static entry point for the setup process: CreateCore builds the single core from the UI and
 * command line, optionally turns on a trace log file, hooks assembly resolution and loads
 * settings. It also offers the shared logging helpers and reflection-based factories that build
 * sources, packages, log saveloaders and statistics from the "_className" attribute of XML
 * elements. Exception reporting logs details and shows the message through the core's UI, and a
 * self-delete step leaves a batch file behind to remove the executable after exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml;
using VallaVio.Targets.Shared.Core;
using VallaVio.Targets.Shared.Debug;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

// ReSharper disable once CheckNamespace
namespace VallaVio.Targets.Shared
{
  public static class SetupTarget
  {
    public static Assembly SETUP_ASSEMBLY = Assembly.GetEntryAssembly();  

    public const int PROCESS_EXIT_WAIT_TIME = 60000;

    public const int EXIT_OK = 0;
    public const int EXIT_CANCEL = 1;
    public const int EXIT_FAILURE = 2;
    public const int EXIT_CRASH = 3;
    public const int EXIT_DEBUGRUN = 4;
    public const int EXIT_VOLATILE = 5;
    public const int EXIT_DUPLICATE = 6;
    public const int EXIT_NOT_NEEDED = 7;

    /// <summary>
    /// Single shared core; CreateCore sets it once, and HandleException only shows dialogs once it
    /// exists.
    /// </summary>
    internal static BaseCore core;
    internal static CommandLineParser CommandLineParser;

    public static ApplicationType GetCurrentApplicationType()
    {
      return ApplicationType.Install;
    }

    public static ICore Core
    {
      get { return core; }
      internal set { core = (BaseCore) value; }
    }

    private static BaseCore CreateActualCore(ISetupUI ui)
    {
      return new InstallCore(ui);
    }

    public static ICore CreateCore(ISetupUI ui, string[] args)
    {
      if (ui == null)
        throw new ArgumentNullException("ui");

      // Only one core may exist per process; a second call throws before any state changes.
      if (core != null)
        throw new InvalidOperationException("Core already created.");

      CommandLineParser = new CommandLineParser(args);

      if (CommandLineParser.HasSwitch("dlog"))
      {
        // The log file sits next to the entry assembly and is named after the application type and
        // the current time to the minute, so runs in different minutes get separate files.
        string logPath = Path.Combine(Path.GetDirectoryName(SETUP_ASSEMBLY.Location),
          string.Format("{0}_{1:yyyy-MM-dd-HH-mm}.log", GetCurrentApplicationType(), DateTime.Now));
        
        Trace.Listeners.Add(new TextWriterTraceListener(logPath));
        // AutoFlush makes each line reach the file immediately.
        Trace.AutoFlush = true;

        Log("Enabled log file: {0}", logPath);
      }

      // The handler is hooked before the core is created and its settings loaded, so any
      // resolution those steps trigger already goes through it.
      AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
      core = CreateActualCore(ui);
      core.LoadSettings();

      // The value of the "attach" option, when given, is passed to the core as the setup pack file
      // after settings are loaded.
      string attach = CommandLineParser["attach"];
      if (attach != null)
      {
        Log("Attaching setup pack: {0}", attach);
        core.SetSetupPackFile(attach);
      }

      return core;
    }

    /// <summary>
    /// Any request for an assembly whose name starts with "VallaVio.Targets.Shared" is answered
    /// with this assembly, whatever version or culture was asked for. All other names are left to
    /// the default resolution.
    /// </summary>
    private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
    {
      if (!args.Name.StartsWith("VallaVio.Targets.Shared"))
        return null;

      return Assembly.GetExecutingAssembly();
    }

    /// <summary>
    /// Makes arbitrary text usable as a string.Format pattern by doubling any '{' not followed by a
    /// digit and the next '}' after it, while "{0}"-style items stay as they are. For example, "{a}
    /// {0}" becomes "{{a}} {0}", and a '{' that ends the text becomes "{{".
    /// </summary>
    internal static string FixFormatString(string text)
    {
      bool exp = false;

      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < text.Length; i++)
      {
        char ch = text[i];
        if (ch == '{')
        {
          sb.Append('{');
          // A '{' that ends the text is literal as well.
          if (++i >= text.Length)
          {
            sb.Append('{');
            break;
          }

          ch = text[i];
          if (ch < '0' || ch > '9')
          {
            // if this is not a correct digit
            sb.Append('{');
            // Remembers that the next '}' closes an escaped group and must be doubled too.
            exp = true;
          }

          sb.Append(ch);
        }
        else
        {
          if (ch == '}' && exp)
          {
            sb.Append('}');
            exp = false;
          }

          sb.Append(ch);
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Text goes through string.Format only when arguments are given, so a message with braces and
    /// no arguments is written unchanged; each line is prefixed with the event type.
    /// </summary>
    public static void Log(DebugEvent type, string text, params object[] args)
    {
      if (args != null && args.Length > 0)
        text = string.Format(FixFormatString(text), args);

      Trace.WriteLine(type + ": " + text);
    }

    public static void Log(string text, params object[] args)
    {
      Log(DebugEvent.Log, text, args);
    }

    internal static void WriteVariables(IDictionary<string, string> value)
    {
    }

    internal static void DisposeClient()
    {
      
    }

    public static bool IsDebug
    {
      get { return false; }
    }

    public static bool CheckDebugFlags(DebugFlags flag)
    {
      return false;
    }

    /// <summary>
    /// Like CreateStatistics, this hands the element and the core to the constructor, whereas
    /// CreatePackage and CreateSetupLogsSaveloader pass the element alone.
    /// </summary>
    internal static Source CreatePackageSource(XmlElement el)
    {
      string className = el.GetAttribute("_className");

      Log("Creating package source: {0}", className);

      return (Source)Activator.CreateInstance(GetType(className), el, core);
    }

    internal static Package CreatePackage(XmlElement el)
    {
      string className = el.GetAttribute("_className");

      Log("Creating package: {0}", className);

      return (Package)Activator.CreateInstance(GetType(className), BindingFlags.CreateInstance, null, new object[] {el}, null);
    }

    internal static ISetupLogSaveloader CreateSetupLogsSaveloader(XmlElement el)
    {
      string className = el.GetAttribute("_className");

      Log("Creating setup logs saveloader: {0}", className);

      return (ISetupLogSaveloader)Activator.CreateInstance(GetType(className), BindingFlags.CreateInstance, null, new object[] { el }, null);
    }

    internal static Statistics CreateStatistics(XmlElement el)
    {
      string className = el.GetAttribute("_className");

      Log("Creating statistics: {0}", className);

      return (Statistics)Activator.CreateInstance(GetType(className), el, core);
    }

    /// <summary>
    /// Searches the currently loaded assemblies in the order AppDomain returns them and takes the
    /// first that defines the full type name; a null or empty name, or a name found nowhere,
    /// throws.
    /// </summary>
    public static Type GetType(string className)
    {
      if (string.IsNullOrEmpty(className))
        throw new ArgumentException("Classname can't be empty\n" + new StackTrace());

      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type type = assembly.GetType(className, false);

        if (type != null)
          return type;
      }

      throw new InvalidOperationException("Failed to find type: " + className);
    }

    public static void HandleException(Exception e, string where)
    {
      // Socket errors are dropped entirely, without logging.
      if (e is SocketException)
        return;

      Log(DebugEvent.Error, "{0}: [{1}]{2}", where, e.GetType().Name, e.Message);
      Log(DebugEvent.Error, FormatStacktrace(e));

      // Each inner exception in the chain is logged with its own stack trace.
      for (Exception ex = e.InnerException; ex != null; ex = ex.InnerException)
      {
        Log(DebugEvent.Error, "Inner exception: [{0}]{1}", ex.GetType().Name, ex.Message);
        Log(DebugEvent.Error, FormatStacktrace(ex));
      }

      // Without a core, or for a SilentException, the error is only logged and no dialog is shown.
      if (core == null)
        return;

      if (e is SilentException)
        return;

      // Falls back to this title when the short-name variable is missing or reading it throws.
      string appName = "The Application";
      try
      {
        appName = core.GetVariable(Variables.VAR_SHORTNAME, appName);
      }
      // ReSharper disable once RedundantCatchClause
      catch
      {

      }

      core.UI.ShowMessage(appName, !IsDebug ? e.Message : "[" + e.GetType().Name + "]: " + e.Message
        , MessageBoxIcon.Error);
    }

    /// <summary>
    /// Builds one "at Namespace.Outer.Inner.Method(Type name, ...)" line per frame, followed by a
    /// file and line when symbols give one, or else an IL offset; a null exception formats the
    /// current call stack.
    /// </summary>
    public static string FormatStacktrace(Exception e)
    {
      StackTrace trace = e == null ? new StackTrace() : new StackTrace(e, true);
      StringBuilder message = new StringBuilder();
      foreach (StackFrame frame in trace.GetFrames())
      {
        if (message.Length > 0)
          message.AppendLine();

        MethodBase method = frame.GetMethod();
        Type type = method.DeclaringType;
        message.Append("at ").Append(method.DeclaringType.Namespace);

        // Every type name and dot is inserted at the same spot, so outer declaring types end up in
        // front: for Inner nested in Outer, the text grows ".Inner" and then ".Outer.Inner".
        int insertAt = message.Length;
        do
        {
          message.Insert(insertAt, type.Name);
          message.Insert(insertAt, '.');
          type = type.DeclaringType;
        } while (type != null);

        message.Append('.').Append(method.Name).Append('(');

        bool first = true;
        foreach (ParameterInfo info in method.GetParameters())
        {
          if (!first)
            message.Append(", ");

          first = false;

          message.Append(info.ParameterType.Name).Append(' ').Append(info.Name);
        }

        message.Append(')');

        string path = frame.GetFileName();
        if (!string.IsNullOrWhiteSpace(path))
          message.AppendLine().Append("in ").Append(path).Append(":").Append(frame.GetFileLineNumber());
        else
        {
          int offset = frame.GetILOffset();
          // The offset is printed as four hex digits, so offset 26 appears as "#IL001A".
          if (offset != -1)
            message.Append("#IL").Append(offset.ToString("X4"));
        }
      }

      return message.ToString();
    }

    /// <summary>
    /// Writes the batch file to the temp folder and starts it hidden without waiting, so this
    /// process can exit while the batch keeps running.
    /// </summary>
    public static void DoSelfDelete(ICore core)
    {
      string dir = Path.GetTempPath();
      string path = Path.Combine(dir, "__ib_self_delete.bat");

      string content = GetSelfDeleteBatContent(core, path);
      File.WriteAllText(path, content);

      RunSilent(path, dir, null);
    }

    static void RunSilent(string filename, string workingDir, string args)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo
      {
        Arguments = args,
        WindowStyle = ProcessWindowStyle.Hidden,
        CreateNoWindow = true,
        FileName = filename,
        WorkingDirectory = workingDir
      };

      Process.Start(startInfo);
    }

    /// <summary>
    /// The batch waits timeout seconds, force-deletes the executable and loops until it no longer
    /// exists, since a running executable cannot be deleted; it then deletes the batch file itself.
    /// </summary>
    private static string GetSelfDeleteBatContent(ICore core, string batPath, int timeout = 1)
    {
      string path = core.IO.GetCurrentExecutablePath();

      StringBuilder sb = new StringBuilder();
      sb.AppendLine(":While");
      sb.Append("timeout ").Append(timeout).AppendLine();
      sb.Append("del /F \"").Append(path).AppendLine("\"");
      sb.Append("if exist \"").Append(path).AppendLine("\" goto While");
      sb.Append("del \"").Append(batPath).AppendLine("\"");

      return sb.ToString();
    }
  }
}
