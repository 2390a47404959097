namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// Describes a failed dependency.
  /// </summary>
  public interface IFailedDependency
  {
    /// <summary>
    /// Title (e.g. Microsoft Visual C++ 2010 x64)
    /// </summary>
    string Title { get; }
    /// <summary>
    /// Short description (e.g. which need this component)
    /// </summary>
    string Description { get; }
    /// <summary>
    /// Download URL (e.g. http://www.microsoft.com)
    /// </summary>
    string URL { get; }
  }
}
