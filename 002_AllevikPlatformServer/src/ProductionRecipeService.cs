/*
 * Builds the data snapshot for a recipe print. It checks the filter, resolves the program from the
 * print kind, and reads the user's access plus two flags from the system database. It then reads
 * the recipes in scope and each recipe's lines on a company connection, inside one repeatable read
 * transaction. ProductionStockReader prices each line. Types 1 and 3 add one row per line, while
 * type 2 adds one summary row per recipe. The rows become the snapshot's single table.
 */
using System.Data;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The production recipe prints of module 9: one recipe with its lines (type 1), the recipe cost
/// list (type 2) and one cost recipe (type 3), priced by the company's production cost method.
/// </summary>
internal sealed class ProductionRecipeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>The print kind: the filter's production kind, else "cost" for type 3 and "production" otherwise.</summary>
    internal static string PrintKind(ReportPrintFilter input) => input.ProductionKind ?? (input.Type == 3 ? "cost" : "production");

    /// <summary>
    /// Only a filter's ProductionKind can bring an unknown kind here. The ArgumentException becomes
    /// a 400 through ProductionResults.
    /// </summary>
    internal static string Program(string kind) => kind switch
    {
        "production" => "5-1-1",
        "cost" => "5-1-2",
        _ => throw new ArgumentException("Üretim baskı modu geçersiz.")
    };

    /// <summary>Types 1 and 3 print one recipe (DocumentId); the list takes none. No other filter applies.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // For example, type 2 with DocumentId 5 is rejected, and so is type 1 with DocumentId 0.
        // To must be present because the pricing date comes from it.
        if (input.Module != 9 || input.Type is not (1 or 2 or 3) || (input.Type == 2 ? input.DocumentId != 0 : input.DocumentId <= 0) || input.CustomerId != 0 ||
            input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
            input.Visibility != "all" || input.To is null)
            throw new ArgumentException("Reçete baskı filtreleri geçersiz.");
    }

    /// <summary>Unit cost of a recipe: its lines' cost over the recipe quantity (the total when the quantity is 0).</summary>
    internal static decimal UnitCost(decimal total, decimal quantity) => quantity == 0m ? total : total / quantity;

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        // Validation runs before any database access or identity read.
        Validate(input);
        var program = Program(PrintKind(input));
        var mode = ReportDataCatalog.Mode(9, input.Type);
        // The access returned for the program bounds which recipes the scope clause lets through.
        var (user, access) = await identities.ReadAccessAsync(menu, program, ct);
        Dictionary<string, object?> userRow, policy;
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // Single throws unless exactly one row comes back. A null or DBNull flag counts as not
            // closed.
            userRow = (await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
            policy = (await SqlRowReader.Read(system, null, "SELECT UretimMaliyetYontemi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single();
        }
        // Prices print for admins and for users whose price fields are not closed; type 1 prints none.
        var prices = input.Type != 1 && (user.Admin || userRow.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Repeatable read keeps the recipes and the movements priced stable until the print is built.
        await using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var where = await new SqlFinancialReportScope(c, t, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("UretimReceteleri", "r", ct, false);
        // The three Materialize prefixes fill the XML lists that the scope clause reads. @id 0
        // reads every recipe in scope, for the list.
        var recipes = await SqlRowReader.Read(c, t, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT r.ReceteId,r.No Kodu,r.Aciklama Adi,r.Miktar,p.Kodu MalzemeKodu,p.Adi MalzemeAdi
FROM dbo.UretimReceteleri r LEFT JOIN dbo.Malzemeler p ON p.MalzemeId=r.MalzemeId AND p.SirketKodu=r.SirketKodu
WHERE {where} AND (@id=0 OR r.ReceteId=@id) ORDER BY r.No,r.ReceteId
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.DocumentId), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)));
        // A single recipe that is missing or out of scope yields no row and is refused as denied
        // access.
        if (input.DocumentId > 0 && recipes.Count != 1) throw new ErpAccessDeniedException();
        // With lockRows false, the movement reads take HOLDLOCK only. The policy row supplies the
        // cost method.
        var reader = new ProductionStockReader(c, menu.SirketNo!, access, policy, settings.CommandTimeoutSeconds, false);
        // TimeOnly.MaxValue makes the pricing date the end of the To day.
        var date = input.To!.Value.ToDateTime(TimeOnly.MaxValue);
        var output = new List<Dictionary<string, object?>>();
        foreach (var recipe in recipes)
        {
            // The inner join drops lines whose material row is missing, so they are left out of
            // both the output and the total.
            var lines = await SqlRowReader.Read(c, t, "SELECT d.Miktar LineMiktar,m.* FROM dbo.UretimReceteDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.ReceteId=@id ORDER BY d.ID",
                settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", recipe["ReceteId"]));
            decimal total = 0m;
            foreach (var line in lines)
            {
                var quantity = ProductionRecipeStore.N(line, "LineMiktar");
                // When prices are hidden, no stock query runs. Pricing uses no warehouse and no
                // department.
                var price = prices ? await reader.ProductionPrice(t, line, "", date, "", ct) : 0m;
                // The total accumulates for every type but is printed only in type 2 rows.
                total += quantity * price;
                if (input.Type != 2)
                    output.Add(new()
                    {
                        ["ReceteNo"] = recipe["Kodu"], ["UrunKodu"] = recipe["MalzemeKodu"], ["UrunAdi"] = recipe["MalzemeAdi"], ["ReceteMiktar"] = recipe["Miktar"],
                        ["MalzemeKodu"] = line.GetValueOrDefault("Kodu"), ["MalzemeAdi"] = line.GetValueOrDefault("Adi"), ["Birim"] = line.GetValueOrDefault("Brm1"), ["Miktar"] = quantity,
                        ["BirimFiyat"] = prices ? price : null, ["Tutar"] = prices ? quantity * price : null
                    });
            }
            // For example, a total of 250 over a quantity of 10 gives a unit cost of 25, and over
            // a quantity of 0 it gives 250.
            if (input.Type == 2)
                output.Add(new()
                {
                    ["Kodu"] = recipe["Kodu"], ["Adi"] = recipe["Adi"], ["MalzemeKodu"] = recipe["MalzemeKodu"], ["MalzemeAdi"] = recipe["MalzemeAdi"], ["Miktar"] = recipe["Miktar"],
                    ["BirimMaliyet"] = prices ? UnitCost(total, ProductionRecipeStore.N(recipe, "Miktar")) : null, ["ToplamMaliyet"] = prices ? total : null
                });
        }
        // The commit comes only after every read. On an exception, disposal ends the transaction
        // without committing.
        await t.CommitAsync(ct);
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, output)]);
    }
}
