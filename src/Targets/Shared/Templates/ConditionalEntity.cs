/*
 * Holds an optional condition expression taken from the "condition" attribute of an XML element
 * and evaluates it against setup variables. During evaluation each token is looked up first in the
 * supplied locals, then among system variables, then in the variable translator.
 */
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared.Templates
{
  public class ConditionalEntity
  {
    public struct TokenResolver
    {
      private readonly IVariableTranslator variables;
      private readonly Local[] locals;

      public TokenResolver(IVariableTranslator variables, Local[] locals)
      {
        this.variables = variables;
        this.locals = locals;
      }

      /// <summary>
      /// Returns null for an unknown token. E.g. with a local x=1 and a variable x=2, x resolves to
      /// 1, because locals are searched first and the first matching name wins.
      /// </summary>
      public string ResolveToken(string token)
      {
        if (locals != null && locals.Length != 0)
        {
          foreach (Local local in locals)
          {
            if (local.Name == token)
              return local.Value;
          }
        }

        string result = VariableCore.TranslateSystemVariable(token);
        if (result != null)
          return result;

        if (!variables.TryGetVariable(token, out result))
          return null;

        return result;
      }
    }

    private string condition;

    public ConditionalEntity(System.Xml.XmlElement el)
    {
      // A null element leaves condition null, and a blank or null condition always evaluates to
      // true.
      if (el == null)
        return;

      condition = SetupHelpers.GetAttributeOptional(el, "condition", null);
    }

    public bool CheckConditions(IVariableTranslator variables)
    {
      return EvaluateCondition(variables, condition);
    }

    public static bool EvaluateCondition(IVariableTranslator variables, string expression, params Local[] locals)
    {
      if (string.IsNullOrWhiteSpace(expression))
        return true;

      return Evaluator.EvaluateExpression(expression, new TokenResolver(variables, locals).ResolveToken);
    }
  }
}
