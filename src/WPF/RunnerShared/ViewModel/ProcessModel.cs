/*
 * Snapshot of a process to be closed: title, PID and icon, converted once into a WPF bitmap. Image
 * stays null when the process has no icon.
 */
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using VallaVio.Targets.Shared;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class ProcessModel
  {
    public ProcessModel(ProcessVisualInfo info)
    {
      Title = info.Title;
      Pid = info.Process.Id;

      if (info.Icon != null)
        Image = Imaging.CreateBitmapSourceFromHIcon(info.Icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }

    public string Title {get;}

    public int Pid {get;}

    public BitmapSource Image {get;}
  }
}
