/*
 * Gives each task access to the core's package, variables, strings, IO and UI, and routes the
 * task's progress reports back to the running SetupScript.
 */
namespace VallaVio.Targets.Shared.Script {
  using Interfaces;
  using Templates;

  internal class SetupTaskArgs: ISetupTaskArgs {
  		private readonly ICore core;
      private readonly ISetupUI ui;
      private readonly SetupScript engine;
      public SetupTaskArgs(ICore core, ISetupUI ui, SetupScript engine) {
          this.core = core;
          this.ui = ui;
          this.engine = engine;
      }

      public Package Package {
          get { return core.Bundle.Package; }
      }

      public virtual IVariableTranslator Variables {
          get { return core; }
      }
      public ISetupUI UI {
          get { return ui; }
      }
      public IStringProvider StringProvider {
          get { return core.Strings; }
      }
      public ISetupIO IO {
          get { return core.IO; }
      }
      public ICore Core {
          get { return core; }
      }
      public virtual void OnTaskProgress(long progressDelta) {
          // The delta is added to the script's running position, which then reports the new
          // position to the UI.
          engine.OnTaskProgress(progressDelta);
      }

      public virtual bool IsCanceled {
          // Asks the core on every read instead of keeping the value.
          get { return core.IsCanceled(true); }
      }
  }
}
