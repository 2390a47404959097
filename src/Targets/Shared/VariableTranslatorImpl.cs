/*
 * Stores named string variables in a dictionary and reads them back with placeholders expanded
 * through VariableCore, optionally parsing the result; SetVariable reports every change through
 * OnSet.
 */
using System;
using System.Collections.Generic;
using VallaVio.Targets.Shared.Interfaces;

// ReSharper disable once CheckNamespace
namespace VallaVio.Targets.Shared
{
  internal class VariableTranslatorImpl : IVariableTranslator
  {
    public event Action<string, string> OnSet;

    private readonly IDictionary<string, string> variables;

    public VariableTranslatorImpl()
    {
      variables = new Dictionary<string, string>();
    }

    /// <summary>
    /// Keeps the given dictionary itself, so changes made here and by its other holders are seen by
    /// both.
    /// </summary>
    public VariableTranslatorImpl(IDictionary<string, string> variables)
    {
      this.variables = variables;
    }

    public IDictionary<string, string> Variables
    {
      get { return variables; }
    }

    public string TranslateString(string value, Local[] locals = null)
    {
      return VariableCore.TranslateString(value, variables, locals);
    }

    public void SetVariable(string name, string value)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      // A null value removes the variable; OnSet is raised in both cases, with null after a
      // removal.
      if (value != null)
        variables[name] = value;
      else
        variables.Remove(name);

      if (OnSet != null)
        OnSet(name, value);
    }

    /// <summary>
    /// Expansion happens at read time, without locals, so a stored "${~targetDir}\bin" follows
    /// later changes to the referenced variable; with translate false the raw text is returned.
    /// </summary>
    public bool TryGetVariable(string name, out string value, bool translate = true)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      if (!variables.TryGetValue(name, out value))
        return false;

      if (translate)
        value = TranslateString(value);

      return true;
    }

    public bool TryGetVariable<TType>(string name, TryParseDelegate<TType> parser, out TType value, bool translate = true)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      // For a missing variable the output is default and false is returned; otherwise the parser's
      // result decides.
      value = default(TType);

      string source;
      if (!variables.TryGetValue(name, out source))
        return false;

      if (translate)
        source = TranslateString(source);

      return parser(source, out value);
    }

    public string GetVariable(string name, string defaultValue, bool translate=true)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      string result;
      return !TryGetVariable(name, out result, translate) ? defaultValue : result;
    }

    /// <summary>
    /// The parser is only called when the variable exists; a missing one gives defaultValue.
    /// </summary>
    public TType GetVariable<TType>(string name, Func<string, TType> parser, TType defaultValue = default(TType), bool translate=true)
    {
      if (parser == null)
        throw new ArgumentNullException("parser");

      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      string value;
      return !TryGetVariable(name, out value, translate) ? defaultValue : parser(value);
    }
  }
}
