using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Xml;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Tests
{
  /// <summary>
  /// A folder of its own for one run of the engine, driven as App.OnStartup's silent branch drives
  /// it, with the settings and strings that InstallerRunner ships.
  /// </summary>
  internal sealed class Sandbox : IDisposable
  {
    public static readonly Assembly Runner = Assembly.Load("InstallerRunner");
    public const string Extract = "<task _className=\"VallaVio.Targets.Shared.ExtractTask\" />";

    private readonly string name = "vv-" + Guid.NewGuid().ToString("N");
    public string Dir => Path.Combine(Path.GetTempPath(), name);
    public string TargetDir => Path.Combine(Dir, "app");
    public string TargetArg => "${:temp}" + name + "/app";
    public string LogFile => Path.Combine(Dir, "logs", "Sample.setup.xml");
    public string Pack => Path.Combine(Dir, "Setup.pack");

    /// <summary>
    /// The assembly that SetupTarget reads its resources from; by default the runner itself.
    /// </summary>
    public Assembly Assembly = Runner;

    public Sandbox()
    {
      Directory.CreateDirectory(Dir);
    }

    /// <summary>
    /// Serves the shipped settings as edit changes them, and the other resources as they are.
    /// </summary>
    public void EditSettings(Action<XmlElement> edit)
    {
      XmlDocument doc = ShippedSettings();
      edit(doc.DocumentElement);
      Assembly = new EditedRunner(Encoding.UTF8.GetBytes(doc.OuterXml));
    }

    private sealed class EditedRunner : Assembly
    {
      private readonly byte[] settings;

      public EditedRunner(byte[] settings)
      {
        this.settings = settings;
      }

      public override Stream GetManifestResourceStream(string name) =>
        name == "VallaVio.Settings.xml" ? new MemoryStream(settings) : Runner.GetManifestResourceStream(name);

      public override string Location => Runner.Location;

      public override AssemblyName GetName() => Runner.GetName();
    }

    public static XmlDocument ShippedSettings()
    {
      var doc = new XmlDocument();
      using (Stream stream = Runner.GetManifestResourceStream("VallaVio.Settings.xml"))
        doc.Load(stream);
      return doc;
    }

    public string File(string relative) => Path.Combine(TargetDir, relative);

    /// <summary>
    /// Writes the package: each file with its manifest attributes, and a script with the tasks.
    /// </summary>
    public string MakePack(string tasks, params (string name, string content, string manifest)[] files)
    {
      string guid = ShippedSettings().DocumentElement.GetAttribute("guid");
      using (var zip = new ZipArchive(new FileStream(Pack, FileMode.Create), ZipArchiveMode.Create))
      {
        var manifest = new StringBuilder("<files>");
        foreach (var file in files)
        {
          Write(zip, file.name, file.content);
          manifest.AppendFormat("<file name=\"{0}\" {1} />", file.name, file.manifest);
        }

        Write(zip, ".Manifest.xml", manifest.Append("</files>").ToString());
        Write(zip, ".Install.Script.xml",
          "<script guid=\"" + guid + "\"><tasks><metatask _uid=\"Main\">" + tasks + "</metatask></tasks></script>");
      }
      return Pack;
    }

    private static void Write(ZipArchive zip, string name, string content)
    {
      using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
        writer.Write(content);
    }

    /// <summary>
    /// Runs the engine once with the package attached; caller acts on the core before it runs.
    /// </summary>
    public int Install(Action<ICore> caller = null, params string[] args)
    {
      return Install(new WatchedUI(), caller, args);
    }

    public int Install(WatchedUI ui, Action<ICore> caller = null, params string[] args)
    {
      var all = new List<string> { "/attach", "Setup.pack" };
      all.AddRange(args);
      return Run(ui, caller, all.ToArray());
    }

    /// <summary>
    /// A value that starts with '/' is read as a switch, so the folders are given through ${:temp}
    /// and the package relative to the sandbox, which is the current folder during the run.
    /// </summary>
    public int Run(Action<ICore> caller, params string[] args)
    {
      return Run(new WatchedUI(), caller, args);
    }

    public int Run(WatchedUI ui, Action<ICore> caller, params string[] args)
    {
      var all = new List<string>
      {
        "/silent", "--~targetDir", TargetArg, "--~setupLogDir", "${:temp}" + name + "/logs",
        "--ignoreDuplicateCheck", "True"
      };
      all.AddRange(args);

      SetupTarget.SETUP_ASSEMBLY = Assembly;
      string currentDir = Environment.CurrentDirectory;
      Environment.CurrentDirectory = Dir;
      try
      {
        ICore core = SetupTarget.CreateCore(ui, all.ToArray());
        caller?.Invoke(core);
        return ui.Silent.Run();
      }
      finally
      {
        // A run that ends in Initialize never reaches Shutdown, which would release the core.
        SetupTarget.Core = null;
        Environment.CurrentDirectory = currentDir;
      }
    }

    public void Dispose()
    {
      try
      {
        Directory.Delete(Dir, true);
      }
      catch (IOException)
      {
      }
    }
  }
}
