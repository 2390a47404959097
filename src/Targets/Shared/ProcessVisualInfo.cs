/*
 * Captures, once at construction, a title, an optional icon and the Process itself for one running
 * process.
 */
using System.Diagnostics;
using System.Drawing;

namespace VallaVio.Targets.Shared
{
  public class ProcessVisualInfo
  {
    private Icon icon;
    private string title;
    private Process process;

    internal ProcessVisualInfo(Process process, bool getIcon)
    {
      this.process = process;

      // Falls back from the window title to the main module name to "#" plus the id only when
      // reading throws, so an empty window title is kept; a failed icon read leaves Icon null.
      try
      {
        title = process.MainWindowTitle;
      }
      catch
      {
        try
        {
          title = process.MainModule.ModuleName;
        }
        catch
        {
          title = "#" + process.Id;
        }
      }

      if (getIcon)
        try
        {
          icon = Icon.ExtractAssociatedIcon(process.MainModule.FileName);
        }
        catch { }
    }

    public Icon Icon
    {
      get { return icon; }
    }

    public string Title
    {
      get { return title; }
    }

    public Process Process
    {
      get { return process; }
    }
  }
}
