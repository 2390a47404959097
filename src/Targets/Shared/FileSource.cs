using System.IO;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Package source that reads the attached pack, or else the pack file that the "path" attribute
  /// of its settings element names; variables in the path are expanded when it is opened.
  /// </summary>
  internal class FileSource : Source
  {
    private readonly string path;

    public FileSource(XmlElement el, ICore core) : base(el, core)
    {
      path = el.GetAttributeOptional("path");
      flags = SourceFlags.Reopenable;
    }

    public override bool OpenStream()
    {
      if (base.OpenStream())
        return true;

      string file = path == null ? null : core.TranslateString(path);
      if (!File.Exists(file))
        return false;

      stream = new FileStream(file, FileMode.Open, FileAccess.Read);
      return true;
    }
  }
}
