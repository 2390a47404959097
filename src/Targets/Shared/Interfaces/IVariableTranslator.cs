/*
 * Contract for named string variables: setting them, reading them with or without translation, and
 * translating text that may use local values.
 */
using System;

namespace VallaVio.Targets.Shared.Interfaces
{
  public interface IVariableTranslator
  {
    string TranslateString(string value, Local[] locals = null);
    void SetVariable(string name, string value);
    bool TryGetVariable(string name, out string value, bool translate = true);
    /// <summary>
    /// The generic overloads convert the raw string with a caller-supplied parser, such as
    /// int.TryParse for this form.
    /// </summary>
    bool TryGetVariable<TType>(string name, TryParseDelegate<TType> parser, out TType value, bool translate = true);
    string GetVariable(string name, string defaultValue, bool translate = true);
    TType GetVariable<TType>(string name, Func<string, TType> parser, TType defaultValue = default, bool translate = true);
  }
}
