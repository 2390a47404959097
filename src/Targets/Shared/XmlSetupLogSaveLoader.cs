/*
 * SaveSetupLogs writes a setupLog root with a version attribute, a variables element and a records
 * element, and LoadSetupLogs reads that same shape back into the core, so the element and
 * attribute names in the two methods must stay in step. The saved version comes back as the
 * installed version.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Keeps the setup log in an XML file whose path the "path" attribute of its settings element
  /// gives (variables expanded): the installed version, the saved variables and the log records.
  /// </summary>
  internal class XmlSetupLogSaveLoader : SetupLogSaveLoader
  {
    private readonly string path;

    public XmlSetupLogSaveLoader(XmlElement el) : base(el)
    {
      path = el.GetAttributeRequired("path");
    }

    public override void SaveSetupLogs(ICore core, IEnumerable<string> variables)
    {
      var doc = new XmlDocument();
      XmlElement root = doc.CreateElement("setupLog");
      doc.AppendChild(root);
      root.SetAttribute("version", core.GetVariable(Variables.VAR_VERSION, ""));

      XmlElement vars = root.AddElement("variables");
      // Names the core does not know are left out rather than written empty.
      foreach (string name in variables)
        if (core.TryGetVariable(name, out string value, false))
        {
          XmlElement variable = vars.AddElement("variable");
          variable.SetAttribute("name", name);
          variable.InnerText = value;
        }

      XmlElement records = root.AddElement("records");
      foreach (SetupLog.ActionRecord action in core.IO.SetupLog)
      {
        XmlElement record = records.AddElement("record");
        record.SetAttribute("path", action.Path);
        // Flags are written as enum names and read back with GetAttributeRequiredEnum; a null tag
        // is omitted, so it loads back as null.
        record.SetAttribute("flags", action.Flags.ToString());
        record.SetAttribute("size", action.Size.ToString());
        if (action.Tag != null)
          record.SetAttribute("tag", action.Tag);
      }

      string file = core.TranslateString(path);
      // The log folder is created first because XmlDocument.Save does not create missing folders.
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      doc.Save(file);
      SetupTarget.Log("Saved setup log: {0}", file);
    }

    public override bool LoadSetupLogs(ICore core)
    {
      string file = core.TranslateString(path);
      if (!File.Exists(file))
        return false;

      // With no resolver, external DTDs and entities named in the file are not fetched.
      var doc = new XmlDocument { XmlResolver = null };
      doc.Load(file);
      XmlElement root = doc.DocumentElement;

      // GetElementsByTagName searches all descendants in document order, so variables are set and
      // records loaded in the order they were saved.
      foreach (XmlElement variable in root.GetElementsByTagName("variable"))
        core.SetVariable(variable.GetAttribute("name"), variable.InnerText);

      core.SetVariable(Variables.VAR_INSTALLED_VERSION, root.GetAttribute("version"));

      foreach (XmlElement record in root.GetElementsByTagName("record"))
        core.IO.SetupLog.LoadRecord(new SetupLog.ActionRecord(record.GetAttribute("path"),
          record.GetAttributeRequiredEnum<FileLogFlags>("flags"), record.GetAttributeOptional("tag"),
          record.GetAttributeRequired("size", long.Parse)));

      SetupTarget.Log("Loaded setup log: {0}", file);
      return true;
    }
  }
}
