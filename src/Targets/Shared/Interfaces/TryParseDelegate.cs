/*
 * Try-parse signature matching methods like int.TryParse, used by
 * IVariableTranslator.TryGetVariable.
 */
namespace VallaVio.Targets.Shared.Interfaces
{
  public delegate bool TryParseDelegate<TType>(string s, out TType value);
}
