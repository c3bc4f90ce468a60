/*
 * Turns pasted clipboard rows into apartment material cards and their price records. Clipboard
 * reads eight positional fields per row, Material builds the card's column values, and Price
 * parses the pasted Turkish-formatted price and stores it without VAT when VAT is included.
 */
namespace Allevik.Platform.Application;
using System.Data;
using System.Globalization;

public sealed record ConstructionQuickRow(string Code, string Block, string Floor, string Number,
    string ExtraName, string ProjectCode, string PropertyTypeCode, string Price);

public static class ConstructionQuickCreateRules
{
    public const string Program = "14-5-6";
    public const string Form = "FormInsaatHizliMalzemeKartAcma";
    public const string Title = "Hızlı Malzeme (Daire) Kart Açma";
    /// <summary>
    /// Order matches the positional columns Clipboard reads, and its length of eight is the minimum
    /// column count accepted.
    /// </summary>
    public static readonly string[] ClipboardFields =
        ["Kodu", "Blok", "Kat", "No", "EkAd", "ProjeKodu", "TasinmazTipiKodu", "Fiyat"];
    public static ConstructionQuickRow[] Clipboard(string text)
    {
        var table = ErpClipboardTable.Parse(text) ??
            throw new ArgumentException("Pano tablosu okunamadı.");
        // Extra columns are allowed and ignored.
        if (table.Columns.Count < ClipboardFields.Length)
            throw new ArgumentException("Pano tablosu en az sekiz sütun içermelidir: " +
                "Malzeme Kodu, Blok, Kat, Numara, Ek İsim, ProjeKodu, TasinmazTipiKodu, Fiyat.");
        // Columns are read by position, not header; a null conversion becomes an empty string.
        return table.Rows.Cast<DataRow>().Select(row => new ConstructionQuickRow(
            Convert.ToString(row[0]) ?? "", Convert.ToString(row[1]) ?? "", Convert.ToString(row[2]) ?? "",
            Convert.ToString(row[3]) ?? "", Convert.ToString(row[4]) ?? "", Convert.ToString(row[5]) ?? "",
            Convert.ToString(row[6]) ?? "", Convert.ToString(row[7]) ?? "")).ToArray();
    }
    /// <summary>
    /// Uses Turkish separators, so "1.250,50" gives 1250.50; unparseable text gives 0 instead of
    /// failing.
    /// </summary>
    public static decimal PastedPrice(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"),
            out decimal value) ? value : 0;
    /// <summary>
    /// With VAT included, 1200 at vat 20 gives 1200 / 1.2 = 1000; a null vat makes the result null.
    /// </summary>
    public static decimal? NetPrice(decimal entered, decimal? vat, bool included) =>
        included ? entered / (1 + vat / 100) : entered;
    public static Dictionary<string, object?> Material(ConstructionQuickRow row, int? propertyType,
        decimal? vat, int? project)
    {
        var m = ErpMaterialUnitDefaults.Values("Adet", 0);
        // Block "A", Floor "3", Number "12", ExtraName "X" yield the name "A BLOK 3.KAT 12 X".
        m["Kodu"] = row.Code; m["Adi"] = row.Block + " BLOK " + row.Floor + ".KAT " + row.Number +
            " " + row.ExtraName; m["Aktif"] = true; m["Turu"] = 0; m["StokDurmaGunSayisi"] = 0;
        // The chained assignment clears all three codes with one value.
        m["Kategorikodu"] = m["AltKategorikodu"] = m["GrupKodu"] = string.Empty;
        m["InsaatBlok"] = row.Block; m["InsaatKat"] = row.Floor; m["InsaatNo"] = row.Number;
        // The same VAT fills both Kdv and AlisKdv.
        m["TasinmazTipi"] = propertyType; m["Kdv"] = m["AlisKdv"] = vat; m["ProjeId"] = project;
        return m;
    }
    /// <summary>
    /// The price runs from January 1 of the current year with no end date, and all three Cari
    /// fields get "*".
    /// </summary>
    public static Dictionary<string, object?> Price(ConstructionQuickRow row, decimal? vat,
        bool included, DateTime now) => new() { ["Aktif"] = true, ["Turu"] = (short)0, ["DovizTuru"] = 1,
            ["KayıtTarihi"] = now, ["KdvDahil"] = included, ["Fiyat"] = NetPrice(PastedPrice(row.Price),
                vat, included), ["BaslangicTarihi"] = new DateTime(now.Year, 1, 1),
            ["BitisTarihi"] = DateTime.MaxValue, ["CariAltGrupKodu"] = "*", ["CariKodu"] = "*",
            ["CariGrupKodu"] = "*" };
}
