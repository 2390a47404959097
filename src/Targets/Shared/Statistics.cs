using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

using Core = VallaVio.Targets.Shared.Interfaces.ICore;

namespace VallaVio.Targets.Shared
{
  internal class Statistics : IStatistics
  {
    protected readonly Core core;

    public Statistics(XmlElement el, Core core)
    {
      this.core = core;
    }

    public virtual void OnEvent(StatisticsEvent e)
    {
    }

    public virtual void OnExit()
    {
    }
  }
}
