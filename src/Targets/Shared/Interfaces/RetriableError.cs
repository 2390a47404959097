/*
 * Error kinds for which ISetupUI.OnRetriableError asks whether to repeat an operation.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public enum RetriableError
  {
    ExtractionInputError,
    ExtractionOutputError,
    WebConnectionError,
    WebOutputError
  }
}
