/*
 * Evaluates an arithmetic formula over named variables with a recursive-descent parser. Sum
 * handles + and -, Product handles *, / and %, and Atom handles signs, parentheses, variable names
 * and literals. All of them share one Position cursor into the text, and binary operators fold
 * left-associatively. Integer literals keep checked integer arithmetic until a non-integer operand
 * joins them. Evaluate then rejects trailing text and non-finite results.
 */
namespace Allevik.Platform.Application;

public static class FinancialExpression
{
    public static double Evaluate(string expression, IReadOnlyDictionary<string, double> variables)
    {
        if (expression.Length > 4000)
        {
            throw new ArgumentException("Formül çok uzun.");
        }

        var p = new Parser(expression, variables);
        var result = p.Sum().Number;
        p.Space();
        // Leftover text fails here: in "A 3" parsing stops before the 3. A double division by zero
        // yields infinity or NaN, which the finite check rejects.
        if (p.Position != expression.Length || !double.IsFinite(result))
        {
            throw new ArgumentException("Desteklenmeyen veya geçersiz formül. A–K, sayılar, + - * / % ve parantez kullanılabilir.");
        }
        return result;
    }

    /// <summary>
    /// Integer marks a value built only from integer literals; variables take the default false, so
    /// any expression using them runs in double arithmetic.
    /// </summary>
    private readonly record struct Value(double Number, bool Integer = false);

    private sealed class Parser(string text, IReadOnlyDictionary<string, double> variables)
    {
        /// <summary>
        /// Cursor shared by all parsing methods; Evaluate reads it to confirm the whole text was
        /// consumed.
        /// </summary>
        public int Position;
        /// <summary>
        /// Current Atom nesting, counting both unary signs and opening parentheses.
        /// </summary>
        private int depth;

        public void Space()
        {
            while (Position < text.Length && char.IsWhiteSpace(text[Position]))
            {
                Position++;
            }
        }

        /// <summary>
        /// Skips whitespace, then consumes c only when it is next; on a mismatch the cursor stays
        /// just past the whitespace.
        /// </summary>
        private bool Take(char c)
        {
            Space();
            if (Position < text.Length && text[Position] == c)
            {
                Position++;
                return true;
            }
            return false;
        }

        public Value Sum()
        {
            var val = Product();
            // Looping rather than recursing folds left: 10-3-2 becomes (10-3)-2 = 5.
            for (;;)
            {
                if (Take('+'))
                {
                    val = Binary(val, Product(), '+');
                }
                else if (Take('-'))
                {
                    val = Binary(val, Product(), '-');
                }
                else
                {
                    return val;
                }
            }
        }

        /// <summary>
        /// Same left fold at higher precedence, so 2+3*4 gives 14.
        /// </summary>
        private Value Product()
        {
            var val = Atom();
            for (;;)
            {
                if (Take('*'))
                {
                    val = Binary(val, Atom(), '*');
                }
                else if (Take('/'))
                {
                    val = Binary(val, Atom(), '/');
                }
                else if (Take('%'))
                {
                    val = Binary(val, Atom(), '%');
                }
                else
                {
                    return val;
                }
            }
        }

        private Value Atom()
        {
            // At most 64 nested atoms: "--1" already uses three levels, and each opening
            // parenthesis adds one.
            if (++depth > 64)
            {
                throw new ArgumentException("Formül iç içe işlem sınırını aşıyor.");
            }
            try
            {
                if (Take('+'))
                {
                    return Atom();
                }
                if (Take('-'))
                {
                    var value = Atom();
                    // Negation keeps the Integer flag, so -3 is still an integer operand.
                    return new(-value.Number, value.Integer);
                }
                if (Take('('))
                {
                    var value = Sum();
                    if (!Take(')'))
                    {
                        throw new ArgumentException("Formül parantezi kapanmadı.");
                    }
                    return value;
                }
                Space();
                var start = Position;
                if (Position < text.Length && char.IsLetter(text[Position]))
                {
                    // Letters are read greedily, so "AB" is looked up as one name rather than A
                    // times B.
                    while (Position < text.Length && char.IsLetter(text[Position]))
                    {
                        Position++;
                    }
                    var name = text[start..Position];
                    if (variables.TryGetValue(name, out var variable))
                    {
                        return new(variable);
                    }
                    throw new ArgumentException("Desteklenmeyen formül değişkeni: " + name);
                }
                // Accepts digits and dots only, with no sign, exponent or group separator; "1.2.3"
                // then fails TryParse.
                while (Position < text.Length && (char.IsDigit(text[Position]) || text[Position] == '.'))
                {
                    Position++;
                }
                if (start == Position || !double.TryParse(text[start..Position], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number))
                {
                    throw new ArgumentException("Formülde geçerli sayı veya A–K değişkeni bekleniyor.");
                }
                // Any dot makes the literal decimal; integer literals above Int32.MaxValue are
                // refused because Binary casts integer operands to int.
                var integer = !text[start..Position].Contains('.');
                if (integer && number > int.MaxValue)
                {
                    throw new ArgumentException("Tamsayı sabiti Int32 sınırını aşıyor; ondalık sabit kullanın.");
                }
                return new(number, integer);
            }
            finally
            {
                // Runs on every exit, exceptions included, so depth reflects only the current
                // recursion path.
                depth--;
            }
        }
    }

    /// <summary>
    /// Integer arithmetic applies only when both sides are integers, so 7/2 gives 3 while 7/2.0
    /// gives 3.5.
    /// </summary>
    private static Value Binary(Value left, Value right, char op)
    {
        if (left.Integer && right.Integer)
        {
            var a = checked((int)left.Number); var b = checked((int)right.Number);
            // checked makes +, - and * overflow throw OverflowException; integer / or % by zero
            // throws DivideByZeroException.
            var int_result = op switch { '+' => checked(a + b), '-' => checked(a - b), '*' => checked(a * b), '/' => a / b, '%' => a % b, _ => throw new ArgumentException() };
            return new(int_result, true);
        }
        var d_result = op switch { '+' => left.Number + right.Number, '-' => left.Number - right.Number, '*' => left.Number * right.Number, '/' => left.Number / right.Number, '%' => left.Number % right.Number, _ => throw new ArgumentException() };
        return new(d_result, false);
    }
}
