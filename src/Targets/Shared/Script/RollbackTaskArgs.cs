/*
 * Task arguments used while rolling back: progress reports are dropped, cancellation is never
 * reported, and all variable access is forwarded to a translator built over a dictionary supplied
 * through VariablesContext. Tasks reach the variables through Variables, which returns this
 * object, so VariablesContext must be set before any task reads or writes a variable.
 */
using System;
using System.Collections.Generic;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared.Script
{
  internal class RollbackTaskArgs : SetupTaskArgs, IVariableTranslator
  {
    private VariableTranslatorImpl vars;

    public RollbackTaskArgs(ICore core, ISetupUI ui, SetupScript engine) : base(core, ui, engine)
    {
    }

    // for reusability and avoiding GC cycles
    public IDictionary<string, string> VariablesContext
    {
      // Each assignment wraps the given dictionary in a new translator; before the first one vars
      // is null and every variable member below would throw NullReferenceException.
      set => vars = new VariableTranslatorImpl(value);
    }

    public override IVariableTranslator Variables => this;

    #region IVariableTranslator
    public override void OnTaskProgress(long progressDelta)
    {
    }

    // rollback will not be canceled, of course
    public override bool IsCanceled => false;

    public string TranslateString(string value, Local[] locals = null)
    {
      return vars.TranslateString(value, locals);
    }

    public void SetVariable(string name, string value)
    {
      vars.SetVariable(name, value);
    }

    public bool TryGetVariable(string name, out string value, bool translate = true)
    {
      return vars.TryGetVariable(name, out value, translate);
    }

    public string GetVariable(string name, string defaultValue, bool translate = true)
    {
      return vars.GetVariable(name, defaultValue, translate);
    }

    public bool TryGetVariable<TType>(string name, TryParseDelegate<TType> parser, out TType value, bool translate = true)
    {
      return vars.TryGetVariable(name, parser, out value, translate);
    }

    public TType GetVariable<TType>(string name, Func<string, TType> parser, TType defaultValue = default(TType), bool translate = true)
    {
      return vars.GetVariable(name, parser, defaultValue, translate);
    }
    #endregion
  }
}
