using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The tables that block deleting a customer card, from the Platform:CustomerDeleteDependencies
/// setting (Label, Table, Columns); read anew on each call so the delete sees the current list.
/// </summary>
internal sealed class CustomerDeleteRules(IConfiguration configuration)
{
    internal IReadOnlyList<CustomerDeleteDependency> Current()
    {
        var result = new List<CustomerDeleteDependency>();
        foreach (var item in configuration.GetSection("Platform:CustomerDeleteDependencies").GetChildren())
        {
            var table = item["Table"] ?? ""; var columns = item.GetSection("Columns").GetChildren().Select(c => c.Value ?? "").ToArray();
            // Table and column names are put into SQL text, so only plain identifiers are taken.
            if (!Name(table) || columns.Length == 0 || !columns.All(Name)) throw new CardRuleException("Cari silme bağlantı tanımı geçersiz: " + table, 409);
            result.Add(new(item["Label"] ?? table, table, columns));
        }
        return result;
    }
    static bool Name(string value) => Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]{0,127}$");
}
