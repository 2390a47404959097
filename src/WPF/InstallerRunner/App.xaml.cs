/*
 * Starts the installer either without a window or with the WPF wizard, depending on the command
 * line. The UI culture is set first, so that text and formatting follow the user's locale. The
 * process exit code always comes from the setup core: from the silent UI's Run, from a failed
 * Initialize, or from core.Shutdown after the wizard closes.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;
using VallaVio.WPF.InstallerRunner.ViewModel;
using VallaVio.WPF.InstallerRunner.UI;

namespace VallaVio.WPF.InstallerRunner
{
  sealed partial class App
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
      Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
      FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag));
      // WPF elements format bound values with en-US unless the Language default is overridden, so
      // this makes numbers and sizes follow the user's culture.
      FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), metadata);

      // Closing the main window must not end the app before core.Shutdown supplies the exit code.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;

      bool silent = false;
      // Any argument that ends in "silent", in any case, selects silent mode, for example
      // "/silent" or "-SILENT".
      foreach(string s in e.Args)
        if(s.EndsWith("silent", StringComparison.OrdinalIgnoreCase))
        {
          silent = true;
          break;
        }

      if(silent)
      {
        SilentUI ui = new SilentUI();
        SetupTarget.CreateCore(ui, e.Args);
        Shutdown(ui.Run());
      }
      else
      {
        InstallerViewModel viewModel = new InstallerViewModel();
        ICore core = SetupTarget.CreateCore(viewModel, e.Args);

        // Erorr happened
        if(core == null)
        {
          // Exit code 4 means the core could not be created.
          Shutdown(4);
          return;
        }

        // Some error happened on initialize
        int? result = core.Initialize();
        // A null result means initialisation succeeded; any other value becomes the exit code and
        // the wizard is never shown.
        if(result != null)
        {
          Shutdown(result.Value);
          return;
        }

        // ShowDialog blocks until the wizard closes, and only then is the core shut down.
        new WindowMain(viewModel).ShowDialog();
        Shutdown(core.Shutdown());
      }
    }
  }
}
