using System;
using System.Collections.Generic;
using System.Text;

namespace Allevik.Platform.Application;

/// <summary>
/// A dynamic material group read back from its stored sentence: the Malzemeler column and either
/// a range (From..To) or a list of Values.
/// </summary>
public sealed record BudgetGroupPredicate(string Field, bool Range, string? From, string? To, IReadOnlyList<string> Values);

public static class BudgetGroupRules
{
    private const string Head = "SELECT MalzemeId FROM Malzemeler WHERE SirketKodu=+XXX+ AND ";
    private static readonly string[] Fields = { "Kodu", "Kategorikodu", "AltKategorikodu", "GrupKodu" };

    /// <summary>
    /// Reads the sentence BudgetRules.Parse writes for a group: "... AND {column} IN (+a+!+b+)" or
    /// "... AND {column} BETWEEN +a+ AND +b+". Anything else is refused with 409, so a hand-edited
    /// sentence never reaches SQL.
    /// </summary>
    public static BudgetGroupPredicate Parse(string sentence)
    {
        if (!sentence.StartsWith(Head, StringComparison.Ordinal)) throw Invalid();
        var rest = sentence.Substring(Head.Length);
        var space = rest.IndexOf(' ');
        var field = space > 0 ? rest.Substring(0, space) : "";
        if (Array.IndexOf(Fields, field) < 0) throw Invalid();
        var position = space;
        if (Take(rest, ref position, " BETWEEN "))
        {
            var from = Literal(rest, ref position);
            if (!Take(rest, ref position, " AND ")) throw Invalid();
            var to = Literal(rest, ref position);
            if (position != rest.Length) throw Invalid();
            return new BudgetGroupPredicate(field, true, from, to, Array.Empty<string>());
        }
        if (!Take(rest, ref position, " IN (")) throw Invalid();
        var values = new List<string>();
        do values.Add(Literal(rest, ref position)); while (Take(rest, ref position, "!"));
        if (!Take(rest, ref position, ")") || position != rest.Length) throw Invalid();
        return new BudgetGroupPredicate(field, false, null, null, values);
    }

    private static bool Take(string text, ref int position, string token)
    {
        if (string.CompareOrdinal(text, position, token, 0, token.Length) != 0) return false;
        position += token.Length;
        return true;
    }

    /// <summary>A value between '+' marks; "++" is a '+' inside it and "''" a quote.</summary>
    private static string Literal(string text, ref int position)
    {
        if (position >= text.Length || text[position] != '+') throw Invalid();
        var value = new StringBuilder();
        for (position++; position < text.Length; position++)
        {
            if (text[position] != '+') { value.Append(text[position]); continue; }
            if (position + 1 < text.Length && text[position + 1] == '+') { value.Append('+'); position++; continue; }
            position++;
            return value.ToString().Replace("''", "'");
        }
        throw Invalid();
    }

    private static CardRuleException Invalid() => new("Ürün grubu tanım cümlesi okunamadı. Grubu yeniden kaydedin.", 409);
}
