/*
 * Parses and evaluates a boolean condition such as `a & (b [int]>= 3 | !c)`, strictly left to
 * right with no precedence between &, | and ^. EvaluateExpression points one shared
 * EvaluationController at the caller's resolver and runs EvaluateInner. EvaluateInner is a state
 * machine that reads operand tokens, an optional [type] prefix placed before the operator, and
 * operator runs, recursing into parentheses over one shared index. Each operand becomes a bool
 * through the controller and is folded into an accumulator, and an operand that cannot change the
 * result is skipped without being resolved. Malformed input throws EvaluatorException with a
 * position.
 */
using System;

namespace VallaVio.Targets.Shared
{
  internal static class Evaluator
  {
    /// <summary>
    /// These characters are what SkipSpaces passes over, and they also end an unquoted token.
    /// </summary>
    private static readonly char[] WHITESPACES = new char[] {' ', '\t', '\n', '\r'};
    /// <summary>
    /// These characters end an unquoted token, so `a=b` splits into "a", "=" and "b" without
    /// spaces; a token that starts on one of them is empty.
    /// </summary>
    private static readonly char[] STOPCHARS = new char[] {'&', '|', '^', '=', '(', ')', '!', '*', '>', '<', '[', ']'};
    /// <summary>
    /// GetOperatorToken gathers these into one operator; brackets and parentheses are left out, so
    /// they end an operator run.
    /// </summary>
    private static readonly char[] SIGNCHARS = new char[] {'&', '|', '^', '=', '!', '*', '>', '<'};

    /// <summary>
    /// One controller serves every EvaluateExpression call, and its TokenResolver is overwritten
    /// per call, which is why EvaluateExpression locks on it.
    /// </summary>
    private static readonly EvaluationController defaultEvaluationController = new EvaluationController();

    /// <summary>
    /// Chosen by a `[str]`, `[int]`, `[ver]` or `[bool]` prefix before a comparison operator;
    /// String is used when there is none.
    /// </summary>
    public enum ComparisonType
    {
      Bool,
      Integer,
      Version,
      String
    }

    public enum ComparisonMethod
    {
      IsTrue,
      Equal,
      Less,
      Greater,
      LessOrEqual,
      GreaterOrEqual,
      NotEqual,
      Contains,
      StartsWith,
      EndsWith
    }

    /// <summary>
    /// Operators apply left to right with equal precedence, so `a | b &amp; c` means `(a | b) &amp;
    /// c`.
    /// </summary>
    public enum LogicalOperator
    {
      And,
      Or,
      Xor
    }

    /// <summary>
    /// ResolveToken turns a lone token into a bool, ApplyAccumulator folds the current operand into
    /// the result, and Done ends the current group.
    /// </summary>
    private enum ParserState
    {
      ExpectArgument,
      ExpectAnyOperator,
      ExpectLogicalOperator,
      ExpectSecondArgument,
      ApplyAccumulator,
      ResolveToken,
      Done
    }

    #region comparers

    /// <summary>
    /// Both strings are parsed as the given type, and the result is false when either fails to
    /// parse; so `x [int]!= y` with x = "abc" is false even though the values differ. IsTrue
    /// ignores arg2 and type and reads arg1 the way EvaluateUnaryString does.
    /// </summary>
    public static bool Compare(string arg1, string arg2, ComparisonType type, ComparisonMethod method)
    {
      if (method == ComparisonMethod.IsTrue)
        return (arg1 != null) && (!bool.TryParse(arg1, out var is_true) || is_true);

      // A null from the resolver reaches the string comparers, where for example
      // arg1.Contains(null) throws ArgumentNullException, an ArgumentException, so the comparison
      // yields false instead of escaping.
      try
      {
        switch (type)
        {
          case ComparisonType.Bool:
            if (!bool.TryParse(arg1, out var arg1bool) || !bool.TryParse(arg2, out var arg2bool))
              return false;

            return Compare(arg1bool, arg2bool, method);

          case ComparisonType.Integer:
            if (!int.TryParse(arg1, out var arg1int) || !int.TryParse(arg2, out var arg2int))
              return false;

            return Compare(arg1int, arg2int, method);

          // Version.TryParse needs at least major.minor, so "1" fails and compares false; as
          // versions "1.2" < "1.10" is true, while `[str]` ordering puts "1.2" after "1.10".
          case ComparisonType.Version:
            if (!Version.TryParse(arg1, out var arg1version) || !Version.TryParse(arg2, out var arg2version))
              return false;

            return Compare(arg1version, arg2version, method);

          case ComparisonType.String:
            return Compare(arg1, arg2, method);
        }
      }
      catch (ArgumentException) { return false; }
      catch (FormatException) { return false; }

      return false;
    }

    /// <summary>
    /// Only Equal and NotEqual tell two parsed bools apart; for any pair, LessOrEqual and
    /// GreaterOrEqual return true, and Less, Greater and the string methods return false.
    /// </summary>
    private static bool Compare(bool arg1, bool arg2, ComparisonMethod method)
    {
      switch (method)
      {
        case ComparisonMethod.Equal:
          return arg1 == arg2;

        case ComparisonMethod.NotEqual:
          return arg1 != arg2;

        case ComparisonMethod.LessOrEqual:
        case ComparisonMethod.GreaterOrEqual:
          return true;
      }

      return false;
    }

    private static bool Compare(int arg1, int arg2, ComparisonMethod method)
    {
      switch (method)
      {
        case ComparisonMethod.Equal:
          return arg1 == arg2;

        case ComparisonMethod.Less:
          return arg1 < arg2;

        case ComparisonMethod.Greater:
          return arg1 > arg2;

        case ComparisonMethod.LessOrEqual:
          return arg1 <= arg2;

        case ComparisonMethod.GreaterOrEqual:
          return arg1 >= arg2;

        case ComparisonMethod.NotEqual:
          return arg1 != arg2;
      }

      return false;
    }

    private static bool Compare(Version arg1, Version arg2, ComparisonMethod method)
    {
      switch (method)
      {
        case ComparisonMethod.Equal:
          return arg1 == arg2;

        case ComparisonMethod.Less:
          return arg1 <  arg2;

        case ComparisonMethod.Greater:
          return arg1 > arg2;

        case ComparisonMethod.LessOrEqual:
          return arg1 <= arg2;

        case ComparisonMethod.GreaterOrEqual:
          return arg1 >= arg2;

        case ComparisonMethod.NotEqual:
          return arg1 != arg2;
      }

      return false;
    }

    /// <summary>
    /// Equal and NotEqual compare ordinally and Contains is case-sensitive, while StartsWith and
    /// EndsWith ignore case and the ordering methods use invariant-culture rules. For example "Abc"
    /// =* "ab" is true, but "Abc" *=* "ab" is false.
    /// </summary>
    private static bool Compare(string arg1, string arg2, ComparisonMethod method)
    {
      switch (method)
      {
        case ComparisonMethod.Equal:
          return arg1 == arg2;

        case ComparisonMethod.Less:
          return String.Compare(arg1, arg2, StringComparison.InvariantCulture) < 0;

        case ComparisonMethod.Greater:
          return String.Compare(arg1, arg2, StringComparison.InvariantCulture) > 0;

        case ComparisonMethod.LessOrEqual:
          return String.Compare(arg1, arg2, StringComparison.InvariantCulture) <= 0;

        case ComparisonMethod.GreaterOrEqual:
          return String.Compare(arg1, arg2, StringComparison.InvariantCulture) >= 0;

        case ComparisonMethod.NotEqual:
          return arg1 != arg2;

        case ComparisonMethod.Contains:
          return arg1 != null && arg1.Contains(arg2);

        case ComparisonMethod.StartsWith:
          return arg1 != null && arg1.StartsWith(arg2, StringComparison.InvariantCultureIgnoreCase);

        case ComparisonMethod.EndsWith:
          return arg1 != null && arg1.EndsWith(arg2, StringComparison.InvariantCultureIgnoreCase);
      }

      return false;
    }

    #endregion

    /// <summary>
    /// Leaves a unchanged and sets isLazy when a already fixes the result, meaning false for And
    /// and true for Or; Xor always depends on its right side.
    /// </summary>
    public static bool EvaluateLazy(bool a, LogicalOperator op, out bool isLazy)
    {
      switch (op)
      {
        case LogicalOperator.And:
          isLazy = !a;
          return a;

        case LogicalOperator.Or:
          isLazy = a;
          return a;

        case LogicalOperator.Xor:
          isLazy = false;
          return a;
      }

      isLazy = false;
      return a;
    }

    /// <summary>
    /// Xor is true when exactly one side is true.
    /// </summary>
    public static bool EvaluateLogical(bool a, bool b, LogicalOperator op)
    {
      switch (op)
      {
        case LogicalOperator.And:
          return a && b;

        case LogicalOperator.Or:
          return a || b;

        case LogicalOperator.Xor:
          return a != b;
      }

      return false;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null string or resolver, and EvaluatorException for bad
    /// syntax.
    /// </summary>
    public static bool EvaluateExpression(string value, Func<string, string> tokenResolver)
    {
      if (value == null)
        throw new ArgumentNullException(nameof(value));

      if (tokenResolver == null)
        throw new ArgumentNullException(nameof(tokenResolver));

      int current = 0;

      // Calls run one at a time because the shared controller holds this call's resolver until
      // evaluation ends.
      lock (defaultEvaluationController)
      {
        defaultEvaluationController.TokenResolver = tokenResolver;
        return EvaluateInner(ref current, value, defaultEvaluationController);
      }
    }

    /// <summary>
    /// Evaluates one group from i and returns at the end of input or at a ')', leaving i on that
    /// ')' for the caller to step over. i is shared with recursive calls, so parsing resumes right
    /// after a nested group.
    /// </summary>
    private static bool EvaluateInner(ref int i, string value, EvaluationController controller)
    {
      // Starting at false with Xor folds the first operand in unchanged, since false ^ x is x.
      bool args_accumulator = false;

      ParserState state = ParserState.ExpectArgument;
      LogicalOperator logical_operator = LogicalOperator.Xor;
      // Casting -1 to an enum marks "none", as no member has that value. lazy_logical_operator
      // holds a logical operator already read while looking for a comparison.
      LogicalOperator lazy_logical_operator = (LogicalOperator)(-1);
      ComparisonMethod comparison_method = (ComparisonMethod)(-1);
      ComparisonType instant_comparison_type = (ComparisonType)(-1);

      bool logical_not = false;
      bool arg = false;
      bool quoted = false;
      string arg_string = null;

      while (state != ParserState.Done)
      {
        int current = i;

        switch (state)
        {
          case ParserState.ExpectArgument:
            {
              if (SkipSpaces(value, ref i))
                throw new EvaluatorException("Argument expected, but end-of-line found", value, i);

              // A leading '!' applies only to a bare token or a parenthesized group; `!a = b`
              // negates a alone and then throws, because "=" is read as a logical operator.
              logical_not = value[i] == '!';
              if (logical_not && ++i >= value.Length)
                throw new EvaluatorException("Argument expected, but end-of-line found", value, i);

              if (value[i] == '(')
              {
                i++;
                controller.OnSubExpression();
                arg = EvaluateInner(ref i, value, controller);
                // Steps over the ')' that ended the inner group.
                i++;

                state = ParserState.ApplyAccumulator;
              }
              else
              {
                arg_string = GetToken(value, ref i, out quoted);

                if (logical_not)
                {
                  instant_comparison_type = ComparisonType.String;
                  state = ParserState.ResolveToken;
                }
                else
                  state = ParserState.ExpectAnyOperator;
              }
              break;
            }

          case ParserState.ExpectAnyOperator:
            // End of input or a ')' right after a token means the token stands alone and is read
            // as a bool.
            if (SkipSpaces(value, ref i))
            {
              instant_comparison_type = ComparisonType.String;
              state = ParserState.ResolveToken;
            }
            else
            {
              // The type prefix sits between the first operand and the operator, as in `b [int]>=
              // 3`; written as `[int]b`, it yields an empty token and then throws.
              instant_comparison_type = GetComparisonType(value, ref i);
              string op = GetOperatorToken(value, ref i);

              // A logical operator here means the first operand was a lone token, so the operator
              // is kept and ExpectLogicalOperator does not read it again.
              lazy_logical_operator = StringToLogicalOperator(op, value);
              if (lazy_logical_operator != (LogicalOperator)(-1))
              {
                if (instant_comparison_type != (ComparisonType)(-1))
                  throw new EvaluatorException("Type for logical operator is invalid: " + instant_comparison_type, value, current);

                state = ParserState.ResolveToken;
              }
              else
              {
                if (instant_comparison_type == (ComparisonType)(-1))
                  instant_comparison_type = ComparisonType.String;

                // Operator runs are read whole, so `a == b` or `a=!b` gives an unknown method and
                // throws.
                comparison_method = StringToComparisonMethod(op, value, i);

                if (comparison_method == (ComparisonMethod)(-1))
                  throw new EvaluatorException("Unexpected token: " + op, value, current);

                state = ParserState.ExpectSecondArgument;
              }
            }
            break;

          case ParserState.ResolveToken:
            arg = controller.EvaluateUnaryString(arg_string, quoted);
            arg_string = null;

            state = ParserState.ApplyAccumulator;
            break;

          case ParserState.ApplyAccumulator:
            // Negation is applied here so it covers both a bare token and a nested group's result.
            if (logical_not)
              arg = !arg;

            args_accumulator = controller.EvaluateLogical(args_accumulator, arg, logical_operator);
            state = ParserState.ExpectLogicalOperator;
            break;

          case ParserState.ExpectLogicalOperator:
            if (lazy_logical_operator == (LogicalOperator)(-1))
            {
              // SkipSpaces returning true ends this group; at a ')', the caller steps over it.
              if (SkipSpaces(value, ref i))
              {
                state = ParserState.Done;
                break;
              }

              string next_op = GetOperatorToken(value, ref i);
              logical_operator = StringToLogicalOperator(next_op, value);

              if (logical_operator == (LogicalOperator)(-1))
                throw new EvaluatorException("Invalid logical operator: " + next_op, value, current);
            }
            else
              logical_operator = lazy_logical_operator;

            lazy_logical_operator = (LogicalOperator)(-1);
            // Short-circuit: operators apply left to right, so a fixed result only skips the next
            // operand, up to the next logical operator, the ')' that closes this group or the end
            // of input. Nested groups and quoted tokens are passed over whole.
            args_accumulator = controller.EvaluateLazy(args_accumulator, logical_operator, out bool lazy);
            // Example: in `x & y | z` with x false, the scan passes " y " and stops at '|', so z
            // is still evaluated against false. The state stays ExpectLogicalOperator with the
            // stored operator cleared, so the next operator is read from input.
            if (lazy)
            {
              state = ParserState.ExpectLogicalOperator;

              // depth counts parentheses opened inside the skipped operand, so their contents,
              // operators included, are passed over.
              for (int depth = 0; i < value.Length && (depth > 0 || (value[i] != ')' && value[i] != '&' && value[i] != '|' && value[i] != '^')); i++)
              {
                if (value[i] == '(')
                  depth++;
                else if (value[i] == ')')
                  depth--;
                else if (value[i] == '\'' || value[i] == '\"')
                {
                  // GetToken stops past the closing quote; the step back leaves it to the loop.
                  GetToken(value, ref i, out _);
                  i--;
                }
              }
            }
            else
              state = ParserState.ExpectArgument;
            break;

          case ParserState.ExpectSecondArgument:
          {
            if (SkipSpaces(value, ref i))
              throw new EvaluatorException("Second argument expected, but end-of-line found", value, current);

            string arg2 = GetToken(value, ref i, out var quotes2);
            // An empty second operand throws, including a quoted '' literal, since GetToken
            // returns "" for it just as for a stop character.
            if (arg2.Length == 0)
              throw new EvaluatorException("Invalid or empty operand found.", value, current);

            // quoted belongs to the first operand and quotes2 to the second, so each decides
            // separately whether its token is resolved.
            arg = controller.Compare(arg_string, quoted, arg2, quotes2, instant_comparison_type, comparison_method);

            state = ParserState.ApplyAccumulator;
            break;
          }

          default:
            throw new EvaluatorException("Invalid parser state: " + state, value, i);

          case ParserState.Done:
            break;
        }
      }

      // OnEnd runs once for each group and once for the whole expression.
      controller.OnEnd();
      return args_accumulator;
    }

    /// <summary>
    /// Reads one operand at i, which must be within the string. A token in single or double quotes
    /// comes back without the quotes and with quoted set. It may hold spaces and operator
    /// characters, it has no escapes, and i ends just past the closing quote. Otherwise the token
    /// runs up to whitespace or a stop character and may be empty.
    /// </summary>
    private static string GetToken(string str, ref int i, out bool quoted)
    {
      int start = i;

      if (str[i] == '\'' || str[i] == '\"')
      {
        char q = str[i];

        start++;
        quoted = true;

        do
        {
          i++;
          if (i >= str.Length)
            throw new EvaluatorException("EOL reached before end of quotes", str, start - 1);
        }
        while (str[i] != q);

        i++;

        // The closing quote is excluded: for `'ab'` at 0, start is 1 and i ends at 4, giving
        // Substring(1, 2) = "ab".
        return str.Substring(start, i - start - 1);
      }

      quoted = false;

      while (i < str.Length && !CheckChar(str[i], WHITESPACES) && !CheckChar(str[i], STOPCHARS))
        i++;

      return str.Substring(start, i - start);
    }

    /// <summary>
    /// Returns the type named in `[...]` at i and leaves i past ']'. With no '[' there, it returns
    /// -1 and i stays after the spaces. The name is matched exactly, so `[ int ]` or `[Int]`
    /// throws.
    /// </summary>
    private static ComparisonType GetComparisonType(string str, ref int i)
    {
      SkipSpaces(str, ref i);

      // str[i] is in range because ExpectAnyOperator has already checked for end of input.
      if (str[i] != '[')
        return (ComparisonType)(-1);

      int start = i + 1;

      do
      {
        i++;
        if (i >= str.Length)
          throw new EvaluatorException("EOL reached before end of type", str, start - 1);
      }
      while (str[i] != ']');

      i++;

      string type = str.Substring(start, i - start - 1);
      ComparisonType parse = StringToComparisonType(type, str, start);

      if (parse == (ComparisonType)(-1))
        throw new EvaluatorException("Invalid comparison type: " + type, str, start);

      return parse;
    }

    /// <summary>
    /// Takes the longest run of SIGNCHARS after any spaces and returns "" when there is none, which
    /// matches no operator in either table.
    /// </summary>
    private static string GetOperatorToken(string str, ref int i)
    {
      SkipSpaces(str, ref i);

      int start = i;
      while (i < str.Length && CheckChar(str[i], SIGNCHARS))
        i++;

      if (start == i)
        return "";

      return str.Substring(start, i - start);
    }

    private static bool CheckChar(char value, char[] chars)
    {
      for (int j = 0; j < chars.Length; j++)
        if (value == chars[j])
          return true;

      return false;
    }

    /// <summary>
    /// Returns true at end of input or at ')', since both end the current group; i is left on the
    /// ')'.
    /// </summary>
    private static bool SkipSpaces(string str, ref int i)
    {
      while (i < str.Length && CheckChar(str[i], WHITESPACES))
        i++;

      return i >= str.Length || str[i] == ')';
    }

    #region token parsers

    /// <summary>
    /// Matching is case-sensitive.
    /// </summary>
    private static ComparisonType StringToComparisonType(string token, string value, int i)
    {
      switch (token)
      {
        case "str":
          return ComparisonType.String;

        case "int":
          return ComparisonType.Integer;

        case "ver":
          return ComparisonType.Version;

        case "bool":
          return ComparisonType.Bool;
      }

      return (ComparisonType)(-1);
    }

    /// <summary>
    /// The '*' marks the side where other text may stand: `*=` is EndsWith, `=*` is StartsWith and
    /// `*=*` is Contains.
    /// </summary>
    private static ComparisonMethod StringToComparisonMethod(string token, string value, int i)
    {
      switch (token)
      {
        case "=":
          return ComparisonMethod.Equal;

        case "<":
          return ComparisonMethod.Less;

        case ">":
          return ComparisonMethod.Greater;

        case "<=": 
          return ComparisonMethod.LessOrEqual;

        case ">=":
          return ComparisonMethod.GreaterOrEqual;

        case "!=":
          return ComparisonMethod.NotEqual;

        case "*=*":
          return ComparisonMethod.Contains;

        case "*=":
          return ComparisonMethod.EndsWith;

        case "=*":
          return ComparisonMethod.StartsWith;
      }

      return (ComparisonMethod)(-1);
    }

    private static LogicalOperator StringToLogicalOperator(string token, string value)
    {
      switch (token)
      {
        case "&":
          return LogicalOperator.And;

        case "|":
          return LogicalOperator.Or;

        case "^":
          return LogicalOperator.Xor;
      }

      return (LogicalOperator)(-1);
    }

    #endregion
  }
}
