/*
 * Evaluates arithmetic formulas built from +, -, *, /, parentheses, decimal literals and names
 * looked up in a caller-supplied dictionary, and reports failure by returning false instead of
 * throwing. TryEvaluate first tries the whole string as a plain number. Only if that fails does it
 * split the string into tokens with TokenRe and run a recursive-descent parser. ParseAdd calls
 * ParseMul, ParseMul calls ParseUnary, ParseUnary calls ParsePrimary, and ParsePrimary recurses
 * into ParseAdd for parentheses. All the parsers share the token list and a ref index, and each
 * one advances that index past the tokens it consumed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Peltaren
{
    /// <summary>
    /// 轻量安全的算术表达式求值器（公式支持）。
    ///
    /// 语法：加减乘除 + 小括号 + 浮点数 + 裸名变量（从提供的字典解析）。
    /// 失败返回 false。
    /// </summary>
    public static class ExprEval
    {
        /// <summary>
        /// Group 1 holds the token without leading spaces. Numbers may be written as 12, 12. or .5,
        /// but there is no exponent form, so 1e5 inside a formula splits into 1 and the name e5.
        /// </summary>
        private static readonly Regex TokenRe = new Regex(
            @"\s*([A-Za-z_][A-Za-z0-9_]*|\d+\.?\d*|\.\d+|[+\-*/()])",
            RegexOptions.Compiled);

        public static bool TryEvaluate(string expr, Dictionary<string, double> vars, out double value)
        {
            value = 0.0;
            if (string.IsNullOrEmpty(expr)) return false;

            double plain;
            // Plain numbers, including exponent forms the tokenizer cannot read, return here
            // without tokenizing; the invariant culture keeps the decimal separator a dot whatever
            // the machine settings.
            if (double.TryParse(expr.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out plain))
            {
                value = plain;
                return true;
            }

            // 只有含数字或变量名的才可能是公式 —— 纯符号直接拒绝
            if (!Regex.IsMatch(expr, @"[0-9A-Za-z_]"))
                return false;

            List<string> toks;
            if (!Tokenize(expr, out toks))
                return false;
            if (toks.Count == 0) return false;

            // Unexpected ends, unbalanced parentheses, unknown names and near-zero divisors all
            // surface as exceptions from the parsers, and the catch turns each of them into false
            // with value 0.
            try
            {
                int idx = 0;
                double r = ParseAdd(toks, ref idx, vars);
                // Leftover tokens mean the input was not one expression: "2 3" parses 2, stops
                // with idx 1 of 2, and fails.
                if (idx != toks.Count) return false;
                if (double.IsNaN(r) || double.IsInfinity(r)) return false;
                value = r;
                return true;
            }
            catch
            {
                value = 0.0;
                return false;
            }
        }

        private static bool Tokenize(string s, out List<string> toks)
        {
            toks = new List<string>();
            int pos = 0;
            while (pos < s.Length)
            {
                if (char.IsWhiteSpace(s[pos])) { pos++; continue; }
                Match m = TokenRe.Match(s, pos);
                // Match searches from pos onward, so the index check rejects a character no token
                // can start with, such as '%', rather than skipping over it.
                if (!m.Success || m.Index != pos) return false;
                toks.Add(m.Groups[1].Value);
                pos = m.Index + m.Length;
            }
            return true;
        }

        private static string Peek(List<string> t, int i)
        {
            return i < t.Count ? t[i] : null;
        }

        private static double ParseAdd(List<string> t, ref int i, Dictionary<string, double> vars)
        {
            double v = ParseMul(t, ref i, vars);
            while (true)
            {
                string op = Peek(t, i);
                // Left-associative loop: 2-3-4 becomes (2-3)-4 = -5. A null Peek past the end, or
                // any other token, ends the loop.
                if (op != "+" && op != "-") return v;
                i++;
                double v2 = ParseMul(t, ref i, vars);
                v = (op == "+") ? v + v2 : v - v2;
            }
        }

        private static double ParseMul(List<string> t, ref int i, Dictionary<string, double> vars)
        {
            double v = ParseUnary(t, ref i, vars);
            while (true)
            {
                string op = Peek(t, i);
                if (op != "*" && op != "/") return v;
                i++;
                double v2 = ParseUnary(t, ref i, vars);
                if (op == "*") v *= v2;
                else
                {
                    // Divisors with magnitude below 1e-15 count as zero and throw, so "x/y" with y
                    // = 0 fails instead of producing infinity.
                    if (System.Math.Abs(v2) < 1e-15) throw new System.DivideByZeroException();
                    v /= v2;
                }
            }
        }

        private static double ParseUnary(List<string> t, ref int i, Dictionary<string, double> vars)
        {
            string tok = Peek(t, i);
            if (tok == "-") { i++; return -ParseUnary(t, ref i, vars); }
            if (tok == "+") { i++; return ParseUnary(t, ref i, vars); }
            return ParsePrimary(t, ref i, vars);
        }

        private static double ParsePrimary(List<string> t, ref int i, Dictionary<string, double> vars)
        {
            string tok = Peek(t, i);
            if (tok == null) throw new System.FormatException("表达式意外结束");
            if (tok == "(")
            {
                i++;
                double v = ParseAdd(t, ref i, vars);
                if (Peek(t, i) != ")") throw new System.FormatException("括号不匹配");
                i++;
                return v;
            }
            // The index moves past the token before it is classified, so a stray ')' or operator
            // reaches the unknown-name throw.
            i++;
            double num;
            if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
                return num;
            double val;
            if (vars != null && vars.TryGetValue(tok, out val))
                return val;
            throw new System.FormatException("未知变量 " + tok);
        }
    }
}
