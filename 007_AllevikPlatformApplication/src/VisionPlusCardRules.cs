/*
 * Turns VisionPlus customer and line data into field-name-to-value dictionaries for new customer
 * and material cards. Fields the source lacks get fixed defaults such as empty strings, zero or
 * true.
 */
namespace Allevik.Platform.Application;

public static class VisionPlusCardRules
{
    public static Dictionary<string, object> Customer(VisionPlusDocument d, int sales, string company)
    {
        // A missing tax number stops the customer card with a CardRuleException that carries 409
        // and null.
        if (d.TaxNumber == null)
            throw new CardRuleException("VisionPlus cari vergi numarası NULL; kaynak kart açma işlemi bu veriyle yapılamıyor.", 409, null);
        var record = new Dictionary<string, object>
        {
            ["Kodu"] = d.CustomerCode, ["Adi"] = d.CustomerName, ["Ilgili"] = "Vp Aktarım  Oto Eklenen",
            ["TckNo"] = d.TaxNumber!.Length == 11 ? d.TaxNumber : "",
            ["VergiNo"] = d.TaxNumber.Length == 10 ? d.TaxNumber : "",
            ["SirketTuru"] = d.TaxNumber.Length == 10 ? 1 : 0,
            ["Aktif"] = true, ["Efatura"] = false, ["DevirId"] = 0,
            ["KonumLatitude"] = 0m, ["KonumLongitude"] = 0m,
            ["Ozelkod1"] = d.CustomerCode, ["PlasiyerId"] = sales, ["Turu"] = 0, ["SirketKodu"] = company
        };
        foreach (var key in new[] { "AltGrupKodu", "EfaturaGbEtiketi", "EfaturaPkEtiketi", "Email", "Facebook", "Fax", "GrupKodu", "IlKodu", "Latide", "Longutude", "Not1", "Not2", "Ozelkod2" })
            record[key] = "";
        foreach (var (target, source) in new[] { ("CepTel", "GsmNumber"), ("Adres", "AddressDescription"), ("Il", "City"), ("Ilce", "DistrictId"), ("IlceKodu", "StreetId") })
            record[target] = d.HasLocation ? d.Location!.GetValueOrDefault(source) : "";
        return record;
    }

    public static Dictionary<string, object> Material(VisionPlusLine l, string company)
    {
        var record = new Dictionary<string, object>
        {
            ["SirketKodu"] = company, ["Turu"] = 0, ["Kodu"] = l.Code, ["Adi"] = l.Name, ["Aktif"] = true,
            ["Kdv"] = l.Vat, ["AlisKdv"] = l.Vat, ["Brm1"] = l.Unit ?? "", ["Brm2"] = "", ["Brm2Carpan"] = 1m, ["Brm3Carpan"] = 1m,
            ["AltKategorikodu"] = "", ["Ozelkod1"] = "Vp Aktarım"
        };
        // Creates nine zero fields, from Brm1BrutKg through Brm3NetKg.
        for (var i = 1; i <= 3; i++)
            foreach (var key in new[] { "BrutKg", "Hacim", "NetKg" })
                record["Brm" + i + key] = 0m;
        return record;
    }
}

public sealed record VisionPlusResolvedLine(VisionPlusLine Source, IReadOnlyDictionary<string, object> Material, InvoiceUnit Unit);
