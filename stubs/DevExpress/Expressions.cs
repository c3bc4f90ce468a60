// Stand-in for the DevExpress criteria language that report expressions use (DevExpress is not
// served by any registry): fields [Name], literals, arithmetic, comparisons, And/Or/Not and the
// functions Iif, IsNull, IsNullOrEmpty, Concat, ToStr, Round, Abs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DevExpress.XtraReports.Expressions
{
    public sealed class ExpressionEvaluator
    {
        private readonly string text; private int at;
        private readonly Func<string, object> field;

        private ExpressionEvaluator(string text, Func<string, object> field) { this.text = text; this.field = field; }

        /// <summary>Evaluates expression; field resolves a [Name] to its value (null for none).</summary>
        public static object Evaluate(string expression, Func<string, object> field)
        {
            if (string.IsNullOrWhiteSpace(expression)) return null;
            var evaluator = new ExpressionEvaluator(expression, field);
            object value = evaluator.Or();
            evaluator.Space();
            if (evaluator.at < expression.Length) throw new FormatException("Unexpected '" + expression.Substring(evaluator.at) + "' in expression.");
            return value;
        }

        private void Space() { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }

        private bool Take(string token, bool word = false)
        {
            Space();
            if (string.Compare(text, at, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (word && at + token.Length < text.Length && char.IsLetterOrDigit(text[at + token.Length])) return false;
            at += token.Length; return true;
        }

        private object Or() { object left = And(); while (Take("||") || Take("Or", true)) { object right = And(); left = Truth(left) || Truth(right); } return left; }
        private object And() { object left = Not(); while (Take("&&") || Take("And", true)) { object right = Not(); left = Truth(left) && Truth(right); } return left; }
        private object Not() => Take("Not", true) || (Peek('!') && !PeekAt(1, '=') && Take("!")) ? !Truth(Not()) : Compare();

        private bool Peek(char c) { Space(); return at < text.Length && text[at] == c; }
        private bool PeekAt(int offset, char c) => at + offset < text.Length && text[at + offset] == c;

        private object Compare()
        {
            object left = Add();
            foreach (string op in new[] { "<=", ">=", "<>", "!=", "==", "=", "<", ">" })
            {
                if (!Take(op)) continue;
                object right = Add();
                int? order = Order(left, right);
                switch (op)
                {
                    case "<=": return order <= 0;
                    case ">=": return order >= 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<>": case "!=": return order != 0;
                    default: return order == 0;
                }
            }
            return left;
        }

        private static int? Order(object left, object right)
        {
            if (left == null || right == null) return left == null && right == null ? 0 : null;
            if (IsNumber(left) && IsNumber(right)) return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
            if (left is DateTime a && right is DateTime b) return a.CompareTo(b);
            if (left is bool c && right is bool d) return c.CompareTo(d);
            return string.Compare(Convert.ToString(left, CultureInfo.CurrentCulture), Convert.ToString(right, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
        }

        private object Add()
        {
            object left = Multiply();
            while (true)
            {
                if (Take("+")) { object right = Multiply(); left = left is string || right is string ? Convert.ToString(left, CultureInfo.CurrentCulture) + Convert.ToString(right, CultureInfo.CurrentCulture) : Arithmetic(left, right, '+'); }
                else if (Take("-")) left = Arithmetic(left, Multiply(), '-');
                else return left;
            }
        }

        private object Multiply()
        {
            object left = Unary();
            while (true)
            {
                if (Take("*")) left = Arithmetic(left, Unary(), '*');
                else if (Take("/")) left = Arithmetic(left, Unary(), '/');
                else if (Take("%")) left = Arithmetic(left, Unary(), '%');
                else return left;
            }
        }

        private object Unary() => Take("-") ? Arithmetic(0m, Unary(), '-') : Primary();

        private static object Arithmetic(object left, object right, char op)
        {
            if (left == null || right == null) return null;
            decimal a = Convert.ToDecimal(left, CultureInfo.InvariantCulture), b = Convert.ToDecimal(right, CultureInfo.InvariantCulture);
            switch (op) { case '+': return a + b; case '-': return a - b; case '*': return a * b; case '/': return b == 0 ? null : a / b; default: return b == 0 ? null : a % b; }
        }

        private object Primary()
        {
            Space();
            if (at >= text.Length) throw new FormatException("Unexpected end of expression.");
            char c = text[at];
            if (c == '(') { at++; object value = Or(); if (!Take(")")) throw new FormatException("Missing ')'."); return value; }
            if (c == '[')
            {
                int end = text.IndexOf(']', at);
                if (end < 0) throw new FormatException("Missing ']'.");
                string name = text.Substring(at + 1, end - at - 1); at = end + 1;
                return field(name);
            }
            if (c == '\'')
            {
                var value = new System.Text.StringBuilder();
                for (at++; ; at++)
                {
                    if (at >= text.Length) throw new FormatException("Unterminated string.");
                    if (text[at] == '\'') { if (PeekAt(1, '\'')) { value.Append('\''); at++; } else { at++; break; } }
                    else value.Append(text[at]);
                }
                return value.ToString();
            }
            if (c == '#')
            {
                int end = text.IndexOf('#', at + 1);
                string date = text.Substring(at + 1, end - at - 1); at = end + 1;
                return DateTime.Parse(date, CultureInfo.InvariantCulture);
            }
            if (char.IsDigit(c) || c == '.')
            {
                int start = at;
                while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.')) at++;
                decimal number = decimal.Parse(text.Substring(start, at - start), CultureInfo.InvariantCulture);
                if (at < text.Length && "mMdDfFlL".IndexOf(text[at]) >= 0) at++;
                return number;
            }
            if (char.IsLetter(c) || c == '?')
            {
                int start = at;
                while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_' || text[at] == '?')) at++;
                string name = text.Substring(start, at - start);
                if (name.Equals("True", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("False", StringComparison.OrdinalIgnoreCase)) return false;
                // A report parameter written as ?Amount is not resolved here: any name other than
                // True, False, null or a bare ? must be followed by '(' or a FormatException is
                // thrown. DevExpress report expressions read ?Name as a parameter's value.
                if (name == "?" || name.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
                if (!Take("(")) throw new FormatException("Unknown name '" + name + "'.");
                var arguments = new List<object>();
                if (!Take(")")) { do arguments.Add(Or()); while (Take(",")); if (!Take(")")) throw new FormatException("Missing ')'."); }
                return Call(name, arguments);
            }
            throw new FormatException("Unexpected '" + c + "' in expression.");
        }

        /// <summary>
        /// Only Iif, IsNull, IsNullOrEmpty, Concat, ToStr, Round and Abs are known, and any other
        /// name throws NotSupportedException. The DevExpress criteria language also has string,
        /// date and math functions such as Upper, Len, Substring and AddDays.
        /// </summary>
        private static object Call(string name, List<object> a)
        {
            switch (name.ToLowerInvariant())
            {
                case "iif":
                    for (int i = 0; i + 1 < a.Count; i += 2) if (Truth(a[i])) return a[i + 1];
                    return a.Count % 2 == 1 ? a[a.Count - 1] : null;
                case "isnull": return a.Count == 1 ? a[0] == null : a[0] ?? a[1];
                case "isnullorempty": return a[0] == null || (a[0] as string) == "";
                case "concat": return string.Concat(a.Select(v => Convert.ToString(v, CultureInfo.CurrentCulture)));
                case "tostr": return Convert.ToString(a[0], CultureInfo.CurrentCulture) ?? "";
                case "round": return a[0] == null ? null : Math.Round(Convert.ToDecimal(a[0]), a.Count > 1 ? Convert.ToInt32(a[1]) : 0, MidpointRounding.AwayFromZero);
                case "abs": return a[0] == null ? null : Math.Abs(Convert.ToDecimal(a[0]));
                default: throw new NotSupportedException("Unknown function '" + name + "' in expression.");
            }
        }

        private static bool IsNumber(object value) => value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte;
        private static bool Truth(object value) => value is bool flag ? flag : value != null && IsNumber(value) && Convert.ToDecimal(value) != 0;
    }
}
