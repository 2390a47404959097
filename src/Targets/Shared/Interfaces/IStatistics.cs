/*
 * Receives setup statistics events and a notification at exit.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public interface IStatistics
  {
    void OnEvent(StatisticsEvent e);
    void OnExit();
  }
}
