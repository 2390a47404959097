using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

using Core = VallaVio.Targets.Shared.Interfaces.ICore;

namespace VallaVio.Targets.Shared.Templates
{
  internal abstract class PostTask : ConditionalEntity, IPostTask
  {
    protected PostTask(XmlElement el) : base(el)
    {
    }

    public abstract void Execute(Core core);

    public virtual bool ShouldExecute(Core core)
    {
      return CheckConditions(core);
    }
  }
}
