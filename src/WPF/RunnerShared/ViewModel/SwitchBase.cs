/*
 * Base for the checkbox entries bound in the switch lists. By default an entry is visible and
 * enabled, and Update does nothing.
 */
using System.Windows;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  abstract class SwitchBase
  {
    protected readonly ICore core;

    protected SwitchBase(ICore core)
    {
      this.core = core;
    }

    public virtual void Update()
    {
    }

    public virtual Visibility Visibility => Visibility.Visible;

    public virtual bool IsEnabled => true;

    public abstract bool IsChecked {get; set;}
  }
}
