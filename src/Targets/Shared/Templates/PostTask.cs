/*
 * Base for a conditional task run after setup; it runs only when its condition holds against the
 * core's variables.
 */
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared.Templates
{
  internal abstract class PostTask : ConditionalEntity, IPostTask
  {
    protected PostTask(XmlElement el) : base(el)
    {
    }

    public abstract void Execute(ICore core);

    public virtual bool ShouldExecute(ICore core)
    {
      return CheckConditions(core);
    }
  }
}
