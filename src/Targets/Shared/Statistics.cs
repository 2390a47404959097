/*
 * Default statistics sink that ignores every event and the exit notice; subclasses override
 * OnEvent and OnExit to record them.
 */
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  internal class Statistics : IStatistics
  {
    protected readonly ICore core;

    public Statistics(XmlElement el, ICore core)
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
