using System.Diagnostics;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Starts the program that its path names, with its optional args (variables expanded in both),
  /// after a successful setup.
  /// </summary>
  internal class RunPostTask : PostTask
  {
    private readonly string path;
    private readonly string args;

    public RunPostTask(XmlElement el) : base(el)
    {
      path = el.GetAttributeRequired("path");
      args = el.GetAttributeOptional("args", "");
    }

    public override void Execute(ICore core)
    {
      SetupTarget.Log("Starting {0}", path);
      Process.Start(core.TranslateString(path), core.TranslateString(args))?.Dispose();
    }
  }
}
