/*
 * Turns expression text into a string or a boolean: Evaluate settles a fixed set of literal
 * spellings itself and sends anything else through GetStringByEvaluate to SimpleEvaluatorContext,
 * where calls are serialized on one static lock.
 */
using System;
using SyviRo.Utils;

namespace SoltaVo.Standard
{
    public class MyEvaluator
    {
        static object evalLock = new object();

        public static string GetStringByEvaluate(string Expression) {
            if (string.IsNullOrEmpty(Expression)) { return string.Empty; }

            string vratit = string.Empty;
            // Any exception from the evaluator is swallowed, so a failing expression yields an
            // empty string, just like a null or empty one.
            try
            {
                lock (evalLock)
                {
                    vratit = SimpleEvaluatorContext.EvaluateExpressionStringStatic(Expression);
                }
            }
            catch (Exception) { }

            return vratit;
        }
        public static bool Evaluate(string Expression)
        {
            return Evaluate(Expression, false);
        }
        public static bool Evaluate(string Expression, bool EmptyExpressionIsTrue)
        {
            bool vratit = false;
            // Trim throws on null, so only empty or blank text reaches the EmptyExpressionIsTrue
            // check.
            Expression = Expression.Trim();

            bool chceNegaci = false;
            // Only one leading '!' is stripped, and before the empty check: with
            // EmptyExpressionIsTrue, "!" becomes "true" and returns false.
            if (Expression.StartsWith("!")) { Expression = Expression.Substring(1); chceNegaci = true; }

            if(EmptyExpressionIsTrue)
            {
                if (string.IsNullOrEmpty(Expression)) { Expression = "true";  }
            }

            if (Expression == "''=''") { vratit = true; }
            else if (Expression == "''<>''") { vratit = false; }
            else if (Expression == "1=1") { vratit = true; }
            else if (Expression == "1<>1") { vratit = false; }
            else if (Expression == "'1'='1' and ''<>''") { vratit = false; }
            else if (Expression.ToLower() == "true" || Expression.ToLower() == "1" || Expression.ToLower() == "ano" || Expression.ToLower() == "yes") { vratit = true; }
            else if (Expression.ToLower() == "false" || Expression.ToLower() == "0" || Expression.ToLower() == "ne" || Expression.ToLower() == "no") { vratit = false; }
            else
            {
                // Anything the evaluator returns other than "true", including the empty string
                // after an exception, counts as false.
                string expressionEval = GetStringByEvaluate(Expression).ToLower().Trim();
                if (expressionEval == "true") { vratit = true; }
            }

            if (chceNegaci) { return !vratit; }
            return vratit;
        }
    }
}
