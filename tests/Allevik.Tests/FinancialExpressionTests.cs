/*
 * Checks that FinancialExpression.Evaluate substitutes variables from the dictionary, as in 10 + 4
 * × 2 = 18, and that parentheses change the order, as in (10 + 4) × 2 = 28. Two operands with no
 * operator between them, and division by zero, both throw ArgumentException.
 */
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class FinancialExpressionTests
{
    [Fact]
    public void EvaluatesVariablesWithPrecedenceAndRejectsLeftovers()
    {
        var variables = new Dictionary<string, double> { ["A"] = 10, ["B"] = 4 };
        Assert.Equal(18, FinancialExpression.Evaluate("A + B * 2", variables));
        Assert.Equal(28, FinancialExpression.Evaluate("(A + B) * 2", variables));
        Assert.Throws<ArgumentException>(() => FinancialExpression.Evaluate("A B", variables));
        Assert.Throws<ArgumentException>(() => FinancialExpression.Evaluate("A / 0", variables));
    }
}
