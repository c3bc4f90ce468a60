namespace Allevik.Platform.Application;

/// <summary>
/// The stored balance plan as the balance report (module 11 type 10) prints it: one Bilanco row per
/// plan line, its current period amount under Aktif or Pasif by the line's side; a caption line
/// (no side) carries no amount.
/// </summary>
public static class BalancePlanPrint
{
    public static readonly ReportDataColumn[] Columns =
    [
        new("Kod", "string"), new("Adi", "string"), new("Grup", "string"), new("AltGrup", "string"), new("Aktif", "decimal"), new("Pasif", "decimal"),
        new("NameEnglish", "string"), new("MevcutDonem", "decimal"), new("OncekiDonem", "decimal"), new("MevcutDonemTarihleri", "string"), new("OncekiDonemTarihleri", "string")
    ];

    public static ReportDataSnapshot Create(IReadOnlyList<BalancePlanPrintRow> rows) =>
        new("NewDataSet", "Bilanco", "XtraReportMuhasebeBilancoWeb", [new ReportDataTable("Bilanco", Columns, rows.Select(r => new Dictionary<string, object?>
        {
            ["Kod"] = r.Kod, ["Adi"] = r.Adi, ["Grup"] = r.Grup, ["AltGrup"] = r.AltGrup,
            ["Aktif"] = r.Aktif == true ? r.MevcutDonem : null, ["Pasif"] = r.Aktif == false ? r.MevcutDonem : null,
            ["NameEnglish"] = r.NameEnglish, ["MevcutDonem"] = r.MevcutDonem, ["OncekiDonem"] = r.OncekiDonem,
            ["MevcutDonemTarihleri"] = r.MevcutDonemTarihleri, ["OncekiDonemTarihleri"] = r.OncekiDonemTarihleri
        }).ToArray())]);
}
