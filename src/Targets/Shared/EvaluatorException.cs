/*
 * Carries the expression and a character position; Description prints the expression, then on the
 * next line a caret after Index spaces, so Index 3 puts it under the fourth character.
 */
using System;
using System.Text;

namespace VallaVio.Targets.Shared
{
  internal class EvaluatorException: Exception
  {
    public int Index { get; }
    public string Value { get; }

    internal EvaluatorException(string message, string value, int index): base(message)
    {
      Index = index;
      Value = value;
    }

    public string Description
    {
      get
      {
        StringBuilder sb = new StringBuilder(Value);

        sb.AppendLine();

        for (int i = 0; i < Index; i++)
          sb.Append(' ');
        sb.Append('^');

        return sb.ToString();
      }
    }
  }
}
