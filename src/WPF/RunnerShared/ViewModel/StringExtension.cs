/*
 * XAML markup extension that turns a string id into localized text. When SetupTarget.Core is null,
 * the id itself is returned.
 */
using System;
using System.Windows.Markup;
using VallaVio.Targets.Shared;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class StringExtension: MarkupExtension
  {
    public string Id {get; set;}

    public StringExtension(string id)
    {
      Id = id;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      return SetupTarget.Core == null? Id: SetupTarget.Core.Strings.GetString(Id);
    }
  }
}
