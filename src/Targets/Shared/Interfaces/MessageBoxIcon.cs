/*
 * Icon choice for setup messages; the path converter maps None to null.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public enum MessageBoxIcon
  {
    None,
    Information, 
    Question,
    Warning,
    Error
  }
}
