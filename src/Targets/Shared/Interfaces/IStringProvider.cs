namespace VallaVio.Targets.Shared.Interfaces
{
  /// <summary>
  /// String provider interface. Strings here are getted from setup configuration, and may contain variables and locals.
  /// </summary>
  public interface IStringProvider
  {
    /// <summary>
    /// Gets string from base without translation.
    /// </summary>
    /// <param name="id">String id</param>
    /// <returns>String</returns>
    string GetString(string id);

    /// <summary>
    /// Gets string from base and replaces locals.
    /// </summary>
    /// <param name="id">String id</param>
    /// <param name="locals">Local vars</param>
    /// <returns>String</returns>
    string GetString(string id, params Local[] locals);

    /// <summary>
    /// Sets or overrides a string for one locale; value is stored raw, variables expanded on read.
    /// </summary>
    void SetString(string name, string value, string locale);
  }
}
