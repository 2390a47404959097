/*
 * Abstract base for saving setup logs along with chosen variables and loading them back; the XML
 * element is ignored here.
 */
using System.Collections.Generic;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared.Templates
{
  internal abstract class SetupLogSaveLoader : ISetupLogSaveloader
  {
    protected SetupLogSaveLoader(XmlElement el) { }
    public abstract void SaveSetupLogs(ICore core, IEnumerable<string> variables);
    public abstract bool LoadSetupLogs(ICore core);
  }
}
