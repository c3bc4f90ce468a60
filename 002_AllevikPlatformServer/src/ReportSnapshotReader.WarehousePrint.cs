/*
 * Builds the print data for warehouse documents: a pallet voucher when Module is 27, otherwise a
 * packaging package, or a single packaging line when Type is 102. Pallet vouchers are read through
 * PalletVoucherStore and flattened into a header table and a line table. Package prints read
 * package and material rows over the company connection, and the company name and title over the
 * system connection. Any line whose material is missing from the materials returned for the
 * caller's access is rejected with ErpAccessDeniedException. Every row is a dictionary keyed by
 * its report column name.
 */
namespace Allevik.Platform.Server;

using System.Collections.Concurrent;
using Application;
using Contracts;
using Microsoft.Data.SqlClient;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    private async Task<ReportDataSnapshot> CreateWarehouseSnapshot(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        // A non-positive id is refused before any connection opens, so the later branches can rely
        // on DocumentId being at least 1.
        if (input.DocumentId <= 0) throw new CardRuleException("Yazdırılacak kaydı seçin.");
        await using var conn = menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        var c = new BankContext(menu.SirketNo, menu.AktifSirket.Id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, access);
        if (input.Module == 27)
        {
            var p = await new PalletVoucherStore(conn, c, settings.CommandTimeoutSeconds).Read(input.DocumentId, null, ct);
            var fis = p.Item1;
            // Fields read with GetValueOrDefault may be absent from the voucher row and print as
            // null; the numeric Turu code becomes display text through PalletReports.TypeName.
            var fisRow = new Dictionary<string, object?> { ["Tarih"] = fis["Tarih"], ["No"] = fis["No"], ["TeslimAlanImage"] = fis["TeslimAlanImage"], ["TeslimEdenImage"] = fis.GetValueOrDefault("TeslimEdenImage"), ["CariKodu"] = fis.GetValueOrDefault("CariKodu"), ["CariAdi"] = fis.GetValueOrDefault("CariAdi"), ["Tutar"] = fis["Tutar"], ["Aciklama"] = fis["Aciklama"], ["FisTuru"] = PalletReports.TypeName(Convert.ToInt32(fis["Turu"])) };
            var lines = p.Item2.Select(r => new Dictionary<string, object?> { ["PaletKodu"] = r["Kodu"], ["PaletAdi"] = r["Adi"], ["Miktar"] = r["Miktar"], ["BrmFiyat"] = r["BrmFiyati"], ["Tutar"] = r["Brut"] }).ToArray();
            return new ReportDataSnapshot("DataSetPalet", "DataTablePaletHareket", "XtraReportPaletFisi",
            [
                new ReportDataTable("DataTablePaletFis", [new ReportDataColumn("Tarih", "dateTime"), new ReportDataColumn("No", "string"), new ReportDataColumn("TeslimAlanImage", "base64Binary"), new ReportDataColumn("TeslimEdenImage", "base64Binary"), new ReportDataColumn("CariKodu", "string"), new ReportDataColumn("CariAdi", "string"), new ReportDataColumn("Tutar", "decimal"), new ReportDataColumn("Aciklama", "string"), new ReportDataColumn("FisTuru", "string")], [fisRow]),
                new ReportDataTable("DataTablePaletHareket", [new ReportDataColumn("PaletKodu", "string"), new ReportDataColumn("PaletAdi", "string"), new ReportDataColumn("Miktar", "decimal"), new ReportDataColumn("BrmFiyat", "decimal"), new ReportDataColumn("Tutar", "decimal")], lines)
            ]);
        }
        var readers = new SqlMaterialPackageStore(settings, c.Company);
        // For a package print the document id is the package id; the Type 102 branch replaces it
        // with the line's PaketId.
        var packageId = input.DocumentId;
        Dictionary<string, object?>? selected = null;
        if (input.Type == 102)
        {
            // The line is looked up only within the current company, so a line from another
            // company gets the same access-denied error as a missing one.
            selected = (await SqlRowReader.Read(conn, null, "SELECT * FROM dbo.PaketlemeDetaylari WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.DocumentId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // A null PaketId becomes 0, which sends the next step down the no-package path.
            packageId = Convert.ToInt32(selected["PaketId"] ?? 0);
        }
        var head = packageId <= 0
            ? (new Dictionary<string, object?>(), new List<Dictionary<string, object?>> { selected! }, "")
            : await readers.Read(conn, null, access, packageId, ct);
        var materials = (await readers.Materials(conn, null, access, ct)).ToDictionary(r => Convert.ToInt32(r["id"]));
        // Every detail row's material must appear in the materials visible under access, or the
        // whole print is refused.
        if (head.Item2.Any(r => !materials.ContainsKey(Convert.ToInt32(r["MalzemeId"])))) throw new ErpAccessDeniedException();
        await using var sys = menu.SistemBaglantisiOlustur();
        await sys.OpenAsync(ct);
        // Single throws if the active company's row is absent.
        var company = (await SqlRowReader.Read(sys, null, "SELECT Adi,TicariUnvani FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        var cols = new[] { new ReportDataColumn("Id", "int"), new ReportDataColumn("SirketKodu", "string"), new ReportDataColumn("Tarih", "dateTime"), new ReportDataColumn("PaketKodu", "string"), new ReportDataColumn("Aciklama", "string"), new ReportDataColumn("Olusturan", "string"), new ReportDataColumn("OlusturmaTarihi", "dateTime"), new ReportDataColumn("SirketAdi", "string"), new ReportDataColumn("SirketUnvani", "string") };
        // Each summary column takes the header value of the same name, or null; with an empty
        // header every column is null except the two company fields set below.
        var summary = cols.ToDictionary(f => f.Name, f => head.Item1.GetValueOrDefault(f.Name));
        summary["SirketAdi"] = company["Adi"];
        summary["SirketUnvani"] = company["TicariUnvani"];
        var detailColumns = new List<ReportDataColumn>
        {
            new("Id", "int"), new("PaketId", "int"), new("MalzemeId", "int"), new("MalzemeKodu", "string"), new("MalzemeAdi", "string"), new("Miktar", "decimal"), new("Birim", "string"), new("BirimSira", "int"), new("SatirAciklamasi", "string"), new("LotNo", "string")
        };
        foreach (var name in "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate".Split(',')) detailColumns.Add(new ReportDataColumn(name, "decimal"));
        // Rows are sorted by BirimSira, with a missing value counted as 0, then by Id. For
        // example, (BirimSira 2, Id 5) and (no BirimSira, Id 9) come out as Id 9 first, then Id 5.
        var details = head.Item2.OrderBy(r => Convert.ToInt32(r.GetValueOrDefault("BirimSira") ?? 0)).ThenBy(r => Convert.ToInt32(r["Id"])).Select(r =>
        {
            var m = materials[Convert.ToInt32(r["MalzemeId"])];
            // Each row is copied before the material code and name are added, so the rows in head
            // stay unchanged.
            return new Dictionary<string, object?>(r) { ["MalzemeKodu"] = m["Kodu"], ["MalzemeAdi"] = m["Adi"] };
        }).ToArray();

        if (input.Type == 102)
        {
            // Single throws if the selected line is not among the rows read for its package.
            var row = details.Single(r => Convert.ToInt32(r["Id"]) == input.DocumentId);
            detailColumns.AddRange(new[] { new ReportDataColumn("SirketKodu", "string"), new ReportDataColumn("PaketKodu", "string"), new ReportDataColumn("PaketTarih", "dateTime"), new ReportDataColumn("PaketAciklama", "string"), new ReportDataColumn("EklemeZamani", "dateTime"), new ReportDataColumn("SirketAdi", "string"), new ReportDataColumn("SirketUnvani", "string") });
            row["SirketKodu"] = c.Company;
            row["PaketKodu"] = head.Item1.GetValueOrDefault("PaketKodu");
            row["PaketTarih"] = head.Item1.GetValueOrDefault("Tarih");
            row["PaketAciklama"] = head.Item1.GetValueOrDefault("Aciklama");
            row["EklemeZamani"] = head.Item2.Single(r => Convert.ToInt32(r["Id"]) == input.DocumentId).GetValueOrDefault("EklemeZamani");
            row["SirketAdi"] = company["Adi"];
            row["SirketUnvani"] = company["TicariUnvani"];
            return new ReportDataSnapshot("WarehousePackageLine", "PaketlemeDetaylari", "XtraReportBosSerbestRapor", [new ReportDataTable("PaketlemeDetaylari", detailColumns, [row])]);
        }
        // A package print returns two tables: the one-row PaketlemeListesi summary and the sorted
        // details.
        return new ReportDataSnapshot("WarehousePackages", "PaketlemeDetaylari", "XtraReportBosSerbestRapor", [new ReportDataTable("PaketlemeListesi", cols, [summary]), new ReportDataTable("PaketlemeDetaylari", detailColumns, details)]);
    }
}
