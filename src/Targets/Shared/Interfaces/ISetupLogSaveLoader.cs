/*
 * Saves a core's setup logs along with the given variable names, and loads them back, reporting a
 * bool.
 */
using System.Collections.Generic;

namespace VallaVio.Targets.Shared.Interfaces
{
  internal interface ISetupLogSaveloader
  {
    void SaveSetupLogs(ICore core, IEnumerable<string> variables);
    bool LoadSetupLogs(ICore core);
  }
}
