/*
 * Callback signature that receives one ProgressData progress update.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public delegate void OnProgressDelegate(ProgressData progress);
}
