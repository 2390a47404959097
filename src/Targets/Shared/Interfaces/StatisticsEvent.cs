/*
 * Milestones reported to IStatistics.OnEvent, covering launch, license, download, setup and the
 * final outcome.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public enum StatisticsEvent
  {
    Launch,
    LicenseAccepted,
    DependenciesFailed,
    DownloadStart,
    DownloadOk,
    DownloadFailed,
    SetupStart,
    SetupOk,
    SetupFailed,
    Finish,
    Failure,
    Cancel,
    NotNeeded
  }
}
