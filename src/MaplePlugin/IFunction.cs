/*
 * Declares the members a plugin function exposes: its term, localized description, and numeric and
 * symbolic evaluation.
 */
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math;

namespace MaplePlugin
{
  public interface IFunction
  {
    Term Info { get; }
    TermInfo GetTermInfo(string lang);
    bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
  }
}
