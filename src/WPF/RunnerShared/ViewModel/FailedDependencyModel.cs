/*
 * Adapts a failed dependency for binding: title and description are resolved through the core's
 * strings, and the link is collapsed when the dependency has no URL.
 */
using System.Windows;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class FailedDependencyModel
  {
    readonly IFailedDependency source;
    readonly ICore core;

    public FailedDependencyModel(IFailedDependency source, ICore core)
    {
      this.source = source;
      this.core = core;
    }

    public string Title => core.Strings.GetString(source.Title);

    public string Description => core.Strings.GetString(source.Description);

    public string Url => source.URL;

    public Visibility UrlVisibility => source.URL == null ? Visibility.Collapsed : Visibility.Visible;
  }
}
