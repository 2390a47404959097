/*
 * Hooks the Evaluator calls for each token lookup, comparison and logical step. By default they
 * defer to Evaluator's static methods and resolve names through TokenResolver. A subclass can
 * override them, and OnSubExpression and OnEnd mark where a parenthesized group starts and where
 * each group or the whole expression ends.
 */
using System;

namespace VallaVio.Targets.Shared
{
  internal class EvaluationController
  {
    public Func<string, string> TokenResolver;

    protected virtual string ResolveToken(string s)
    {
      return TokenResolver(s);
    }

    public virtual bool EvaluateLazy(bool value, Evaluator.LogicalOperator op, out bool isLazy)
    {
      return Evaluator.EvaluateLazy(value, op, out isLazy);
    }

    public virtual bool Compare(string arg1, bool quoted1, string arg2, bool quoted2, Evaluator.ComparisonType type, Evaluator.ComparisonMethod method)
    {
      // Quoted operands are literals; only unquoted ones go through the resolver.
      if (!quoted1)
        arg1 = ResolveToken(arg1);

      if (!quoted2)
        arg2 = ResolveToken(arg2);

      return Evaluator.Compare(arg1, arg2, type, method);
    }

    public virtual bool EvaluateUnaryString(string str, bool quoted)
    {
      if (!quoted)
        str = ResolveToken(str);

      // Any non-null string is true unless it parses as false: "no" is true, "False" is false and
      // null is false.
      return str != null && (!bool.TryParse(str, out var value) || value);
    }

    public virtual bool EvaluateLogical(bool a, bool b, Evaluator.LogicalOperator op)
    {
      return Evaluator.EvaluateLogical(a, b, op);
    }

    public virtual void OnEnd()
    {
    }

    public virtual void OnSubExpression()
    {
    }
  }
}
