/*
 * Keeps a list of strings inside one variable reached through IVariableTranslator, joined by ';',
 * with any ';' inside an item stored as "\;". Values and the static SplitValues split the stored
 * text and turn "\;" back into ';'. Add escapes a new item and appends it, and RemoveExact and
 * RemoveAll split, filter and rebuild the text with CombineValues. The struct holds no list of its
 * own: each read and write goes back to the translator, so copies of it act on the same variable.
 */
using System;
using System.Collections.Generic;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  public struct ListVariable
  {
    private readonly IVariableTranslator variables;
    private readonly string variableName;

    public const char SEPARATOR = ';';
    private const string SEPARATOR_STR = ";";
    private const string ESCAPED_STR = "\\;";

    public ListVariable(IVariableTranslator variables, string variableName)
    {
      this.variables = variables;
      this.variableName = variableName;
    }

    public IEnumerable<string> Values
    {
      get
      {
        string variable;
        if (!variables.TryGetVariable(variableName, out variable, false))
          yield break;

        // A variable that exists but is empty counts as an empty list, not as one empty item.
        if (String.IsNullOrEmpty(variable)) yield break;

        int prev = 0;
        int start = 0;
        int index = 0;
        // Worked example: for stored text a\;b;c the first ';' found follows a backslash, so only
        // prev moves on and start stays 0. The next ';' at index 4 ends the item a\;b, which is
        // yielded as a;b. The search from 5 finds none, so index becomes the length 6 and c is
        // yielded last. A trailing ';' yields an empty last item.
        do
        {
          index = variable.IndexOf(SEPARATOR, prev);

          // skip turned semicolons
          if (index > 0 && variable[index - 1] == '\\')
          {
            prev = index + 1;
            continue;
          }

          if (index == -1) index = variable.Length;
          string result = UnnormalizeValue(variable.Substring(start, index - start));

          yield return result;

          prev = index + 1;
          start = index + 1;
        } while (index < variable.Length);
      }
    }

    private static string NormalizeValue(string value)
    {
      return value.Replace(SEPARATOR_STR, ESCAPED_STR);
    }

    private static IEnumerable<string> NormalizeValues(IEnumerable<string> values)
    {
      foreach (string value in values)
        yield return NormalizeValue(value);
    }

    private static string UnnormalizeValue(string value)
    {
      return value.Replace(ESCAPED_STR, SEPARATOR_STR);
    }

    public bool Add(string value, bool unique = false)
    {
      if (String.IsNullOrEmpty(value)) throw new ArgumentException("Value cannot be null or empty string", "value");
      value = NormalizeValue(value);

      string variable;
      // A missing variable is created holding just this item, so no leading separator is written.
      if (!variables.TryGetVariable(variableName, out variable, false))
      {
        variables.SetVariable(variableName, value);
        return true;
      }

      if (unique)
      {
        // Both sides are in escaped form, since value was normalized above. Each pass searches
        // from the end of the last token, and a token exactly as long as value is a whole item
        // equal to it. Example: with stored ab;b and value b, the first hit at 1 widens to token
        // ab (length 2) and is passed over. The next search from 2 hits at 3 with token b (length
        // 1), so Add returns false.
        int tokenStart, tokenEnd = 0;
        do
        {
          if (FindToken(variable, value, tokenEnd, out tokenStart, out tokenEnd))
            if (tokenEnd - tokenStart == value.Length)
              return false;
        } while (tokenEnd != -1);
      }

      variables.SetVariable(variableName, variable + SEPARATOR_STR + value);
      return true;
    }

    public void RemoveExact(string value)
    {
      if (String.IsNullOrEmpty(value)) throw new ArgumentException("Value cannot be null or empty string", "value");

      string variable;
      if (!variables.TryGetVariable(variableName, out variable, false)) return;

      // The rebuilt text is written back even when nothing matched; removing every item leaves an
      // empty string, which Values reads as an empty list.
      variables.SetVariable(variableName, RemoveValueExact(variable, value));
    }

    public void RemoveAll(string value)
    {
      if (String.IsNullOrEmpty(value)) throw new ArgumentException("Value cannot be null or empty string", "value");

      string variable;
      if (!variables.TryGetVariable(variableName, out variable, false)) return;

      // Drops every item that contains value anywhere, not only items equal to it.
      variables.SetVariable(variableName, RemoveAllValues(variable, value));
    }

    private static bool FindToken(string str, string value, int startIndex, out int tokenStart, out int tokenEnd)
    {
      // The match uses current-culture comparison and may land inside an item; the loops below
      // widen it to that item's bounds. When nothing is found both outputs are -1, which ends the
      // loop in Add.
      int pos = str.IndexOf(value, startIndex, StringComparison.CurrentCulture);

      if (pos == -1)
      {
        tokenEnd = tokenStart = -1;
        return false;
      }

      // An escaped separator belongs to the item, so the bounds pass over it.
      tokenStart = pos;
      while (tokenStart > 0 && (str[tokenStart - 1] != SEPARATOR || (tokenStart > 1 && str[tokenStart - 2] == '\\')))
        tokenStart--;

      tokenEnd = pos + value.Length;
      while (tokenEnd < str.Length && (str[tokenEnd] != SEPARATOR || str[tokenEnd - 1] == '\\'))
        tokenEnd++;

      return true;
    }

    public static IEnumerable<string> SplitValues(string source)
    {
      if (String.IsNullOrEmpty(source)) yield break;

      int prev = 0;
      int start = 0;

      int index;
      do
      {
        index = source.IndexOf(SEPARATOR, prev);

        // skip turned separator
        if (index > 0 && source[index - 1] == '\\')
        {
          prev = index + 1;
          continue;
        }

        if (index == -1) index = source.Length;
        string item = UnnormalizeValue(source.Substring(start, index - start));

        yield return item;

        prev = index + 1;
        start = index + 1;
      } while (index < source.Length);
    }

    public static string RemoveValueExact(string str, string value)
    {
      // The split items are already unescaped, so value is compared as it is.
      List<string> strings = new List<string>(SplitValues(str));

      for (int i = 0; i < strings.Count; i++)
        if (strings[i] == value)
        {
          strings.RemoveAt(i);
          i--;
        }

      return CombineValues(strings);
    }

    public static string RemoveAllValues(string str, string value)
    {
      List<string> strings = new List<string>(SplitValues(str));

      for (int i = 0; i < strings.Count; i++)
        if (strings[i].Contains(value))
        {
          strings.RemoveAt(i);
          i--;
        }

      return CombineValues(strings);
    }

    public static string CombineValues(IEnumerable<string> values)
    {
      return String.Join(SEPARATOR_STR, NormalizeValues(values));
    }
  }
}
