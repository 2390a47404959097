/*
 * Builds a command-line string out of variables and arguments, starting with any variables a
 * CommandLineParser already holds. Both kinds share one dictionary: variables are keyed with the
 * "--" prefix and arguments with "/". Adding the same key again replaces the earlier value.
 * ToString joins the entries in the dictionary's enumeration order and quotes values that contain
 * a space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  internal class CommandLineBuilder
  {
    private readonly IVariableTranslator core;
    private readonly Dictionary<string, string> args = new Dictionary<string, string>();

    public CommandLineBuilder(IVariableTranslator core, CommandLineParser parser = null)
    {
      this.core = core;
      if (parser != null)
      {
        // Add is safe here because the builder is still empty and the parser's variables come from
        // a dictionary, so their names are distinct.
        foreach (Tuple<string, string> var in parser.EnumerateVariables())
          args.Add(CommandLineParser.VAR_PREFIX + var.Item1, var.Item2);
      }
    }

    public CommandLineBuilder AddVariable<T>(string name, T value)
    {
      args[CommandLineParser.VAR_PREFIX + name] = value.ToString();
      return this;
    }

    public CommandLineBuilder AddVariable(string name)
    {
      // The variable is added only when the translator resolves the name; otherwise the builder is
      // left unchanged.
      if (core.TryGetVariable(name, out var value, true))
        args[CommandLineParser.VAR_PREFIX + name] = value;

      return this;
    }

    public CommandLineBuilder AddDependentArg(string variableName, string arg, string argValue = null, bool useVariable = false)
    {
      if (!core.TryGetVariable(variableName, out string variable, true))
        return this;

      // The argument is skipped when the variable is missing or equals "false" in any letter case;
      // for example "False" skips it, while "0" still adds it.
      if (variable.ToLower() == "false")
        return this;

      return AddArg(arg, useVariable ? variable : argValue);
    }

    public CommandLineBuilder AddArg(string name, string value = null)
    {
      args[CommandLineParser.ALT_PREFIX + name] = value;
      return this;
    }

    public override string ToString()
    {
      StringBuilder result = new StringBuilder();

      foreach (KeyValuePair<string, string> pair in args)
      {
        if (result.Length > 0)
          result.Append(" ");

        result.Append(pair.Key);

        // A null or whitespace-only value writes the key alone, so AddArg("q") gives "/q".
        if (!String.IsNullOrWhiteSpace(pair.Value))
        {
          if (pair.Value.IndexOf(' ') == -1)
            result.Append(" ").Append(pair.Value);
          else
            result.Append(" \"").Append(pair.Value).Append("\"");
        }
      }

      return result.ToString();
    }
  }
}
