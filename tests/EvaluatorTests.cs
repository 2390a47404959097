/*
 * Each case runs against the same fixed variables and local set in Evaluate, and the four theories
 * cover typed comparisons, unary tests with grouping, left-to-right short-circuiting and the error
 * position of syntax errors.
 */
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Templates;
using Xunit;

namespace VallaVio.Tests
{
  /// <summary>
  /// Conditions as tasks, files and switches evaluate them: tokens are variables, quoted tokens
  /// are literal.
  /// </summary>
  public class EvaluatorTests
  {
    private static bool Evaluate(string expression)
    {
      var vars = new VariableTranslatorImpl();
      vars.SetVariable("t", "True");
      vars.SetVariable("f", "False");
      vars.SetVariable("n", "5");
      vars.SetVariable("v", "1.10.0");
      vars.SetVariable("s", "Hello World");
      return ConditionalEntity.EvaluateCondition(vars, expression, new Local(".local", "True"));
    }

    /// <summary>
    /// As strings "5" sorts after "10", so [str] &lt; is false while [int] &lt; is true; 1.10.0
    /// counts above both 1.9 and 1.10; an unset variable equals itself; plain = is case-sensitive,
    /// the starts-with and ends-with forms here match across case, but the contains form is
    /// expected to fail for "LO".
    /// </summary>
    [Theory]
    [InlineData("n [int] = '5'", true)]
    [InlineData("n [int] < '10'", true)]
    [InlineData("n [str] < '10'", false)]
    [InlineData("n [int] >= '6'", false)]
    [InlineData("s [int] = '5'", false)]
    [InlineData("v [ver] > '1.9'", true)]
    [InlineData("v [ver] <= '1.10'", false)]
    [InlineData("t [bool] = 'true'", true)]
    [InlineData("t [bool] <= f", true)]
    [InlineData("t [bool] < f", false)]
    [InlineData("s = 'Hello World'", true)]
    [InlineData("s = 'hello world'", false)]
    [InlineData("s != 'x'", true)]
    [InlineData("s =* 'hello'", true)]
    [InlineData("s *= 'WORLD'", true)]
    [InlineData("s *=* 'lo Wo'", true)]
    [InlineData("s *=* 'LO'", false)]
    [InlineData("missing = missing", true)]
    public void ComparisonsFollowTheirType(string expression, bool expected)
    {
      Assert.Equal(expected, Evaluate(expression));
    }

    /// <summary>
    /// n holds "5" and counts as true, an unset variable counts as false, and ^ is exclusive or, so
    /// t ^ t is false.
    /// </summary>
    [Theory]
    [InlineData("n", true)]
    [InlineData("f", false)]
    [InlineData("missing", false)]
    [InlineData("!missing", true)]
    [InlineData("'false'", false)]
    [InlineData(".local", true)]
    [InlineData(":x64 | !:x64", true)]
    [InlineData("t ^ t", false)]
    [InlineData("!(t & f)", true)]
    [InlineData("((t))", true)]
    public void UnaryTestsNegationAndGroups(string expression, bool expected)
    {
      Assert.Equal(expected, Evaluate(expression));
    }

    /// <summary>
    /// Operators join left to right with no precedence: t | f &amp; f reads as (t | f) &amp; f,
    /// which is false. Operator signs inside quotes are text, so after f &amp; the whole comparison
    /// s = 'a|b)' is skipped.
    /// </summary>
    [Theory]
    [InlineData("(f & t)|t", true)]
    [InlineData("(t | f)&f", false)]
    [InlineData("(f & (t) | t)", true)]
    [InlineData("(f & (t | t)) | t", true)]
    [InlineData("f & t | t", true)]
    [InlineData("t | f & f", false)]
    [InlineData("f & s = 'a|b)' | t", true)]
    [InlineData("f & (s = ')') ^ t", true)]
    public void ShortCircuitSkipsOnlyTheNextOperandOfItsOwnGroup(string expression, bool expected)
    {
      Assert.Equal(expected, Evaluate(expression));
    }

    /// <summary>
    /// Indexes count from zero: "t &amp;" fails at 3, the end of the input; "t f" at 1, just after
    /// the first operand; "n [num] = '1'" at 3, where the unknown type name starts.
    /// </summary>
    [Theory]
    [InlineData("t &", 3)]
    [InlineData("t f", 1)]
    [InlineData("(t) f", 3)]
    [InlineData("n [num] = '1'", 3)]
    [InlineData("n [int] & t", 1)]
    [InlineData("n =", 3)]
    [InlineData("s = 'open", 4)]
    public void SyntaxErrorsTellTheirPosition(string expression, int index)
    {
      var error = Assert.Throws<EvaluatorException>(() => Evaluate(expression));
      Assert.Equal(index, error.Index);
    }
  }
}
