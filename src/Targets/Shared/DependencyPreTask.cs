using System.IO;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// A dependency the product needs: reports itself as failed when nothing exists at its path
  /// (variables expanded). Title, description and url are what the window's dependencies page shows.
  /// </summary>
  internal class DependencyPreTask : ConditionalEntity, IPreTask, IFailedDependency
  {
    private readonly string path;

    public DependencyPreTask(XmlElement el) : base(el)
    {
      path = el.GetAttributeRequired("path");
      Title = el.GetAttributeOptional("title");
      Description = el.GetAttributeOptional("description");
      URL = el.GetAttributeOptional("url");
      ExecutionSettings = el.GetAttributeOptionalEnum("settings", PreTaskExecutionSettings.Default);
    }

    public string Title { get; }
    public string Description { get; }
    public string URL { get; }
    public PreTaskExecutionSettings ExecutionSettings { get; }

    public bool ShouldExecute(ICore core)
    {
      return CheckConditions(core);
    }

    public void Execute(ICore core)
    {
      string actual = core.TranslateString(path);
      if (!File.Exists(actual) && !Directory.Exists(actual))
        core.AddFailedDependency(this);
    }
  }
}
