/*
 * Splits a command line into arguments and variables in one pass. Each name is settled only when
 * the next token is read, or when input ends. Tokens starting with "--" name variables, and tokens
 * starting with "-" or "/" name arguments. A token that follows no name is dropped. A variable
 * given no value becomes "True", and an argument given no value is stored as null, which HasSwitch
 * tests for. Repeated names overwrite earlier ones.
 */
using System;
using System.Collections.Generic;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  internal class CommandLineParser
  {
    public const string PREFIX = "-";
    public const string ALT_PREFIX = "/";
    public const string VAR_PREFIX = "--";

    private Dictionary<string, string> args = new Dictionary<string, string>();
    private Dictionary<string, string> variables = new Dictionary<string, string>();

    public CommandLineParser(string[] commandline)
    {
      string lastArgName = null;
      string lastVarName = null;

      for (int i = 0; i < commandline.Length; i++)
      {
        string newVar = null;
        string newArg = null;

        // "--" must be tested first because every "--" token also starts with "-". For an
        // argument, one character is stripped, since "-" and "/" both have length 1.
        if (commandline[i].StartsWith(VAR_PREFIX))
          newVar = commandline[i].Substring(VAR_PREFIX.Length);
        else if (commandline[i].StartsWith(PREFIX) || commandline[i].StartsWith(ALT_PREFIX))
          newArg = commandline[i].Substring(PREFIX.Length);

        // A pending name takes this token as its value unless the token is itself a name: `--debug
        // -o out` gives variable debug = "True" and argument o = "out".
        if (lastVarName != null)
        {
          if (newVar != null || newArg != null)
            variables[lastVarName] = "True";
          else
            variables[lastVarName] = commandline[i];
        }

        if (lastArgName != null)
        {
          if (newArg != null || newVar != null)
            args[lastArgName] = null;
          else
            args[lastArgName] = commandline[i];
        }

        lastArgName = newArg;
        lastVarName = newVar;
      }

      if (lastVarName != null)
        variables[lastVarName] = "True";

      if (lastArgName != null)
        args[lastArgName] = null;
    }

    public void ApplyVariables(IVariableTranslator vars)
    {
      foreach (KeyValuePair<string, string> var in variables)
        vars.SetVariable(var.Key, var.Value);
    }

    public bool HasSwitch(string name)
    {
      // Returns true only for an argument given without a value; "-o out" is not a switch.
      return args.TryGetValue(name, out string result) && result == null;
    }

    public T GetArg<T>(string name, T defaultValue, Func<string, T> parser)
    {
      // The parser is called with null for a switch.
      return args.TryGetValue(name, out string result) ? parser(result) : defaultValue;
    }

    /// <summary>
    /// Returns null both for an absent argument and for a switch.
    /// </summary>
    public string this[string name] => args.TryGetValue(name, out string value) ? value : null;

    public IEnumerable<Tuple<string, string>> EnumerateVariables()
    {
      foreach (KeyValuePair<string, string> var in variables)
        yield return new Tuple<string, string>(var.Key, var.Value);
    }
  }
}
