/*
 * Result of a directory check: an error code, optionally the item it concerns, and the required
 * and available sizes for space checks.
 */
namespace VallaVio.Targets.Shared.Interfaces {
  public struct DirectoryCheckState {
    public readonly DirectoryCheckError Error;
      public readonly string ErrorTarget;

      public readonly long SizeRequired;
      public readonly long SizeAvailable;

      internal DirectoryCheckState(DirectoryCheckError error) {
          // Struct constructors must assign every field, so all fields are zeroed first; fields
          // this form does not set stay null or 0.
          this = new DirectoryCheckState();
          Error = error;
      }
      internal DirectoryCheckState(DirectoryCheckError error, string errorTarget) {
          this = new DirectoryCheckState();
          Error = error;
          ErrorTarget = errorTarget;
      }
      
      internal DirectoryCheckState(DirectoryCheckError error, string errorTarget, long sizeRequired, long sizeAvailable) {
          Error = error;
          ErrorTarget = errorTarget;
          SizeRequired = sizeRequired;
          SizeAvailable = sizeAvailable;
      }
  }
}
