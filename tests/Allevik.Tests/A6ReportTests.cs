using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class A6ReportTests
{
    private static string GroupSentence(string type, string first, string second = "") =>
        (string)BudgetRules.Parse(BudgetRules.Mode("groups"), new BudgetCommand("s", "v", Values: new() { ["grupadi"] = "G", ["kriter"] = "Ürün", ["gruptur"] = "Dinamik Grup", ["tanimlamatur"] = type, ["deger1"] = first, ["deger2"] = second }))["cumle"]!;

    [Fact]
    public void BudgetGroupSentenceReadsBackWhatTheGroupEditorWrote()
    {
        // Quotes and '+' inside values survive the round trip; the column follows the definition type.
        var list = BudgetGroupRules.Parse(GroupSentence("Kategori Kodu İçerir", "A'1\nB+2\n"));
        Assert.Equal(("Kategorikodu", false), (list.Field, list.Range));
        Assert.Equal(["A'1", "B+2"], list.Values);
        var range = BudgetGroupRules.Parse(GroupSentence("Grup Kodu Aralığı", "100", "199"));
        Assert.Equal(("GrupKodu", true, "100", "199"), (range.Field, range.Range, range.From, range.To));
        // A sentence edited by hand (another column, trailing SQL) is refused instead of reaching SQL.
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => BudgetGroupRules.Parse(GroupSentence("Kodu İçerir", "X").Replace("Kodu IN", "Adi IN"))).Status);
        Assert.Throws<CardRuleException>(() => BudgetGroupRules.Parse(GroupSentence("Kod Aralığı", "1", "2") + " OR 1=1"));
    }

    [Fact]
    public void BudgetStatementCarriesEarlierMovementsAndKeepsARunningBalance()
    {
        Dictionary<string, object?> Row(int id, string date, decimal debit, decimal credit, decimal vatDebit = 0) =>
            new() { ["ID"] = id, ["Id"] = id, ["Tarih"] = DateTime.Parse(date), ["Borc"] = debit, ["Alacak"] = credit, ["KdvliBorc"] = vatDebit, ["KdvliAlacak"] = 0m };
        var documents = new[] { Row(1, "2024-01-05", 100, 0, 120), Row(2, "2024-02-10", 0, 30), Row(3, "2024-04-01", 50, 0) };
        var free = new[] { Row(7, "2024-02-01", 0, 20) };
        var items = BudgetStatementRules.Build(documents, free, new DateOnly(2024, 2, 1), new DateOnly(2024, 3, 31), false);
        Assert.Equal(["Devreden", "Serbest", "Belge"], items.Select(i => (string)i["Kaynak"]!));
        Assert.Equal([100m, 80m, 50m], items.Select(i => (decimal)i["Bakiye"]!));
        Assert.Equal(120m, BudgetStatementRules.Build(documents.Take(1), [], null, null, true).Single()["Bakiye"]);
        // A selection naming a movement of another budget, or one twice, is refused.
        Assert.Throws<ArgumentException>(() => BudgetStatementRules.Select(documents, "ID", [1, 9]));
        Assert.Throws<ArgumentException>(() => BudgetStatementRules.Select(documents, "ID", [1, 1]));
    }
}
